/*
 * Controls two groups of monsters on a level. NestKeeper sends up to CrazyGame.NestAdded monsters
 * to first spawn at the Monster Nest room's level points. Until something wakes the nest, it
 * pauses their spawned timer and sends strays back to its center. Escalation holds back other
 * monsters, keeping them despawned until each extraction but the last releases one, and the first
 * extraction also wakes the nest. Each BeginLevel should run before the Setup calls, and each
 * Setup skips monsters the other has already taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace InterestingLevels {
	internal static class NestKeeper {
		internal static IReadOnlyList<EnemyParent> All => Guards;
		private static Vector3 _center;
		private static bool _awake;

		internal static void BeginLevel() { Guards.Clear(); NextCall.Clear(); _awake = false; }

		internal static readonly AccessTools.FieldRef<EnemyParent, LevelPoint> FirstPoint = Acc.Ref<EnemyParent, LevelPoint>("firstSpawnPoint");
		internal static readonly AccessTools.FieldRef<EnemyParent, bool> FirstUsed = Acc.Ref<EnemyParent, bool>("firstSpawnPointUsed");
		internal static readonly AccessTools.FieldRef<EnemyParent, bool> IsSpawned = Acc.Ref<EnemyParent, bool>("Spawned");
		internal static readonly AccessTools.FieldRef<EnemyParent, bool> PlayerClose = Acc.Ref<EnemyParent, bool>("playerClose");
		internal static readonly AccessTools.FieldRef<EnemyParent, Enemy> EnemyOf = Acc.Ref<EnemyParent, Enemy>("Enemy");
		private static readonly AccessTools.FieldRef<Enemy, bool> HasInvestigate = Acc.Ref<Enemy, bool>("HasStateInvestigate");
		private static readonly AccessTools.FieldRef<Enemy, EnemyStateInvestigate> Investigate = Acc.Ref<Enemy, EnemyStateInvestigate>("StateInvestigate");
		private static readonly List<EnemyParent> Guards = [];
		private static readonly Dictionary<EnemyParent, float> NextCall = [];
		internal static bool Ready => FirstPoint != null && FirstUsed != null && IsSpawned != null && EnemyOf != null;

		internal static void Setup(LevelGenerator lg) {
			Module? nest = CrazyGame.NestModule;
			if (nest == null || CrazyGame.NestAdded <= 0 || !Ready || EnemyDirector.instance == null) return;
			var points = new List<LevelPoint>();
			try {
				foreach (LevelPoint p in SemiFunc.LevelPointsGetAll()) {
					if (p != null && p.GetComponentInParent<Module>() == nest) points.Add(p);
				}
			} catch { }
			if (points.Count == 0) {
				CrazyGame.Log.Add("Monster Nest: no spawn points in the room, its monsters roam as usual");
				return;
			}
			_center = nest.transform.position;
			foreach (LevelPoint p in points) _center += p.transform.position;
			// The center averages the room's position with its points. A room at 0,0,0 with points
			// at 4,0,0 and 0,0,8 gives (4,0,8) / 3.
			_center /= points.Count + 1;
			// Candidates are monsters whose first spawn point is unused and that Escalation is not
			// holding, easiest first, with instance id breaking ties. Points are handed out in
			// turn when there are more guards than points.
			List<EnemyParent> majors = [.. UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
				.Where(e => e != null && !FirstUsed(e) && !Escalation.IsHeld(e))
				.OrderBy(e => (int)e.difficulty).ThenBy(e => e.GetInstanceID())];
			for (int i = 0; i < majors.Count && Guards.Count < CrazyGame.NestAdded; i++) {
				FirstPoint(majors[i]) = points[i % points.Count];
				Guards.Add(majors[i]);
			}
			if (Guards.Count > 0) CrazyGame.Log.Add($"Monster Nest: {Guards.Count} monster(s) guard it");
		}

		internal static bool IsGuard(EnemyParent e) => Guards.Contains(e);

		internal static void Wake(string why) {
			if (_awake || Guards.Count == 0) return;
			_awake = true;
			Plugin.Log.LogInfo($"[nest] the nest wakes up ({why}).");
		}

		internal static void Tick() {
			if (_awake || Guards.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
			// With the feature off, marking the nest awake stops all further work in this method.
			if (!Health.On(Feature.Nest)) { _awake = true; return; }
			foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList()) {
				// A squared distance of 100 means within 10 units.
				if (avatar != null && (avatar.transform.position - _center).sqrMagnitude < 100f) { Wake("a player came close"); return; }
			}
			float now = Time.time;
			foreach (EnemyParent guard in Guards) {
				if (guard == null) continue;
				if (PlayerClose != null && PlayerClose(guard)) { Wake("a monster noticed a player"); return; }
				if (!IsSpawned(guard)) continue;
				// This is refreshed on every tick while the nest sleeps, so the 3-second pause
				// never runs out.
				guard.SpawnedTimerPause(3f);
				Enemy? enemy = EnemyOf(guard);
				// Guards within 8 units of the center are left alone. Each other guard is told to
				// investigate the center at most once every 6 seconds.
				if (enemy == null || (enemy.transform.position - _center).sqrMagnitude < 8f * 8f) continue;
				if (NextCall.TryGetValue(guard, out float when) && now < when) continue;
				NextCall[guard] = now + 6f;
				if (HasInvestigate != null && Investigate != null && HasInvestigate(enemy)) Investigate(enemy)?.Set(_center, false);
			}
		}
	}

	internal static class Escalation {
		internal static int Added;
		private static readonly List<EnemyParent> Held = [];
		private static int _released;
		private static int _completed;

		internal static void BeginLevel() { Held.Clear(); Added = 0; _released = 0; _completed = 0; }

		internal static bool IsHeld(EnemyParent e) => Held.Contains(e);

		/// <summary>
		/// Wants one monster per extraction after the first, capped by EscalationMax but with a cap
		/// never below 1. For example, 4 extractions with a cap of 2 give 2, a cap of 0 still
		/// allows 1, and a single extraction gives 0.
		/// </summary>
		internal static int MonstersWanted() => !MapState.Escalating || MapState.Plan == null || !Health.On(Feature.Escalating)
			? 0 : Mathf.Clamp(MapState.Plan.Extractions.Count - 1, 0, Mathf.Max(1, Cfg.EscalationMax.Value));

		/// <summary>
		/// Added is set elsewhere. Held monsters are picked the way nest guards are, skipping
		/// guards. Tick runs at once so the held monsters are sent away right after generation.
		/// </summary>
		internal static void Setup(LevelGenerator lg) {
			if (!MapState.Escalating || Added <= 0 || !NestKeeper.Ready || EnemyDirector.instance == null) return;
			List<EnemyParent> majors = [.. UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
				.Where(e => e != null && !NestKeeper.FirstUsed(e) && !NestKeeper.IsGuard(e))
				.OrderBy(e => (int)e.difficulty).ThenBy(e => e.GetInstanceID())];
			for (int i = 0; i < majors.Count && Held.Count < Added; i++) Held.Add(majors[i]);
			if (Held.Count > 0) CrazyGame.Log.Add($"Escalating: {Held.Count} monster(s) held back for the extractions");
			Tick();
		}

		/// <summary>
		/// Only monsters not yet released are touched. Each is despawned if it is spawned, and its
		/// despawn timer is set very high so it does not come back on its own.
		/// </summary>
		internal static void Tick() {
			if (Held.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
			for (int i = _released; i < Held.Count; i++) {
				EnemyParent e = Held[i];
				if (e == null) continue;
				if (NestKeeper.IsSpawned(e)) e.Despawn();
				e.DespawnedTimer = 100000f;
			}
		}

		/// <summary>
		/// Counts completed extractions; the last one releases nothing. With 3 extractions and 2
		/// held, the first and second extractions release one monster each and the third returns
		/// early. A released monster gets a 2-second despawn timer so it reappears soon, and Tick
		/// skips it from then on.
		/// </summary>
		internal static void Completed() {
			if (!MapState.Escalating || !SemiFunc.IsMasterClientOrSingleplayer()) return;
			_completed++;
			int total = MapState.Plan?.Extractions.Count ?? 0;
			if (_completed >= total) return;
			string text;
			if (_released < Held.Count) {
				EnemyParent e = Held[_released++];
				if (e != null) e.DespawnedTimer = 2f;
				text = $"DANGER RISES ({_released}/{Held.Count}): another monster joins the hunt";
			} else text = "DANGER RISES: the monsters grow restless";
			if (_completed == 1 && NestKeeper.All.Count > 0) { NestKeeper.Wake("first extraction"); text += ", and the nest wakes up"; }
			Plugin.Log.LogInfo($"[escalating] {text}");
			// A failure to show the banner is ignored so that the announcement still goes out.
			try { SemiFunc.UIFocusText(text, Color.white, new Color(1f, 0.35f, 0.25f), 4f); } catch { }
			Announce.Now(text);
		}
	}

	/// <summary>
	/// Passes each completed extraction to Escalation while the mod is enabled.
	/// </summary>
	[HarmonyPatch(typeof(RoundDirector), "ExtractionCompleted")]
	internal static class ExtractionCompletedPatch {
		static bool Prepare() => Health.Patchable(Feature.Escalating);
		static void Postfix() {
			if (!Cfg.Enabled.Value) return;
			Health.Run(Feature.Escalating, Escalation.Completed);
		}
	}
}
