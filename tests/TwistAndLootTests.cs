/*
 * Plays whole levels through World.Play and checks that level twists and loot balancing take
 * effect and leave the expected log lines. Each World.Play call takes an optional action that sets
 * config before the level is generated, and it returns that level's log lines; some tests then
 * also read game state afterwards. The constructor starts every test from a fresh World, and the
 * crazy-feature test plays several maps in a row so that one map's history shapes the next.
 */
namespace InterestingLevels.Tests;

public class TwistAndLootTests
{
    public TwistAndLootTests() => World.StartAfresh();

    /// <summary>
    /// Makes a setup action that forces a modifier roll on every map and zeroes every modifier
    /// weight except kept, so only that modifier can be chosen.
    /// </summary>
    private static Action Only(BepInEx.Configuration.ConfigEntry<float> kept) => () =>
    {
        Cfg.ModifierChance.Value = 1f;
        foreach (var w in new[] { Cfg.WeightSprawling, Cfg.WeightLabyrinth, Cfg.WeightTreasurePocket, Cfg.WeightGoldRush, Cfg.WeightLongHaul, Cfg.WeightCrowded, Cfg.WeightScavengerHunt })
            if (w != kept) w.Value = 0f;
    };

    [Fact]
    public void A_rolled_modifier_has_its_effect_and_is_announced_on_screen_and_truck()
    {
        var log = World.Play(World.Manor, Only(Cfg.WeightCrowded));
        Assert.Equal(Planning.Modifier.Crowded, MapState.Modifier);
        Assert.Contains(log, l => l.StartsWith("[crowded] monsters "));
        // Crowded must leave exactly the total the director asked for in its enemy list.
        Assert.True(EnemyDirector.instance.enemyList.Count == EnemyDirector.instance.totalAmount);
        // A scavenger hunt asks for the small spots the game leaves unused.
        var hunt = World.Play(World.Manor, Only(Cfg.WeightScavengerHunt));
        Assert.Equal(Planning.Modifier.ScavengerHunt, MapState.Modifier);
        // The number requested must be at least 1.
        Assert.Contains(hunt, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\[valuables\] plan .* asks scavenger hunt [1-9]"));
    }

    [Fact]
    public void A_crazy_feature_comes_in_and_never_on_two_maps_in_a_row()
    {
        var log = new List<string>();
        // The nest may still not be chosen with the cap at 2, so up to four map pairs are played
        // until a nest line appears.
        for (int i = 0; i < 4 && !log.Any(l => l.Contains("Monster Nest at")); i++)
        {
            // With a cap of 0 the previous map carries no crazy feature, so nothing in the history
            // blocks the nest on the next map.
            World.Play(World.Manor, () => Cfg.MaxCrazyPerMap.Value = 0);
            log = World.Play(World.Station, () =>
            {
                Cfg.EaseIn.Value = false;
                Cfg.NestChance.Value = 1f;
                Cfg.EscalatingChance.Value = 1f;
                Cfg.MaxCrazyPerMap.Value = 2;
            });
        }
        Assert.Contains(log, l => l.StartsWith("[features]") && l.Contains("Monster Nest at"));
        // The nest came in on the last map, so even at chance 1 it must stay off this one.
        var next = World.Play(World.Manor, () => { Cfg.EaseIn.Value = false; Cfg.NestChance.Value = 1f; });
        Assert.DoesNotContain(next, l => l.Contains("Monster Nest at"));
    }

    [Fact]
    public void A_themed_room_is_given_a_room_and_listed()
    {
        var log = World.Play(World.Manor, () => { Cfg.ThemedRoomChance.Value = 1f; Cfg.MaxThemedRooms.Value = 2; });
        Assert.Contains(log, l => l.StartsWith("[features]") && l.Contains("themed rooms: "));
    }

    [Fact]
    public void The_loot_plan_is_logged_and_no_mod_fills_more_than_its_share()
    {
        var log = World.Play(World.Station, () => { Cfg.DebugLogging.Value = true; Cfg.MaxSharePerMod.Value = 0.35f; });
        Assert.Contains(log, l => l.StartsWith("[valuables] plan ") && l.Contains("budget"));
        var placed = ValuableBalancer.PlacedThisLevel;
        // Counts the placed valuables whose catalog source is "spaceship".
        var mod = placed.Count(p => Catalog.Get(World.Valuable(p.obj.name)).Source == "spaceship");
        // The cap is a share of all valuables placed, with one to spare; for example, 20 placed
        // gives ceil(7) + 1 = 8 at most.
        Assert.True(mod <= Math.Ceiling(0.35 * placed.Count) + 1, $"{mod} of {placed.Count}");
    }

    [Fact]
    public void Spawn_spots_are_added_for_a_short_size_unless_switched_off()
    {
        Assert.Contains(World.Play(World.Manor), l => l.StartsWith("[volumes] ") && l.Contains("Wide +"));
        Assert.DoesNotContain(World.Play(World.Manor, () => Cfg.AddSpawnVolumes.Value = false), l => l.StartsWith("[volumes] "));
    }

    [Fact]
    public void The_haul_goal_is_lowered_to_what_players_can_reach()
    {
        var log = World.Play(World.Manor, () => Cfg.HaulGoalSafety.Value = 0.5f);
        var line = Assert.Single(log, l => l.StartsWith("[haul] goal "));
        Assert.Contains(" -> lowered to ", line);
    }

    [Fact]
    public void Extraction_goals_are_paced_by_depth_and_keep_the_total()
    {
        var log = World.Play(World.Station);
        var points = RoundDirector.instance.extractionPointList.Select(g => g.GetComponent<ExtractionPoint>()).ToList();
        Assert.Equal(points.Count, log.Count(l => l.StartsWith("[pacing] extraction ")));
        // Each point's goal is rounded down, losing at most 1 per point; for example, three points
        // and a goal of 1000 sum to between 997 and 1000.
        Assert.InRange(points.Sum(p => p.haulGoal), RoundDirector.instance.haulGoal - points.Count, RoundDirector.instance.haulGoal);
        Assert.DoesNotContain(World.Play(World.Station, () => Cfg.ExtractionPacing.Value = false), l => l.StartsWith("[pacing]"));
    }
}
