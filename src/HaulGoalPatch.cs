/*
 * After the game starts a round, and after other postfixes, checks the haul goal on the host of a
 * normal level. It skips arenas and does nothing if the reflected goal fields were not found.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace InterestingLevels {
	[HarmonyPatch(typeof(RoundDirector), "StartRoundLogic")]
	[HarmonyPriority(Priority.Last)]
	internal static class HaulGoalPatch {
		static bool Prepare() => Health.Patchable(Feature.HaulGoal);
		private static void Postfix(RoundDirector __instance) {
			try {
				if (!Cfg.Enabled.Value || !SemiFunc.IsMasterClientOrSingleplayer() ||
					!SemiFunc.RunIsLevel() || SemiFunc.RunIsArena()) return;
				if (Acc.HaulGoal == null || Acc.DollarValueCurrent == null) return;
				Health.Run(Feature.HaulGoal, () => HaulGoal.Check(__instance));
			}
			catch (Exception e) { Plugin.Log.LogWarning($"[HaulGoal] {e.Message}"); }
		}
	}
}
