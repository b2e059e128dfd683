/*
 * Tests the planning rules behind level twists in two ways. Make calls MapMaker.Make directly on a
 * fixed 10 by 8 request with a chosen seed, room count and extraction count, and the tests check
 * the modifier and crazy features it rolls against caps, the level's limits and the History of
 * earlier maps. The later tests play whole levels through World.PlayUntil and read game state
 * while the level runs: the nest's and escalation's monsters, the jackpot's value and the loot
 * placed in special rooms. Several of them temporarily alter shared state (a Harmony patch,
 * catalog entries) and put it back in finally blocks or a wrapping call.
 */
using InterestingLevels.Planning;

namespace InterestingLevels.Tests;

/// <summary>The rules the level twists rest on: modifier and crazy-feature rolls, ease-in, the nest's and
/// escalation's monsters, the jackpot's share and theme suitability.</summary>
public class TwistRuleTests
{
    public TwistRuleTests() => World.StartAfresh();

    /// <summary>
    /// Builds a fixed layout request, so only the config, history, room count, extraction count and
    /// seed differ between calls.
    /// </summary>
    private static MakeResult Make(MakeConfig cfg, History? history = null, int extractions = 2, int rooms = 14, int seed = 3)
        => MapMaker.Make(new MakeRequest { Level = "L", Width = 10, Height = 8, StartX = 4, Rooms = rooms, Extractions = extractions, DeadEnds = 3, Seed = seed },
            cfg, history ?? new History(), () => 0);

    /// <summary>
    /// Every crazy feature at chance 1, so the cap and the exclusion rules alone decide how many
    /// come in.
    /// </summary>
    private static CrazySettings AllCrazy(int max) => new() { Nest = 1, Pantry = 1, Domino = 1, Jackpot = 1, Wildcard = 1, Stranded = 1, Spiral = 1, Escalating = 1, MaxPerMap = max };

    /// <summary>
    /// Counts room features by kind, plus one for each map-wide flag that is set.
    /// </summary>
    private static int CrazyCount(MakeResult r)
        => r.CrazyKinds.Count + (r.Wildcard ? 1 : 0) + (r.Spiral ? 1 : 0) + (r.Stranded ? 1 : 0) + (r.Escalating ? 1 : 0);

    [Fact]
    public void Modifiers_roll_by_weight_and_drop_what_the_level_or_the_last_map_rules_out()
    {
        // Weight order follows the config's modifier list: Sprawling, Labyrinth, TreasurePocket,
        // GoldRush, LongHaul, Crowded, ScavengerHunt; index 4 is LongHaul.
        var longHaulOnly = new double[] { 0, 0, 0, 0, 1, 0, 0 };
        Assert.Equal(Modifier.LongHaul, Make(new MakeConfig { ModifierChance = 1, ModifierWeights = longHaulOnly }).Modifier);
        // Without extractions LongHaul cannot apply, and with every other weight at 0 no modifier
        // is chosen.
        Assert.Equal(Modifier.None, Make(new MakeConfig { ModifierChance = 1, ModifierWeights = longHaulOnly }, extractions: 0).Modifier);
        Assert.Equal(Modifier.None, Make(new MakeConfig { ModifierChance = 0 }).Modifier);

        var afterVault = new History();
        afterVault.Push("special", "Vault");
        var pocketOnly = new double[] { 0, 0, 1, 0, 0, 0, 0 };
        // A Vault on the last map rules out the pocket only when freshness is on; at Freshness 0
        // it is still chosen.
        Assert.Equal(Modifier.TreasurePocket, Make(new MakeConfig { ModifierChance = 1, ModifierWeights = pocketOnly, Freshness = 0 }, afterVault).Modifier);
        Assert.Equal(Modifier.None, Make(new MakeConfig { ModifierChance = 1, ModifierWeights = pocketOnly }, afterVault).Modifier);
    }

    [Fact]
    public void Crazy_features_keep_to_the_cap_skip_the_last_maps_and_never_strand_a_spiral()
    {
        var noEase = new EaseInSettings { Enabled = false };
        for (int seed = 1; seed <= 6; seed++)
        {
            var r = Make(new MakeConfig { Crazy = AllCrazy(2), EaseIn = noEase, ModifiersOn = false }, seed: seed);
            // With every chance at 1, each seed gets at least one feature and never more than the
            // cap of 2.
            Assert.InRange(CrazyCount(r), 1, 2);
            Assert.False(r.Spiral && r.Stranded);
        }
        Assert.Equal(0, CrazyCount(Make(new MakeConfig { Crazy = AllCrazy(0), EaseIn = noEase })));

        var escalatingOnly = new CrazySettings { Escalating = 1, Nest = 0, Pantry = 0, Domino = 0, Jackpot = 0, Wildcard = 0, Stranded = 0, Spiral = 0 };
        Assert.True(Make(new MakeConfig { Crazy = escalatingOnly, EaseIn = noEase }).Escalating);
        // Escalating needs at least two extraction points.
        Assert.False(Make(new MakeConfig { Crazy = escalatingOnly, EaseIn = noEase }, extractions: 1).Escalating);
        var afterEscalating = new History();
        afterEscalating.Push("crazy", "Escalating");
        // A feature used on the last map is not rolled again.
        Assert.False(Make(new MakeConfig { Crazy = escalatingOnly, EaseIn = noEase }, afterEscalating).Escalating);

        var rooms = new CrazySettings { Nest = 1, Pantry = 1, Domino = 1, Jackpot = 1, Wildcard = 0, Stranded = 0, Spiral = 0, Escalating = 0, MaxPerMap = 4 };
        // With only 6 rooms, at most one of the four room features finds a room.
        Assert.True(Make(new MakeConfig { Crazy = rooms, EaseIn = new EaseInSettings { StartLevel = 1 } }, rooms: 6).CrazyKinds.Count <= 1);
    }

    [Fact]
    public void Crazy_features_ease_in_from_the_start_level_over_the_ramp()
    {
        var ease = new EaseInSettings { StartLevel = 3, RampSteps = 3 };
        // The factor is 0 before StartLevel, then rises by 1/RampSteps a level: level 3 gives 1/3,
        // level 4 gives 2/3, level 5 and later give 1.
        Assert.Equal(new[] { 0, 0, 1 / 3d, 2 / 3d, 1, 1 }, Enumerable.Range(1, 6).Select(l => ease.CrazyFactor(l)));
        // With chapters given, the ramp counts chapters instead of levels: chapter 3 from start
        // chapter 2 is the second step, 2/3.
        Assert.Equal(2 / 3d, ease.CrazyFactor(9, chapter: 3, startChapter: 2));
        Assert.Equal(1d, new EaseInSettings { Enabled = false }.CrazyFactor(1));
        var first = new MakeRequest { Level = "L", Width = 10, Height = 8, StartX = 4, Rooms = 14, Extractions = 2, DeadEnds = 3, Seed = 3, LevelNumber = 1 };
        // Under the default ease-in, level 1 gets no crazy feature even with every chance at 1 and
        // a cap of 8.
        Assert.Equal(0, CrazyCount(MapMaker.Make(first, new MakeConfig { Crazy = AllCrazy(8) }, new History(), () => 0)));
    }

    /// <summary>
    /// Config that makes both the nest and escalation come in on every map: ease-in and freshness
    /// off, both chances at 1, cap 8.
    /// </summary>
    private static void NestAndEscalating()
    {
        Cfg.EaseIn.Value = false;
        Cfg.FreshnessStrength.Value = 0f;
        Cfg.NestChance.Value = 1f;
        Cfg.EscalatingChance.Value = 1f;
        Cfg.MaxCrazyPerMap.Value = 8;
    }

    [Fact]
    public void The_nest_takes_the_weakest_monsters_and_escalation_holds_back_the_next()
    {
        List<EnemyParent> guards = new(), held = new();
        // Plays until the level has both nest guards and held monsters; the last action takes that
        // snapshot while the level runs.
        var log = World.PlayUntil(World.Station, _ => guards.Count > 0 && held.Count > 0, NestAndEscalating, () =>
        {
            guards = NestKeeper.All.ToList();
            held = UnityEngine.Object.FindObjectsByType<EnemyParent>(UnityEngine.FindObjectsSortMode.None).Where(Escalation.IsHeld).ToList();
        });
        Assert.Equal(CrazyGame.NestAdded, guards.Count);
        // One monster is held back for each extraction point after the first, up to EscalationMax.
        Assert.Equal(Math.Min(MapState.Plan!.Extractions.Count - 1, Cfg.EscalationMax.Value), held.Count);
        Assert.Empty(guards.Intersect(held));
        // The nest gets the weakest monsters: no guard is harder than any held monster.
        Assert.True(guards.Max(g => (int)g.difficulty) <= held.Min(h => (int)h.difficulty));
        Assert.Contains(log, l => l.StartsWith("[escalating] DANGER RISES (1/"));
        Assert.Contains(log, l => l.StartsWith("[nest] the nest wakes up ("));

        // With escalation failing on every tick (the game's DespawnedTimer missing), a player still wakes the nest.
        var harmony = new HarmonyLib.Harmony("tests.escalation");
        // A prefix that throws makes every call to Escalation.Tick fail with a missing-field
        // error.
        harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Escalation), nameof(Escalation.Tick)), prefix: new HarmonyLib.HarmonyMethod(typeof(TwistRuleTests), nameof(FieldMissing)));
        try
        {
            // Escalation is off here, and the first player is moved onto the nest's room until the
            // close-approach line appears.
            log = World.PlayUntil(World.Station, l => l.Contains("[nest] the nest wakes up (a player came close)."), () => { NestAndEscalating(); Cfg.EscalatingChance.Value = 0f; },
                () => { if (CrazyGame.NestModule != null) SemiFunc.PlayerGetList()[0].transform.position = CrazyGame.NestModule.transform.position; }, at: "[haul] ");
        }
        finally { harmony.UnpatchAll("tests.escalation"); }
        Assert.Contains("[nest] the nest wakes up (a player came close).", log);
    }

    private static void FieldMissing() => throw new MissingFieldException(nameof(EnemyParent), "DespawnedTimer");

    [Fact]
    public void The_jackpot_is_raised_to_its_share_of_the_goal_which_stays_reachable_without_it()
    {
        float jackpot = 0, others = 0;
        int goal = 0;
        var log = World.PlayUntil(World.Manor, l => l.Any(x => x.StartsWith("[jackpot] ")), () =>
        {
            Cfg.EaseIn.Value = false;
            Cfg.FreshnessStrength.Value = 0f;
            Cfg.JackpotChance.Value = 1f;
            // Min and max share both set to 0.3 fix the jackpot at exactly 30 % of the goal.
            Cfg.JackpotShareMin.Value = Cfg.JackpotShareMax.Value = 0.3f;
        }, () =>
        {
            goal = RoundDirector.instance.haulGoal;
            var all = UnityEngine.Object.FindObjectsByType<ValuableObject>(UnityEngine.FindObjectsSortMode.None);
            // Read while the level runs; the jackpot is counted apart from all other valuables.
            jackpot = CrazyGame.Jackpot == null ? 0 : Acc.DollarValueCurrent(CrazyGame.Jackpot);
            others = all.Where(v => v != CrazyGame.Jackpot).Sum(v => Acc.DollarValueCurrent(v));
        }, at: "[haul] ", tries: 6);
        Assert.Contains(log, l => l.StartsWith("[jackpot] ") && l.Contains("(30 % of the goal)"));
        // For example, a goal of 10000 gives a jackpot worth 3000.
        Assert.Equal(MathF.Round(goal * 0.3f), jackpot);
        // The goal must be reachable from the other valuables alone.
        Assert.True(goal <= others, $"goal {goal}, others {others}");
    }

    [Fact]
    public void The_pantry_gets_explosive_loot_and_the_domino_room_fragile_loot_on_its_shelves()
    {
        List<(CrazyRoom Room, bool Explosive, bool FragileHalf, bool Shelf)> placed = new();
        // The private static set of spots raised onto shelves, read through reflection.
        var shelf = (HashSet<ValuableVolume>)typeof(CrazyGame).GetField("Elevated", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        // Middle fragility of the working catalog entries of one size across the Manor's presets;
        // with an even count it takes the upper middle, e.g. index 2 of 4.
        float Median(int size)
        {
            var f = World.Manor.ValuablePresets.SelectMany(l => l.ListOf(size)).Select(Catalog.Get).Where(e => !e.Broken && e.AvgValue > 0).Select(e => e.Fragility).Order().ToList();
            return f[f.Count / 2];
        }
        World.PlayUntil(World.Manor, _ => placed.Any(p => p.Room == CrazyRoom.Pantry) && placed.Any(p => p.Room == CrazyRoom.Domino && p.Shelf), () =>
        {
            Cfg.EaseIn.Value = false;
            Cfg.FreshnessStrength.Value = 0f;
            Cfg.PantryChance.Value = Cfg.DominoChance.Value = 1f;
            Cfg.MaxCrazyPerMap.Value = 8;
        }, () => placed = ValuableBalancer.PlacedThisLevel.Where(p => p.vol != null && CrazyGame.Of(p.vol.Module) != CrazyRoom.None)
            .Select(p => (CrazyGame.Of(p.vol.Module), Catalog.Get(World.Valuable(p.obj.name)).Explosive,
                Catalog.Get(World.Valuable(p.obj.name)).Fragility >= Median((int)p.vol.VolumeType), shelf.Contains(p.vol))).ToList(), tries: 6);
        Assert.Contains(placed, p => p.Room == CrazyRoom.Pantry && p.Explosive);
        var shelves = placed.Where(p => p.Room == CrazyRoom.Domino && p.Shelf).ToList();
        Assert.NotEmpty(shelves);
        // Every valuable on a domino shelf must be in the more fragile half for its size.
        Assert.All(shelves, p => Assert.True(p.FragileHalf));
    }

    [Fact]
    public void A_theme_goes_only_to_a_room_whose_spots_and_lists_suit_it()
    {
        // Item lists for sizes 3 to 6 (Range(3, 4)) are taken out, so no room can suit a Heavy
        // Storage theme.
        var bigSizes = World.Manor.ValuablePresets.SelectMany(p => Enumerable.Range(3, 4).Select(p.ListOf)).ToList();
        World.WithoutEntries(bigSizes, () =>
        {
            var log = World.Play(World.Manor, () =>
            {
                Cfg.ThemedRoomChance.Value = 1f;
                Cfg.MaxThemedRooms.Value = 1;
                Cfg.WeightFragileGallery.Value = Cfg.WeightJunkRoom.Value = 0f;
            });
            // The plan still asks for Heavy Storage, but no room is given it, and the log says
            // why.
            Assert.Contains(MapState.Plan!.Themes, t => t.Theme == LootTheme.HeavyStorage);
            Assert.DoesNotContain(LootTheme.HeavyStorage, ThemedRooms.All.Select(kv => kv.Value));
            Assert.Contains(log, l => l.StartsWith("[features]") && (l.Contains("planned Heavy Storage, room didn't suit it") || l.Contains("Heavy Storage skipped")));
        });
    }
}
