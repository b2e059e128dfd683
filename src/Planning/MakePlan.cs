using System;
using System.Collections.Generic;

namespace InterestingLevels.Planning
{
    // The knobs a map is made with.
    public sealed class MakeConfig
    {
        /// <summary>
        /// Settings read when a map is made; the defaults here apply until something overwrites
        /// them.
        /// </summary>
        public bool VerticalRoomsKnown;
        public Action<string> Probe;
        /// <summary>
        /// One weight per shape and one per modifier, by position; the two arrays must keep their
        /// current lengths.
        /// </summary>
        public double[] ShapeWeights = { 30, 25, 25, 20 };
        public double LoopFrequency = 0.5;
        public double BranchFrequency = 0.5;
        public bool ModifiersOn = true;
        public double ModifierChance = 0.15;
        public double[] ModifierWeights = { 1, 1, 1, 1, 1, 1, 1 };
        public double CenterpieceChance = 0.25;
        public bool CenterpieceAllowed = true;
        public double ShortcutChance = 0.25;
        public bool ShortcutAllowed = true;
        public ThemeSettings Themes = new ThemeSettings();
        public bool ThemesAllowed = true;
        public CrazySettings Crazy = new CrazySettings();
        public EaseInSettings EaseIn = new EaseInSettings();
        public SpecialRoomSettings Special = new SpecialRoomSettings();
        public double Freshness = 0.7;
        /// <summary>
        /// Used with MaxTries: presumably a map scoring above the threshold against history gets
        /// another try, up to that many, though the code that does this isn't shown here.
        /// </summary>
        public double SimilarityThreshold = 0.7;
        public int MaxTries = 6;
        public double SurpriseChance = 0.08;
        public long BudgetMs = 250;
        public bool ModifiersAllowed = true;
        public bool SimilarityAllowed = true;
        public bool FreshnessAllowed = true;
        public bool SpecialAllowed = true;
    }

    // What the level asks a map to hold.
    public sealed class MakeRequest
    {
        public int Width;
        public int Height;
        public int StartX;
        public int Rooms;
        public int Extractions;
        public int Specials;
        public int DeadEnds;
        public int Seed;
        public int LevelNumber;
        public int Chapter;
        public int StartChapter;
        public string Level = "";
    }

    // The map that was made, and what it rolled.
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
        public int Rooms;
        public int DeadEnds;
        public bool Centerpiece;
        public bool Shortcut;
        public int ThemedRooms;
        public Modifier Modifier2;
        public bool Stranded;
        public bool Spiral;
        public bool Escalating;
        public bool SmallMap;
        public string Error;

        /// <summary>
        /// A second modifier is what makes a result a wildcard. History.Record pushes its joined
        /// name, which contains '+', to the "wildcard" category.
        /// </summary>
        public bool Wildcard => Modifier2 != Modifier.None;

        /// <summary>
        /// Modifier.None never counts as held, even when both slots are None.
        /// </summary>
        public bool Has(Modifier m) => m != Modifier.None && (Modifier == m || Modifier2 == m);

        /// <summary>
        /// This text is what Fingerprint.Modifier holds, so a wildcard shows up as "A+B".
        /// </summary>
        public string ModifierName => Modifier2 == Modifier.None
            ? Modifier.ToString()
            : Modifier.ToString() + "+" + Modifier2.ToString();

        public float Sprawl = 1f;
        public double CrazyFactor = 1;
        public readonly List<CrazyRoom> CrazyKinds = new List<CrazyRoom>();
        public string Notes = "";
        /// <summary>
        /// Failed steps are collected here with their exceptions rather than ending the whole make.
        /// </summary>
        public readonly List<(string, Exception)> StepFailures = new List<(string, Exception)>();
    }
}
