using HarmonyLib;
using InterestingLevels.Planning;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InterestingLevels
{
    // Per-level balanced valuable placement. Orders the spawn spots of each
    // size, scales the count caps and value target for the level's modifiers
    // and rooms, and picks each valuable weighted by its value and fragility.
    internal static class ValuableBalancer
    {
        private static readonly Dictionary<string, int> PerSource = new Dictionary<string, int>();
        private static Rng _rng = new Rng(7);
        private static int _expectedTotal = 40;
        private static readonly HashSet<int> Handled = new HashSet<int>();
        private static readonly List<double> W = new List<double>(64);
        private static readonly List<float> Values = new List<float>(64);
        private static readonly List<float> Frag = new List<float>(64);

        // Valuables placed during this level's spawn phase, with their spots.
        internal static IReadOnlyList<(ValuableObject obj, ValuableVolume vol)> PlacedThisLevel => Placed;

        internal static bool InSpawnPhase;
        private static readonly List<(ValuableObject obj, ValuableVolume vol)> Placed =
            new List<(ValuableObject, ValuableVolume)>();
        private static bool _checkedThisLevel;

        internal static void BeginLevel(int seed)
        {
            InSpawnPhase = false;
            _checkedThisLevel = false;
            PerSource.Clear();
            Placed.Clear();
            // The level seed is mixed with a constant so this stream differs from other generators
            // seeded with the same value.
            _rng = new Rng(seed ^ 0x5bd1e995);
            LootBudget.BeginLevel();
        }

        internal static bool Active
        {
            get
            {
                return Cfg.Enabled.Value && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel()
                    && !SemiFunc.RunIsArena();
            }
        }

        // The setup coroutine's compiler-generated field names carry a suffix,
        // so they are found once by prefix.
        private static FieldInfo _fState;
        private static FieldInfo _fMax;
        private static FieldInfo _fVolumes;
        private static FieldInfo _fValuables;
        private static bool _fieldsResolved;

        private static bool ResolveFields(Type t)
        {
            // Resolution runs only once for the first type seen. After that, a missing state field
            // keeps every step a no-op.
            if (_fieldsResolved) return _fState != null;
            _fieldsResolved = true;
            foreach (FieldInfo f in AccessTools.GetDeclaredFields(t))
            {
                if (f.Name == "<>1__state") _fState = f;
                else if (f.Name.StartsWith("<_maxAmount>")) _fMax = f;
                else if (f.Name.StartsWith("<_volumes>")) _fVolumes = f;
                else if (f.Name.StartsWith("<_valuables>")) _fValuables = f;
            }
            if (_fState == null || _fMax == null || _fVolumes == null || _fValuables == null)
                Plugin.Log.LogInfo("[valuables] the game's valuable setup changed: spot ordering and extra "
                    + "loot are off (balanced picks still work).");
            return _fState != null;
        }

        internal static void AfterSetupStep(object machine, bool running)
        {
            if (!ResolveFields(machine.GetType())) return;
            int state = (int)_fState.GetValue(machine);
            bool wasInPhase = InSpawnPhase;
            // The spawn phase covers coroutine states 1 and 2 while MoveNext still returns true.
            // SpawnValuable's patches act only inside it.
            InSpawnPhase = running && (state == 1 || state == 2);
            // The loot report runs once, on the step where the phase ends.
            if (wasInPhase && !InSpawnPhase)
                Health.Run(Feature.Valuables, () => LootBudget.Report(ValuableDirector.instance));
            // The caps and ordering are changed only on the step that leaves the coroutine in
            // state 1, before its spawn loop reads them.
            if (!running || state != 1) return;
            // Each coroutine object is handled once, keyed by identity hash so overridden equality
            // can't merge two runs. The set is cleared past 32 entries, so a very old run could be
            // handled again, but only runs still alive take further steps.
            int key = RuntimeHelpers.GetHashCode(machine);
            if (Handled.Contains(key)) return;
            // The clear happens before the add, so the current run stays recorded.
            if (Handled.Count > 32) Handled.Clear();
            Handled.Add(key);
            if (_fMax == null || _fVolumes == null || _fValuables == null) return;
            int[] maxAmount = _fMax.GetValue(machine) as int[];
            List<ValuableVolume>[] volumes = _fVolumes.GetValue(machine) as List<ValuableVolume>[];
            List<PrefabRef>[] valuables = _fValuables.GetValue(machine) as List<PrefabRef>[];
            if (maxAmount == null || volumes == null || valuables == null) return;
            ValuableDirector vd = ValuableDirector.instance;
            // Broken entries leave this level's size lists up front.
            for (int i = 0; i < valuables.Length; i++)
                valuables[i]?.RemoveAll(r => r == null || Catalog.Get(r).Broken);

            // Spots of each size are ordered by a weighted random key: deeper,
            // vault, hidden and hazard rooms tend to come earlier.
            float gradient = Cfg.DepthGradient.Value;
            Modifier cur = MapState.IsCurrent(LevelGenerator.Instance) && Health.On(Feature.ModifierEffects)
                ? MapState.Modifier : Modifier.None;
            Modifier cur2 = MapState.IsCurrent(LevelGenerator.Instance) && Health.On(Feature.ModifierEffects) && Health.On(Feature.Wildcard)
                ? MapState.Modifier2 : Modifier.None;
            bool scavenger = cur == Modifier.ScavengerHunt || cur2 == Modifier.ScavengerHunt;
            bool crazyActive = CrazyGame.Any;
            bool themesActive = ThemedRooms.Active;
            int vaultSpots = 0;
            int[] vaultBySize = new int[7];
            // Only the first seven size lists are touched, matching the seven slots of
            // vaultBySize.
            for (int s = 0; s < volumes.Length && s < 7; ++s)
            {
                List<ValuableVolume> list = volumes[s];
                // A list with fewer than two spots has nothing to order, but its vault spots still
                // count toward the bonus.
                if (list == null || list.Count < 2)
                {
                    CountVault(list, s, vaultBySize, ref vaultSpots);
                    continue;
                }
                Dictionary<ValuableVolume, double> keys = new Dictionary<ValuableVolume, double>(list.Count);
                foreach (ValuableVolume v in list)
                {
                    if (v == null) continue;
                    Module mod = v.Module != null ? v.Module : v.GetComponentInParent<Module>();
                    double depth = MapState.DepthOf(mod);
                    double jitter = Freshness.SpotFactor(v);
                    double weight = (1.0 + gradient * 2.0 * depth) * jitter;
                    RoomTag tag = MapState.TagOf(mod);
                    if (tag == RoomTag.Vault) weight *= 8.0;
                    else if (tag == RoomTag.Hidden && s <= 1) weight *= 5.0;
                    else if (tag == RoomTag.Hazard) weight *= 2.0;
                    else if (tag == RoomTag.Quiet) weight *= 0.6;
                    // During a scavenger hunt, tiny and small spots in hidden
                    // rooms or next to a switch prop come first.
                    if (scavenger && s <= 1 && (tag == RoomTag.Hidden || v.GetComponentInParent<ValuablePropSwitch>() != null))
                        weight *= 25.0;
                    // Exponential-race key: -ln(u)/weight sorted ascending is a weighted shuffle,
                    // so a spot with weight 8 tends to come earlier than one with weight 1 but is
                    // never guaranteed first. The 1e-12 floor keeps a zero draw from giving an
                    // infinite key.
                    keys[v] = -Math.Log(Math.Max(1e-12, _rng.Next01())) / weight;
                }
                list.RemoveAll(v => v == null);
                // Every non-null spot has a key by now; the nulls are removed first, so the lookup
                // inside the comparison cannot miss.
                list.Sort((a, b) => keys[a].CompareTo(keys[b]));
                // Themed rooms' matching spots go to the front of this size's
                // list, so their picks happen while the budget still allows them.
                if (themesActive) Health.Run(Feature.Themes, () => ThemeOrder(list, s));
                if (crazyActive) CrazyGame.Order(list, s);
                CountVault(list, s, vaultBySize, ref vaultSpots);
            }
            if (vd == null || Acc.TotalMaxAmount == null) return;
            int total = Acc.TotalMaxAmount((object)vd);
            float value = Acc.TotalMaxValue != null ? Acc.TotalMaxValue((object)vd) : 0f;
            string applied = "";
            float sprawl = MapState.IsCurrent(LevelGenerator.Instance) ? MapState.SprawlFactor : 1f;
            // The 1.01 threshold skips scaling for layouts that are barely larger. CeilToInt
            // rounds each cap up, so a cap of 5 at x1.1 becomes 6.
            if (sprawl > 1.01f)
            {
                // Bigger layouts scale the caps, the total and the value target alike.
                for (int i = 0; i < maxAmount.Length; i++)
                    maxAmount[i] = Mathf.CeilToInt(maxAmount[i] * sprawl);
                total = Mathf.CeilToInt(total * sprawl);
                value *= sprawl;
                applied += string.Format(" sprawl x{0:0.00}", sprawl);
            }
            // Vault rooms add up to six items on the sizes their spots have,
            // with matching value.
            if (vaultSpots > 0)
            {
                // Example: 9 vault spots give extra = 6. A size with 2 vault spots gains 2 on its
                // cap, and the total grows by only 6 even if the sizes' gains add up to more.
                int extra = Mathf.Min(6, vaultSpots);
                for (int s = 0; s < maxAmount.Length && s < 7; ++s)
                    maxAmount[s] += Mathf.Min(vaultBySize[s], extra);
                total += extra;
                // The value target appears to be kept in thousands: 6 extra items with an average
                // of 2000 add 6 * 2000 * 0.0015 = 18, weighted at 1.5 times the average.
                value += extra * AverageValue(valuables) * 0.0015f;
                applied += string.Format(" vault +{0}", extra);
            }
            // Both modifiers are applied in turn, each starting from the caps the one before it
            // left. If one fails, its feature falls back to the unchanged total and value.
            foreach (Modifier mod in new[] { cur, cur2 })
            {
                if (mod == Modifier.None) continue;
                (int total, float value, string note) res = Health.Run(Feature.ModifierEffects, () => ModifierAmounts(mod, maxAmount, volumes, valuables, total, value), (total, value, ""));
                total = res.total; value = res.value; applied += res.note;
            }
            // The wildcard bonus is clamped to between x1 and x2 and applies only when a second
            // modifier is present.
            if (cur2 != Modifier.None)
            {
                float wb = Mathf.Clamp(Cfg.WildcardBonus.Value, 1f, 2f);
                for (int i = 0; i < maxAmount.Length; i++)
                    maxAmount[i] = Mathf.CeilToInt(maxAmount[i] * wb);
                total = Mathf.CeilToInt(total * wb);
                value *= wb;
                applied += string.Format(" wildcard bonus x{0:0.00}", wb);
            }
            if (crazyActive)
            {
                var r = CrazyGame.Bonus(maxAmount, volumes, valuables, total, value);
                total = r.total; value = r.value; applied += r.note;
            }
            if (themesActive)
            {
                (int total, float value, string note) r = Health.Run(Feature.Themes, () => JunkBonus(maxAmount, volumes, valuables, total, value), (total, value, ""));
                total = r.total; value = r.value; applied += r.note;
            }
            Acc.TotalMaxAmount((object)vd) = total;
            if (Acc.TotalMaxValue != null) Acc.TotalMaxValue((object)vd) = value;
            // The per-mod source cap in Pick is a share of this total. The floor of 4 keeps that
            // cap meaningful on tiny levels.
            _expectedTotal = Mathf.Max(4, total);
            LootBudget.Arm(vd);
            if (Cfg.DebugLogging.Value || applied.Length > 0)
                Plugin.Log.LogInfo(string.Format("[valuables] up to {0} valuables, value budget {1:0.0}k{2}.", total, value, applied));
        }

        // Puts one size's on-theme spots first, untagged spots next and
        // off-theme spots last, each group in its drawn order.
        private static void ThemeOrder(List<ValuableVolume> list, int size)
        {
            var on = new List<ValuableVolume>();
            var off = new List<ValuableVolume>();
            var other = new List<ValuableVolume>(list.Count);
            foreach (ValuableVolume v in list)
            {
                LootTheme th = ThemedRooms.Of(v.Module != null ? v.Module : v.GetComponentInParent<Module>());
                if (th == LootTheme.None) { other.Add(v); continue; }
                if (ThemedRooms.OnTheme(th, size)) on.Add(v); else off.Add(v);
            }
            // With no themed spot on this list, the drawn order stays untouched.
            if (on.Count == 0 && off.Count == 0) return;
            list.Clear(); list.AddRange(on); list.AddRange(other); list.AddRange(off);
        }

        // Per-modifier scaling of the count caps, total and value target.
        private static (int total, float value, string note) ModifierAmounts(Modifier mod, int[] maxAmount, List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int total, float value)
        {
            switch (mod)
            {
                case Modifier.GoldRush:
                    {
                        for (int i = 0; i < maxAmount.Length; i++)
                            maxAmount[i] = Mathf.Max(maxAmount[i] > 0 ? 1 : 0, Mathf.CeilToInt(maxAmount[i] * 0.7f));
                        return (Mathf.Max(4, Mathf.CeilToInt(total * 0.7f)), value, " gold rush x0.7 count");
                    }
                case Modifier.Crowded:
                    {
                        for (int i = 0; i < maxAmount.Length; i++)
                            maxAmount[i] = Mathf.CeilToInt(maxAmount[i] * 1.3f);
                        return (Mathf.CeilToInt(total * 1.3f), value * 1.3f, " crowded x1.3 loot");
                    }
                case Modifier.ScavengerHunt:
                    {
                        int small = (volumes.Length > 0 && volumes[0] != null ? volumes[0].Count : 0)
                            + (volumes.Length > 1 && volumes[1] != null ? volumes[1].Count : 0);
                        // Extra tiny and small slots equal the spare spots beyond the current
                        // caps, at most 12. Example: 20 spots against caps of 5 and 6 gives 9.
                        int extra = Mathf.Min(12, Mathf.Max(0, small - maxAmount[0] - maxAmount[1]));
                        if (extra <= 0) return (total, value, " scavenger: no spare tiny spots");
                        // Tiny spots are filled first, up to the tiny size's spare count, and the
                        // rest go to small. Index 1 is read without a length check, so this
                        // assumes at least two sizes.
                        int toSmall = Mathf.Min(extra, volumes[0] != null ? Mathf.Max(0, volumes[0].Count - maxAmount[0]) : 0);
                        maxAmount[0] += toSmall;
                        maxAmount[1] += extra - toSmall;
                        float avg = AverageValue(new List<PrefabRef>[] { valuables[0], valuables.Length > 1 ? valuables[1] : null });
                        return (total + extra, value + extra * avg * 0.001f, string.Format(" scavenger +{0} tiny", extra));
                    }
            }
            return (total, value, "");
        }

        // Junk rooms: the tiny and small caps rise by one per junk-room spot,
        // at most eight per level.
        private static (int total, float value, string note) JunkBonus(int[] maxAmount, List<ValuableVolume>[] volumes, List<PrefabRef>[] valuables, int total, float value)
        {
            int extra = 0;
            for (int i = 0; i <= 1 && i < volumes.Length; ++i)
            {
                if (volumes[i] == null) continue;
                int n = 0;
                foreach (ValuableVolume v in volumes[i])
                    if (ThemedRooms.Of(v.Module != null ? v.Module : v.GetComponentInParent<Module>()) == LootTheme.JunkRoom) n++;
                // The 8-per-level limit is shared across both sizes, so small gets only what tiny
                // left.
                n = Mathf.Min(n, 8 - extra);
                if (n > 0) { maxAmount[i] += n; extra += n; }
            }
            if (extra == 0) return (total, value, "");
            float avg = AverageValue(new List<PrefabRef>[] { valuables[0], valuables.Length > 1 ? valuables[1] : null });
            return (total + extra, value + extra * avg * 0.0008f, string.Format(" junk room +{0}", extra));
        }

        private static void CountVault(List<ValuableVolume> list, int s, int[] bySize, ref int total)
        {
            if (list == null) return;
            foreach (ValuableVolume v in list)
                if (v != null && MapState.TagOf(v.Module != null ? v.Module : v.GetComponentInParent<Module>()) == RoomTag.Vault) { bySize[s]++; total++; }
        }

        // Mean value of the checked, working entries; 2000 when none is known.
        private static float AverageValue(List<PrefabRef>[] lists)
        {
            double sum = 0.0;
            int count = 0;
            foreach (List<PrefabRef> lst in lists)
            {
                if (lst == null) continue;
                foreach (PrefabRef r in lst)
                {
                    CatalogEntry e = Catalog.Get(r);
                    if (e.Checked && !e.Broken) { sum += e.AvgValue; count++; }
                }
            }
            // The 2000 fallback keeps the value bonuses nonzero when no entry has been checked
            // yet.
            if (count <= 0) return 2000f;
            return (float)(sum / count);
        }

        // With balancing off, the vanilla pick stays unless it is broken, then
        // the first working entry of the size's list replaces it. With
        // balancing on, a weighted pick replaces it.
        internal static bool BeforeSpawn(ValuableDirector vd, ref PrefabRef valuable, ValuableVolume volume)
        {
            int size = volume != null ? Acc.SizeIndex(volume.VolumeType) : -1;
            if (size < 0) return true;
            List<PrefabRef> lst = Acc.DirectorValuables(vd, size);
            // The first spawn of a level triggers the catalog check. Earlier entry lists may still
            // hold unchecked entries, which Pick leaves at neutral weight.
            if (!_checkedThisLevel)
            {
                _checkedThisLevel = true; // checked once per level, on the first spawn
                CheckAll(vd);
            }
            CatalogEntry vanilla = valuable != null ? Catalog.Get(valuable) : null;
            if (lst == null || lst.Count == 0)
                return vanilla != null && !vanilla.Broken; // nothing fits this size, vanilla behavior
            Module mod = volume.Module != null ? volume.Module : volume.GetComponentInParent<Module>();
            double depth = MapState.DepthOf(mod);
            RoomTag tag = MapState.TagOf(mod);
            if (!Cfg.ValuableBalancing.Value)
            {
                if (vanilla != null && !vanilla.Broken) return true;
                PrefabRef fallback = lst.Find(r => r != null && !Catalog.Get(r).Broken);
                if (fallback == null) return false;
                valuable = fallback;
                return true;
            }
            LootTheme rt = ThemedRooms.Active ? ThemedRooms.Of(mod) : LootTheme.None;
            bool td = MapState.Has(Modifier.GoldRush) && MapState.IsCurrent(LevelGenerator.Instance) && Health.On(Feature.ModifierEffects);
            PrefabRef pick = CrazyGame.Any ? CrazyGame.Pick(lst, volume, mod) : null;
            if (pick != null) { valuable = pick; return true; }
            // The draw is tried three ways: first with the per-mod caps, then without them, then
            // also without themes and gold rush. A spawn is dropped only when all three give
            // nothing.
            PrefabRef chosen = Pick(lst, depth, tag, true, rt, td)
                ?? Pick(lst, depth, tag, false, rt, td)
                ?? Pick(lst, depth, tag, false); // last resort, theme and GR rules off
            if (chosen == null) return false;
            valuable = chosen;
            return true;
        }

        internal static void AfterSpawn(ValuableObject obj, PrefabRef valuable, ValuableVolume volume)
        {
            if (obj == null || valuable == null) return;
            CatalogEntry ce = Catalog.Get(valuable);
            PerSource.TryGetValue(ce.Source, out int c);
            PerSource[ce.Source] = c + 1;
            Placed.Add((obj, volume));
            if (CrazyGame.Any) CrazyGame.Spawned(obj, volume);
            if (volume != null)
            {
                Clutter.OnPlaced(volume.transform.position);
                Freshness.SpotUsed(volume);
            }
        }

        // Checks every entry of the director's size lists and removes the
        // missing and broken ones before anything spawns from them.
        private static void CheckAll(ValuableDirector vd)
        {
            int removed = 0;
            for (int s = 0; s < 7; ++s)
            {
                List<PrefabRef> lst = Acc.DirectorValuables(vd, s);
                if (lst == null) continue;
                foreach (PrefabRef r in lst)
                    if (r != null) { CatalogEntry e = Catalog.Get(r); Catalog.Check(r, e, s); }
                removed += lst.RemoveAll(r => r == null || Catalog.Get(r).Broken);
            }
            if (removed > 0)
                Plugin.Log.LogInfo($"[valuables] {removed} broken valuable entr{(removed == 1 ? "y" : "ies")} left out of this level.");
        }

        // Weighted draw over the size's list: each entry's value relative to
        // the list's median, raised to a power set by depth and room tag.
        // Per-mod caps, gold rush and room themes can rule entries out.
        private static PrefabRef Pick(List<PrefabRef> list, double depth, RoomTag tag, bool capSources, LootTheme theme = LootTheme.None, bool goldRush = false)
        {
            Values.Clear();
            Frag.Clear();
            foreach (PrefabRef r in list)
            {
                CatalogEntry e = Catalog.Get(r);
                if (e.Broken || !e.Checked || e.AvgValue <= 0f) continue;
                Values.Add(e.AvgValue);
                Frag.Add(e.Fragility);
            }
            float median = 0f, high = 0f, low = float.MaxValue, fragHigh = 0f;
            if (Values.Count > 0)
            {
                Values.Sort();
                // Fragility is sorted on its own, so fragHigh is the median fragility and need not
                // belong to the same entry as the median value.
                Frag.Sort();
                median = Values[Values.Count / 2];
                // The 60th and 40th percentiles need at least three values; fewer fall back to the
                // median. Example: with 10 values, high is Values[6] and low is Values[3].
                high = Values.Count >= 3 ? Values[(int)(Values.Count * 0.6)] : median;
                low = Values.Count >= 3 ? Values[Mathf.Max(0, (int)(Values.Count * 0.4) - 1)] : median;
                fragHigh = Frag[Frag.Count / 2];
            }
            double centered = depth - 0.5;
            // Depth 0.5 is neutral. Deeper spots with a positive gradient get pow > 0 and favour
            // entries above the median, and shallow spots favour cheaper ones.
            double pow = Cfg.DepthGradient.Value * centered * 1.2;
            if (tag == RoomTag.Vault) pow += 0.8; // vault rooms lean to pricier picks
            // Example: a share of 0.25 with 40 expected items caps each non-vanilla source at 10
            // spawns. The minimum cap is 2.
            int srcCap = Mathf.Max(2, Mathf.CeilToInt(Cfg.MaxSharePerMod.Value * _expectedTotal));
            W.Clear();
            foreach (PrefabRef r in list)
            {
                CatalogEntry e = Catalog.Get(r);
                double w = 1.0;
                if (e.Broken) { w = 0.0; }
                else
                {
                    // Entries without a known value keep the neutral weight.
                    if (median > 0f && e.Checked && e.AvgValue > 0f)
                    {
                        // The ratio has a 0.05 floor, so a negative pow cannot blow up the weight
                        // of near-worthless entries.
                        double ratio = Math.Max(0.05, e.AvgValue / median);
                        w *= Math.Pow(ratio, pow);
                        // Fine china is something you break. Mild either way.
                        if (tag == RoomTag.Hazard) w *= (1.0 + Mathf.Clamp(e.Fragility, 0f, 100f) / 100.0)
                            * Math.Pow(ratio, 0.4);
                    }
                    if (capSources && e.Source != "vanilla" && PerSource.TryGetValue(e.Source, out int c) && c >= srcCap)
                        w = 0.0;
                    if (w > 0.0 && e.Checked && e.AvgValue > 0f)
                    {
                        // Under gold rush, only entries at or above the 60th percentile stay
                        // eligible.
                        if (goldRush && e.AvgValue < high) w = 0.0;
                        switch (theme)
                        {
                            case LootTheme.FragileGallery:
                                if (e.AvgValue < median || e.Fragility < fragHigh) w = 0.0;
                                else w *= 1.0 + Mathf.Clamp(e.Fragility, 0f, 100f) / 50.0;
                                break;
                            case LootTheme.JunkRoom:
                                if (e.AvgValue > low) w = 0.0;
                                break;
                        }
                    }
                }
                W.Add(w);
            }
            // A negative index means every weight was zero, so the caller tries the next, looser
            // draw.
            int idx = _rng.PickWeighted(W);
            return idx < 0 ? null : list[idx];
        }

        internal static string SourceSummary()
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in PerSource) parts.Add(kv.Key + " " + kv.Value);
            return string.Join(", ", parts);
        }
    }

    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class SetupHostPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() { return Health.Patchable(Feature.Valuables); }
        [HarmonyPrefix]
        private static void Prefix()
        {
            try
            {
                if (!ValuableBalancer.Active) return;
                LevelGenerator lg = LevelGenerator.Instance;
                if (lg != null) MapState.Ensure(lg);
                Health.Run(Feature.Valuables, Catalog.Refresh);
                if (ThemedRooms.Active && lg != null && lg.Level != null)
                    Health.Run(Feature.Themes, () => ThemedRooms.Resolve(lg.Level));
                if (lg != null && lg.Level != null) CrazyGame.Resolve(lg.Level);
                if (Clutter.On) Health.Run(Feature.Clutter, Clutter.BuildZones);
                if (Cfg.AddSpawnVolumes.Value && lg != null && lg.Level != null)
                    Health.Run(Feature.SpawnSpots, () => VolumeSupply.Run(lg.Level));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Valuables] before setup: " + e.Message); }
        }
    }

    // Tracks the spawn phase on every step of the setup coroutine and applies
    // the spot ordering and cap changes once per run.
    [HarmonyPatch]
    internal static class SetupHostStepPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            var setup = AccessTools.Method(typeof(ValuableDirector), "SetupHost");
            return setup == null ? null : AccessTools.EnumeratorMoveNext(setup);
        }
        [HarmonyPrepare]
        private static bool Prepare() { return Health.Patchable(Feature.Valuables) && TargetMethod() != null; }
        [HarmonyPostfix]
        private static void Postfix(object __instance, bool __result)
        {
            if (!ValuableBalancer.Active || !Health.On(Feature.Valuables))
            {
                // Clearing the flag stops a stale phase from letting the spawn patches act after
                // the feature is turned off or fails.
                ValuableBalancer.InSpawnPhase = false;
                return;
            }
            if (!Health.Run(Feature.Valuables, () => ValuableBalancer.AfterSetupStep(__instance, __result)))
                ValuableBalancer.InSpawnPhase = false;
        }
    }

    [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
    internal static class SpawnValuablePatch
    {
        [HarmonyPrepare]
        private static bool Prepare() { return Health.Patchable(Feature.Valuables); }
        [HarmonyPrefix]
        private static void Prefix(ValuableDirector __instance, ref PrefabRef _valuable, ref ValuableVolume _volume)
        {
            if (!ValuableBalancer.InSpawnPhase || !ValuableBalancer.Active) return;
            ValuableVolume vol = _volume; // ref parameters can't be captured by the lambdas below
            PrefabRef val = _valuable;
            if (Clutter.On && vol != null)
            {
                ValuableVolume swapped = Health.Run(Feature.Clutter, () =>
                {
                    int size = Acc.SizeIndex(vol.VolumeType);
                    if (size < 0 || Clutter.SpotOk(vol, size, out string reason)) return vol;
                    ValuableVolume alt = Clutter.Alternative(__instance, vol, size);
                    if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[clutter] spawn spot {reason}: " + (alt != null ? "moved to another spot" : "kept; the cleanup pass handles it") + ".");
                    if (alt == null) { Clutter.PreSkipped++; return vol; }
                    Clutter.PreSwapped++;
                    return alt;
                }, vol);
                if (swapped != null) vol = swapped;
            }
            // The volume may have been swapped above. The pick is made for the final spot, and the
            // original pick is kept if the balancer fails.
            PrefabRef b = Health.Run(Feature.Valuables, () => { PrefabRef r = val; ValuableBalancer.BeforeSpawn(__instance, ref r, vol); return r; }, val);
            _volume = vol;
            if (b != null) _valuable = b;
            LootBudget.Before(__instance);
        }
        [HarmonyPostfix]
        private static void Postfix(ValuableDirector __instance, ValuableObject __result, PrefabRef _valuable, ValuableVolume _volume)
        {
            if (!ValuableBalancer.InSpawnPhase || __result == null) return;
            Health.Run(Feature.Valuables, () => ValuableBalancer.AfterSpawn(__result, _valuable, _volume));
            Health.Run(Feature.Valuables, () => LootBudget.After(__instance, __result, _valuable, _volume != null ? Acc.SizeIndex(_volume.VolumeType) : -1));
        }
    }
}
