/*
 * Plays levels through the World harness to check the jobs around the map: the post-build check,
 * clutter cleanup, the per-level summary, forced failures, the MapInfo queries and the tuning log.
 */
namespace InterestingLevels.Tests;

public class SupportJobTests
{
    [Fact]
    public void After_a_level_the_check_cleanup_summary_and_features_are_logged()
    {
        var log = World.Play(World.Manor, () => { Cfg.DebugLogging.Value = true; Cfg.ShortcutChance.Value = 1f; });
        Assert.Contains("[check] map OK: start room, truck, rooms connected, extraction points reachable.", log);
        Assert.Contains(log, l => l.StartsWith("[clutter] ") && l.Contains("after build"));
        Assert.Contains(log, l => l.StartsWith("[level ") && l.Contains("'Level - Manor' built in ") && l.Contains("history "));
        Assert.Contains(log, l => l.StartsWith("[features] "));
        // Turning clutter cleanup off removes every clutter line, even with debug logging on.
        Assert.DoesNotContain(World.Play(World.Manor, () => { Cfg.DebugLogging.Value = true; Cfg.ClutterCleanup.Value = false; }),
            l => l.StartsWith("[clutter] "));
    }

    [Fact]
    public void A_forced_failure_skips_its_step_for_that_level_only()
    {
        var log = World.Play(World.Manor, () => Cfg.ForceFailure.Value = "Layout");
        Assert.Contains(log, l => l.StartsWith("[test] forced failure in Layout"));
        Assert.False(MapState.FromLayout);
        Assert.Contains(log, l => l.StartsWith("[level "));
        // The next play, without the forced failure, builds the layout again, so the failure
        // lasted one level only.
        Assert.Contains(World.Play(World.Manor), l => l.StartsWith("[layout] Level - Manor: "));
    }

    [Fact]
    public void MapInfo_answers_for_the_level_being_played_and_defaults_without_one()
    {
        string? seen = null;
        // The callback runs while the level is loaded, so MapInfo is read there; after the play
        // ends it gives its defaults of no map, an empty shape and a depth of 0.5.
        World.PlayAndLook(World.Manor, null, () =>
        {
            var start = UnityEngine.Object.FindObjectsByType<Module>(UnityEngine.FindObjectsSortMode.None).First(m => m.StartRoom);
            seen = $"{MapInfo.HasMap} {MapInfo.Shape} {MapInfo.DepthOf(start) < 0.5f} {MapInfo.ModuleAt(start.transform.position) == start} {MapInfo.SpecialRoomOf(start)}";
        });
        Assert.Equal($"True {MapState.Shape} True True None", seen);
        Assert.False(MapInfo.HasMap);
        Assert.Equal("", MapInfo.Shape);
        Assert.Equal(0.5f, MapInfo.DepthAt(UnityEngine.Vector3.zero));
    }

    [Fact]
    public void The_tuning_log_gets_a_line_per_level_and_rotates_past_its_limit()
    {
        var path = Path.Combine(World.ConfigDir, "InterestingLevels.tuning.jsonl");
        // A 40 KB file already exceeds the 32 KB limit set for the first play, so it is rotated to
        // the .old file.
        File.WriteAllText(path, new string('x', 40 * 1024) + "\n");
        World.Play(World.Manor, () => Cfg.TuningLogMaxKB.Value = 32);
        World.Play(World.Station);
        // The line may land after Play returns, so the file is polled every 20 ms for up to about
        // 2 seconds, and an IOException while it is busy counts as not yet written.
        bool Written() { try { return File.ReadAllText(path).Contains("\"type\":\"Level - Station\""); } catch (IOException) { return false; } }
        for (int i = 0; i < 100 && !Written(); i++) Thread.Sleep(20);
        Assert.True(File.Exists(Path.Combine(World.ConfigDir, "InterestingLevels.tuning.old.jsonl")));
        Assert.Contains(File.ReadAllLines(path), l => l.Contains("\"type\":\"Level - Manor\"") && l.Contains("\"completed\":true"));
    }
}
