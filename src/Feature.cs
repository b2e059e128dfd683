/*
 * Lists the feature identifiers as a single enumeration, numbered from zero for Layout and
 * counting up in declaration order.
 */
namespace InterestingLevels
{
    internal enum Feature
    {
        Layout = 0, Modifiers, Similarity, SpecialRooms, ModuleTiers, Freshness, StartRooms,
        Verticality, Valuables, SpawnSpots, Clutter, HaulGoal, History, Checksum, Themes, Pacing,
        Centerpiece, Shortcuts, ModifierEffects, Nest, Pantry, Domino, Jackpot, Wildcard, Stranded,
        Spiral, Escalating,
    }
}
