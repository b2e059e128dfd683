using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using InterestingLevels.Planning;
using UnityEngine;
using Object = UnityEngine.Object;

namespace InterestingLevels
{
    // Value budget. The vanilla game spawns valuables against an amount: roll a list, give each
    // entry a size, scatter until the amount is reached. The final value is whatever those
    // random picks add up to.
    //
    // What this replaces is only the target: each level gets a value budget from the plan, and
    // the picks and the game's remaining checks are untouched. The mod affects spawning and
    // nothing else.
    internal static partial class LootBudget
    {
        internal static bool On
        {
            get { return Health.On(Feature.Valuables); }
        }

        // --- per level state ---

        internal static InterestingLevels.Planning.LootPlan Plan;
        internal static int Count;
        internal static double Total;

        // Set when the level's budget is armed; the patches only count until then (a level
        // keeping its own sequence gets exactly the game's behaviour).
        private static bool _armed;
        private static bool _reported;

        /// <summary>
        /// The ledger restarts with no budget, no floor and an int.MaxValue cap. Until Arm runs,
        /// After only counts.
        /// </summary>
        internal static void BeginLevel()
        {
            _maxBefore = -1;
            _modPick = null;
            _gamePick = null;
            MeanCache.Clear();
            FactorCache.Clear();
            Plan = null;
            Count = 0;
            Total = 0;
            Ledger.Start(0f, int.MaxValue, 0, 0f, false);
            _armed = false;
            _reported = false;
        }

        // The level's budget goes to the ledger; with maps kept full, the plan's floor applies
        // too.
        internal static void Arm(ValuableDirector vd, InterestingLevels.Planning.LootPlan plan)
        {
            if (vd == null || plan == null)
            {
                return;
            }

            Plan = plan;
            // The floor and the last flag apply only with maps kept full. A gold rush turns the
            // last flag off even then.
            bool shared = Cfg.KeepMapsFull.Value;
            Ledger.Start(
                plan.Budget,
                plan.Cap,
                shared ? plan.Floor : 0,
                Mathf.Clamp(Cfg.CompensationLimit.Value, 0f, 1f),
                shared && !plan.GoldRush);
            _armed = true;
        }

        // Prefix: remember the game's pick and the directive's cap, so the postfix can tell
        // whether one of the mod's patches moved either.
        internal static void Before(ValuableDirector vd, PrefabRef gamePick, PrefabRef modPick)
        {
            // -1 marks the cap as unknown, and After then never puts it back.
            _maxBefore = vd != null && Acc.TotalMaxAmount != null ? Acc.TotalMaxAmount(vd) : -1;
            _gamePick = gamePick;
            _modPick = modPick;
        }

        // Postfix: account for the result, hand it to the ledger, move the value cap while more
        // is still wanted, and park the game's own stop counter where the ledger wants it. The
        // measures are deliberately opposite: the budget moves with what was spent, while the
        // directions balance by expectation.
        internal static void After(ValuableDirector vd, ValuableObject obj, PrefabRef valuable, int size)
        {
            if (vd == null || obj == null)
            {
                return;
            }

            // The game's own number for what this object is worth.
            float measured = Acc.DollarValueCurrent != null ? Acc.DollarValueCurrent(obj) : 0f;

            // Count and Total grow even when unarmed, so the report also covers levels that kept
            // the game's sequence.
            Count++;
            Total += measured;

            if (!_armed || !On || Acc.TotalMaxValue == null || Acc.TotalMaxAmount == null ||
                CurrentValue == null)
            {
                return;
            }

            // Only sizes 0 to 6 have a list. Any other size leaves planMean to the game's pick
            // alone.
            var list = size >= 0 && size < LootMath.Sizes ? Acc.DirectorValuables(vd, size) : null;
            double apiece = valuable != null ? FinalAvg(Catalog.Get(valuable)) : 0f;
            double planMean = _gamePick != null ? FinalAvg(Catalog.Get(_gamePick)) : 0f;
            // If the game's pick has no usable catalog value, the mean of its size list stands in.
            if (planMean <= 0 && list != null)
            {
                planMean = MeanFinal(list);
            }

            // Changed means a different reference from the game's pick. A null valuable never
            // counts as changed.
            bool changed = valuable != null && !ReferenceEquals(_gamePick, valuable);
            var next = Ledger.After(measured, apiece, planMean, changed, CurrentValue(vd));
            // The value cap is rewritten after every spawn, so it always tracks the ledger's
            // budget.
            Acc.TotalMaxValue(vd) = Ledger.Budget;

            if (next == LootLedger.Next.Stop)
            {
                if (TargetAmount != null)
                {
                    // On Stop, the amount cap is set to the game's target amount, so the game's
                    // own counter ends spawning.
                    Acc.TotalMaxAmount(vd) = TargetAmount(vd);
                }
            }
            else if (_maxBefore >= 0 && Acc.TotalMaxAmount(vd) != _maxBefore)
            {
                // Still runs: the game's own amount cap is put back.
                Acc.TotalMaxAmount(vd) = _maxBefore;
            }
        }

        internal static void Report(ValuableDirector vd)
        {
            // The report is produced at most once per level, and not at all if nothing was placed.
            if (_reported || Count == 0)
            {
                return;
            }

            _reported = true;
            if (!Cfg.DebugLogging.Value)
            {
                return;
            }

            var p = Plan;
            // VanillaValueK is in thousands, hence Total * 0.001. For example, a total of 45,000
            // against 30 reads 1.50x.
            string vsv = p != null && p.VanillaCount > 0
                ? string.Format(" ({0:0.00}x vanilla's ~{1:0.#}; value {2:0.00}x)",
                    Count / p.VanillaCount,
                    p.VanillaCount,
                    p.VanillaValueK > 0 ? (Total * 0.001) / p.VanillaValueK : 0)
                : "";
            string extra = Ledger.Changed > 0
                ? string.Format("; changed picks moved the budget +{0:0.0}k / -{1:0.0}k ({2} picks)",
                    Ledger.Raised, Ledger.Lowered, Ledger.Changed)
                : "";
            if (Ledger.FloorKept > 0)
            {
                extra += string.Format("; the floor of {0} kept {1} more", Ledger.Floor, Ledger.FloorKept);
            }

            if (Ledger.CapStops > 0)
            {
                extra += string.Format("; stopped at the cap of {0}", Ledger.Cap);
            }

            Plugin.Log.LogInfo(string.Format(
                "[valuables] placed {0}{1}, total ${2:N0}, average ${3:N0}{4}.",
                Count, vsv, Total, Count > 0 ? Total / Count : 0, extra));
        }

        internal static float AverageValue
        {
            get { return Count > 0 ? (float)(Total / Count) : 0f; }
        }

        // --- measures ---

        private static int _maxBefore = -1;

        // Prefix state: what the game would have picked and what the mod's patch guided it to.
        private static PrefabRef _gamePick;
        private static PrefabRef _modPick;

        internal static float RpgMultiplier
        {
            get
            {
                try
                {
                    // The lookup is done once. If RepoRPG isn't loaded at first use, it is never
                    // looked for again.
                    if (!_multResolved)
                    {
                        _multResolved = true;
                        var t = AccessTools.TypeByName("RepoRPG.ValueScale");
                        _mult = t != null ? AccessTools.Property(t, "Multiplier") : null;
                    }

                    // A missing, non-float or non-positive multiplier gives 1.
                    if (_mult != null && (_mult.GetValue(null) is float v) && v > 0f)
                    {
                        return v;
                    }
                }
                catch
                {
                }

                return 1f;
            }
        }

        private static bool _multResolved;
        private static System.Reflection.PropertyInfo _mult;

        internal static float FinalAvg(CatalogEntry e)
        {
            // 0 stands for "unknown", and callers treat any value of 0 or less that way.
            if (e == null || e.Broken || !e.Checked || e.AvgValue <= 0f)
            {
                return 0f;
            }

            return e.AvgValue * RpgFactor(e);
        }

        /// <summary>
        /// Keyed by list reference and cleared in BeginLevel, so a list's mean is computed once per
        /// level.
        /// </summary>
        private static readonly Dictionary<List<PrefabRef>, float> MeanCache =
            new Dictionary<List<PrefabRef>, float>();

        internal static float MeanFinal(List<PrefabRef> list)
        {
            float cached;
            if (MeanCache.TryGetValue(list, out cached))
            {
                return cached;
            }

            double total = 0;
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null)
                {
                    continue;
                }

                // Entries without a usable value are left out of the mean. If every entry is
                // unknown, the mean is 0.
                float a = FinalAvg(Catalog.Get(list[i]));
                if (a > 0f)
                {
                    total += a;
                    n++;
                }
            }

            cached = n > 0 ? (float)(total / n) : 0f;
            MeanCache[list] = cached;
            return cached;
        }

        /// <summary>
        /// Cleared in BeginLevel, like MeanCache, so each entry's factor is looked up once per
        /// level.
        /// </summary>
        private static readonly Dictionary<CatalogEntry, float> FactorCache =
            new Dictionary<CatalogEntry, float>();

        // RepoRPG scales valuables by name at spawn. Its factor is looked up by reflection, so
        // nothing in the mod depends on another mod; anything that doesn't match leaves the
        // factor at 1, the catalog's own measure.
        private static float RpgFactor(CatalogEntry e)
        {
            float cached;
            if (FactorCache.TryGetValue(e, out cached))
            {
                return cached;
            }

            cached = 1f;

            try
            {
                // ByName/FactorFor are located once, on first use.
                if (!_rpgResolved)
                {
                    _rpgResolved = true;
                    var t = AccessTools.TypeByName("RepoRPG.ValueScale");
                    if (t != null)
                    {
                        _rpgByName = AccessTools.Field(t, "ByName")?.GetValue(null) as IDictionary;
                        _rpgFactor = AccessTools.Method(t, "FactorFor");
                        if (_rpgByName == null || _rpgFactor == null)
                        {
                            Plugin.Log.LogInfo(
                                "[valuables] RepoRPG found, but not its value scaling: comparing catalog values.");
                        }
                    }
                }

                if (_rpgByName != null && _rpgFactor != null)
                {
                    object rule = null;
                    if (!string.IsNullOrEmpty(e.Name) && _rpgByName.Contains(e.Name))
                    {
                        rule = _rpgByName[e.Name];
                    }

                    if (rule == null && !string.IsNullOrEmpty(e.Key))
                    {
                        // Otherwise the last part of the key is tried.
                        string base_ = e.Key.Substring(e.Key.LastIndexOf('/') + 1);
                        if (_rpgByName.Contains(base_))
                        {
                            rule = _rpgByName[base_];
                        }
                    }

                    if (rule != null)
                    {
                        object[] args = { rule, null };
                        object r = _rpgFactor.Invoke(null, args);
                        float f;
                        // Only a positive float result replaces the default factor of 1.
                        if (r is float && (f = (float)r) > 0f)
                        {
                            cached = f;
                        }
                    }
                }
            }
            catch
            {
                // RepoRPG changed shape: the catalog's own value stands.
                cached = 1f;
            }

            FactorCache[e] = cached;
            return cached;
        }

        /// <summary>
        /// These accessors may be null if the field isn't found. After checks both before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<ValuableDirector, float> CurrentValue =
            Acc.Ref<ValuableDirector, float>("totalCurrentValue");

        private static readonly AccessTools.FieldRef<ValuableDirector, int> TargetAmount =
            Acc.Ref<ValuableDirector, int>("valuableTargetAmount");

        private static bool _rpgResolved;
        private static IDictionary _rpgByName;
        private static System.Reflection.MethodInfo _rpgFactor;

        internal static readonly LootLedger Ledger = new LootLedger();
    }
}
