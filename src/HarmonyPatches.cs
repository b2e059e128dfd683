/*
 * Hooks the game's valuable setup at three points. A prefix on SetupHost runs only when the
 * balancer is active. It ensures map state, refreshes the catalog, and resolves themed rooms, the
 * crazy-game mode, clutter zones and added spawn volumes before the game builds its lists. A
 * postfix on the setup enumerator's MoveNext passes each step to ValuableBalancer, which sets
 * InSpawnPhase. The SpawnValuable prefix and postfix act only while that flag is set: they may
 * move the spot for clutter, remap the pick, and feed the loot budget before and after each spawn.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace InterestingLevels
{
    /// <summary>Host generation reset and valuable refresh before the default list is built.</summary>
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class SetupHostPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() => Health.Patchable(Feature.Valuables);

        [HarmonyPrefix]
        private static void Prefix()
        {
            // Any exception here is logged as a warning and swallowed, so the game's own setup
            // still runs with its default lists.
            try
            {
                if (!ValuableBalancer.Active) return;
                LevelGenerator lg = LevelGenerator.Instance;
                // Map state is ensured before the catalog refresh and before the steps below that
                // read the level; each later step checks lg and lg.Level again on its own.
                if (lg != null) MapState.Ensure(lg);
                Health.Run(Feature.Valuables, Catalog.Refresh);
                if (ThemedRooms.Active && lg != null && lg.Level != null)
                    Health.Run(Feature.Themes, () => ThemedRooms.Resolve(lg.Level));
                if (lg != null && lg.Level != null)
                    CrazyGame.Resolve(lg.Level);
                if (Clutter.On) Health.Run(Feature.Clutter, Clutter.BuildZones);
                if (Cfg.AddSpawnVolumes.Value && lg != null && lg.Level != null)
                    Health.Run(Feature.SpawnSpots, () => VolumeSupply.Run(lg.Level));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Valuables] before setup: {e.Message}"); }
        }
    }

    /// <summary>Watches the game's own valuable-setup steps: opens the one window where a valuable
    /// may be swapped (state 1 of its setup routine, while SpawnValuable is actually running) and
    /// rewrites the per-size amounts between that step and state 2.</summary>
    [HarmonyPatch]
    internal static class SetupHostStepPatch
    {
        /// <summary>
        /// SetupHost is an iterator, so the postfix targets its enumerator's MoveNext and sees
        /// every step; a null result means SetupHost was not found.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            var sh = AccessTools.Method(typeof(ValuableDirector), "SetupHost");
            return sh == null ? null : AccessTools.EnumeratorMoveNext(sh);
        }

        /// <summary>
        /// When the target cannot be resolved, Prepare returns false and Harmony skips this patch.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => Health.Patchable(Feature.Valuables) && TargetMethod() != null;

        [HarmonyPostfix]
        private static void Postfix(object __instance, bool __result)
        {
            // Clearing the flag here keeps the SpawnValuable hooks idle once the feature is
            // switched off or has been disabled by Health.
            if (!ValuableBalancer.Active || !Health.On(Feature.Valuables))
            {
                ValuableBalancer.InSpawnPhase = false;
                return;
            }
            // If the step handler does not report success through Health.Run, the spawn window is
            // closed so no later spawn is remapped.
            if (!Health.Run(Feature.Valuables, () => ValuableBalancer.AfterSetupStep(__instance, __result)))
                ValuableBalancer.InSpawnPhase = false;
        }
    }

    /// <summary>Remaps the director's own valuable pick through the leveling-influenced weighting.
    /// Gated on active and on the spawn window, so no other SpawnValuable caller is touched.</summary>
    [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
    internal static class SpawnValuablePatch
    {
        [HarmonyPrepare]
        private static bool Prepare() => Health.Patchable(Feature.Valuables);

        [HarmonyPrefix]
        private static void Prefix(ValuableDirector __instance, ref PrefabRef _valuable, ref ValuableVolume _volume)
        {
            // Both checks are needed: a SpawnValuable call outside the setup window passes through
            // with the game's arguments unchanged.
            if (!ValuableBalancer.InSpawnPhase || !ValuableBalancer.Active) return;
            var vol = _volume;
            var val = _valuable;
            if (Clutter.On && vol != null)
            {
                var swapped = Health.Run(Feature.Clutter, () =>
                {
                    int s = Acc.SizeIndex(vol.VolumeType);
                    // An unknown size (index -1) or an accepted spot keeps the volume; only a
                    // rejected spot looks for an alternative.
                    if (s < 0 || Clutter.SpotOk(vol, s, out var why)) return vol;
                    var alt = Clutter.Alternative(__instance, vol, s);
                    if (Cfg.DebugLogging.Value)
                        Plugin.Log.LogInfo($"[clutter] spawn spot {why}: " + (alt != null ? "moved to another spot" : "kept; the cleanup pass handles it") + ".");
                    if (alt == null) { Clutter.PreSkipped++; return vol; }
                    Clutter.PreSwapped++;
                    return alt;
                }, vol);
                if (swapped != null) vol = swapped;
            }
            // The pick is remapped on a copy, with val as the fallback, so a failing balancer
            // leaves the game's choice in place.
            PrefabRef adjusted = Health.Run(Feature.Valuables, () =>
            {
                var p = val;
                ValuableBalancer.BeforeSpawn(__instance, ref p, vol);
                return p;
            }, val);
            // The possibly swapped volume is always written back, while the valuable is replaced
            // only by a non-null result.
            _volume = vol;
            if (adjusted != null) _valuable = adjusted;
            // The loot budget gets both the game's original pick and the final one.
            LootBudget.Before(__instance, val, _valuable);
        }

        [HarmonyPostfix]
        private static void Postfix(ValuableDirector __instance, ValuableObject __result, PrefabRef _valuable, ValuableVolume _volume)
        {
            // Failed spawns (null result) and calls outside the window are ignored.
            if (!ValuableBalancer.InSpawnPhase || __result == null) return;
            Health.Run(Feature.Valuables, () => ValuableBalancer.AfterSpawn(__result, _valuable, _volume));
            // The size index is -1 when there is no volume.
            Health.Run(Feature.Valuables, () => LootBudget.After(__instance, __result, _valuable, _volume != null ? Acc.SizeIndex(_volume.VolumeType) : -1));
        }
    }
}
