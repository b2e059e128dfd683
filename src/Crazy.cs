using System;
using BepInEx.Configuration;
using HarmonyLib;
using InterestingLevels.Planning;

namespace InterestingLevels;

/// <summary>
/// The crazy rooms: the planning inputs and the run-side numbers (which level
/// this is).
/// </summary>
internal static class Crazy
{
    private static readonly AccessTools.FieldRef<RunManager, int> LevelsCompleted = Acc.Ref<RunManager, int>("levelsCompleted");
    private static bool _rpgResolved;
    private static System.Reflection.MethodInfo? _chapterAt;

    internal static CrazySettings Settings()
    {
        // A room type gets chance 0 when its toggle is off or its health check has turned the
        // feature off, so it is never planned.
        double C(ConfigEntry<bool> on, ConfigEntry<float> chance, Feature f) => on.Value && Health.On(f) ? chance.Value : 0;
        return new()
        {
            Nest = C(Cfg.NestOn, Cfg.NestChance, Feature.Nest),
            Pantry = C(Cfg.PantryOn, Cfg.PantryChance, Feature.Pantry),
            Domino = C(Cfg.DominoOn, Cfg.DominoChance, Feature.Domino),
            Jackpot = C(Cfg.JackpotOn, Cfg.JackpotChance, Feature.Jackpot),
            Wildcard = C(Cfg.WildcardOn, Cfg.WildcardChance, Feature.Wildcard),
            Stranded = C(Cfg.StrandedOn, Cfg.StrandedChance, Feature.Stranded),
            Spiral = C(Cfg.SpiralOn, Cfg.SpiralChance, Feature.Spiral),
            Escalating = C(Cfg.EscalatingOn, Cfg.EscalatingChance, Feature.Escalating),
            MaxPerMap = Cfg.MaxCrazyPerMap.Value,
        };
    }

    internal static EaseInSettings EaseIn() => new()
    {
        Enabled = Cfg.EaseIn.Value,
        StartLevel = Cfg.CrazyStartLevel.Value,
        RampSteps = Cfg.CrazyRampSteps.Value,
        SmallMapRooms = Cfg.SmallMapRooms.Value,
    };

    /// <summary>
    /// Which level this is (1 is the start) and, if RepoRPG's run shape is
    /// present with more than one chapter, which chapter this is and which one
    /// the configured crazy start level falls in.
    /// 0 where there is no run to ask.
    /// </summary>
    internal static int Level(out int chapter, out int startChapter)
    {
        chapter = startChapter = 0;
        var rm = RunManager.instance;
        if (rm == null || LevelsCompleted == null) return 0;
        int played = Math.Max(0, LevelsCompleted(rm));
        try
        {
            if (!_rpgResolved)
            {
                // The lookup runs once per session; a missing RepoRPG leaves _chapterAt null and
                // is not searched for again.
                _rpgResolved = true;
                var runShape = AccessTools.TypeByName("RepoRPG.RunShape");
                var m = runShape != null ? AccessTools.Method(runShape, "ChapterAt", new[] { typeof(int) }) : null;
                // The method is only used when it returns int, since its result is cast to int.
                if (m != null && m.ReturnType == typeof(int)) _chapterAt = m;
            }
            // Asking for the chapter at level 1000 shows whether the run has more than one
            // chapter; with one chapter both outputs stay 0.
            if (_chapterAt != null && (int)_chapterAt.Invoke(null, new object[] { 1000 })! > 1)
            {
                chapter = (int)_chapterAt.Invoke(null, new object[] { played })!;
                // The start level is 1-based and ChapterAt takes completed levels, so start level
                // 3 asks about 2 played.
                startChapter = (int)_chapterAt.Invoke(null, new object[] { Math.Max(0, Cfg.CrazyStartLevel.Value - 1) })!;
            }
        }
        catch { chapter = startChapter = 0; }
        // With 0 levels completed this is level 1.
        return played + 1;
    }
}
