/*
 * Plays levels through the World harness with settings chosen to force each map feature, then
 * checks the log lines, the plan kept in MapState and the game's level grid.
 */
using InterestingLevels.Planning;

namespace InterestingLevels.Tests;

public class MapJobTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the world is reset before every test here.
    /// </summary>
    public MapJobTests() => World.StartAfresh();

    [Fact]
    public void Layout_variety_logs_the_layout_and_its_text_picture()
    {
        var log = World.Play(World.Manor, () => Cfg.DebugLogging.Value = true);
        Assert.Contains(log, l => l.StartsWith("[layout] Level - Manor: ") && l.Contains(" layout, "));
        Assert.Contains(log, l => l.StartsWith("[layout] map (S start"));
        Assert.True(MapState.FromLayout);
    }

    [Fact]
    public void The_game_layout_stays_when_the_level_is_left_alone_switched_off_or_too_slow()
    {
        // The denylist is comma-separated and matched without regard to case: 'level - manor'
        // matches 'Level - Manor'.
        Assert.Contains("[layout] game layout for this level: level 'Level - Manor' is on the leave-alone list",
            World.Play(World.Manor, () => Cfg.LevelDenylist.Value = "Other, level - manor"));
        Assert.Contains(World.Play(World.Manor, () => Cfg.ForceFailure.Value = "SlowLayout"), l => l.Contains("took longer than"));
        // With layout variety off, no layout line is logged and the map isn't marked as coming
        // from the plugin's layout.
        var off = World.Play(World.Manor, () => Cfg.LayoutVariety.Value = false);
        Assert.DoesNotContain(off, l => l.StartsWith("[layout]"));
        Assert.False(MapState.FromLayout);
    }

    [Fact]
    public void Hazard_rooms_get_the_hardest_tier_the_level_has()
    {
        // Each spawn's grid position is looked up in MapState to find the rooms tagged as hazards.
        List<LevelGenerator.ModuleSpawn> Hazards() => LevelGenerator.Instance.moduleSpawns.Where(s => MapState.TagAt(s.x, s.y) == RoomTag.Hazard).ToList();
        // Shortcuts are turned off so that hazard tags come only from the hazard chance, since
        // shortcut rooms are tagged as hazards too, as MapRuleTests checks.
        World.PlayUntil(World.Manor, _ => Hazards().Count > 0, () => { Cfg.HazardChance.Value = 1f; Cfg.DepthGradient.Value = 1f; Cfg.Shortcuts.Value = false; });
        var hazards = Hazards();
        Assert.NotEmpty(hazards);
        Assert.All(hazards, s => Assert.True(((ModuleData)s.prefab.Data).tier >= 2));
    }

    [Fact]
    public void A_centerpiece_is_kept_free_and_the_game_places_its_mega_room_there()
    {
        // Every room is turned a quarter, so the mega room's floors lie on its own tiles only if its cells turn with it.
        var log = World.PlayUntil(World.Station, l => l.Any(x => x.Contains("mega room placed")),
            () => { Cfg.CenterpieceChance.Value = 1f; Cfg.Shortcuts.Value = false; Cfg.FreshnessStrength.Value = 0f; },
            () => LevelGenerator.Instance.ModuleRotations = new[] { new UnityEngine.Vector3(0, 90, 0) }, at: "[layout] Level");
        var c = MapState.Plan!.Centerpiece!.Value;
        Assert.Contains(log, l => l.StartsWith("[features]") && l.Contains("mega room placed"));
        Assert.Equal(Module.Type.Mega, LevelGenerator.Instance.LevelGrid[c.X, c.Y].type);
        // Each room's learned height is the spread of its own floors and ledge in the game data.
        var heights = (Dictionary<string, float>)typeof(Verticality).GetField("Scores", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        var modules = GameData.Load(null).modules;
        Assert.All(heights, kv =>
        {
            var room = modules.Single(m => kv.Key.EndsWith("/" + m.name));
            var levels = room.floors.Append(room.ledge ?? room.floors[0]).ToList();
            Assert.Equal(levels.Max() - levels.Min(), kv.Value, 0.01f);
        });
    }

    [Fact]
    public void A_risky_shortcut_has_its_hazard_route_and_detour()
    {
        // A chance of 1 makes each play try a shortcut, and PlayUntil repeats until one is logged
        // as risky.
        var log = World.PlayUntil(World.Manor, l => l.Any(x => x.Contains("risky shortcut: ")), () => Cfg.ShortcutChance.Value = 1f);
        Assert.NotEmpty(MapState.Plan!.ShortcutCells);
        Assert.Contains(log, l => l.StartsWith("[features]") && l.Contains("risky shortcut: ") && l.Contains(", detour "));
    }
}
