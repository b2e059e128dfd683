/*
 * Keeps levels from repeating what recent runs produced. HistoryStore loads a history of map
 * fingerprints from the config folder on first use, records each finished level and rewrites the
 * file on a worker thread, and builds the generator's MakeConfig from the settings. Freshness uses
 * that history and its own memory for the session in three ways: it moves recently used rooms to
 * the back of the pick order, turns a room away from the rotation it last had, and lowers the
 * weight of valuable spots used on the previous level. StartRoomPatch narrows the start-room
 * choice to one fresh room for a single step of the start-room coroutine. MapHistory fingerprints
 * each finished level once and stores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using InterestingLevels.Planning;
using UnityEngine;

namespace InterestingLevels {
	internal static class HistoryStore {
		private static History? _h;
		internal static string FilePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "InterestingLevels.history.txt");

		/// <summary>
		/// The history loads on first read. TryLoad reports problems as a non-empty message, which
		/// is only logged, and _h is used either way. The length is then trimmed to the current
		/// setting.
		/// </summary>
		internal static History H {
			get {
				if (_h == null) {
					string trouble = History.TryLoad(FilePath, Cfg.HistoryLength.Value, out _h!);
					if (trouble.Length > 0) Plugin.Log.LogInfo("[history] " + trouble);
					_h.Length = Cfg.HistoryLength.Value;
					Plugin.Log.LogInfo($"[history] {_h.MapCount} recent map(s) remembered from earlier sessions.");
				}
				return _h;
			}
		}

		/// <summary>
		/// Unlike H, this never triggers a load, so it reports 0 until something has read H.
		/// </summary>
		internal static int MapCount => _h?.MapCount ?? 0;

		/// <summary>
		/// The length is reapplied on every record so that a changed setting takes effect. The
		/// lines are taken on the calling thread, so the worker only writes that snapshot. The lock
		/// stops two queued saves from writing the file at once, and only the first failure is
		/// logged.
		/// </summary>
		internal static void Record(Fingerprint f) {
			if (f == null) return;
			H.Length = Cfg.HistoryLength.Value;
			H.Record(f);
			var lines = H.SaveLines();
			string path = FilePath;
			System.Threading.ThreadPool.QueueUserWorkItem(_ => {
				lock (SaveLock) {
					try { History.WriteLines(path, lines); }
					catch (Exception e) {
						if (!_saveFailedLogged) { _saveFailedLogged = true; Plugin.Log.LogInfo("[history] could not save (it still works for this session): " + e.Message); }
					}
				}
			});
		}

		private static readonly object SaveLock = new();
		private static bool _saveFailedLogged;

		/// <summary>
		/// The weight arrays are matched by position, so reordering entries changes which weight
		/// goes with which option. Centerpiece and shortcut chances become 0 when their toggle is
		/// off, without touching the stored chance values.
		/// </summary>
		internal static MakeConfig MakeConfig(bool verticalKnown, long budgetMs) => new() {
			ShapeWeights = [Cfg.WeightClassic.Value, Cfg.WeightWinding.Value, Cfg.WeightHub.Value, Cfg.WeightCompact.Value],
			LoopFrequency = Cfg.LoopFrequency.Value, BranchFrequency = Cfg.BranchFrequency.Value,
			ModifiersOn = Cfg.Modifiers.Value, ModifierChance = Cfg.ModifierChance.Value,
			ModifierWeights = [Cfg.WeightSprawling.Value, Cfg.WeightLabyrinth.Value, Cfg.WeightTreasurePocket.Value,
				Cfg.WeightGoldRush.Value, Cfg.WeightLongHaul.Value, Cfg.WeightCrowded.Value, Cfg.WeightScavengerHunt.Value],
			CenterpieceChance = Cfg.Centerpieces.Value ? Cfg.CenterpieceChance.Value : 0,
			ShortcutChance = Cfg.Shortcuts.Value ? Cfg.ShortcutChance.Value : 0,
			Themes = new ThemeSettings { Enabled = Cfg.ThemedRooms.Value, Chance = Cfg.ThemedRoomChance.Value, Max = Cfg.MaxThemedRooms.Value,
				Weights = [Cfg.WeightFragileGallery.Value, Cfg.WeightHeavyStorage.Value, Cfg.WeightJunkRoom.Value] },
			Special = MapState.SpecialSettings(false), Freshness = Cfg.FreshnessStrength.Value,
			SimilarityThreshold = Cfg.SimilarityThreshold.Value, MaxTries = Cfg.MaxRegenerations.Value,
			SurpriseChance = Cfg.SurpriseChance.Value, VerticalRoomsKnown = verticalKnown, BudgetMs = budgetMs
		};
	}

	internal static class Freshness {
		/// <summary>
		/// Holds the last rotation seen for each room prefab path. BeginLevel never clears it, so
		/// it carries across levels for the whole session.
		/// </summary>
		private static readonly Dictionary<string, Vector3> LastRotation = [];
		/// <summary>
		/// LastSpots holds the valuable spots used on the previous level, per room prefab.
		/// SpotsThisLevel collects the current level's spots under the same keys.
		/// </summary>
		private static readonly Dictionary<string, HashSet<string>> LastSpots = [];
		private static readonly Dictionary<string, HashSet<string>> SpotsThisLevel = [];
		internal static double Strength => Cfg.FreshnessStrength.Value;

		/// <summary>
		/// Run this once at the start of each level. Rooms used this level replace their entry in
		/// LastSpots, and rooms not used keep their older set. The sets are handed over rather than
		/// copied, which is why the dictionary is cleared and not the sets.
		/// </summary>
		internal static void BeginLevel() {
			foreach (var kv in SpotsThisLevel) LastSpots[kv.Key] = kv.Value;
			SpotsThisLevel.Clear();
		}

		internal static void DemoteRecentModules(LevelGenerator lg) {
			double s = Strength;
			if (s <= 0 || lg.Level == null) return;
			var history = HistoryStore.H.Recent("module:" + lg.Level.name);
			if (history.Count == 0) return;
			var order = new Dictionary<string, int>();
			// The loop runs backwards, so when a path appears more than once, its lowest index is
			// the one kept.
			for (int i = history.Count - 1; i >= 0; i--) order[history[i]] = i;
			int moved = 0;
			foreach (string type in new[] { "Normal", "Passage", "DeadEnd", "Extraction", "Mega" }) {
				for (int count = 1; count <= 3; count++) {
					var list = Acc.ShuffledList(lg, type, count);
					// A list with fewer than two rooms has no order to change.
					if (list == null || list.Count < 2) continue;
					var keep = new List<PrefabRef>();
					var pushed = new List<(PrefabRef Ref, int When)>();
					foreach (PrefabRef r in list) {
						string path = r?.ResourcePath ?? "";
						// The chance to demote falls as the index rises. With 6 entries and
						// strength 1, index 0 is pushed with chance 1 and index 5 with 1 - 5/10 =
						// 0.5. The +4 keeps even the last entry above zero.
						if (order.TryGetValue(path, out int when) && MapState.Rng.Chance(s * (1.0 - (double)when / (history.Count + 4)))) pushed.Add((r, when));
						else keep.Add(r);
					}
					// The list is rewritten only if at least one room stays in front; otherwise it
					// is left as it was. Demoted rooms are sorted by descending index, so index 0
					// ends up last.
					if (pushed.Count > 0 && keep.Count > 0) {
						pushed.Sort((a, b) => b.When.CompareTo(a.When));
						list.Clear();
						list.AddRange(keep);
						list.AddRange(pushed.Select(p => p.Ref));
						moved += pushed.Count;
					}
				}
			}
			if (moved > 0 && Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[fresh] {moved} recently used room(s) moved to the back of the pick order.");
		}

		private static readonly FieldInfo? ModuleRotations = Acc.Field(typeof(LevelGenerator), "ModuleRotations");

		internal static void VaryRotation(LevelGenerator lg, Module.Type type, int x, int y) {
			// Only plain Normal rooms count, and only when the generator's last spawn entry is the
			// room just placed at x, y. Mega tiles are skipped.
			if (Strength <= 0 || type != Module.Type.Normal || Acc.ModuleSpawns == null) return;
			if (Acc.ModuleSpawns.GetValue(lg) is not System.Collections.IList spawns || spawns.Count == 0) return;
			var last = HarmonyLib.Traverse.Create(spawns[spawns.Count - 1]);
			if (last.Field("x").GetValue<int>() != x || last.Field("y").GetValue<int>() != y) return;
			if ((last.Field("type").GetValue() is not Module.Type st || st != Module.Type.Normal) || last.Field("megaTile").GetValue() != null) return;
			string? path = (last.Field("prefab").GetValue() as PrefabRef)?.ResourcePath;
			if (string.IsNullOrEmpty(path)) return;
			Vector3 chosen = last.Field("rotation").GetValue<Vector3>();
			// Say this prefab last faced within 1 unit of the same rotation vector. Then, with
			// chance equal to strength, a rotation from ModuleRotations at least 1 away from the
			// old one is written back into the spawn entry. The final rotation is remembered
			// whether or not it changed.
			if (LastRotation.TryGetValue(path!, out Vector3 old) && Vector3.Distance(old, chosen) < 1f && MapState.Rng.Chance(Strength)) {
				var rots = ModuleRotations?.GetValue(lg) as Vector3[];
				var diff = rots?.Where(r => Vector3.Distance(r, old) >= 1f).ToList();
				if (diff != null && diff.Count > 0) {
					chosen = diff[MapState.Rng.Range(0, diff.Count)];
					last.Field("rotation").SetValue(chosen);
				}
			}
			LastRotation[path!] = chosen;
		}

		/// <summary>
		/// The key is the volume's position in its room's local space, in half-unit steps. For
		/// example, local (1.2, 0, -0.74) becomes "2,0,-1". The result is null when no room or
		/// prefab is found.
		/// </summary>
		internal static string? SpotKey(ValuableVolume v, out string? module) {
			module = null;
			Module m = v.Module != null ? v.Module : v.GetComponentInParent<Module>();
			if (m == null) return null;
			module = Verticality.PrefabAt(m);
			if (module == null) return null;
			Vector3 local = m.transform.InverseTransformPoint(v.transform.position);
			return Mathf.RoundToInt(local.x * 2f) + "," + Mathf.RoundToInt(local.y * 2f) + "," + Mathf.RoundToInt(local.z * 2f);
		}

		internal static double SpotFactor(ValuableVolume v) {
			if (Strength <= 0) return 1;
			string? key = SpotKey(v, out string? module);
			// A spot used on the previous level in the same room prefab gets 1 - 0.75 × strength,
			// for example 0.4 at strength 0.8. Every other spot keeps 1.
			return key != null && LastSpots.TryGetValue(module!, out var prev) && prev.Contains(key) ? 1 - 0.75 * Strength : 1;
		}

		/// <summary>
		/// Spots are recorded even when strength is 0, so turning freshness on mid-session still
		/// has the last level's spots to work with.
		/// </summary>
		internal static void SpotUsed(ValuableVolume v) {
			string? key = SpotKey(v, out string? module);
			if (key == null) return;
			if (!SpotsThisLevel.TryGetValue(module!, out var set)) SpotsThisLevel[module!] = set = [];
			set.Add(key);
		}
	}

	/// <summary>
	/// The target is MoveNext of the StartRoomGeneration coroutine. The prefix narrows the level's
	/// start rooms to one freshly picked room. The finalizer puts the full list back when that
	/// MoveNext call ends, even if it throws.
	/// </summary>
	[HarmonyLib.HarmonyPatch]
	internal static class StartRoomPatch {
		private static readonly MethodInfo? Filter = HarmonyLib.AccessTools.Method(typeof(LevelGenerator), "FilterModulesWIP");
		internal static string Chosen = "";

		private static MethodBase? TargetMethod() {
			var m = HarmonyLib.AccessTools.Method(typeof(LevelGenerator), "StartRoomGeneration");
			return m == null ? null : HarmonyLib.AccessTools.EnumeratorMoveNext(m);
		}
		[HarmonyLib.HarmonyPrepare]
		private static bool Prepare() => Health.Patchable(Feature.StartRooms) && TargetMethod() != null;

		[HarmonyLib.HarmonyPrefix]
		private static void Prefix(object __instance, out List<PrefabRef>? __state) {
			__state = null;
			try {
				if (!Health.On(Feature.StartRooms) || Freshness.Strength <= 0 || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
				Debugging.MaybeFail(Feature.StartRooms);
				// Only the first entry into the coroutine (state 0) makes a pick; later
				// resumptions leave the list alone.
				if (HarmonyLib.Traverse.Create(__instance).Field("<>1__state").GetValue<int>() != 0) return;
				LevelGenerator? lg = LevelGenerator.Instance;
				var level = lg != null ? lg.Level : null;
				if (level == null || level.StartRooms == null || level.StartRooms.Count < 2) return;
				// The pick is made among the rooms FilterModulesWIP keeps. It falls back to the
				// whole list when that method is missing or returns nothing usable.
				var candidates = Filter?.Invoke(lg, [level.StartRooms]) as List<PrefabRef> ?? level.StartRooms;
				if (candidates.Count < 2) return;
				var paths = candidates.Select(r => r?.ResourcePath ?? "").ToList();
				// Rooms without a path get a base weight of 0.
				var baseWeights = paths.Select(n => n.Length > 0 ? 1.0 : 0.0).ToList();
				int pick = HistoryStore.H.PickFresh("startroom:" + level.name, paths, baseWeights, Freshness.Strength, MapState.Rng);
				// A negative pick means no choice was made, and the level keeps its own list.
				if (pick < 0) return;
				// __state holds the original list only once a swap has happened, and that is what
				// tells the finalizer to restore it.
				__state = level.StartRooms;
				level.StartRooms = [candidates[pick]];
				Chosen = paths[pick];
			} catch (Exception e) { Health.Fail(Feature.StartRooms, e); __state = null; }
		}

		[HarmonyLib.HarmonyFinalizer]
		private static void Finalizer(List<PrefabRef>? __state) {
			if (__state == null) return;
			try {
				Level? level = LevelGenerator.Instance?.Level;
				if (level != null) level.StartRooms = __state;
			} catch { }
		}
	}

	internal static class MapHistory {
		private static int _recordedLevel;
		internal static void RecordLevel(LevelGenerator lg) {
			int id = lg.GetInstanceID();
			// Each generator instance is recorded once; repeated calls for the same instance id
			// are ignored.
			if (_recordedLevel == id || lg.Level == null) return;
			_recordedLevel = id;
			if (!MapState.IsCurrent(lg)) MapState.Ensure(lg);
			if (MapState.Plan == null) return;
			Fingerprint? fp = MapState.Fingerprint;
			// When MapState has no fingerprint, one is built from the plan with fixed labels for
			// shape, modifier, surprise and pattern.
			if (fp == null) {
				fp = Fingerprint.Of(MapState.Plan, lg.Level.name);
				fp.Shape = "Game";
				fp.Modifier = "None";
				fp.Surprise = "None";
				fp.Pattern = "Game";
				fp.StartDir = "";
			}
			fp.StartRoom = StartRoomPatch.Chosen;
			foreach (var kv in Verticality.PlannedModules)
				fp.Modules[Fingerprint.Code(kv.Key.Item1, kv.Key.Item2)] = kv.Value;
			// Similarity is measured before recording so the map is not compared with itself. The
			// logged count subtracts one because MapsFor then includes this map, and a distance of
			// 0 reads as 1 map ago.
			double max = HistoryStore.H.MaxSimilarity(fp, out int distance);
			HistoryStore.Record(fp);
			if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[history] {lg.Level.name}: similarity to the {HistoryStore.H.MapsFor(lg.Level.name).Count - 1} remembered map(s) of this level type: {max:0.00}" +
				(distance >= 0 ? $" (closest: {distance + 1} map(s) ago)" : "") + $"; threshold {Cfg.SimilarityThreshold.Value:0.00}.");
		}
	}
}
