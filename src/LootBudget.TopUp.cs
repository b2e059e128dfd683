using System;
using System.Collections.Generic;
using HarmonyLib;
using InterestingLevels.Planning;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace InterestingLevels
{
    // Tops up the valuable budget when a spawned item is pricier than its size class's average, and
    // keeps the amount cap at a per-room floor when a spawn moved it.
    internal static partial class LootBudget
    {
        private static int _floor;          // minimum valuables this level, from its room count
        private static bool _goldRush;
        internal static float Added;
        internal static int Compensated;
        internal static int FloorKept;
        internal static int Resumed;
        internal static float BudgetStart;
    }
}
