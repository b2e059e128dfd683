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
    internal static class LootBudget
    {
        private static int _floor;          // minimum valuables this level, from its room count
        private static bool _goldRush;
        internal static int Count;
        internal static double Total;
        internal static float Added;
        internal static int Compensated;
        internal static int FloorKept;
        internal static int Resumed;
        internal static float BudgetStart;
        private static bool _armed;         // false until Arm has run this level
        private static bool _reported;

        internal static bool On { get { return Cfg.KeepMapsFull.Value && Health.On(Feature.Valuables); } }

        internal static void BeginLevel()
        {
            _maxBefore = -1;
            _floor = 0;
            _goldRush = false;
            MeanCache.Clear();
            FactorCache.Clear();
            Count = 0;
            Total = 0;
            Added = 0;
            Compensated = 0;
            FloorKept = 0;
            Resumed = 0;
            BudgetStart = 0;
            _armed = false;
            _reported = false;
        }

        internal static void Arm(ValuableDirector vd)
        {
            if (vd == null) return;
            var lg = LevelGenerator.Instance;
            _goldRush = MapState.Has(Modifier.GoldRush) && MapState.IsCurrent(lg) && Health.On(Feature.ModifierEffects);
            // Uses the plan's room count only when the plan belongs to the current generator, and
            // otherwise the game's module count, or 0.
            var rooms = MapState.IsCurrent(lg) && MapState.Plan != null ? MapState.Plan.RoomCount
                : (lg != null && Acc.ModuleAmount != null ? Acc.ModuleAmount(lg) : 0);
            var factor = _goldRush ? Cfg.GoldRushFloorPerRoom.Value : Cfg.MinValuablesPerRoom.Value;
            // Rounds up: 7 rooms at 0.5 per room gives a floor of 4; it never goes below 0.
            _floor = Mathf.Max(0, Mathf.CeilToInt(rooms * factor));
            BudgetStart = Acc.TotalMaxValue != null ? Acc.TotalMaxValue(vd) : 0;
            _armed = true;
        }

        // Remember the amount cap before the spawn, so After can tell whether it moved.
        internal static void Before(ValuableDirector vd)
        {
            // -1 means the cap is unknown, and After then skips the cap handling.
            _maxBefore = vd != null && Acc.TotalMaxAmount != null ? Acc.TotalMaxAmount(vd) : -1;
        }

        internal static void After(ValuableDirector vd, ValuableObject obj, PrefabRef valuable, int size)
        {
            if (vd == null || obj == null) return;
            var value = Acc.DollarValueCurrent != null ? Acc.DollarValueCurrent(obj) : 0f;
            // Count and total are kept even when the feature is off, so the report still has them.
            Count++;
            Total += value;
            if (!_armed || !On || Acc.TotalMaxValue == null || Acc.TotalMaxAmount == null) return;

            // A pick whose final average is above its size class's mean adds a small share of its value
            // to the budget.
            if (!_goldRush && valuable != null && value > 0)
            {
                var mine = Catalog.Get(valuable);
                if (size < 0) size = mine.Size;
                // Size classes 0 to 6 have director lists; other sizes give no mean and so no
                // credit.
                var list = (size >= 0 && size < 7) ? Acc.DirectorValuables(vd, size) : null;
                var mineFinal = FinalAvg(mine);
                var meanFinal = list != null ? MeanFinal(list) : 0f;
                // Credit needs a final average at least 2% above the class mean.
                if (mineFinal > 0 && meanFinal > 0 && mineFinal > meanFinal * 1.02f)
                {
                    // Credit is 0.1% of the value times the relative excess: a 10000 pick at an
                    // average of 2000 against a mean of 1500 adds 10000 * 0.001 * 0.25 = 2.5.
                    var credit = value * 0.001f * (1f - meanFinal / mineFinal);
                    Acc.TotalMaxValue(vd) += credit;
                    Added += credit;
                    Compensated++;
                }
            }

            // Only when the spawn moved the amount cap.
            if (_maxBefore < 0 || Acc.TotalMaxAmount(vd) == _maxBefore || CurrentValue == null) return;
            var cur = CurrentValue(vd);
            var target = TargetAmount != null ? TargetAmount(vd) : Count;

            // If what is spent still fits the budget, the spawn's cap change is undone and
            // spawning goes on.
            if (cur <= Acc.TotalMaxValue(vd)) { Acc.TotalMaxAmount(vd) = _maxBefore; Resumed++; return; }

            // Below the floor the cap is put back and the budget raised just above what is spent.
            if (target < Mathf.Min(_floor, _maxBefore))
            {
                // The budget is raised by 0.001 over what is spent, so the value cap doesn't stop
                // the next spawn.
                Acc.TotalMaxValue(vd) = cur + 0.001f;
                Acc.TotalMaxAmount(vd) = _maxBefore;
                FloorKept++;
            }
        }

        internal static void Report(ValuableDirector vd)
        {
            // Reports once per level, and only after something was placed.
            if (_reported || Count == 0) return;
            _reported = true;
            if (!Cfg.DebugLogging.Value) return;
            var left = vd != null && Acc.TotalMaxValue != null ? Acc.TotalMaxValue(vd) : 0f;
            var boost = _goldRush ? " (Gold Rush: no top-up)"
                : (Compensated > 0
                    ? string.Format("; budget +{0:0.0}k for {1} pricier picks ({2:0.0}k -> {3:0.0}k)", Added, Compensated, BudgetStart, left)
                    : "");
            if (FloorKept > 0) boost += string.Format("; the floor of {0} kept {1} more", _floor, FloorKept);
            Plugin.Log.LogInfo(string.Format(
                "[valuables] placed {0}, total ${1:N0}, average ${2:N0}{3}.",
                Count, Total, Count > 0 ? Total / Count : 0d, boost));
        }

        internal static float AverageValue { get { return Count > 0 ? (float)(Total / Count) : 0f; } }

        // With RepoRPG installed, a valuable's final value is its catalogued average times RepoRPG's
        // ValueScale factor, so the averages are compared after that factor. Returned as 0 when unknown.
        // The factor is looked up by reflection and cached for this level.
        private static float FinalAvg(CatalogEntry e)
        {
            if (e == null || e.Broken || !e.Checked || e.AvgValue <= 0f) return 0f;
            return e.AvgValue * RpgFactor(e);
        }

        private static float MeanFinal(List<PrefabRef> list)
        {
            float v;
            // Keyed by list reference, which holds only while the director keeps the same lists
            // for the level.
            if (MeanCache.TryGetValue(list, out v)) return v;
            double sum = 0;
            int n = 0;
            foreach (var pref in list)
            {
                if (pref == null) continue;
                var f = FinalAvg(Catalog.Get(pref));
                // Unknown or broken entries are left out of the mean instead of counting as zero.
                if (f > 0) { sum += f; n++; }
            }
            v = n > 0 ? (float)(sum / n) : 0f;
            MeanCache[list] = v;
            return v;
        }

        private static float RpgFactor(CatalogEntry e)
        {
            float c;
            if (FactorCache.TryGetValue(e, out c)) return c;
            c = 1f;
            try
            {
                // The reflection lookup is done once per session; a missing type or member leaves
                // the factor at 1.
                if (!_rpgResolved)
                {
                    _rpgResolved = true;
                    var scale = AccessTools.TypeByName("RepoRPG.ValueScale");
                    if (scale != null)
                    {
                        _rpgByName = AccessTools.Field(scale, "ByName")?.GetValue(null) as System.Collections.IDictionary;
                        _rpgFactor = AccessTools.Method(scale, "FactorFor");
                        if (_rpgByName == null || _rpgFactor == null)
                            Plugin.Log.LogInfo("[valuables] RepoRPG found, but not its value scaling: comparing catalog values.");
                    }
                }
                if (_rpgByName != null && _rpgFactor != null)
                {
                    object rec = null;
                    if (!string.IsNullOrEmpty(e.Name) && _rpgByName.Contains(e.Name)) rec = _rpgByName[e.Name];
                    if (rec == null && !string.IsNullOrEmpty(e.Key))
                    {
                        // Falls back to the last segment of the key after any '/'.
                        var leaf = e.Key.Substring(e.Key.LastIndexOf('/') + 1);
                        if (_rpgByName.Contains(leaf)) rec = _rpgByName[leaf];
                    }
                    if (rec != null)
                    {
                        var bestBefore = _rpgFactor.Invoke(null, new object[] { rec, null });
                        // Only a positive float result is used; anything else, including an
                        // exception, gives 1.
                        if (bestBefore is float) { var f = (float)bestBefore; if (f > 0f) c = f; }
                    }
                }
            }
            catch { c = 1f; }
            FactorCache[e] = c;
            return c;
        }

        private static readonly AccessTools.FieldRef<ValuableDirector, float> CurrentValue = Acc.Ref<ValuableDirector, float>("totalCurrentValue");
        private static readonly AccessTools.FieldRef<ValuableDirector, int> TargetAmount = Acc.Ref<ValuableDirector, int>("valuableTargetAmount");
        private static int _maxBefore = -1;
        // Per-level caches, cleared in BeginLevel.
        private static readonly Dictionary<List<PrefabRef>, float> MeanCache = new Dictionary<List<PrefabRef>, float>();
        private static readonly Dictionary<CatalogEntry, float> FactorCache = new Dictionary<CatalogEntry, float>();
        private static bool _rpgResolved;
        private static System.Collections.IDictionary _rpgByName;
        private static System.Reflection.MethodInfo _rpgFactor;
    }
}
