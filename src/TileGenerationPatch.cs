/*
 * Wraps the game's layout coroutine in the mod's sequence, on the host or in single player only.
 * If anything here throws, the warning is logged and __result keeps the game's own coroutine, so
 * the level still generates.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace InterestingLevels;

[HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
internal static class TileGenerationPatch
{
    /// <summary>
    /// Harmony skips this patch when start-up checks turned Layout off.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare() => Health.Patchable(Feature.Layout);

    [HarmonyPostfix]
    private static void Postfix(LevelGenerator __instance, ref IEnumerator __result)
    {
        try
        {
            Soak.LevelStarted();   // harness marker, written to the log on every client

            // Other clients return after the marker and never start map state.
            if (!Cfg.Enabled.Value || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            MapState.Begin(__instance);

            if (__result != null)
            {
                // The mod's sequence wraps the game's.
                __result = Layout.Wrap(__instance, __result);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Layout] could not wrap the game's layout step: {e.Message}");
        }
    }
}
