/*
 * Enumerations shared across the planning code for grid cell kinds, room tags, loot themes,
 * extraction patterns, modifiers and layout shapes.
 */
namespace InterestingLevels.Planning
{
    public enum CellKind { Empty, Start, Room, Extraction, DeadEnd, Special }

    public enum CrazyRoom { None, Nest, Pantry, Domino, Jackpot }

    public enum ExtractionPattern { Spread, DeepFirst, Ladder, Sides, AllDeep, Stranded, Outer }

    /// <summary>
    /// ThemePlanner maps weight index i to LootTheme i+1, so None must stay first.
    /// </summary>
    public enum LootTheme { None, FragileGallery, HeavyStorage, JunkRoom }

    public enum Modifier { None, Sprawling, Labyrinth, TreasurePocket, GoldRush, LongHaul, Crowded, ScavengerHunt }

    public enum RoomTag { None, Vault, Hidden, Hazard, Quiet }

    public enum Shape { Classic, Winding, Hub, Compact, Spiral }

    public enum Surprise { None, LongRouteVault, GrandHub, LongDrop }
}
