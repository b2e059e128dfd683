/*
 * Declares every setting of the mod as a static BepInEx ConfigEntry, which the rest of the code
 * reads through this class. Bind must run once with the plugin's ConfigFile before anything reads
 * an entry, because every field stays null until Bind assigns it. Each Bind call registers a
 * section/key pair with a default, a description and often an accepted range or list. The library
 * hands back the value already stored in the file when there is one, and the default otherwise.
 * Once every entry is bound, the stored config version is compared with the current one, and a
 * mismatch is logged and overwritten.
 */
using BepInEx.Configuration;

namespace InterestingLevels;

/// <summary>
/// All mod settings. Numbered sections keep the in-game config menu in a sensible order
/// (BepInExConfigManager sorts sections by name).
/// </summary>
internal static class Cfg
{
    // bump when Bind adds entries, so the log notes the upgrade
    internal const int CurrentConfigVersion = 6;

    /// <summary>
    /// Declared apart from the other fields but filled the same way, by the last Bind call in the
    /// "8. Advanced" section. It is null until Bind has run.
    /// </summary>
    internal static ConfigEntry<bool> StandDownForOtherLayoutMods;
    /// <summary>
    /// Each entry is identified by its section string plus key string, so renaming either makes a
    /// new entry at its default, and the user's saved value under the old name no longer reaches
    /// the code. The order of the calls here only sets assignment order; the menu orders sections
    /// by name.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        // "0. Info" sorts first, above "1. General". Don't change this entry by hand.
        ConfigVersion        = c.Bind("0. Info", "Config version", CurrentConfigVersion, "Set by the mod; don't change. New options are added without touching your settings.");

        // Binding returns the value from the file if the key exists, so changing a default here
        // only affects users whose file has no entry for that key yet.
        Enabled              = c.Bind("1. General", "Enabled", true, "Master switch for the whole mod.");
        DebugLogging         = c.Bind("1. General", "Debug logging", false, "Log every map as a text picture, plus extra detail.");
        // Stored as a plain int with no range, so any int value the file holds is accepted as is.
        FixedSeed            = c.Bind("1. General", "Fixed seed", 0, "0 = random. Any other number makes the mod's layout choices repeat for the same level number (for testing and bug reports).");

        LayoutVariety        = c.Bind("2. Layout", "Layout variety", true, "Use the mod's map shapes, loops and branches. Off = the game's own layout (depth gradient and special rooms still work).");
        // The four shape weights are ints clamped to 0–100 each, and their defaults add up to 100
        // (25 + 25 + 20 + 30). The range bounds each weight alone; nothing in this file ties the
        // four together.
        WeightWinding        = c.Bind("2. Layout", "Shape weight: winding", 25, new ConfigDescription("Long winding maps.", new AcceptableValueRange<int>(0, 100)));
        WeightHub            = c.Bind("2. Layout", "Shape weight: hub", 25, new ConfigDescription("A wide central hub with spokes.", new AcceptableValueRange<int>(0, 100)));
        WeightCompact        = c.Bind("2. Layout", "Shape weight: compact", 20, new ConfigDescription("Compact, dense maps.", new AcceptableValueRange<int>(0, 100)));
        WeightClassic        = c.Bind("2. Layout", "Shape weight: classic", 30, new ConfigDescription("The game's own random walk.", new AcceptableValueRange<int>(0, 100)));
        // AcceptableValueRange makes the library clamp a stored or set value into the range, so a
        // hand-edited 1.5 here is read as 1.
        LoopFrequency        = c.Bind("2. Layout", "Loop frequency", 0.5f, new ConfigDescription("How often maps get a second route between areas (0 = never).", new AcceptableValueRange<float>(0f, 1f)));
        BranchFrequency      = c.Bind("2. Layout", "Branch frequency", 0.5f, new ConfigDescription("How often side branches with dead ends appear (0 = never).", new AcceptableValueRange<float>(0f, 1f)));
        DepthGradient        = c.Bind("2. Layout", "Depth gradient", 0.5f, new ConfigDescription("How much harder rooms and better loot get the farther they are from the truck (0 = off).", new AcceptableValueRange<float>(0f, 1f)));
        // Unlike the other layout floats, this one runs from 0 to 2, so the default of 1 sits in
        // the middle of its range rather than at the top.
        VerticalityBias      = c.Bind("2. Layout", "Verticality bias", 1f, new ConfigDescription("Prefer rooms with stairs, upper floors and drops (learned as you play; 0 = off).", new AcceptableValueRange<float>(0f, 2f)));
        // A plain string entry with no accepted-value list, so the library stores whatever text
        // the file holds.
        LevelDenylist        = c.Bind("2. Layout", "Leave these levels alone", "", "Comma-separated level names (as shown in the log) that keep the game's own layout.");

        // The per-map chances and the room cap below are separate entries, so turning this switch
        // off leaves their stored values in place for when it is turned back on.
        SpecialRooms         = c.Bind("3. Special rooms", "Special rooms", true, "Vaults, hidden rooms, hazard rooms and quiet rooms (a few per map at most).");
        VaultChance          = c.Bind("3. Special rooms", "Vault chance", 0.3f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f, 1f)));
        HiddenChance         = c.Bind("3. Special rooms", "Hidden room chance", 0.4f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f, 1f)));
        HazardChance         = c.Bind("3. Special rooms", "Hazard room chance", 0.3f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f, 1f)));
        QuietChance          = c.Bind("3. Special rooms", "Quiet room chance", 0.5f, new ConfigDescription("Per map.", new AcceptableValueRange<float>(0f, 1f)));
        // Passing an empty description string still lets the range be attached, which is the only
        // reason a ConfigDescription is built here. The cap runs from 0 to 4.
        MaxSpecialRooms      = c.Bind("3. Special rooms", "Max special rooms per map", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 4)));
        ThemedRooms          = c.Bind("3. Special rooms", "Themed loot rooms", true, "Now and then a room gets a loot theme: Fragile Gallery (breakable, high-value loot), Heavy Storage (big and wide loot only) or Junk Room (lots of tiny, cheap loot).");
        ThemedRoomChance     = c.Bind("3. Special rooms", "Themed room chance", 0.35f, new ConfigDescription("Chance per map of a themed room.", new AcceptableValueRange<float>(0f, 1f)));
        // The range starts at 1, so this cap cannot be set to zero. Turning themed rooms off goes
        // through the ThemedRooms switch instead.
        MaxThemedRooms       = c.Bind("3. Special rooms", "Max themed rooms per map", 2, new ConfigDescription("", new AcceptableValueRange<int>(1, 2)));
        // The three theme weights are floats from 0 to 10, unlike the int 0–100 shape weights. The
        // defaults are 1, 1 and 0.5, so the Junk Room weight is half of either other one.
        WeightFragileGallery = c.Bind("3. Special rooms", "Theme weight: Fragile Gallery", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 10f)));
        WeightHeavyStorage   = c.Bind("3. Special rooms", "Theme weight: Heavy Storage", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 10f)));
        WeightJunkRoom       = c.Bind("3. Special rooms", "Theme weight: Junk Room", 0.5f, new ConfigDescription("Lower than the others for now: a Junk Room adds its own tiny valuables (within the level's valuable cap).", new AcceptableValueRange<float>(0f, 10f)));
        // Each centerpiece setting has its own switch, its own chance and its own guarantee flag.
        // They are bound next to each other, but none of them clamps or reads the others here.
        Centerpieces         = c.Bind("3. Special rooms", "Centerpiece rooms", true, "Some maps keep a 2x2 space for one of the level's big mega rooms in a meaningful spot (the middle of a hub, or where routes meet). Levels without mega rooms are skipped.");
        CenterpieceChance    = c.Bind("3. Special rooms", "Centerpiece chance", 0.25f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        // Only a bool is stored. The one-mega-room-every-third-level rule in the description is
        // not something this file enforces.
        CenterpieceGuarantee = c.Bind("3. Special rooms", "Centerpiece: make the game place it", true, "On a centerpiece map, the game's own mega-room roll is made a sure thing for that space (it still keeps its own rule of at most one mega room every third level). Off = the game rolls its usual small chance.");
        Shortcuts            = c.Bind("3. Special rooms", "Risky shortcuts", true, "Some maps get two ways into the deep part: a short route through a chain of hazard rooms (hardest rooms, fragile loot) and a longer, calmer way round.");
        ShortcutChance       = c.Bind("3. Special rooms", "Risky shortcut chance", 0.25f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));

        // The modifier weights below are floats from 0 to 10, not the int 0–100 scale used by the
        // shape weights, so the two sets of weights are not on the same scale.
        Modifiers            = c.Bind("4. Map modifiers", "Map modifiers", true, "Rare level-wide twists (at most one per level).");
        ModifierChance       = c.Bind("4. Map modifiers", "Modifier chance", 0.15f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        WeightSprawling      = c.Bind("4. Map modifiers", "Weight: Sprawling", 1f, new ConfigDescription("Bigger map, more loot.", new AcceptableValueRange<float>(0f, 10f)));
        WeightLabyrinth      = c.Bind("4. Map modifiers", "Weight: Labyrinth", 1f, new ConfigDescription("More loops and turns.", new AcceptableValueRange<float>(0f, 10f)));
        WeightTreasurePocket = c.Bind("4. Map modifiers", "Weight: Treasure Pocket", 1f, new ConfigDescription("One vault guaranteed.", new AcceptableValueRange<float>(0f, 10f)));
        WeightGoldRush       = c.Bind("4. Map modifiers", "Weight: Gold Rush", 1f, new ConfigDescription("Fewer valuables, all from the top of the value range.", new AcceptableValueRange<float>(0f, 10f)));
        WeightLongHaul       = c.Bind("4. Map modifiers", "Weight: Long Haul", 1f, new ConfigDescription("Every extraction point deep in the map.", new AcceptableValueRange<float>(0f, 10f)));
        WeightCrowded        = c.Bind("4. Map modifiers", "Weight: Crowded", 1f, new ConfigDescription("More monsters and more loot.", new AcceptableValueRange<float>(0f, 10f)));
        // Defaults to 0.5 while the other six modifier weights default to 1.
        WeightScavengerHunt  = c.Bind("4. Map modifiers", "Weight: Scavenger Hunt", 0.5f, new ConfigDescription("Lots of tiny valuables in hidden rooms and the spots where valuables replace props (within the level's valuable cap).", new AcceptableValueRange<float>(0f, 10f)));
        // Two independent display switches: one for the host's own screen, one for the shared
        // truck screen.
        AnnounceModifier     = c.Bind("4. Map modifiers", "Announce modifier", true, "Show the active modifier on the host's screen when the level starts.");
        TruckScreenModifier  = c.Bind("4. Map modifiers", "Show modifier on the truck screen", true, "Post the active modifier on the truck screen, which everyone in the lobby sees (no mod needed on their side).");

        // These "3b" entries are bound after section 4 in code, which is harmless because the
        // order of the calls does not decide where they appear. The cap allows 0 to 8 features per
        // map.
        MaxCrazyPerMap       = c.Bind("3b. Crazy features", "Max crazy features per map", 2, new ConfigDescription("The crazy features are rare on their own; this caps how many one map can have. None of them happens on two maps in a row.", new AcceptableValueRange<int>(0, 8)));
        NestOn               = c.Bind("3b. Crazy features", "Monster Nest", true, "A deep room holds extra monsters guarding a jackpot valuable. They stay in the nest until disturbed. Never next to the truck or an extraction point.");
        NestChance           = c.Bind("3b. Crazy features", "Monster Nest chance", 0.12f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        // A guard count clamped to 1–5, so at least one extra monster is always configured.
        NestMonstersMax      = c.Bind("3b. Crazy features", "Monster Nest: most guards", 3, new ConfigDescription("Extra monsters in the nest (one, plus one per six players, up to this).", new AcceptableValueRange<int>(1, 5)));
        DominoOn             = c.Bind("3b. Crazy features", "Domino Rooms", true, "A room whose shelves and tables are stacked with fragile valuables. One bump can set off a chain reaction.");
        DominoChance         = c.Bind("3b. Crazy features", "Domino Room chance", 0.15f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        PantryOn             = c.Bind("3b. Crazy features", "Explosive Pantry", true, "A room stocked with explosive valuables (base game and modded), with good loot next door. Never next to the truck, an extraction point or where players spawn.");
        PantryChance         = c.Bind("3b. Crazy features", "Explosive Pantry chance", 0.12f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        JackpotOn            = c.Bind("3b. Crazy features", "Jackpot Item", true, "One huge, fragile valuable deep in the map worth a big share of the haul goal. The goal stays reachable without it.");
        JackpotChance        = c.Bind("3b. Crazy features", "Jackpot chance", 0.15f, new ConfigDescription("Chance per map.", new AcceptableValueRange<float>(0f, 1f)));
        // Min and max share use the same 0.05–0.6 range and are clamped by the library one at a
        // time, each on its own entry.
        JackpotShareMin      = c.Bind("3b. Crazy features", "Jackpot: smallest share of the goal", 0.2f, new ConfigDescription("", new AcceptableValueRange<float>(0.05f, 0.6f)));
        JackpotShareMax      = c.Bind("3b. Crazy features", "Jackpot: largest share of the goal", 0.35f, new ConfigDescription("", new AcceptableValueRange<float>(0.05f, 0.6f)));
        WildcardOn           = c.Bind("3b. Crazy features", "Wildcard Levels", true, "A rare level with two map modifiers at once (only pairs that stay fair), with bonus loot.");
        WildcardChance       = c.Bind("3b. Crazy features", "Wildcard chance", 0.05f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        // The range starts at 1, the value meaning no bonus, and goes up to 2.
        WildcardBonus        = c.Bind("3b. Crazy features", "Wildcard: loot bonus", 1f, new ConfigDescription("More valuables and value on a Wildcard level (1 = none; any extra counts towards the level's valuable cap).", new AcceptableValueRange<float>(1f, 2f)));
        StrandedOn           = c.Bind("3b. Crazy features", "Stranded Start", true, "Every extraction point is far from the truck; the first is still a fair walk and has a smaller goal.");
        StrandedChance       = c.Bind("3b. Crazy features", "Stranded chance", 0.08f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        SpiralOn             = c.Bind("3b. Crazy features", "Spiral Maps", true, "The map winds inwards to a centre room with the best loot, with extraction points on the outer rings and one shortcut between rings. These maps get a few extra rooms (loot scales with them).");
        // Spiral and Stranded have the lowest per-level defaults in this section, at 0.06 and
        // 0.08.
        SpiralChance         = c.Bind("3b. Crazy features", "Spiral chance", 0.06f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        EscalatingOn         = c.Bind("3b. Crazy features", "Escalating Maps", true, "Each completed extraction (except the last) brings another monster, and the first one wakes the Monster Nest.");
        EscalatingChance     = c.Bind("3b. Crazy features", "Escalating chance", 0.08f, new ConfigDescription("Chance per level.", new AcceptableValueRange<float>(0f, 1f)));
        // Clamped to 1–5 extra monsters, the same range as the nest's guard count.
        EscalationMax        = c.Bind("3b. Crazy features", "Escalating: most extra monsters", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 5)));

        // Section name "3b" (not "4.") so it sorts right after "3. Special rooms" and before "4. Map modifiers".
        EaseIn               = c.Bind("3b. Crazy features", "Ease in at the start of a run", true, "Small maps get at most one themed or crazy room, and the crazy features wait until the start level below, then come in gradually. With RepoRPG (milestones on) the ramp goes by its chapters, otherwise by levels.");
        // Clamped to 1–20. A value of 1 means the ease-in starts on the first level of a run.
        CrazyStartLevel      = c.Bind("3b. Crazy features", "Ease in: first level with crazy features", 3, new ConfigDescription("1 = the first level of a run.", new AcceptableValueRange<int>(1, 20)));
        // Clamped to 1–10. A value of 1 means the crazy features reach their normal chances on the
        // start level itself.
        CrazyRampSteps       = c.Bind("3b. Crazy features", "Ease in: ramp length", 3, new ConfigDescription("Levels (or RepoRPG chapters) from the first level with crazy features until they reach their normal chances. 1 = normal straight away.", new AcceptableValueRange<int>(1, 10)));
        // Clamped to 0–30, with a default of 8 rooms.
        SmallMapRooms        = c.Bind("3b. Crazy features", "Ease in: small map below this many rooms", 8, new ConfigDescription("Maps with fewer rooms than this get at most one themed or crazy room.", new AcceptableValueRange<int>(0, 30)));

        // The floats bound below in this section each carry their own range, and the library
        // clamps each one separately.
        ValuableBalancing    = c.Bind("5. Valuables", "Valuable balancing", true, "Balance which valuables spawn (mix of mods, sizes and values; better loot deeper and in special rooms).");
        AddSpawnVolumes      = c.Bind("5. Valuables", "Add spawn spots", true, "Add spawn spots for valuable sizes a level is short of (e.g. big modded valuables).");
        // The range starts at 0.1, so no single mod can be limited below a tenth of a map's
        // valuables through this entry.
        MaxSharePerMod       = c.Bind("5. Valuables", "Max share per mod", 0.35f, new ConfigDescription("Most of a map's valuables any one valuable mod may fill (the base game is exempt).", new AcceptableValueRange<float>(0.1f, 1f)));
        // Clamped to 0.3–1. With the default of 0.8, a map whose reachable value is 1000 gets a
        // haul goal of at most 800.
        HaulGoalSafety       = c.Bind("5. Valuables", "Haul goal safety", 0.8f, new ConfigDescription("The haul goal is never more than this share of the value players can actually reach.", new AcceptableValueRange<float>(0.3f, 1f)));
        ExtractionPacing     = c.Bind("5. Valuables", "Extraction pacing", true, "Split the haul goal unevenly: a small first extraction near the truck, rising goals after, a big final one deep in. The total stays what the game (or RepoRPG) set.");
        // A float from 0 to 1, where 0 is the even split and 1 is the strongest unevenness the
        // description allows.
        PacingUnevenness     = c.Bind("5. Valuables", "Pacing unevenness", 0.5f, new ConfigDescription("0 = the game's even split, 1 = the deepest point's goal is about four times the nearest one's.", new AcceptableValueRange<float>(0f, 1f)));
        KeepMapsFull         = c.Bind("5. Valuables", "Keep maps full", true, "When the mod picks a different valuable than the game did for a spot (deep rooms, vaults, themed and crazy rooms), the level's value budget moves by the difference between the two (pricier: up, cheaper: down), so about as many valuables spawn as without the mod. Values themselves are left alone (RepoRPG's value scaling still applies). Gold Rush keeps fewer, pricier valuables on purpose. Also turns on the floor below.");
        // Clamped to 1–3, so the cap can never be set below the base game's own count. For
        // example, if the base game would spawn 20 valuables, the default of 1.3 allows up to 26.
        ValuableCap          = c.Bind("5. Valuables", "Most valuables vs. the base game", 1.3f, new ConfigDescription("The most valuables a level gets, relative to what the base game would spawn there (1.3 = up to 30% more). Every feature that adds loot (vaults, bigger maps, Crowded, Scavenger Hunt, Junk Room, crazy rooms, Wildcard bonus) shares this room; past it, each gets its share in proportion. The floor below still applies if it's higher.", new AcceptableValueRange<float>(1f, 3f)));
        // A share of the level's starting budget, from 0 to 1. With a budget of 10000 and the
        // default of 0.25, the budget can move by at most 2500 in either direction.
        CompensationLimit    = c.Bind("5. Valuables", "Keep maps full: most budget change", 0.25f, new ConfigDescription("How far the value budget may move for changed picks in one level, either way, as a share of the level's starting budget.", new AcceptableValueRange<float>(0f, 1f)));
        // With the default of 1.5, a map of 10 rooms keeps spawning until it has at least 15
        // valuables. A value of 0 means there is no floor.
        MinValuablesPerRoom  = c.Bind("5. Valuables", "Keep maps full: fewest valuables per room", 1.5f, new ConfigDescription("Safety floor: the game doesn't stop spawning on value before rooms x this many valuables. Only a floor: it never adds past it.", new AcceptableValueRange<float>(0f, 5f)));
        // The same floor with its own default of 1 for Gold Rush levels, so a 10-room Gold Rush
        // map has a floor of 10 valuables.
        GoldRushFloorPerRoom = c.Bind("5. Valuables", "Keep maps full: Gold Rush fewest per room", 1f, new ConfigDescription("The same floor for Gold Rush levels.", new AcceptableValueRange<float>(0f, 5f)));
        // A bool only. Detecting other mods that change extraction goals is not done in this
        // class.
        StandDownForGoalMods = c.Bind("5. Valuables", "Stand down for other goal mods", true, "If ExtractionGoalSetter (or another mod changing extraction goals) is installed, leave the split to it.");

        // The range starts at 0.3, so the threshold cannot be set so low that almost every map
        // counts as too similar.
        SimilarityThreshold  = c.Bind("6. Freshness", "Similarity threshold", 0.7f, new ConfigDescription("A new map this similar (0-1) to a recent map of the same level type is regenerated with a new seed.", new AcceptableValueRange<float>(0.3f, 1f)));
        // Clamped to 5–60 maps per level type.
        HistoryLength        = c.Bind("6. Freshness", "History length", 25, new ConfigDescription("Recent maps remembered per level type (kept between sessions).", new AcceptableValueRange<int>(5, 60)));
        // Clamped to 1–12, so there is always at least one try per level.
        MaxRegenerations     = c.Bind("6. Freshness", "Max regenerations", 6, new ConfigDescription("Tries per level before keeping the most different map found.", new AcceptableValueRange<int>(1, 12)));
        FreshnessStrength    = c.Bind("6. Freshness", "Freshness strength", 0.7f, new ConfigDescription("How strongly recent shapes, modifiers, special rooms, start rooms, room picks and valuable spots are avoided (0 = off).", new AcceptableValueRange<float>(0f, 1f)));
        // The range stops at 0.5, a lower ceiling than the other chance settings, which go up to
        // 1.
        SurpriseChance       = c.Bind("6. Freshness", "Surprise chance", 0.08f, new ConfigDescription("Chance per level of a rare feature: a vault behind a long route, a grand hub, or a long drop.", new AcceptableValueRange<float>(0f, 0.5f)));

        ClutterCleanup       = c.Bind("7. Clutter", "Clutter cleanup", true, "Check valuable spawn spots and clean up loose objects after generation (stuck, blocking doors or extraction points, stacked, unreachable, over-full rooms).");
        // An int count per room, clamped to 4–60.
        PropDensityLimit     = c.Bind("7. Clutter", "Room density limit", 14, new ConfigDescription("Most valuables and loose props one room may hold.", new AcceptableValueRange<int>(4, 60)));
        // A time budget in milliseconds, clamped to 5–500.
        CleanupBudgetMs      = c.Bind("7. Clutter", "Cleanup time budget (ms)", 30, new ConfigDescription("If the cleanup runs over, it finishes the most important fixes (blocked paths, stuck valuables) and logs the rest.", new AcceptableValueRange<int>(5, 500)));

        // A time budget in milliseconds, clamped to 20–2000.
        PlanBudgetMs         = c.Bind("8. Advanced", "Layout time budget (ms)", 250, new ConfigDescription("If the layout takes longer, the level uses the game's layout instead.", new AcceptableValueRange<int>(20, 2000)));
        // AcceptableValueList limits the entry to the listed strings. A value that is not in the
        // list falls back to the first one, "None", so a mistyped step name forces no failure. It
        // is bound in the middle of the "8. Advanced" calls but sits in the "9. Testing" section.
        ForceFailure         = c.Bind("9. Testing", "Force a failure in", "None", new ConfigDescription("For testing only: makes one step fail on purpose, to check that the level still loads with the game's own behaviour for that step. SlowLayout makes the layout run over its time budget.", new AcceptableValueList<string>("None", "Layout", "Modifiers", "Similarity", "SpecialRooms", "ModuleTiers", "Freshness", "StartRooms", "Verticality", "Valuables", "SpawnSpots", "Clutter", "HaulGoal", "History", "Checksum", "Themes", "Pacing", "Centerpiece", "Shortcuts", "ModifierEffects", "Nest", "Pantry", "Domino", "Jackpot", "Wildcard", "Stranded", "Spiral", "Escalating", "SlowLayout", "All")));
        TuningLog            = c.Bind("8. Advanced", "Tuning log", true, "Write one line per level to BepInEx/config/InterestingLevels.tuning.jsonl (level, features, valuables, haul goal, completed, deaths, time). Only on this computer; nothing is sent anywhere. Summarize it with tuning.bat from the mod's source.");
        // A size in KB, clamped to 32–8192, with a default of 512.
        TuningLogMaxKB       = c.Bind("8. Advanced", "Tuning log size limit (KB)", 512, new ConfigDescription("When the file passes this size it's renamed to .old.jsonl (replacing the previous one) and a new file starts.", new AcceptableValueRange<int>(32, 8192)));
        // This is the last entry bound, which is why its field is the only one declared above
        // Bind.
        StandDownForOtherLayoutMods = c.Bind("8. Advanced", "Stand down for other layout mods", true, "If another mod also replaces the tile layout, keep the game's layout so the two don't fight.");

        // finish up: if this version added new entries, note it in the log (the entries were
        // bound above, so any new ones are already written to the config file)
        if (ConfigVersion.Value != CurrentConfigVersion)
        {
            // A file written by version 5 reads back 5 here and logs "from version 5 to 6". Any
            // mismatch triggers this message, including a stored number higher than the current
            // one. A brand-new file is bound with the current number as its default, so it never
            // matches this branch.
            Plugin.Log.LogInfo($"[config] updated from version {ConfigVersion.Value} to {CurrentConfigVersion}; your settings were kept.");
            // Writing the current number back means the message appears once per upgrade, not on
            // every launch.
            ConfigVersion.Value = CurrentConfigVersion;
        }
    }

    /// <summary>
    /// All fields are grouped by the type of their ConfigEntry, not by menu section. Every one of
    /// them is null until Bind has run.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, DebugLogging, LayoutVariety, SpecialRooms, AnnounceModifier, ValuableBalancing, ClutterCleanup;
    internal static ConfigEntry<bool> AddSpawnVolumes, Modifiers, NestOn, DominoOn, PantryOn, JackpotOn, WildcardOn, StrandedOn, SpiralOn, EscalatingOn;
    internal static ConfigEntry<bool> TuningLog, KeepMapsFull, StandDownForGoalMods, ExtractionPacing, ThemedRooms, Centerpieces, CenterpieceGuarantee, Shortcuts, TruckScreenModifier;
    internal static ConfigEntry<bool> EaseIn;
    /// <summary>
    /// Set only by Bind. The default is the current version, and Bind overwrites it whenever the
    /// stored number differs.
    /// </summary>
    internal static ConfigEntry<int> ConfigVersion;
    internal static ConfigEntry<int> FixedSeed;
    internal static ConfigEntry<int> WeightWinding, WeightHub, WeightCompact, WeightClassic;
    internal static ConfigEntry<float> WeightSprawling, WeightLabyrinth, WeightTreasurePocket, WeightGoldRush, WeightLongHaul, WeightCrowded, WeightScavengerHunt;
    /// <summary>
    /// A mixed group of int caps, counts and millisecond budgets. Each range is set by its Bind
    /// call, not by its type.
    /// </summary>
    internal static ConfigEntry<int> MaxSpecialRooms, EscalationMax, NestMonstersMax, PlanBudgetMs, PropDensityLimit, CleanupBudgetMs, HistoryLength, MaxRegenerations;
    internal static ConfigEntry<int> MaxThemedRooms, MaxCrazyPerMap, CrazyStartLevel, CrazyRampSteps, SmallMapRooms, TuningLogMaxKB;
    internal static ConfigEntry<float> LoopFrequency, BranchFrequency, DepthGradient, VerticalityBias;
    internal static ConfigEntry<float> VaultChance, HiddenChance, HazardChance, QuietChance;
    internal static ConfigEntry<float> ModifierChance;
    internal static ConfigEntry<float> MaxSharePerMod, HaulGoalSafety, PacingUnevenness;
    internal static ConfigEntry<float> MinValuablesPerRoom, GoldRushFloorPerRoom, ValuableCap, CompensationLimit;
    internal static ConfigEntry<float> FreshnessStrength, SurpriseChance, SimilarityThreshold;
    internal static ConfigEntry<float> ThemedRoomChance, CenterpieceChance, ShortcutChance;
    internal static ConfigEntry<float> NestChance, DominoChance, PantryChance, JackpotChance, JackpotShareMin, JackpotShareMax;
    internal static ConfigEntry<float> WildcardChance, WildcardBonus, StrandedChance, SpiralChance, EscalatingChance;
    internal static ConfigEntry<float> WeightFragileGallery, WeightHeavyStorage, WeightJunkRoom;
    /// <summary>
    /// The only free-text entry. Its format is described in its config text, but no list of allowed
    /// values is attached to it.
    /// </summary>
    internal static ConfigEntry<string> LevelDenylist;
    /// <summary>
    /// Limited by its Bind call to a fixed list of step names, with "None" as both the default and
    /// the fallback.
    /// </summary>
    internal static ConfigEntry<string> ForceFailure;
}
