/*
 * Checks the loot amounts, ledger, pick weights, pacing split and catalog checks directly with
 * fixed inputs, and plays a level through the World harness only for the haul-goal and
 * pacing-compat checks. Since the asserts pin exact numbers and strings, a change to any of these
 * rules shows up here as a changed count or text.
 */
using InterestingLevels.Planning;

namespace InterestingLevels.Tests;

/// <summary>The rules the valuable and round jobs rest on: the loot amounts, the ledger, the pick weights,
/// the pacing split, the haul goal and the broken-valuable checks.</summary>
public class LootRuleTests
{
    /// <summary>
    /// One average per tier for the seven tiers that the other arrays in Amounts also hold.
    /// </summary>
    private static readonly double[] AvgK = { 0.5, 1, 2, 3, 4, 4, 5 };
    /// <summary>
    /// The cap is 1.3 times the base count, and the floor is one valuable per room, or half that
    /// under gold rush: 8 rooms give a floor of 8, or 4 in gold rush.
    /// </summary>
    private static readonly LootSettings Settings = new() { CapFactor = 1.3f, FloorPerRoom = 1f, GoldRushFloorPerRoom = 0.5f };

    /// <summary>
    /// Every input but the asks, room count and gold rush is fixed, so each test varies only those.
    /// </summary>
    private static LootPlan Amounts(IList<LootAsk> asks, int rooms = 8, bool goldRush = false)
        => LootMath.Amounts(new[] { 4, 4, 2, 1, 0, 0, 0 }, 11, 20f, 10, 20, new double[] { 0.4, 0.3, 0.2, 0.1, 0, 0, 0 }, AvgK, asks, Settings, rooms, goldRush);

    [Fact]
    public void Asks_share_the_room_under_the_cap_the_floor_wins_and_gold_rush_keeps_fewer()
    {
        // The vault asks for two of tier 2 and two of tier 3, four in all, and the share ask of
        // 0.2 comes to 2; both are cut back to fit, granting 2 and 1.
        var plan = Amounts(new[] { new LootAsk("vault", new[] { 0, 0, 2, 2, 0, 0, 0 }), new LootAsk("bigger map", 0.2) });
        // A base of 10 times 1.3 gives 13, and the floor of 8 (1 per room times 8 rooms) stays
        // below it, so the cap holds.
        Assert.Equal(13, plan.Cap);
        Assert.True(plan.Capped);
        Assert.Equal(new[] { 2, 1 }, plan.Grants.Select(g => g.Granted));
        Assert.Equal(new[] { 4, 2 }, plan.Grants.Select(g => g.Asked));
        Assert.Equal(14, plan.Total);
        // The budget is the fixed 20 plus each grant's BudgetK; here those add 5.5 to make the
        // 25.5k in the description.
        Assert.Equal(20f + (float)plan.Grants.Sum(g => g.BudgetK), plan.Budget);
        Assert.Equal("plan up to 14 valuables (base game ~10), budget 25.5k, cap 13, floor 8; asks vault 2/4, bigger map 1/2 (shared under the cap)", plan.Describe());

        // With 20 rooms the floor of 20 passes the 13 cap and the cap rises to match it, so the
        // single two-valuable ask is granted in full.
        var roomy = Amounts(new[] { new LootAsk("vault", new[] { 0, 0, 2, 0, 0, 0, 0 }) }, rooms: 20);
        Assert.Equal((20, 20), (roomy.Cap, roomy.Floor));
        Assert.Equal(2, roomy.Grants[0].Granted);

        // Gold rush trims the two cheapest tiers from 4 to 3 and halves the floor to 4.
        var rush = Amounts(new List<LootAsk>(), goldRush: true);
        Assert.Equal(new[] { 3, 3, 2, 1, 0, 0, 0 }, rush.Max);
        Assert.Equal(8, rush.Total);
        Assert.Equal(4, rush.Floor);
    }

    [Fact]
    public void The_ledger_moves_the_budget_within_its_limit_keeps_the_floor_and_stops_at_the_cap()
    {
        var ledger = new LootLedger();
        ledger.Start(100f, cap: 4, floor: 2, limitShare: 0.1f, compensate: true);
        // Start sets a budget of 100 with a move limit of 10% of it. A level where the mod's
        // average is twice the game's raises the budget to the 110 limit, and a second such level
        // leaves it there.
        Assert.Equal(LootLedger.Next.Carry, ledger.After(50000, modAvg: 2, gameAvg: 1, changed: true, spentK: 10));
        Assert.Equal(110f, ledger.Budget);
        ledger.After(50000, 2, 1, true, 20);
        Assert.Equal(110f, ledger.Budget);
        // Once the mod's average falls below the game's, the budget moves back down, here to 106.
        ledger.After(4000, 1, 2, true, 30);
        Assert.Equal(106f, ledger.Budget, 3);
        Assert.Equal(LootLedger.Next.Stop, ledger.After(1000, 1, 1, false, 40));
        Assert.Equal(1, ledger.CapStops);

        var plain = new LootLedger();
        // With compensate off, the budget never moves, even after a level twice as rich as the
        // game's; the floor and cap still decide between Carry and Stop.
        plain.Start(10f, cap: 10, floor: 3, limitShare: 0.1f, compensate: false);
        plain.After(50000, 2, 1, true, 1);
        Assert.Equal(10f, plain.Budget);
        Assert.Equal(LootLedger.Next.Carry, plain.After(1000, 1, 1, false, 12));
        Assert.Equal(1, plain.FloorKept);
        Assert.Equal(LootLedger.Next.Stop, plain.After(1000, 1, 1, false, 20));
    }

    [Fact]
    public void Picks_lean_to_pricier_loot_deeper_and_in_vaults_and_leave_out_full_sources_and_gold_rush_cheap_ends()
    {
        // Item 3 is the priciest but its source is full, and item 4 is not usable; both must get
        // weight 0 at any depth.
        var items = new List<LootMath.PickItem>
        {
            new() { Avg = 1, Usable = true }, new() { Avg = 2, Usable = true }, new() { Avg = 4, Usable = true },
            new() { Avg = 8, Usable = true, SourceFull = true }, new() { Avg = 3, Usable = false },
        };
        // Weights fills the list it is given, so each call gets a fresh one.
        List<double> W(double depth, RoomTag tag = RoomTag.None, bool goldRush = false)
        {
            var w = new List<double>();
            LootMath.Weights(items, depth, tag, LootTheme.None, goldRush, 1, w);
            return w;
        }
        // The ratio of the avg-4 item's weight to the avg-1 item's; a larger ratio means picks
        // lean toward pricier loot.
        double Rich(List<double> w) => w[2] / w[0];
        Assert.True(Rich(W(1)) > Rich(W(0.5)) && Rich(W(0.5)) > Rich(W(0)));
        Assert.True(Rich(W(0.5, RoomTag.Vault)) > Rich(W(0.5)));
        Assert.Equal(0, W(1)[3]);
        Assert.Equal(0, W(1)[4]);
        // Gold rush drops the two cheapest items (avg 1 and 2) but keeps the avg-4 one.
        Assert.Equal(new[] { 0d, 0d }, W(0.5, goldRush: true).Take(2));
        Assert.True(W(0.5, goldRush: true)[2] > 0);
    }

    [Fact]
    public void Pacing_gives_the_shallow_point_less_the_deep_point_more_and_keeps_the_total()
    {
        // -1 marks a point with no goal yet. Goals are given from the shallowest point (depth 0.2)
        // to the deepest (0.9), and each call sees the goals already set.
        var depths = new[] { 0.9, 0.2, 0.5 };
        var assigned = new[] { -1, -1, -1 };
        foreach (var i in new[] { 1, 2, 0 }) assigned[i] = PacingMath.NextGoal(900, assigned, depths, i, 1);
        Assert.Equal(900, assigned.Sum());
        Assert.True(assigned[1] < assigned[2] && assigned[2] < assigned[0], string.Join(",", assigned));
        var even = new[] { -1, -1, -1 };
        foreach (var i in new[] { 1, 2, 0 }) even[i] = PacingMath.NextGoal(900, even, depths, i, 0);
        // With the last argument 0 the split ignores depth: 900 / 3 = 300 each.
        Assert.Equal(new[] { 300, 300, 300 }, even);
        // Even a goal of 5 split over six points gives the shallowest point 1.
        Assert.Equal(1, PacingMath.NextGoal(5, new[] { -1, -1, -1, -1, -1, -1 }, new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6 }, 0, 1));
    }

    [Fact]
    public void Pacing_stands_aside_when_another_goal_mod_patches_the_goal()
    {
        // A second Harmony owner patches ExtractionPoint.HaulGoalSet beside the plugin for this
        // play.
        var log = World.PlayBesideOtherMod(World.Station, "other.goal.mod", HarmonyLib.AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet"), typeof(Pacing), "_otherModChecked");
        Assert.Contains(log, l => l.StartsWith("[pacing] other.goal.mod also changes extraction goals: extraction pacing stands aside"));
        Assert.DoesNotContain(log, l => l.StartsWith("[pacing] extraction "));
    }

    [Fact]
    public void The_haul_goal_stays_as_rolled_while_players_can_reach_it()
    {
        var log = World.Play(World.Manor, () => Cfg.HaulGoalSafety.Value = 1f);
        var line = Assert.Single(log, l => l.StartsWith("[haul] goal "));
        Assert.DoesNotContain("lowered", line);
        // The goal is the third word: splitting '[haul] goal N ...' on spaces and semicolons puts
        // N at index 2.
        Assert.Equal(RoundDirector.instance.haulGoal, int.Parse(line.Split(' ', ';')[2]));
    }

    [Fact]
    public void A_valuable_is_broken_when_it_has_no_prefab_a_bad_value_range_or_is_far_too_big_for_its_list()
    {
        // Builds a prefab reference for the data, gets its catalog entry and checks it against the
        // given list index; null data gives a reference with no prefab, named 'Valuable Gone'.
        CatalogEntry Checked(ValuableData? data, int list, string path = "Valuables/Test")
        {
            var r = new PrefabRef { ResourcePath = path, PrefabName = data?.name ?? "Valuable Gone", Data = data };
            var e = Catalog.Get(r);
            Catalog.Check(r, e, list);
            return e;
        }
        Assert.Equal("no prefab path", Checked(new ValuableData { name = "Valuable Nowhere", min = 1, max = 2 }, 0, path: "").Reason);
        Assert.Equal("prefab missing", Checked(null, 0, "Valuables/Gone").Reason);
        Assert.Equal("bad value range 5-2", Checked(new ValuableData { name = "Valuable Odd", min = 5, max = 2 }, 0, "Valuables/Odd").Reason);
        // The same size-3 crate is broken in list 0 but fine in list 3, so the size check depends
        // on the list the valuable sits in.
        var crate = new ValuableData { name = "Valuable Crate", min = 1, max = 2, size = 3, side = 3f };
        Assert.True(Checked(crate, 0, "Valuables/Crate Tiny").Broken);
        var big = Checked(crate, 3, "Valuables/Crate Big");
        Assert.False(big.Broken);
        Assert.False(big.Explosive);
        Assert.True(Checked(new ValuableData { name = "Valuable TNT Keg", min = 1, max = 2 }, 0, "Valuables/TNT").Explosive);
    }
}
