using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning
{
    /// <summary>
    /// Everything the planner may ask of a layout run: the configured limits, the probe, and the settings blocks the steps read.
    /// </summary>
    public sealed class MakeConfig
    {
        public double[] ShapeWeights = { 30, 25, 25, 20 };
        public double LoopFrequency = 0.5, BranchFrequency = 0.5;
        public bool ModifiersOn = true;
        public double ModifierChance = 0.15;
        public double[] ModifierWeights = { 1, 1, 1, 1, 1, 1, 0.5 };
        public double CenterpieceChance = 0.25; public bool CenterpieceAllowed = true;
        public double ShortcutChance = 0.25; public bool ShortcutAllowed = true;
        public ThemeSettings Themes = new ThemeSettings(); public bool ThemesAllowed = true;
        public CrazySettings Crazy = new CrazySettings();
        public EaseInSettings EaseIn = new EaseInSettings();
        public SpecialRoomSettings Special = new SpecialRoomSettings();
        public bool VerticalRoomsKnown;
        public Action<string> Probe;
        public double Freshness = 0.7, SimilarityThreshold = 0.7;
        public int MaxTries = 6;
        public double SurpriseChance = 0.08;
        public long BudgetMs = 250;
        public bool ModifiersAllowed = true, SimilarityAllowed = true, FreshnessAllowed = true, SpecialAllowed = true;
    }

    /// <summary>The request side of a layout run: the map's size and rolls plus the level's identity.</summary>
    public sealed class MakeRequest
    {
        public int Width, Height, StartX, Rooms, Extractions, Specials, DeadEnds, Seed;
        public int LevelNumber, Chapter, StartChapter;
        /// <summary>
        /// Starts empty rather than null, so the level name can be used without a null check.
        /// </summary>
        public string Level = "";
    }

    /// <summary>
    /// A chosen layout plus how it was chosen: the similarity tries, the modifiers, the surprise, the
    /// stranded flag and the step failures.
    /// </summary>
    public sealed class MakeResult
    {
        public Plan Plan;
        public Fingerprint Fingerprint;
        public double Similarity;
        public int Tries;
        public Modifier Modifier;
        public Surprise Surprise;
        public ExtractionPattern Pattern;
        public int StartDirection;
        public int Rooms, DeadEnds;
        public bool Centerpiece, Shortcut;
        public readonly List<(string Step, Exception Error)> StepFailures = new List<(string Step, Exception Error)>();
        public int ThemedRooms;
        public Modifier Modifier2;                      // the wildcard's second modifier
        /// <summary>
        /// True whenever a second modifier is set, whatever the first is.
        /// </summary>
        public bool Wildcard { get { return Modifier2 != Modifier.None; } }
        /// <summary>
        /// Has(Modifier.None) is always false, even for a layout with no modifier.
        /// </summary>
        public bool Has(Modifier m) { return m != Modifier.None && (Modifier == m || Modifier2 == m); }
        /// <summary>
        /// A wildcard shows as both names joined by "+".
        /// </summary>
        public string ModifierName { get { return Modifier2 == Modifier.None ? Modifier.ToString() : Modifier + "+" + Modifier2; } }
        public bool Stranded, Spiral, Escalating;
        public float Sprawl = 1f;
        public double CrazyFactor = 1;
        public readonly List<CrazyRoom> CrazyKinds = new List<CrazyRoom>();
        public bool SmallMap;
        public string Notes = "";
        public string Error;
    }
}
