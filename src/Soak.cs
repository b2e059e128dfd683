using UnityEngine;

namespace InterestingLevels;

// Soak-test instrumentation: one log line per finished level with the build time, how much work our
// features did (Perf), managed memory, and the history size. The heap trend over a long session is
// the leak signal: a memory leak shows a steadily rising memory figure across levels; the history
// count shows the cap is holding. In normal logging this is one line per level, nothing more.
internal static class Soak
{
    private static int _levels;
    private static float _levelStart;
    private static double _firstMemory;

    internal static void LevelStarted() { _levelStart = Time.realtimeSinceStartup; }

    internal static void LevelDone(LevelGenerator lg)
    {
        _levels++;
        double mem = System.GC.GetTotalMemory(false) / (1024.0 * 1024.0);   // don't force a collection: that stalls the game for a second at a random moment
        // The first level's figure is kept as the baseline for the leak trend; the "<= 0" test
        // means it is taken only once.
        if (_firstMemory <= 0) _firstMemory = mem;
        // If LevelStarted wasn't called for this level, the build time is reported as 0 instead of
        // the time since an older start.
        float secs = _levelStart > 0 ? Time.realtimeSinceStartup - _levelStart : 0f;
        string line = $"[level {_levels}] '{MapState.LevelName}' built in {secs:0.0} s; mod work {Perf.Describe()}; " +
                      $"memory {mem:0} MB (first level {_firstMemory:0} MB); objects {UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Length}; " +
                      $"history {HistoryStore.MapCount} maps; " +
                      (Health.FailuresThisLevel > 0 ? Health.FailuresThisLevel + " step(s) skipped" : "no steps skipped") + "; " +
                      Health.Summary();
        Plugin.Log.LogInfo(line);
        // Resetting the start time means a LevelDone without a new LevelStarted reports 0 s rather
        // than a stale duration.
        _levelStart = 0f;
    }
}
