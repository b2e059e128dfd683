/*
 * Runs the planner, the map maker and the history file directly with fixed sizes and seeds, and
 * plays a level through the World harness only for the fallback checks. Build puts the start in
 * the middle column and seeds the generator with 5, so every shape test sees the same map.
 */
using InterestingLevels.Planning;

namespace InterestingLevels.Tests;

/// <summary>The rules the map jobs rest on: the planner's shapes and checks, special rooms, similarity,
/// the history file, and the plugin's fallbacks to the game's layout.</summary>
public class MapRuleTests
{
    private static Plan Build(int w, int h, Shape shape, int rooms, out string error)
        => Planner.Build(w, h, w / 2, new PlanSettings { Shape = shape, Rooms = rooms }, new Rng(5), out error);

    /// <summary>
    /// Every MapMaker call gets the same 10 by 8 level 'L' with 14 rooms, so two calls with the
    /// same seed ask for the same map.
    /// </summary>
    private static MakeRequest Request(int seed = 3)
        => new() { Level = "L", Width = 10, Height = 8, StartX = 4, Rooms = 14, Extractions = 2, DeadEnds = 3, Seed = seed };

    [Fact]
    public void The_planner_builds_each_shape_with_the_rooms_asked_and_falls_back_where_the_grid_is_tight()
    {
        // Each shape must build and validate with exactly 14 rooms; Spiral may come back as
        // Winding, while every other shape comes back as asked.
        foreach (var shape in new[] { Shape.Classic, Shape.Winding, Shape.Hub, Shape.Compact, Shape.Spiral })
        {
            var p = Build(10, 8, shape, 14, out var error);
            Assert.True(p != null, $"{shape}: {error}");
            Assert.True(Planner.Validate(p, 14, 0, out _));
            Assert.Contains(p.Shape, shape == Shape.Spiral ? new[] { Shape.Spiral, Shape.Winding } : new[] { shape });
        }
        // Where a shape can't fit, Build returns another: Hub on a 4-wide grid gives Compact and
        // Winding with 40 rooms gives Classic, while a 2-wide grid or 13 rooms on 5 by 5 give null
        // and an error.
        Assert.Equal(Shape.Compact, Build(4, 8, Shape.Hub, 8, out _).Shape);
        Assert.Equal(Shape.Classic, Build(10, 8, Shape.Winding, 40, out _).Shape);
        Assert.Null(Build(2, 8, Shape.Classic, 4, out var small));
        Assert.Equal("grid too small (2x8)", small);
        Assert.Null(Build(5, 5, Shape.Classic, 13, out var many));
        Assert.StartsWith("too many rooms (13)", many);
    }

    [Fact]
    public void Validation_refuses_a_wrong_count_a_room_on_the_start_row_and_a_split_grid()
    {
        // The start sits at column 2 and counts toward the room count, so one start and two rooms
        // give 3; the far room at (4,4) is what leaves the grid split.
        var p = new Plan(5, 5, 2);
        p.Cells[2, 0] = CellKind.Start;
        p.Cells[2, 1] = CellKind.Room;
        p.Cells[4, 4] = CellKind.Room;
        Assert.False(Planner.Validate(p, 4, 0, out var error));
        Assert.Equal("room count 3 != 4", error);
        Assert.False(Planner.Validate(p, 3, 0, out error));
        Assert.Equal("not connected", error);
        p.Cells[4, 4] = CellKind.Empty;
        p.Cells[3, 1] = CellKind.Room;
        // With (3,1) beside (2,1) all three cells touch and the plan passes; an extraction on row
        // 0 is then refused as a room on the start row.
        Assert.True(Planner.Validate(p, 3, 0, out _));
        p.Cells[3, 0] = CellKind.Extraction;
        Assert.False(Planner.Validate(p, 3, 0, out error));
        Assert.Equal("room on the start row", error);
    }

    [Fact]
    public void Special_rooms_stay_within_the_cap_and_shortcut_rooms_are_always_hazards()
    {
        // Every chance is 1, but MaxPerMap caps the tagged rooms at 2, with the vault among them;
        // TaggedRooms and the Tags grid must agree.
        var cfg = new MakeConfig { ShortcutChance = 0, Special = new SpecialRoomSettings { VaultChance = 1, HiddenChance = 1, HazardChance = 1, QuietChance = 1, MaxPerMap = 2 } };
        var plan = MapMaker.Make(Request(), cfg, new History(), () => 0).Plan;
        Assert.Equal(2, plan.TaggedRooms.Count);
        Assert.Contains(RoomTag.Vault, plan.TaggedRooms.Keys);
        foreach (var (tag, c) in plan.TaggedRooms) Assert.Equal(tag, plan.Tags[c.X, c.Y]);

        // Special rooms are switched off, yet shortcut cells still get the hazard tag, and it is
        // the only tag in the plan.
        var shortcut = MapMaker.Make(Request(), new MakeConfig { ShortcutChance = 1, ModifiersOn = false, SurpriseChance = 0, Special = new SpecialRoomSettings { Enabled = false } }, new History(), () => 0).Plan;
        Assert.NotEmpty(shortcut.ShortcutCells);
        Assert.All(shortcut.ShortcutCells, c => Assert.Equal(RoomTag.Hazard, shortcut.Tags[c.X, c.Y]));
        Assert.Equal(new[] { RoomTag.Hazard }, shortcut.TaggedRooms.Keys);
    }

    [Fact]
    public void A_map_too_like_a_remembered_one_is_made_again_unless_similarity_is_off()
    {
        var history = new History();
        var cfg = new MakeConfig { Freshness = 0 };
        // With Freshness 0, once the first map is recorded the same request is judged too similar
        // and made again, so it takes more than one try and ends less than fully alike.
        var first = MapMaker.Make(Request(), cfg, history, () => 0);
        history.Record(first.Fingerprint);
        var again = MapMaker.Make(Request(), cfg, history, () => 0);
        Assert.True(again.Tries > 1);
        Assert.True(again.Similarity < 1);
        // With SimilarityAllowed false the check is skipped: one try, and the same seed gives the
        // very same fingerprint as the first map.
        var same = MapMaker.Make(Request(), new MakeConfig { Freshness = 0, SimilarityAllowed = false }, history, () => 0);
        Assert.Equal(1, same.Tries);
        Assert.Equal(first.Fingerprint.Serialize(), same.Fingerprint.Serialize());
    }

    [Fact]
    public void The_history_file_reads_back_what_was_saved_and_sets_aside_what_it_cannot_read()
    {
        var path = Path.Combine(Host.NewConfigDir(), "InterestingLevels.history.txt");
        var history = new History();
        var made = MapMaker.Make(Request(), new MakeConfig(), history, () => 0).Fingerprint;
        // Setting a module on one cell makes the saved line carry module names too, which the
        // round trip must keep.
        made.Modules[Fingerprint.Code(4, 1)] = "Hall";
        history.Record(made);
        history.Save(path);

        // TryLoad returns an empty string on success and a message otherwise. A damaged line is
        // skipped while the good map still loads, and a file with an older header is renamed to
        // .bad, leaving an empty history.
        Assert.Equal("", History.TryLoad(path, 25, out var back));
        Assert.Equal(made.Serialize(), back.MapsFor("L")[0].Serialize());
        Assert.Equal(history.Recent("shape"), back.Recent("shape"));

        File.AppendAllLines(path, new[] { "F|L|not a map" });
        Assert.Equal("skipped 1 damaged line(s) in the history file", History.TryLoad(path, 25, out back));
        Assert.Equal(1, back.MapCount);

        File.WriteAllText(path, "# InterestingLevels map history v1\n");
        Assert.StartsWith("history file from another version; set aside as", History.TryLoad(path, 25, out back));
        Assert.True(File.Exists(path + ".bad"));
        Assert.Equal(0, back.MapCount);
    }

    [Fact]
    public void The_game_layout_stays_on_a_very_small_level_an_unusual_level_and_beside_another_layout_mod()
    {
        var rooms = World.Manor.Data.rooms;
        // The room count is lowered to 4 for one play and restored in finally, since World.Manor
        // is shared by later tests.
        World.Manor.Data.rooms = 4;
        try { Assert.Contains(World.Play(World.Manor), l => l.StartsWith("[layout] kept the game's layout for this level (very small level")); }
        finally { World.Manor.Data.rooms = rooms; }

        // Without the three dead-end module lists the level counts as unusual and keeps its
        // design.
        World.WithoutEntries(new[] { World.Manor.ModulesDeadEnd1, World.Manor.ModulesDeadEnd2, World.Manor.ModulesDeadEnd3 }, () =>
            Assert.Contains("[layout] game layout for this level: level 'Level - Manor' doesn't have the usual module types, its design is left as is", World.Play(World.Manor)));

        // A second Harmony owner patches LevelGenerator.TileGeneration; the compat line must name
        // it, and the layout must fall back to the game's.
        var log = World.PlayBesideOtherMod(World.Manor, "other.layout.mod", HarmonyLib.AccessTools.Method(typeof(LevelGenerator), "TileGeneration"), typeof(Layout), "_foreignChecked");
        Assert.Contains(log, l => l.StartsWith("[compat] other mods also patch the tile layout") && l.EndsWith("other.layout.mod"));
        Assert.Contains("[layout] game layout for this level: another mod also changes the tile layout", log);
    }
}
