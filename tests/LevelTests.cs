/*
 * Plays whole levels through the World harness and checks what the plugin leaves behind. With it
 * on, every non-empty plan cell is an active tile of the game's grid and every empty cell an
 * inactive one. The valuable director's target stays within the loot plan's cap, its total takes
 * the ledger's budget, and exactly one haul line names the round's goal. With it off, nothing is
 * logged.
 */
using InterestingLevels.Planning;

namespace InterestingLevels.Tests;

public class LevelTests
{
    [Fact]
    public void A_level_is_built_from_the_plan_loaded_by_the_loot_plan_and_given_the_checked_goal()
    {
        var log = World.Play(World.Manor);
        var lg = LevelGenerator.Instance;
        var plan = MapState.Plan!;
        Assert.Contains(log, l => l.StartsWith("[layout] Level - Manor: "));
        for (int x = 0; x < plan.Width; x++)
            for (int y = 0; y < plan.Height; y++)
                Assert.Equal(plan.Cells[x, y] != CellKind.Empty, lg.LevelGrid[x, y].active);

        var vd = ValuableDirector.instance;
        Assert.NotNull(LootBudget.Plan);
        Assert.True(vd.valuableTargetAmount <= LootBudget.Plan!.Cap);
        Assert.Equal(LootBudget.Ledger.Budget, vd.totalMaxValue);

        var haul = Assert.Single(log, l => l.StartsWith("[haul] goal "));
        Assert.StartsWith($"[haul] goal {RoundDirector.instance.haulGoal}", haul);
        Assert.Contains(log, l => l.StartsWith("[level "));
    }

    [Fact]
    public void With_the_plugin_off_the_game_builds_its_own_level()
    {
        var log = World.Play(World.Station, () => Cfg.Enabled.Value = false);
        Assert.Empty(log);
        Assert.Contains(LevelGenerator.Instance.LevelGrid.Cast<LevelGenerator.Tile>(), t => t.first && t.y == 0);
    }
}
