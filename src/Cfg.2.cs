using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace InterestingLevels;

/// <summary>
/// All configuration entries, easy to read and tune, grouped.
/// </summary>
internal static class Cfg
{
    // New (or changed) options are added at the end of Bind, which updates the
    // user's existing config file instead of only making defaults on a fresh one.
    // Bump this whenever new options are added in Bind.
    internal const int CurrentConfigVersion = 5;
    /// <summary>
    /// All entries are assigned in Bind, and null! only satisfies nullable checks until then.
    /// </summary>
    internal static ConfigEntry<int> ConfigVersion = null!;

    // 1. General
    internal static ConfigEntry<bool>   Enabled       = null!;
    internal static ConfigEntry<bool>   DebugLogging  = null!;
    internal static ConfigEntry<int>    FixedSeed     = null!;
    // 2. Layout
    internal static ConfigEntry<bool>   LayoutVariety = null!;
    internal static ConfigEntry<int>    WeightWinding = null!, WeightHub = null!, WeightCompact = null!, WeightClassic = null!;
    internal static ConfigEntry<float>  LoopFrequency = null!, BranchFrequency = null!, DepthGradient = null!;
    internal static ConfigEntry<float>  VerticalityBias = null!; // learned ladders/stairs/ledges
    internal static ConfigEntry<string> LevelDenylist = null!;
    // 3. Special rooms
    internal static ConfigEntry<bool>   SpecialRooms   = null!;
    internal static ConfigEntry<float>  VaultChance = null!, HiddenChance = null!, HazardChance = null!, QuietChance = null!;
    internal static ConfigEntry<int>    MaxSpecialRooms = null!;
    internal static ConfigEntry<bool>   ThemedRooms = null!, Centerpieces = null!, CenterpieceGuarantee = null!, Shortcuts = null!;
    internal static ConfigEntry<float>  ThemedRoomChance = null!, CenterpieceChance = null!, ShortcutChance = null!;
    internal static ConfigEntry<int>    MaxThemedRooms = null!;
    internal static ConfigEntry<int>    WeightFragileGallery = null!, WeightHeavyStorage = null!, WeightJunkRoom = null!;
    // 4. Map modifiers
    internal static ConfigEntry<bool>   Modifiers = null!;
    internal static ConfigEntry<float>  ModifierChance = null!;
    internal static ConfigEntry<int>    WeightSprawling = null!, WeightLabyrinth = null!, WeightTreasurePocket = null!,
                                        WeightGoldRush = null!, WeightLongHaul = null!, WeightCrowded = null!,
                                        WeightScavengerHunt = null!;
    internal static ConfigEntry<bool>   AnnounceModifier = null!;
    internal static ConfigEntry<bool>   TruckScreenModifier = null!;
    // 3b. Crazy features (random, rare)
    internal static ConfigEntry<bool>  NestOn = null!, PantryOn = null!, DominoOn = null!, JackpotOn = null!,
                                       WildcardOn = null!, StrandedOn = null!, SpiralOn = null!, EscalatingOn = null!;
    internal static ConfigEntry<float> NestChance = null!, PantryChance = null!, DominoChance = null!,
                                       JackpotChance = null!, WildcardChance = null!, StrandedChance = null!,
                                       SpiralChance = null!, EscalatingChance = null!;
    internal static ConfigEntry<float> JackpotShareMin = null!, JackpotShareMax = null!, WildcardBonus = null!;
    internal static ConfigEntry<int>   MaxCrazyPerMap = null!, NestMonstersMax = null!, EscalationMax = null!;
    internal static ConfigEntry<bool>  EaseIn = null!;
    internal static ConfigEntry<int>   CrazyStartLevel = null!, CrazyRampSteps = null!, SmallMapRooms = null!;
    // 5. Valuables
    internal static ConfigEntry<bool>  KeepMapsFull = null!;
    internal static ConfigEntry<float> MinValuablesPerRoom = null!, GoldRushFloorPerRoom = null!;
    internal static ConfigEntry<bool>  ValuableBalancing = null!;
    internal static ConfigEntry<bool>  AddSpawnVolumes   = null!;
    internal static ConfigEntry<float> MaxSharePerMod    = null!;
    internal static ConfigEntry<float> HaulGoalSafety    = null!;
    internal static ConfigEntry<bool>  ExtractionPacing  = null!;
    internal static ConfigEntry<bool>  StandDownForGoalMods = null!;
    internal static ConfigEntry<float> PacingUnevenness     = null!;
    // 6. Freshness
    internal static ConfigEntry<float> SimilarityThreshold = null!;
    internal static ConfigEntry<float> FreshnessStrength = null!, SurpriseChance = null!;
    internal static ConfigEntry<int>   HistoryLength = null!, MaxRegenerations = null!;
    // 7. Clutter
    internal static ConfigEntry<bool>  ClutterCleanup = null!;
    internal static ConfigEntry<int>   PropDensityLimit = null!;
    internal static ConfigEntry<int>   CleanupBudgetMs  = null!;
    // 8. Advanced
    internal static ConfigEntry<int>   PlanBudgetMs = null!;
    internal static ConfigEntry<bool>  StandDownForOtherLayoutMods = null!;
    internal static ConfigEntry<bool>  TuningLog       = null!;
    internal static ConfigEntry<int>   TuningLogMaxKB = null!;
    // 9. Testing
    internal static ConfigEntry<string> ForceFailure = null!;

    /// <summary>
    /// Must run once before anything reads the entries, since every field starts as null! and only
    /// gets its value here. Each Bind call returns the stored value when section and key already
    /// exist in the file, so renaming a section or key drops the user's saved setting for that
    /// option.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        // Bound first, so it is the first entry read back. Its default is the current version,
        // which means a brand-new file never logs an update.
        ConfigVersion = c.Bind("0. Info", "Config version", CurrentConfigVersion,
            "Set by the mod; don't change. New options are added without touching your settings.");

        Enabled       = c.Bind("1. General", "Enabled", true, "Master switch for the whole mod.");
        DebugLogging  = c.Bind("1. General", "Debug logging", false, "Log every map as a text picture, plus extra detail.");
        // 0 means random. Any other value makes the layout choices repeat for the same level
        // number.
        FixedSeed     = c.Bind("1. General", "Fixed seed", 0, "0 = random. Any other number makes the mod's layout choices repeat for the same level number (for testing and bug reports).");

        LayoutVariety = c.Bind("2. Layout", "Layout variety", true, "Use the mod's map shapes, loops and branches. Off = the game's own layout (depth gradient and special rooms still work).");
        // The shape weights are relative, not percentages. The defaults add up to 100, so each one
        // also reads as a percent, for example 25 gives a 25 in 100 chance of a winding map.
        WeightWinding = c.Bind("2. Layout", "Shape weight: winding", 25, new ConfigDescription("Long winding maps.", new AcceptableValueRange<int>(0, 100)));
        WeightHub     = c.Bind("2. Layout", "Shape weight: hub", 25, new ConfigDescription("A wide central hub with spokes.", new AcceptableValueRange<int>(0, 100)));
        WeightCompact = c.Bind("2. Layout", "Shape weight: compact", 20, new ConfigDescription("Compact, dense maps.", new AcceptableValueRange<int>(0, 100)));
        WeightClassic = c.Bind("2. Layout", "Shape weight: classic", 30, new ConfigDescription("The game's own random walk.", new AcceptableValueRange<int>(0, 100)));
        LoopFrequency   = c.Bind("2. Layout", "Loop frequency", 0.5f, new ConfigDescription("How often maps get a second route between areas (0 = never).", new AcceptableValueRange<float>(0f, 1f)));
        BranchFrequency = c.Bind("2. Layout", "Branch frequency", 0.5f, new ConfigDescription("How often side branches with dead ends appear (0 = never).", new AcceptableValueRange<float>(0f, 1f)));
        DepthGradient   = c.Bind("2. Layout", "Depth gradient", 0.5f, new ConfigDescription("How much harder rooms and better loot get the farther they are from the truck (0 = off).", new AcceptableValueRange<float>(0f, 1f)));
        VerticalityBias = c.Bind("2. Layout", "Verticality bias", 1f, new ConfigDescription("Prefer rooms with stairs, upper floors and drops (learned as you play; 0 = off).", new AcceptableValueRange<float>(0f, 2f)));
        // An empty string means no level is excluded from the mod's layout.
        LevelDenylist   = c.Bind("2. Layout", "Leave these levels alone", "", "Comma-separated level names (as shown in the log) that keep the game's own layout.");

        SpecialRooms    = c.Bind("3. Special rooms", "Special rooms", true, "Vaults, hidden rooms, hazard rooms and quiet rooms (a few per map at most).");
        VaultChance     = c.Bind("3. Special rooms", "Vault chance", 0.3f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f,1f)));
        HiddenChance    = c.Bind("3. Special rooms", "Hidden room chance", 0.4f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f,1f)));
        HazardChance    = c.Bind("3. Special rooms", "Hazard room chance", 0.3f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f,1f)));
        QuietChance     = c.Bind("3. Special rooms", "Quiet room chance", 0.5f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f,1f)));
        // The cap goes up to 4 because there are four special room kinds, one each for vault,
        // hidden, hazard and quiet.
        MaxSpecialRooms = c.Bind("3. Special rooms", "Max special rooms per map", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 4)));
        ThemedRooms = c.Bind("3. Special rooms", "Themed loot rooms", true, "Now and then a room gets a loot theme: Fragile Gallery (breakable, high-value loot), Heavy Storage (big and wide loot only) or Junk Room (lots of tiny, cheap loot).");
        ThemedRoomChance = c.Bind("3. Special rooms", "Themed room chance", 0.35f, new ConfigDescription("Chance per map of a themed room.", new AcceptableValueRange<float>(0f, 1f)));
        // The range starts at 1, so the only way to turn themed rooms off is the ThemedRooms
        // switch, not this cap.
        MaxThemedRooms = c.Bind("3. Special rooms", "Max themed rooms per map", 2, new ConfigDescription("", new AcceptableValueRange<int>(1, 2)));
        // The theme weights are relative to each other, so with all three at 1 each theme is
        // equally likely. A weight of 0 excludes that theme.
        WeightFragileGallery = c.Bind("3. Special rooms", "Theme weight: Fragile Gallery", 1, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
        WeightHeavyStorage   = c.Bind("3. Special rooms", "Theme weight: Heavy Storage", 1, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
        WeightJunkRoom       = c.Bind("3. Special rooms", "Theme weight: Junk Room", 1, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
        Centerpieces = c.Bind("3. Special rooms", "Centerpiece rooms", true, "Some maps keep a 2x2 space for one of the level's big mega rooms in a meaningful spot (the middle of a hub, or where routes meet). Levels without mega rooms are skipped.");
        CenterpieceChance = c.Bind("3. Special rooms", "Centerpiece chance", 0.25f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        CenterpieceGuarantee = c.Bind("3. Special rooms", "Centerpiece: make the game place it", true, "On a centerpiece map, the game's own mega-room roll is made a sure thing for that space (it still keeps its own rule of at most one mega room every third level). Off = the game rolls its usual small chance.");
        Shortcuts = c.Bind("3. Special rooms", "Risky shortcuts", true, "Some maps get two ways into the deep part: a short route through a chain of hazard rooms (hardest rooms, fragile loot) and a longer, calmer way round.");
        ShortcutChance = c.Bind("3. Special rooms", "Risky shortcut chance", 0.25f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));

        Modifiers      = c.Bind("4. Map modifiers", "Map modifiers", true, "Rare level-wide twists (at most one per level).");
        ModifierChance = c.Bind("4. Map modifiers", "Modifier chance", 0.15f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        // The modifier weights are relative in the same way, and a weight of 0 excludes that
        // modifier from the roll.
        WeightSprawling       = c.Bind("4. Map modifiers", "Weight: Sprawling", 1,  new ConfigDescription("Bigger map, more loot.", new AcceptableValueRange<int>(0, 10)));
        WeightLabyrinth       = c.Bind("4. Map modifiers", "Weight: Labyrinth", 1, new ConfigDescription("More loops and turns.", new AcceptableValueRange<int>(0, 10)));
        WeightTreasurePocket  = c.Bind("4. Map modifiers", "Weight: Treasure Pocket", 1, new ConfigDescription("One vault guaranteed.", new AcceptableValueRange<int>(0, 10)));
        WeightGoldRush        = c.Bind("4. Map modifiers", "Weight: Gold Rush", 1,  new ConfigDescription("Fewer valuables, all from the top of the value range.", new AcceptableValueRange<int>(0, 10)));
        WeightLongHaul        = c.Bind("4. Map modifiers", "Weight: Long Haul", 1,  new ConfigDescription("Every extraction point deep in the map.", new AcceptableValueRange<int>(0, 10)));
        WeightCrowded         = c.Bind("4. Map modifiers", "Weight: Crowded", 1, new ConfigDescription("More monsters and more loot.", new AcceptableValueRange<int>(0, 10)));
        WeightScavengerHunt   = c.Bind("4. Map modifiers", "Weight: Scavenger Hunt", 1, new ConfigDescription("Lots of tiny valuables in hidden rooms and the spots where valuables replace props.", new AcceptableValueRange<int>(0, 10)));
        AnnounceModifier      = c.Bind("4. Map modifiers", "Announce modifier", true, "Show the active modifier on the host's screen when the level starts.");
        TruckScreenModifier   = c.Bind("4. Map modifiers", "Show modifier on the truck screen", true, "Post the active modifier on the truck screen, which everyone in the lobby sees (no mod needed on their side).");

        // 0 turns off every crazy feature on every map, whatever the individual chances are set
        // to.
        MaxCrazyPerMap  = c.Bind("3b. Crazy features", "Max crazy features per map", 2, new ConfigDescription("The crazy features are rare on their own; this caps how many one map can have. None of them happens on two maps in a row.", new AcceptableValueRange<int>(0, 8)));
        NestOn          = c.Bind("3b. Crazy features", "Monster Nest", true, "A deep room holds extra monsters guarding a jackpot valuable. They stay in the nest until disturbed. Never next to the truck or an extraction point.");
        NestChance      = c.Bind("3b. Crazy features", "Monster Nest chance", 0.12f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        // One guard plus one per six players, then capped by this value. For example, 12 players
        // gives 1 + 2 = 3, and the default of 3 is also the cap.
        NestMonstersMax = c.Bind("3b. Crazy features", "Monster Nest: most guards", 3, new ConfigDescription("Extra monsters in the nest (one, plus one per six players, up to this).", new AcceptableValueRange<int>(1, 5)));
        DominoOn        = c.Bind("3b. Crazy features", "Domino Rooms", true, "A room whose shelves and tables are stacked with fragile valuables. One bump can set off a chain reaction.");
        DominoChance    = c.Bind("3b. Crazy features", "Domino Room chance", 0.15f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        PantryOn        = c.Bind("3b. Crazy features", "Explosive Pantry", true, "A room stocked with explosive valuables (base game and modded), with good loot next door. Never next to the truck, an extraction point or where players spawn.");
        PantryChance    = c.Bind("3b. Crazy features", "Explosive Pantry chance", 0.12f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        JackpotOn       = c.Bind("3b. Crazy features", "Jackpot Item", true, "One huge, fragile valuable deep in the map worth a big share of the haul goal. The goal stays reachable without it.");
        JackpotChance   = c.Bind("3b. Crazy features", "Jackpot chance", 0.15f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        // A share of the haul goal: 0.2 on a goal of 10000 gives a jackpot worth 2000.
        JackpotShareMin = c.Bind("3b. Crazy features", "Jackpot: smallest share of the goal", 0.2f, new ConfigDescription("", new AcceptableValueRange<float>(0.05f, 0.6f)));
        // The maximum has the same range as the minimum (0.05 to 0.6), and nothing here keeps it
        // at or above JackpotShareMin, so the two can be set the wrong way round.
        JackpotShareMax = c.Bind("3b. Crazy features", "Jackpot: largest share of the goal", 0.35f, new ConfigDescription("", new AcceptableValueRange<float>(0.05f, 0.6f)));
        WildcardOn      = c.Bind("3b. Crazy features", "Wildcard Levels", true, "A rare level with two map modifiers at once (only pairs that stay fair), with bonus loot.");
        WildcardChance  = c.Bind("3b. Crazy features", "Wildcard chance", 0.05f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        WildcardBonus   = c.Bind("3b. Crazy features", "Wildcard: loot bonus", 1.2f, new ConfigDescription("More valuables and value on a Wildcard level (1 = none).", new AcceptableValueRange<float>(1f, 2f)));
        StrandedOn      = c.Bind("3b. Crazy features", "Stranded Start", true, "Every extraction point is far from the truck; the first is still a fair walk and has a smaller goal.");
        StrandedChance  = c.Bind("3b. Crazy features", "Stranded chance", 0.08f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        SpiralOn        = c.Bind("3b. Crazy features", "Spiral Maps", true, "The map winds inwards to a centre room with the best loot, with extraction points on the outer rings and one shortcut between rings. These maps get a few extra rooms (loot scales with them).");
        SpiralChance    = c.Bind("3b. Crazy features", "Spiral chance", 0.06f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        EscalatingOn    = c.Bind("3b. Crazy features", "Escalating Maps", true, "Each completed extraction (except the last) brings another monster, and the first one wakes the Monster Nest.");
        EscalatingChance = c.Bind("3b. Crazy features", "Escalating chance", 0.08f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        EscalationMax   = c.Bind("3b. Crazy features", "Escalating: most extra monsters", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 5)));
        EaseIn          = c.Bind("3b. Crazy features", "Ease in at the start of a run", true, "Small maps get at most one themed or crazy room, and the crazy features wait until the start level below, then come in gradually. With RepoRPG (milestones on) the ramp goes by its chapters, otherwise by levels.");
        CrazyStartLevel = c.Bind("3b. Crazy features", "Ease in: first level with crazy features", 3, new ConfigDescription("1 = the first level of a run.", new AcceptableValueRange<int>(1, 20)));
        // With a start level of 3 and a ramp of 3, crazy features begin at level 3 and reach their
        // normal chances about three levels later.
        CrazyRampSteps  = c.Bind("3b. Crazy features", "Ease in: ramp length", 3, new ConfigDescription("Levels (or RepoRPG chapters) from the first level with crazy features until they reach their normal chances. 1 = normal straight away.", new AcceptableValueRange<int>(1, 10)));
        SmallMapRooms   = c.Bind("3b. Crazy features", "Ease in: small map below this many rooms", 8, new ConfigDescription("Maps with fewer rooms than this get at most one themed or crazy room.", new AcceptableValueRange<int>(0, 30)));

        ValuableBalancing = c.Bind("5. Valuables", "Valuable balancing", true, "Balance which valuables spawn (mix of mods, sizes and values; better loot deeper and in special rooms).");
        AddSpawnVolumes = c.Bind("5. Valuables", "Add spawn spots", true, "Add spawn spots for valuable sizes a level is short of (e.g. big modded valuables).");
        MaxSharePerMod = c.Bind("5. Valuables", "Max share per mod", 0.35f, new ConfigDescription("Most of a map's valuables any one valuable mod may fill (the base game is exempt).", new AcceptableValueRange<float>(0.1f, 1f)));
        // With the default of 0.8 and 50000 of reachable value, the haul goal is capped at 40000.
        HaulGoalSafety = c.Bind("5. Valuables", "Haul goal safety", 0.8f, new ConfigDescription("The haul goal is never more than this share of the value players can actually reach.", new AcceptableValueRange<float>(0.3f, 1f)));
        ExtractionPacing = c.Bind("5. Valuables", "Extraction pacing", true, "Split the haul goal unevenly: a small first extraction near the truck, rising goals after, a big final one deep in. The total stays what the game (or RepoRPG) set.");
        // At 1 the deepest point's goal is about four times the nearest one's. For example, a
        // 10000 total split across three points could come out near 1400, 2900 and 5700 and still
        // add up to 10000.
        PacingUnevenness = c.Bind("5. Valuables", "Pacing unevenness", 0.5f, new ConfigDescription("0 = the game's even split, 1 = the deepest point's goal is about four times the nearest one's.", new AcceptableValueRange<float>(0f, 1f)));
        KeepMapsFull = c.Bind("5. Valuables", "Keep maps full", true, "When the mod picks a pricier valuable than the game would have (deep rooms, vaults, hidden rooms, themed and crazy rooms), raise the level's value budget by the difference, so about as many valuables spawn as without the mod. Values themselves are left alone (RepoRPG's value scaling still applies). Gold Rush keeps fewer, pricier valuables on purpose.");
        // The floor is rooms times this value. For example, 12 rooms at 1.5 means spawning doesn't
        // stop on value before 18 valuables.
        MinValuablesPerRoom = c.Bind("5. Valuables", "Keep maps full: fewest valuables per room", 1.5f, new ConfigDescription("Safety floor: the game doesn't stop spawning on value before rooms x this many valuables (never more than the game's own limit).", new AcceptableValueRange<float>(0f, 5f)));
        GoldRushFloorPerRoom = c.Bind("5. Valuables", "Keep maps full: Gold Rush fewest per room", 1f, new ConfigDescription("The same floor for Gold Rush levels.", new AcceptableValueRange<float>(0f, 5f)));
        StandDownForGoalMods = c.Bind("5. Valuables", "Stand down for other goal mods", true, "If ExtractionGoalSetter (or another mod changing extraction goals) is installed, leave the split to it.");

        SimilarityThreshold = c.Bind("6. Freshness", "Similarity threshold", 0.7f, new ConfigDescription("A new map this similar (0-1) to a recent map of the same level type is regenerated with a new seed.", new AcceptableValueRange<float>(0.3f, 1f)));
        HistoryLength       = c.Bind("6. Freshness", "History length", 25, new ConfigDescription("Recent maps remembered per level type (kept between sessions).", new AcceptableValueRange<int>(5, 60)));
        MaxRegenerations    = c.Bind("6. Freshness", "Max regenerations", 6, new ConfigDescription("Tries per level before keeping the most different map found.", new AcceptableValueRange<int>(1, 12)));
        FreshnessStrength = c.Bind("6. Freshness", "Freshness strength", 0.7f, new ConfigDescription("How strongly recent shapes, modifiers, special rooms, start rooms, room picks and valuable spots are avoided (0 = off).", new AcceptableValueRange<float>(0f, 1f)));
        SurpriseChance    = c.Bind("6. Freshness", "Surprise chance", 0.08f, new ConfigDescription("Chance per level of a rare feature: a vault behind a long route, a grand hub, or a long drop.", new AcceptableValueRange<float>(0f, 0.5f)));

        ClutterCleanup = c.Bind("7. Clutter", "Clutter cleanup", true, "Check valuable spawn spots and clean up loose objects after generation (stuck, blocking doors or extraction points, stacked, unreachable, over-full rooms).");
        PropDensityLimit = c.Bind("7. Clutter", "Room density limit", 14, new ConfigDescription("Most valuables and loose props one room may hold.", new AcceptableValueRange<int>(4, 60)));
        CleanupBudgetMs  = c.Bind("7. Clutter", "Cleanup time budget (ms)", 30, new ConfigDescription("If the cleanup runs over, it finishes the most important fixes (blocked paths, stuck valuables) and logs the rest.", new AcceptableValueRange<int>(5, 500)));

        // Runs that go over this budget fall back to the game's layout. The SlowLayout testing
        // switch forces that path.
        PlanBudgetMs   = c.Bind("8. Advanced", "Layout time budget (ms)", 250, new ConfigDescription("If the layout takes longer, the level uses the game's layout instead.", new AcceptableValueRange<int>(20, 2000)));

        // The listed names are the only values the entry accepts. "None" turns the switch off,
        // "All" covers every step and "SlowLayout" targets the layout time budget instead of a
        // single step. Adding a new failure point means adding its name to this list.
        ForceFailure   = c.Bind("9. Testing", "Force a failure in", "None", new ConfigDescription("For testing only: makes one step fail on purpose, to check that the level still loads with the game's own behaviour for that step. SlowLayout makes the layout run over its time budget.", new AcceptableValueList<string>("None", "Layout", "Modifiers", "Similarity", "SpecialRooms", "ModuleTiers", "Freshness", "StartRooms", "Verticality", "Valuables", "SpawnSpots", "Clutter", "HaulGoal", "History", "Checksum", "Themes", "Pacing", "Centerpiece", "Shortcuts", "ModifierEffects", "Nest", "Pantry", "Domino", "Jackpot", "Wildcard", "Stranded", "Spiral", "Escalating", "SlowLayout", "All")));

        // Bound after section 9 but still filed under "8. Advanced", because the section name and
        // not the order of calls decides where it sits in the file. Its place in this order
        // follows the rule of appending new options at the end.
        TuningLog      = c.Bind("8. Advanced", "Tuning log", true, "Write one line per level to BepInEx/config/InterestingLevels.tuning.jsonl (level, features, valuables, haul goal, completed, deaths, time). Only on this computer; nothing is sent anywhere. Summarize it with tuning.bat from the mod's source.");
        // With the 512 KB default, the live file plus the single .old.jsonl copy stay at roughly 1
        // MB together.
        TuningLogMaxKB = c.Bind("8. Advanced", "Tuning log size limit (KB)", 512, new ConfigDescription("When the file passes this size it's renamed to .old.jsonl (replacing the previous one) and a new file starts.", new AcceptableValueRange<int>(32, 8192)));
        // Also filed under "8. Advanced" even though it is bound last, which keeps it in the same
        // section as the layout budget.
        StandDownForOtherLayoutMods = c.Bind("8. Advanced", "Stand down for other layout mods", true, "If another mod also replaces the tile layout, keep the game's layout so the two don't fight.");

        // A file written by an older build still holds its old stored version, because Bind keeps
        // the saved value over the default passed here. A fresh file already holds the current
        // version, so this branch is taken only when an existing file is older or newer than this
        // build.
        if (ConfigVersion.Value != CurrentConfigVersion)
        {
            Plugin.Log.LogInfo($"[config] updated from version {ConfigVersion.Value} to {CurrentConfigVersion}; your settings were kept.");
            // Writing the value through the entry marks the file as current, so the message above
            // appears once per upgrade and not on every start.
            ConfigVersion.Value = CurrentConfigVersion;
        }
    }
}
