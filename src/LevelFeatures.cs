/*
 * Host-side work after a level is built, depth-based pacing of extraction goals, and themed loot
 * rooms. GenerateDonePatch runs once per LevelGenerator instance: clients only report a map
 * checksum, while the host runs cleanup, checks and setup, then logs the level's features and
 * queues its announcement. Pacing works across two patches: the StateActive prefix marks the point
 * being activated, and the HaulGoalSet prefix consumes that mark and lets Adjust replace the even
 * split with a depth-weighted goal capped by reachable loot. ThemedRooms.Resolve matches planned
 * themes to built rooms and fills the log that FeatureLog prints. Per-level state in Pacing and
 * ThemedRooms is reset through their BeginLevel methods.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using InterestingLevels.Planning;

namespace InterestingLevels
{
    /// <summary>
    /// Once a level is built: host-side cleanup, checks and setup, then the level's
    /// announcement and a one-line log of the features it uses.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
    static class GenerateDonePatch
    {
        /// <summary>
        /// Instance ID of the last generator handled, so a repeated GenerateDone on the same
        /// generator does nothing; it starts at zero.
        /// </summary>
        private static int _handledLevel;

        /// <summary>
        /// Builds one "[features]" line joined by " | " and logs nothing when there is no plan or
        /// no feature applies; the detour is reported as DetourCells + 1, so three detour cells
        /// read "detour 4 rooms".
        /// </summary>
        private static void FeatureLog(LevelGenerator lg, bool centerpiecePlaced)
        {
            var plan = MapState.Plan;
            if (plan == null) return;
            var parts = new List<string>();
            if (ThemedRooms.Log.Count > 0) parts.Add("themed rooms: " + string.Join("; ", ThemedRooms.Log));
            if (plan.Centerpiece.HasValue)
                parts.Add("centerpiece at " + plan.Centerpiece.Value + ": " + (centerpiecePlaced ? "mega room placed" : "kept as four rooms"));
            if (plan.ShortcutCells.Count > 0)
                parts.Add((plan.MiniShortcut ? "small " : "") + "risky shortcut: " + plan.ShortcutCells.Count + " hazard room"
                    + (plan.ShortcutCells.Count == 1 ? "" : "s") + " from " + plan.ShortcutFrom + " to " + plan.ShortcutTo
                    + ", detour " + (plan.DetourCells.Count + 1) + " rooms");
            if (plan.Shape == Shape.Spiral)
                parts.Add((plan.MiniSpiral ? "small " : "") + "spiral: " + plan.SpiralPath.Count + " rooms to the centre "
                    + plan.SpiralHeart + ", bridge at " + plan.SpiralBridge);
            if (MapState.Wildcard) parts.Add("wildcard: " + MapState.ModifierName);
            if (MapState.Stranded) parts.Add("stranded start");
            if (MapState.Escalating) parts.Add("escalating");
            string crazy = CrazyGame.Summary();
            if (crazy.Length > 0) parts.Add("crazy rooms: " + crazy);
            if (parts.Count > 0) Plugin.Log.LogInfo("[features] " + string.Join(" | ", parts));
        }

        /// <summary>
        /// Everything runs inside one try, so any failure is logged as a "[generate]" warning
        /// instead of escaping the game's GenerateDone.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(LevelGenerator __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value || !SemiFunc.RunIsLevel()) return;
                int id = __instance.GetInstanceID();
                if (_handledLevel == id) return;
                _handledLevel = id;
                // Clients only report their checksum and return; every later step runs on the host
                // or in singleplayer only.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Health.Run(Feature.Checksum, () => MapChecksum.ClientLevelDone(__instance));
                    return;
                }
                // Clutter cleanup comes first, so validation, verticality learning, history and
                // the host checksum all see the level after cleanup.
                if (Cfg.ClutterCleanup.Value) Health.Run(Feature.Clutter, () => Clutter.Cleanup(__instance));
                Validation.Run(__instance);
                Health.Run(Feature.Verticality, () => Verticality.Learn(__instance));
                Health.Run(Feature.History, () => MapHistory.RecordLevel(__instance));
                Health.Run(Feature.Checksum, () => MapChecksum.HostLevelDone(__instance));
                Health.ShowNoticeOnce();
                // Plan-dependent setup and the feature log run only when MapState considers this
                // generator the current level.
                if (MapState.IsCurrent(__instance))
                {
                    Health.Run(Feature.Nest, () => NestKeeper.Setup(__instance));
                    Health.Run(Feature.Escalating, () => Escalation.Setup(__instance));
                    // Placed is only consulted when the centerpiece was kept, but Settle runs in
                    // both cases.
                    bool placed = MapState.CenterpieceKept && CenterpieceLuck.Placed(__instance);
                    CenterpieceLuck.Settle();
                    FeatureLog(__instance, placed);
                }
                string? text = MapState.IsCurrent(__instance) ? Announce.LevelText() : null;
                if (text != null)
                {
                    // The focus text is optional and its failures are swallowed, so Queue still
                    // runs even when showing it fails or the setting is off.
                    if (Cfg.AnnounceModifier.Value)
                    {
                        try { SemiFunc.UIFocusText(text, Color.white, new Color(1f, 0.75f, 0.2f), 4f); }
                        catch { }
                    }
                    Announce.Queue(text);
                }
                Soak.LevelDone(__instance);
                // Tuning failures are caught separately and logged at info level, so they never
                // turn into the "[generate]" warning.
                try { Tuning.LevelReady(__instance); }
                catch (Exception ex) { Plugin.Log.LogInfo("[tuning] " + ex.Message); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[generate] " + ex.Message); }
        }
    }

    /// <summary>
    /// Spreads extraction goals by depth instead of splitting the level's haul evenly
    /// over every point. It only reads the game's own goal and the level's valuables.
    /// </summary>
    internal static class Pacing
    {
        /// <summary>
        /// Reflected field accessors; any of them may be null, and Active then stays false.
        /// </summary>
        private static readonly AccessTools.FieldRef<ExtractionPoint, bool> StateStart = Acc.Ref<ExtractionPoint, bool>("stateStart");
        private static readonly AccessTools.FieldRef<ExtractionPoint, bool> IsShop = Acc.Ref<ExtractionPoint, bool>("isShop");
        private static readonly AccessTools.FieldRef<RoundDirector, int> Points = Acc.Ref<RoundDirector, int>("extractionPoints");
        /// <summary>
        /// Goal given to each point this level, keyed by instance ID; a point found here is never
        /// set again.
        /// </summary>
        private static readonly Dictionary<int, int> Assigned = new Dictionary<int, int>();
        /// <summary>
        /// The point whose activation is in progress, set by BeginActivation and cleared around
        /// HaulGoalSet.
        /// </summary>
        internal static ExtractionPoint? Activating;
        /// <summary>
        /// Total goal for the level, filled lazily by the first Adjust and reset by BeginLevel.
        /// </summary>
        private static int _levelTotal;
        /// <summary>
        /// The other-mod check is cached and BeginLevel leaves it alone, so it runs once per
        /// session; _loggedChanged limits the "already changed" message to once per level.
        /// </summary>
        private static bool _otherModChecked, _otherMod, _loggedChanged;

        internal static void BeginLevel()
        {
            Assigned.Clear();
            _levelTotal = 0;
            _loggedChanged = false;
            Activating = null;
        }

        /// <summary>
        /// True only on the host or in singleplayer, in a normal level rather than the arena, with
        /// unevenness above 0.001 and every reflected accessor resolved.
        /// </summary>
        internal static bool Active => Cfg.Enabled.Value && Cfg.ExtractionPacing.Value
            && Cfg.PacingUnevenness.Value > 0.001f && Health.On(Feature.Pacing)
            && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena()
            && StateStart != null && IsShop != null && Points != null && Acc.HaulGoal != null;

        /// <summary>
        /// Marks the point only when its stateStart flag is set and it is not a shop pad; the true
        /// result tells the caller a mark was made.
        /// </summary>
        internal static bool BeginActivation(ExtractionPoint ep)
        {
            if (!Active || ep == null || !StateStart(ep) || IsShop(ep)) return false;
            if (StandAside()) return false;
            Activating = ep;
            return true;
        }

        /// <summary>
        /// Looks for another goal mod by plugin key, name or DLL file name, and failing that by any
        /// other Harmony owner with "goal" in its ID patching HaulGoalSet or HaulGoalSetRPC. If the
        /// scan throws, found stays null and pacing carries on.
        /// </summary>
        private static bool StandAside()
        {
            if (!Cfg.StandDownForGoalMods.Value) return false;
            if (!_otherModChecked)
            {
                _otherModChecked = true;
                string? found = null;
                try
                {
                    foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    {
                        var info = kv.Value;
                        string id = (kv.Key + " " + info?.Metadata?.Name + " "
                            + System.IO.Path.GetFileName(info?.Location ?? "")).ToLowerInvariant();
                        if (id.Contains("extractiongoalsetter") || id.Contains("extraction goal setter"))
                        { found = info?.Metadata?.Name ?? kv.Key; break; }
                    }
                    if (found == null)
                    {
                        foreach (var target in new[] { "HaulGoalSet", "HaulGoalSetRPC" })
                        {
                            var m = AccessTools.Method(typeof(ExtractionPoint), target);
                            if (m == null) continue;
                            var info = Harmony.GetPatchInfo(m);
                            if (info == null) continue;
                            string? own = info.Owners.FirstOrDefault(o => o != Plugin.Guid && o.ToLowerInvariant().Contains("goal"));
                            if (own != null) { found = own; break; }
                        }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogInfo("[pacing] could not check for other goal mods: " + ex.Message); }
                _otherMod = found != null;
                if (_otherMod) Plugin.Log.LogInfo("[pacing] " + found + " also changes extraction goals: extraction pacing stands aside (setting: \"Stand down for other goal mods\").");
            }
            return _otherMod;
        }

        /// <summary>
        /// Example: a game goal of 3000 over 3 points gives even = 1000 and a level total of 3000.
        /// A goal of 3001 also gives 1000 each, so integer division can leave the total slightly
        /// below the game's goal. A value that differs from even is left untouched.
        /// </summary>
        internal static void Adjust(ExtractionPoint ep, ref int value)
        {
            var rd = RoundDirector.instance;
            if (rd == null) return;
            int count = Points(rd);
            int vanilla = Acc.HaulGoal(rd);
            if (count <= 1 || vanilla <= 0) return;
            int even = vanilla / count;                 // what the game gives each cart right now
            if (value != even)                          // someone else already changed it: leave it
            { if (!_loggedChanged) { _loggedChanged = true; Plugin.Log.LogInfo("[pacing] the goal for this point was already changed (" + value + " instead of " + even + "); left as it is."); } return; }
            var points = AllPoints(rd);
            if (points.Count != count || !points.Contains(ep)) return;   // not enough to plan with: vanilla it is
            if (_levelTotal == 0) _levelTotal = even * count;             // the level's total goal
            if (Assigned.ContainsKey(ep.GetInstanceID())) return;         // each point is set once

            // Depths and taken line up with points by index, and -1 in taken marks a point without
            // a goal yet, which PacingMath.NextGoal uses to share out what is left of the total.
            var depths = points.Select(DepthOf).ToList();
            var taken = points.Select(p => Assigned.TryGetValue(p.GetInstanceID(), out int g) ? g : -1).ToList();
            int slot = points.IndexOf(ep);
            // A stranded run gets a much more uneven spread.
            float unevenness = (MapState.Stranded && Health.On(Feature.Stranded))
                ? Mathf.Max(Cfg.PacingUnevenness.Value, 0.9f) : Cfg.PacingUnevenness.Value;
            int goal = PacingMath.NextGoal(_levelTotal, taken, depths, slot, unevenness);
            // Unassigned points other than this one, used only in the log line.
            int left = taken.Count(t => t < 0) - 1;
            // Never ask for more than the valuables before this cart can actually carry.
            // Estimated from the placed valuables; wrong estimates only move the goal down.
            int reachable = Mathf.FloorToInt(ValueUpTo(depths[slot] + 0.08) * Cfg.HaulGoalSafety.Value);
            string note = "";
            // A reachable value of 0 means nothing could be estimated, for example when the dollar
            // accessor is missing, and the planned goal is then kept.
            if (reachable > 0 && goal > reachable)
            {
                // Never pull a cart below what the game would have given it.
                int clamped = Math.Max(reachable, Math.Min(goal, even));
                note = " (lowered from " + goal + " so it can be reached before going deeper)";
                goal = clamped;
            }
            // Recording the goal before writing it back is what lets later points see it in taken.
            Assigned[ep.GetInstanceID()] = goal;
            value = goal;
            Plugin.Log.LogInfo("[pacing] extraction " + Assigned.Count + " of " + count + " (depth " + depths[slot].ToString("0.00") + "): goal " + goal + ", even split " + even + ", total " + _levelTotal + ", " + left + " point(s) left" + note + ".");
        }

        /// <summary>Extraction points of this level, excluding shop pads.</summary>
        private static List<ExtractionPoint> AllPoints(RoundDirector rd)
        {
            // Uses the RoundDirector's point list first and searches the scene only when that
            // yields nothing; Distinct removes any point listed twice.
            var list = new List<ExtractionPoint>();
            var raw = Acc.ExtractionPointList != null ? Acc.ExtractionPointList(rd) : null;
            if (raw != null) foreach (var go in raw)
            {
                var ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
                if (ep != null && !IsShop(ep)) list.Add(ep);
            }
            if (list.Count == 0) foreach (var ep in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
                { if (ep != null && !IsShop(ep)) list.Add(ep); }
            return list.Distinct().ToList();
        }

        /// <summary>Where along the level this point stands, 0..1. Points in a mapped room take its depth; others go by distance from the truck.</summary>
        private static double DepthOf(ExtractionPoint ep)
        {
            // Mapped rooms take MapState's depth; otherwise 120 units from the truck count as full
            // depth, so 60 units gives 0.5. With no truck the result is a neutral 0.5.
            var module = ep.GetComponentInParent<Module>();
            if (module != null && MapState.ModuleCell(module, out _, out _)) return MapState.DepthOf(module);
            var lg = LevelGenerator.Instance;
            if (lg != null && lg.LevelPathTruck != null) return Mathf.Clamp01(Vector3.Distance(lg.LevelPathTruck.transform.position, ep.transform.position) / 120f);
            return 0.5;
        }

        /// <summary>
        /// Rough dollar measure of the valuables this cart can reach: everything whose
        /// nearest room is no deeper than the given depth, at its current value.
        /// </summary>
        private static float ValueUpTo(double depth)
        {
            // Each valuable belongs to the room whose origin is nearest by squared distance; the
            // jackpot and valuables worth nothing are skipped. A result of 0 means nothing could
            // be counted.
            if (Acc.DollarValueCurrent == null) return 0f;
            var mods = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Where(m => m != null).ToList();
            if (mods.Count == 0) return 0f;
            float total = 0f;
            foreach (var vv in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (vv == null || vv == CrazyGame.Jackpot) continue;
                float dollars = Acc.DollarValueCurrent(vv);
                if (dollars <= 0f) continue;
                Module? owner = null; float best = float.MaxValue;
                var pos = vv.transform.position;
                foreach (var m in mods) { float d = (m.transform.position - pos).sqrMagnitude; if (d < best) { best = d; owner = m; } }
                if (owner == null || MapState.DepthOf(owner) <= depth) total += dollars;
            }
            return total;
        }
    }

    /// <summary>
    /// Marks the extraction point that is being activated, so that its goal can be
    /// paced when the game sets it.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "StateActive")]
    static class ExtractionStateActivePatch
    {
        /// <summary>
        /// The patch is skipped entirely when Health reports pacing as not patchable.
        /// </summary>
        [HarmonyPrepare] private static bool Prepare() => Health.Patchable(Feature.Pacing);
        [HarmonyPrefix]
        private static void Prefix(ExtractionPoint __instance)
        {
            // A failure while marking clears the mark, so a half-set Activating never reaches
            // HaulGoalSet.
            try { Health.Run(Feature.Pacing, () => Pacing.BeginActivation(__instance), false); }
            catch { Pacing.Activating = null; }
        }
        /// <summary>
        /// The finalizer clears the mark when StateActive ends, even on exceptions, so only a
        /// HaulGoalSet made during that call can be paced.
        /// </summary>
        [HarmonyFinalizer] private static void Finalizer() => Pacing.Activating = null;
    }

    [HarmonyPatch(typeof(ExtractionPoint), "HaulGoalSet")]
    static class HaulGoalSetPatch
    {
        [HarmonyPrepare] private static bool Prepare() => Health.Patchable(Feature.Pacing);
        [HarmonyPrefix]
        private static void Prefix(ExtractionPoint __instance, ref int value)
        {
            // Only the point being activated is paced, and clearing the mark first keeps a second
            // HaulGoalSet from being paced again.
            if (Pacing.Activating == null || Pacing.Activating != __instance) return;
            Pacing.Activating = null;
            int v = value; var ep = __instance;
            // Adjust works on a copy, because a lambda cannot capture a ref parameter, and the
            // result is written back only when Health.Run reports success.
            if (Health.Run(Feature.Pacing, () => Pacing.Adjust(ep, ref v))) value = v;
        }
    }

    /// <summary>
    /// Themed rooms: a few matching valuables are added in an existing room and nothing
    /// else changes. A theme is only planned where the layout has a room that fits it,
    /// and it is dropped when that room cannot take the valuables well.
    /// </summary>
    internal static class ThemedRooms
    {
        /// <summary>
        /// Room-to-theme map for the built level, cleared by BeginLevel and at the start of each
        /// Resolve.
        /// </summary>
        private static readonly Dictionary<Module, LootTheme> Rooms = new Dictionary<Module, LootTheme>();
        internal static readonly List<string> Log = new List<string>();

        internal static void BeginLevel() { Rooms.Clear(); Log.Clear(); }
        internal static bool Active => Cfg.ThemedRooms.Value && Health.On(Feature.Themes);

        /// <summary>
        /// Null modules and unthemed rooms both return None.
        /// </summary>
        internal static LootTheme Of(Module m) => m != null && Rooms.Count > 0 && Rooms.TryGetValue(m, out var t) ? t : LootTheme.None;
        internal static IEnumerable<KeyValuePair<Module, LootTheme>> All => Rooms;

        // Which size indexes suit each theme.
        internal static bool OnTheme(LootTheme t, int size) => t switch
        {
            LootTheme.FragileGallery => size >= 1 && size <= 3,
            LootTheme.HeavyStorage => size >= 3,
            LootTheme.JunkRoom => size <= 1,
            _ => true,
        };

        internal static string Label(LootTheme t) => t switch { LootTheme.JunkRoom => "Junk Room", LootTheme.HeavyStorage => "Heavy Storage", LootTheme.FragileGallery => "Fragile Gallery", _ => "none" };

        /// <summary>
        /// Match each planned theme to an actual interior room in the built level.
        /// Reads placed valuables and preset spawn lists only; adds nothing.
        /// </summary>
        internal static void Resolve(Level level)
        {
            // Indexes mapped rooms by cell, counts the spawn volumes each room already has per
            // size, and counts unbroken preset entries per size across the level's presets.
            Rooms.Clear();
            var plan = MapState.Plan;
            if (plan == null || plan.Themes.Count == 0) return;
            var byCell = new Dictionary<Cell, Module>();
            foreach (var m in UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
                if (m != null && MapState.ModuleCell(m, out int x, out int y)) byCell[new Cell(x, y)] = m;
            // What each room already spawns, by size, and what the preset list offers.
            var placed = new Dictionary<Module, int[]>();
            foreach (var vv in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            {
                if (vv == null) continue;
                var m = vv.Module != null ? vv.Module : vv.GetComponentInParent<Module>();
                int s = Acc.SizeIndex(vv.VolumeType);
                if (m == null || s < 0) continue;
                // One counter per size index, created the first time a room's volume is seen.
                if (!placed.TryGetValue(m, out var counts)) placed[m] = counts = new int[LootMath.Sizes];
                counts[s]++;
            }
            var preset = new int[LootMath.Sizes];
            foreach (var preList in Acc.Presets(level))
                for (int s = 0; s < LootMath.Sizes; s++)
                {
                    var list = Acc.PresetList(preList, s);
                    if (list == null) continue;
                    foreach (var entry in list) if (entry != null && !Catalog.Get(entry).Broken) preset[s]++;
                }
            // Each theme is given to at most one room per level, and each room gets at most one
            // theme.
            var used = new HashSet<LootTheme>();
            foreach (var slot in plan.Themes)
            {
                bool room = false;
                foreach (var cell in slot.Cells)
                {
                    // Unmapped cells, rooms already themed, dead ends, extraction rooms and the
                    // start room are never themed; the slot's cells are tried in order and the
                    // first fitting room wins.
                    if (!byCell.TryGetValue(cell, out var m) || Rooms.ContainsKey(m)
                        || m.type == Module.Type.DeadEnd || m.type == Module.Type.Extraction) continue;
                    if (Acc.StartRoom != null && Acc.StartRoom(m)) continue;
                    // One theme per room, and a room badly built for the theme is left to
                    // another theme (or to plain spawning).
                    placed.TryGetValue(m, out var have);
                    // When the planned theme does not suit a room, the other unused themes are
                    // tried there, and the log notes the substitution.
                    foreach (var theme in Order(slot.Theme))
                    {
                        if (used.Contains(theme) || !Suits(theme, have, preset)) continue;
                        Rooms[m] = theme; used.Add(theme); room = true;
                        Log.Add(Label(theme) + " at " + cell + (theme == slot.Theme ? "" : " (planned " + Label(slot.Theme) + ", room didn't suit it)"));
                        break;
                    }
                    if (room) break;
                }
                if (!room) Log.Add(Label(slot.Theme) + " skipped (no candidate room had suitable spawn spots)");
            }
        }

        /// <summary>The planned theme first, then the other themes.</summary>
        private static IEnumerable<LootTheme> Order(LootTheme first)
        {
            // Yields the planned theme, then the remaining themes in a fixed order; a None
            // argument yields None followed by all three themes.
            yield return first;
            foreach (var t in new[] { LootTheme.FragileGallery, LootTheme.HeavyStorage, LootTheme.JunkRoom })
                if (t != first) yield return t;
        }

        /// <summary>Enough suitable valuables to be worth it here, counting spawn volumes that would be added.</summary>
        private static bool Suits(LootTheme theme, int[]? have, int[] preset)
        {
            // Only sizes that both suit the theme and appear in the presets count. For a junk room
            // where size 0 has 3 volumes and both sizes 0 and 1 are offered, present is 3.
            have ??= new int[LootMath.Sizes];
            bool withVolumes = Cfg.AddSpawnVolumes.Value && Health.On(Feature.SpawnSpots);
            int present = 0, possible = 0;
            for (int s = 0; s < LootMath.Sizes; s++)
                if (OnTheme(theme, s) && preset[s] > 0)
                { possible++; present += have[s]; }
            // A theme whose sizes the presets never offer is rejected, whatever volumes the room
            // has.
            if (possible == 0) return false;
            // Lower thresholds apply when spawn volumes can be added. A junk room needs 4 spots,
            // or just 1 when volumes are added, so the present of 3 in the example passes only
            // then.
            return theme switch
            {
                LootTheme.FragileGallery => present >= 3 || (present >= 2 && withVolumes),
                LootTheme.HeavyStorage => present >= 2 || (present >= 1 && withVolumes),
                LootTheme.JunkRoom => present >= 4 || (present >= 1 && withVolumes),
                _ => false,
            };
        }

        /// <summary>How many themed valuables this theme adds in its room: a smaller, real cluster.</summary>
        internal static int Want(LootTheme t) => t == LootTheme.FragileGallery ? 4 : (t == LootTheme.JunkRoom ? 8 : 2);

        /// <summary>Size indexes of the spawn volumes added for a theme.</summary>
        internal static int[] AddSizes(LootTheme t) => t switch
        {
            LootTheme.JunkRoom => new[] { 0, 0, 1, 0, 1, 0, 0, 1 },
            LootTheme.FragileGallery => new[] { 2, 1, 2, 3 },
            _ => new[] { 3, 4, 3 },
        };
    }
}
