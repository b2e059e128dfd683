/*
 * Steers valuable spawning for one level. While the setup routine runs, AfterSetupStep reads its
 * hidden fields by reflection, reorders each size's spot list by a weighted random key, and leaves
 * the lists in _pending. The first in-window BeforeSpawn of a level checks every catalog entry,
 * drops broken ones and runs ApplyAmounts, which rewrites the per-size amounts, total and value
 * budget. Every BeforeSpawn then replaces the game's pick with a weighted one. AfterSpawn records
 * placements and per-source counts, and those counts feed Pick's source cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace InterestingLevels
{
    internal static partial class ValuableBalancer
    {
        /// <summary>The game's own spawn code is running right now (see the prefixes that set this);
        /// SpawnValuable calls from anywhere else are never touched.</summary>
        internal static bool InSpawnPhase;

        /// <summary>
        /// Makes the catalog check and amount rewrite run once per level, on the first spawn that
        /// reaches BeforeSpawn's balancing path.
        /// </summary>
        private static bool _checkedThisLevel;

        /// <summary>Valuables placed this level (for clutter cleanup).</summary>
        internal static IReadOnlyList<(ValuableObject obj, ValuableVolume vol)> PlacedThisLevel => Placed;
        /// <summary>
        /// Spawn count per catalog source this level; Pick reads it to stop non-vanilla sources
        /// past their cap.
        /// </summary>
        private static readonly Dictionary<string, int> PerSource = new();
        private static readonly List<(ValuableObject, ValuableVolume)> Placed = new();
        /// <summary>
        /// Identity hashes of setup machines whose state-1 step was already handled; once it holds
        /// more than 32 entries it is emptied before the next add.
        /// </summary>
        private static readonly HashSet<int> Handled = new();

        internal static void BeginLevel(int seed)
        {
            InSpawnPhase = false;
            _checkedThisLevel = false;
            PerSource.Clear();
            Placed.Clear();
            _pending = null;
            // The level seed is XORed with a fixed constant to seed this class's own stream, so
            // picks and spot keys repeat for the same seed.
            _rng = new Planning.Rng(seed ^ 0x5BD1E995);
            LootBudget.BeginLevel();
        }

        /// <summary>
        /// True only for the host or a singleplayer game, in a normal level and not the arena, with
        /// the plugin enabled.
        /// </summary>
        internal static bool Active =>
            Cfg.Enabled.Value && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena();

        // ----- pacing: shuffled order + extra spots -----
        /// <summary>Reflected once: the state-machine holder's hidden fields (null if the
        /// game's structure changed).</summary>
        private static bool _fieldsResolved;
        private static FieldInfo _fState, _fMax, _fVolumes, _fValuables, _fChance;

        /// <summary>
        /// Scans the fields once per session; the boolean reflects only the state field, because
        /// state tracking needs nothing else.
        /// </summary>
        private static bool ResolveFields(Type t)
        {
            if (_fieldsResolved) return _fState != null;
            _fieldsResolved = true;
            foreach (var f in AccessTools.GetDeclaredFields(t))
            {
                // Fields are matched by name: the state field exactly, the routine's locals by
                // their angle-bracket prefix.
                if (f.Name == "<>1__state") _fState = f;
                else if (f.Name.StartsWith("<_maxAmount>")) _fMax = f;
                else if (f.Name.StartsWith("<_volumes>")) _fVolumes = f;
                else if (f.Name.StartsWith("<_valuables>")) _fValuables = f;
                else if (f.Name.StartsWith("<_chance>")) _fChance = f;
            }
            // Missing list or amount fields only switch off reordering and amount rewriting; the
            // state check below still gates spawning.
            if (_fState == null || _fMax == null || _fVolumes == null || _fValuables == null)
                Plugin.Log.LogInfo("[valuables] the game's valuable setup changed: spot ordering and extra loot are off (balanced picks still work).");
            return _fState != null;
        }

        /// <summary>
        /// Hand-off from AfterSetupStep to ApplyAmounts. Max, Volumes and Valuables are the
        /// machine's own arrays, so writing into Max changes the amounts the game then uses.
        /// </summary>
        private sealed class Pending
        {
            public int[] Max;
            public int[] Chance;
            public int[] VaultBySize;
            public List<ValuableVolume>[] Volumes;
            public List<PrefabRef>[] Valuables;
            public Planning.Modifier Modifier;
            public Planning.Modifier Modifier2;
            public bool Crazy;
            public bool Themes;
        }
        private static Pending _pending;

        /// <summary>Called after each step of the game's setup routine with its hidden state: state 1
        /// ended -> choose spots and rewrite the amounts (before state 2 uses them); state 2 done -> a
        /// new pass may follow (the game reruns it when a later step empties a type).</summary>
        internal static void AfterSetupStep(object machine, bool running)
        {
            if (!ResolveFields(machine.GetType())) return;
            int state = (int)_fState.GetValue(machine);
            bool had = InSpawnPhase;
            // The window is open only while MoveNext returned true and the routine sits in state 1
            // or 2.
            InSpawnPhase = running && state is 1 or 2;
            // On the step that closes the window, the loot budget report is written once.
            if (had && !InSpawnPhase) Health.Run(Feature.Valuables, () => LootBudget.Report(ValuableDirector.instance));
            if (!running || state != 1) return;
            // RuntimeHelpers.GetHashCode gives an identity hash, so the same machine object is
            // processed at most once while its key stays in Handled.
            int key = RuntimeHelpers.GetHashCode(machine);
            if (Handled.Contains(key)) return;
            if (Handled.Count > 32) Handled.Clear();
            Handled.Add(key);
            if (_fMax == null || _fVolumes == null || _fValuables == null) return;
            var max = _fMax.GetValue(machine) as int[];
            var volumes = _fVolumes.GetValue(machine) as List<ValuableVolume>[];
            var valuables = _fValuables.GetValue(machine) as List<PrefabRef>[];
            if (max == null || volumes == null || valuables == null) return;
            var vd = ValuableDirector.instance;

            // nulls out, gradient weights
            for (int s = 0; s < valuables.Length; s++) valuables[s]?.RemoveAll(r => r == null || Catalog.Get(r).Broken);
            float gradient = Cfg.DepthGradient.Value;
            LevelGenerator lg = LevelGenerator.Instance;
            // Modifiers count only when map state belongs to the current generator and modifier
            // effects are healthy; the second one also needs the wildcard feature.
            bool cur = MapState.IsCurrent(lg) && Health.On(Feature.ModifierEffects);
            var mod1 = cur ? MapState.Modifier : Planning.Modifier.None;
            var mod2 = cur && Health.On(Feature.Wildcard) ? MapState.Modifier2 : Planning.Modifier.None;
            bool hunt = mod1 == Planning.Modifier.ScavengerHunt || mod2 == Planning.Modifier.ScavengerHunt;
            bool crazy = CrazyGame.Any, themes = ThemedRooms.Active;
            int vaultTotal = 0;
            var vaultBy = new int[Planning.LootMath.Sizes];
            for (int s = 0; s < volumes.Length && s < Planning.LootMath.Sizes; s++)
            {
                var list = volumes[s];
                // A list with fewer than two spots has nothing to reorder, but its vault spots are
                // still counted.
                if (list == null || list.Count < 2) { CountVault(list, s, vaultBy, ref vaultTotal); continue; }
                var keys = new Dictionary<ValuableVolume, double>(list.Count);
                foreach (var v in list)
                {
                    if (v == null) continue;
                    Module mm = v.Module != null ? v.Module : v.GetComponentInParent<Module>();
                    // Example: gradient 0.5, depth 0.4 and freshness 1 give 1 + 0.5·2·0.4 = 1.4;
                    // in a vault room this becomes 11.2.
                    double wgt = (1 + gradient * 2.0 * MapState.DepthOf(mm)) * Freshness.SpotFactor(v);
                    switch (MapState.TagOf(mm))
                    {
                        case Planning.RoomTag.Vault: wgt *= 8.0; break;
                        // The hidden-room boost applies only to size indexes 0 and 1.
                        case Planning.RoomTag.Hidden: if (s <= 1) wgt *= 5.0; break;
                        case Planning.RoomTag.Hazard: wgt *= 2.0; break;
                        case Planning.RoomTag.Quiet: wgt *= 0.6; break;
                    }
                    // The factor stacks with the tag factor, so a small spot in a hidden room
                    // during a scavenger hunt weighs 5·25 = 125 times its base.
                    if (hunt && s <= 1 && (MapState.TagOf(mm) == Planning.RoomTag.Hidden || v.GetComponentInParent<ValuablePropSwitch>() != null)) wgt *= 25.0;
                    // Efraimidis-Spirakis: smaller key = earlier pick = worked first
                    keys[v] = -Math.Log(Math.Max(1e-12, _rng.Next01())) / wgt;
                }
                // Nulls must go before sorting, because the comparer looks up every element in
                // keys and keys has no null entries.
                list.RemoveAll(v => v == null);
                list.Sort((a, b) => keys[a].CompareTo(keys[b]));
                // Themes and crazy mode reorder after the weighted sort, and crazy mode runs last.
                if (themes) Health.Run(Feature.Themes, () => ThemeOrder(list, s));
                if (crazy) CrazyGame.Order(list, s);
                // Vault spots are counted after reordering; the order does not affect the count.
                CountVault(list, s, vaultBy, ref vaultTotal);
            }

            // Hand the chosen spots + lists to the balanced-amount step (same moment, same machine).
            if (vd == null || Acc.TotalMaxAmount == null) return;
            _pending = new Pending
            {
                Max = max, Volumes = volumes, Valuables = valuables,
                Chance = _fChance != null ? _fChance.GetValue(machine) as int[] : null,
                VaultBySize = vaultBy, Modifier = mod1, Modifier2 = mod2, Crazy = crazy, Themes = themes
            };
        }

        /// <summary>Recompute the per-size request amounts: the game's own volume-count-based estimate
        /// plus compensation for spot-gating and doomed rolls, within the expected-value budget line
        /// and a hard cap. Everything pluggable is wrapped; any failure keeps the game's original amounts.</summary>
        private static void ApplyAmounts(ValuableDirector vd)
        {
            // The hand-off is consumed once; _pending is cleared even when the checks below return
            // early.
            var p = _pending;
            _pending = null;
            if (p == null || vd == null || Acc.TotalMaxAmount == null || Acc.TotalMaxValue == null) return;
            int[] max = p.Max;
            var volumes = p.Volumes; var valuables = p.Valuables;
            var settings = LootSettingsNow();
            // The game's total and value budget are read here before they are overwritten at the
            // end.
            int target = Acc.TotalMaxAmount(vd);
            float budget = Acc.TotalMaxValue(vd);
            var spots = new int[Planning.LootMath.Sizes];
            var types = new int[Planning.LootMath.Sizes];
            var mean = new double[Planning.LootMath.Sizes];
            float rpgScale = LootBudget.RpgMultiplier;
            for (int s = 0; s < Planning.LootMath.Sizes; s++)
            {
                spots[s] = s < max.Length ? max[s] : 0;
                types[s] = s < volumes.Length && volumes[s] != null ? volumes[s].Count : 0;
                // the level's own mechanic scaled valuable values into the pools (the key card is x6);
                // the demand math has to know, or the compensation and the cap calibrate to vanilla values
                var pool = s < valuables.Length ? valuables[s] : null;
                // Means are in thousands and include the level's value scaling. For example, a
                // pool mean of 3000 with a 1.5 multiplier gives 4.5.
                mean[s] = pool != null && pool.Count > 0 ? LootBudget.MeanFinal(pool) * rpgScale * 0.001 : 0d;
                // If MeanFinal yields nothing positive, the plain catalog average is used instead,
                // which itself falls back to 2000.
                if (pool != null && pool.Count > 0 && mean[s] <= 0) mean[s] = AverageValue(new[] { pool }) * rpgScale * 0.001;
            }
            // The default chance table is used when the machine's field is missing or shorter than
            // the size count.
            var chance = p.Chance != null && p.Chance.Length >= Planning.LootMath.Sizes ? p.Chance : DefaultChance;
            var vanilla = Planning.LootMath.VanillaEstimate(spots, chance, mean, types, budget, target, MapState.Seed, 48);
            var asks = new List<Planning.LootAsk>();
            var lg = LevelGenerator.Instance;
            float sprawl = MapState.IsCurrent(lg) ? MapState.SprawlFactor : 1f;
            // Only sprawl above 1.01 asks for extra loot, and the ask is the excess: a factor of
            // 1.25 asks 0.25.
            if (sprawl > 1.01f) asks.Add(new Planning.LootAsk("bigger map", sprawl - 1f));
            if (p.VaultBySize.Sum() > 0) asks.Add(new Planning.LootAsk("vault", Planning.LootMath.VaultAsk(p.VaultBySize, settings.VaultBonus)));
            // Each modifier slot adds its own ask, so the same modifier in both slots asks twice.
            foreach (var m in new[] { p.Modifier, p.Modifier2 })
            {
                if (m == Planning.Modifier.Crowded) asks.Add(new Planning.LootAsk("crowded", 0.30));
                else if (m == Planning.Modifier.ScavengerHunt) asks.Add(new Planning.LootAsk("scavenger hunt", ScavengerAsk(max, volumes, settings.ScavengerMax)));
            }
            // The wildcard bonus applies only when a second modifier exists; a setting of 1.2 asks
            // 0.2.
            if (p.Modifier2 != Planning.Modifier.None && settings.WildcardBonus > 1.001) asks.Add(new Planning.LootAsk("wildcard bonus", settings.WildcardBonus - 1.0));
            if (p.Crazy) asks.AddRange(CrazyGame.Asks(volumes));
            if (p.Themes)
            {
                // JunkAsk returns null when there are no junk-room spots, and Health.Run falls
                // back to null on failure; either way nothing is added.
                var junk = Health.Run<int[]>(Feature.Themes, () => JunkAsk(volumes, settings.JunkMax), null);
                if (junk != null) asks.Add(new Planning.LootAsk("junk room", junk));
            }
            bool goldRush = p.Modifier == Planning.Modifier.GoldRush || p.Modifier2 == Planning.Modifier.GoldRush;
            // The expected room count comes from the plan when map state is current, else from the
            // generator's module amount, else 0.
            int expected = MapState.IsCurrent(lg) && MapState.Plan != null ? MapState.Plan.RoomCount
                : lg != null && Acc.ModuleAmount != null ? Acc.ModuleAmount(lg) : 0;
            var result = Planning.LootMath.Amounts(spots, target, budget, vanilla.Count, vanilla.ValueK, vanilla.Share, mean, asks, settings, expected, goldRush);
            // This writes into the machine's own amount array, which the game reads when spawning
            // continues.
            for (int s = 0; s < max.Length && s < Planning.LootMath.Sizes; s++) max[s] = result.Max[s];
            Acc.TotalMaxAmount(vd) = result.Total;
            Acc.TotalMaxValue(vd) = result.Budget;
            // The cap feeds Pick's per-source limit and never drops below 4.
            _expectedTotal = Mathf.Max(4, result.Cap);
            LootBudget.Arm(vd, result);
            // Logged whenever debug logging is on, any grant is non-zero, or gold rush is active.
            if (Cfg.DebugLogging.Value || result.Grants.Any(g => g.Granted != 0) || goldRush)
                Plugin.Log.LogInfo("[valuables] " + result.Describe() + ".");
        }

        /// <summary>
        /// Config values are clamped here: cap factor 1 to 3, compensation 0 to 1, wildcard bonus 1
        /// to 2.
        /// </summary>
        internal static Planning.LootSettings LootSettingsNow() => new()
        {
            CapFactor = Mathf.Clamp(Cfg.ValuableCap.Value, 1f, 3f),
            CompensationLimit = Mathf.Clamp(Cfg.CompensationLimit.Value, 0f, 1f),
            FloorPerRoom = Cfg.MinValuablesPerRoom.Value,
            GoldRushFloorPerRoom = Cfg.GoldRushFloorPerRoom.Value,
            WildcardBonus = Mathf.Clamp(Cfg.WildcardBonus.Value, 1f, 2f),
            VaultBonus = 6,
            ScavengerMax = 12,
            JunkMax = 8,
        };

        /// <summary>
        /// A three-way partition that keeps the order within each group: on-theme spots first,
        /// unthemed next, off-theme last. The list is left untouched when no spot is themed.
        /// </summary>
        private static void ThemeOrder(List<ValuableVolume> list, int size)
        {
            var prio = new List<ValuableVolume>();
            var low = new List<ValuableVolume>();
            var other = new List<ValuableVolume>(list.Count);
            foreach (var v in list)
            {
                Planning.LootTheme t = ThemedRooms.Of(v.Module != null ? v.Module : v.GetComponentInParent<Module>());
                if (t == Planning.LootTheme.None) other.Add(v);
                else if (ThemedRooms.OnTheme(t, size)) prio.Add(v);
                else low.Add(v);
            }
            if (prio.Count == 0 && low.Count == 0) return;
            list.Clear();
            list.AddRange(prio);
            list.AddRange(other);
            list.AddRange(low);
        }

        /// <summary>The unused small and medium spots, up to the given limit.</summary>
        private static int[] ScavengerAsk(int[] maxAmount, List<ValuableVolume>[] volumes, int most)
        {
            var extra = new int[Planning.LootMath.Sizes];
            int left = most;
            for (int s = 0; s <= 1 && s < volumes.Length; s++)
            {
                int add = Mathf.Min(volumes[s] != null ? Mathf.Max(0, volumes[s].Count - maxAmount[s]) : 0, left);
                extra[s] = add; left -= add;
            }
            return extra;
        }

        /// <summary>Junk-theme extra spots for the small and medium volumes (null if none).</summary>
        private static int[] JunkAsk(List<ValuableVolume>[] volumes, int most)
        {
            var extra = new int[Planning.LootMath.Sizes];
            int total = 0;
            for (int s = 0; s <= 1 && s < volumes.Length; s++)
            {
                if (volumes[s] == null) continue;
                int n = 0;
                foreach (var v in volumes[s])
                {
                    Module mm = v.Module != null ? v.Module : v.GetComponentInParent<Module>();
                    if (ThemedRooms.Of(mm) == Planning.LootTheme.JunkRoom) n++;
                }
                // Capped by what is left of the limit, so with most 8 and 6 junk spots already
                // counted, at most 2 more are added.
                n = Mathf.Min(n, most - total);
                if (n > 0) { extra[s] = n; total += n; }
            }
            return total > 0 ? extra : null;
        }

        /// <summary>
        /// Adds one to bySize[s] and to total for every non-null spot whose module is tagged Vault.
        /// </summary>
        private static void CountVault(List<ValuableVolume> list, int s, int[] bySize, ref int total)
        {
            if (list == null) return;
            foreach (var v in list)
            {
                if (v == null) continue;
                Module m = v.Module != null ? v.Module : v.GetComponentInParent<Module>();
                if (MapState.TagOf(m) != Planning.RoomTag.Vault) continue;
                bySize[s]++; total++;
            }
        }

        /// <summary>Average current value over every checked, usable entry in the lists (fallback 2000).</summary>
        private static float AverageValue(List<PrefabRef>[] lists)
        {
            // Only checked, unbroken entries count; a list set with none of them yields 2000.
            double sum = 0; int n = 0;
            foreach (var list in lists)
            {
                if (list == null) continue;
                foreach (var r in list)
                {
                    var e = Catalog.Get(r);
                    if (e.Checked && !e.Broken) { sum += e.AvgValue; n++; }
                }
            }
            return n > 0 ? (float)(sum / n) : 2000f;
        }

        /// <summary>
        /// Fallback per-size chance table for when the machine's chance field cannot be read.
        /// </summary>
        private static readonly int[] DefaultChance = { 100, 100, 100, 75, 50, 50, 50 };
        /// <summary>
        /// The source cap uses this until ApplyAmounts sets it for the level.
        /// </summary>
        private static int _expectedTotal = 40;
        /// <summary>
        /// W and Items are refilled on every Pick, so their contents hold only within one call.
        /// </summary>
        private static readonly List<double> W = new(64);
        private static readonly List<Planning.LootMath.PickItem> Items = new(64);
        /// <summary>
        /// This placeholder stream is replaced by BeginLevel's seeded one.
        /// </summary>
        private static Planning.Rng _rng = new(7);

        /// <summary>The game's pick is remapped into the leveling-influenced weighting.
        /// Any failure keeps the game's own pick.</summary>
        internal static bool BeforeSpawn(ValuableDirector vd, ref PrefabRef valuable, ValuableVolume volume)
        {
            int size = volume != null ? Acc.SizeIndex(volume.VolumeType) : -1;
            // Volumes of unknown size keep the game's pick.
            if (size < 0) return true;
            var list = Acc.DirectorValuables(vd, size);
            if (!_checkedThisLevel)
            {
                _checkedThisLevel = true;
                CheckAll(vd);                       // finish the plugin's rework the game never ran
                if (_pending != null) ApplyAmounts(vd);   // balance per-size request amounts
            }
            var cur = valuable != null ? Catalog.Get(valuable) : null;
            // With an empty list, the game's pick stands, and the result is true only if the
            // catalog knows it as unbroken.
            if (list == null || list.Count == 0) return cur != null && !cur.Broken;
            Module mod = volume.Module != null ? volume.Module : volume.GetComponentInParent<Module>();
            double depth = MapState.DepthOf(mod);
            var tag = MapState.TagOf(mod);
            bool balancing = Cfg.ValuableBalancing.Value;
            if (!balancing)   // skip broken entries, nothing else changes
            {
                if (cur != null && !cur.Broken) return true;
                // Falls back to the first healthy entry; it returns false only when every entry is
                // null or broken.
                var first = list.Find(r => r != null && !Catalog.Get(r).Broken);
                if (first == null) return false;
                valuable = first;
                return true;
            }
            var theme = ThemedRooms.Active ? ThemedRooms.Of(mod) : Planning.LootTheme.None;
            // Gold rush needs the modifier, map state belonging to the current generator, and
            // healthy modifier effects.
            bool goldRush = MapState.Has(Planning.Modifier.GoldRush) && MapState.IsCurrent(LevelGenerator.Instance) && Health.On(Feature.ModifierEffects);
            var crazyPick = CrazyGame.Any ? CrazyGame.Pick(list, volume, mod) : null;
            // A crazy-mode pick overrides all other weighting.
            if (crazyPick != null) { valuable = crazyPick; return true; }
            // The fallback chain relaxes step by step: first with the source cap and theme, then
            // without the cap, then without cap, theme and gold rush.
            var pick = Pick(list, depth, tag, true, theme, goldRush) ?? Pick(list, depth, tag, false, theme, goldRush) ?? Pick(list, depth, tag, false, Planning.LootTheme.None);
            if (pick == null) return false;
            valuable = pick;
            return true;
        }

        internal static void AfterSpawn(ValuableObject obj, PrefabRef valuable, ValuableVolume volume)
        {
            if (obj == null || valuable == null) return;
            var e = Catalog.Get(valuable);
            // The per-source count is what Pick's cap compares against on later spawns.
            PerSource[e.Source] = PerSource.TryGetValue(e.Source, out int n) ? n + 1 : 1;
            Placed.Add((obj, volume));
            if (CrazyGame.Any) CrazyGame.Spawned(obj, volume);
            // The spot is reported to clutter tracking and marked used for freshness, which lowers
            // or raises later spot weights through SpotFactor.
            if (volume != null) { Clutter.OnPlaced(volume.transform.position); Freshness.SpotUsed(volume); }
        }

        /// <summary>Finish the plugin's weight rework for the lists the game never ran it over (any
        /// mix of healthy and broken entries), and drop what stays broken from this level's pool.</summary>
        private static void CheckAll(ValuableDirector vd)
        {
            int dropped = 0;
            for (int s = 0; s < Planning.LootMath.Sizes; s++)
            {
                var list = Acc.DirectorValuables(vd, s);
                if (list == null) continue;
                foreach (var r in list) { if (r != null) { var e = Catalog.Get(r); Catalog.Check(r, e, s); } }
                dropped += list.RemoveAll(r => r == null || Catalog.Get(r).Broken);
            }
            // Picks the singular or plural ending from the count.
            if (dropped > 0) Plugin.Log.LogInfo($"[valuables] {dropped} broken valuable entr{(dropped == 1 ? "y" : "ies")} left out of this level.");
        }

        private static PrefabRef Pick(List<PrefabRef> list, double depth, Planning.RoomTag tag, bool capSources,
            Planning.LootTheme theme = Planning.LootTheme.None, bool goldRush = false)
        {
            // Example: a share of 0.25 with an expected total of 40 caps each non-vanilla source
            // at 10 spawns; the cap is never below 2.
            int sourceCap = Mathf.Max(2, Mathf.CeilToInt(Cfg.MaxSharePerMod.Value * _expectedTotal));
            Items.Clear();
            foreach (var r in list)
            {
                var e = Catalog.Get(r);
                // Unchecked entries or those with no positive average get weight input 0, but stay
                // marked usable unless broken.
                bool ok = !e.Broken && e.Checked && e.AvgValue > 0;
                Items.Add(new Planning.LootMath.PickItem
                {
                    Avg = ok ? e.AvgValue : 0,
                    Fragility = e.Fragility,
                    Usable = !e.Broken,
                    SourceFull = capSources && e.Source != "vanilla" &&
                        PerSource.TryGetValue(e.Source, out int n) && n >= sourceCap,
                });
            }
            Planning.LootMath.Weights(Items, depth, tag, theme, goldRush, Cfg.DepthGradient.Value, W);
            // Items and W are built in list order, so the index maps straight back; -1 means
            // nothing was pickable.
            int idx = _rng.PickWeighted(W);
            return idx >= 0 ? list[idx] : null;
        }

        /// <summary>
        /// Gives each source and its spawn count, joined by commas, e.g. two sources yield "A 12, B
        /// 3".
        /// </summary>
        internal static string SourceSummary()
        {
            var parts = new List<string>();
            foreach (var kv in PerSource) parts.Add(kv.Key + " " + kv.Value);
            return string.Join(", ", parts);
        }
    }
}
