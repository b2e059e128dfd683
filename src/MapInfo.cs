using BepInEx;
using UnityEngine;

namespace InterestingLevels;

/// <summary>
/// What this mod knows about the current map and its modules, for code that
/// has nothing else of this mod's.
/// </summary>
public static class MapInfo
{
    /// <summary>
    /// True once this level's map is known.
    /// </summary>
    public static bool HasMap =>
        MapState.Plan is not null && LevelGenerator.Instance != null && MapState.LevelId == LevelGenerator.Instance.GetInstanceID();

    /// <summary>
    /// The map's shape as a name, or "Game" when the plan is not from this
    /// mod's layout. No map means "".
    /// </summary>
    public static string Shape => HasMap ? (MapState.FromLayout ? MapState.Shape.ToString() : "Game") : "";
    /// <summary>The name of this level's modifier.</summary>
    public static string Modifier => MapState.ModifierName;
    /// <summary>True if the valuable is, or belongs to, the jackpot.</summary>
    public static bool IsJackpot(GameObject? valuable)
    {
        // A part of the jackpot counts too, by walking up to its ValuableObject.
        return valuable != null && CrazyGame.Jackpot != null && (valuable == CrazyGame.Jackpot.gameObject ||
            valuable.GetComponentInParent<ValuableObject>() == CrazyGame.Jackpot);
    }

    /// <summary>
    /// What crazy role this module has. "None" when there is no map.
    /// </summary>
    public static string CrazyRoomOf(Module module) => !HasMap ? "None" : CrazyGame.Of(module).ToString();

    /// <summary>
    /// True if this level escalates.
    /// </summary>
    public static bool Escalating => HasMap && MapState.Escalating;

    /// <summary>
    /// This module's 0-1 depth along its level. 0.5 where no map is known.
    /// </summary>
    public static float DepthOf(Module module) => HasMap ? (float)MapState.DepthOf(module) : 0.5f;
    /// <summary>The depth of the module nearest a position. 0.5 where there is none.</summary>
    public static float DepthAt(Vector3 position)
    {
        var m = ModuleAt(position);
        return m != null ? DepthOf(m) : 0.5f;
    }

    /// <summary>
    /// What kind of special room this module is, as a name.
    /// "None" when there is no map.
    /// </summary>
    public static string SpecialRoomOf(Module module) => !HasMap ? "None" : MapState.TagOf(module).ToString();

    /// <summary>
    /// The module nearest a position, measured on the horizontal plane.
    /// </summary>
    public static Module? ModuleAt(Vector3 position)
    {
        // With no level generator there is no level to search, so this gives null even if modules
        // exist.
        if (LevelGenerator.Instance == null) return null;
        Module? near = null;
        float best = float.MaxValue;
        // Every module in the scene is scanned, so the cost grows with the number of modules.
        foreach (var m in Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
        {
            var d = m.transform.position - position;
            // Height is ignored so that a position on a floor above or below still matches the
            // module it stands over.
            d.y = 0f;
            // Squared distance is enough to compare, and it saves a square root per module.
            float dist = d.sqrMagnitude;
            // Strict less-than keeps the first of equally near modules, in whatever order the
            // search returns them.
            if (dist < best) { best = dist; near = m; }
        }
        return near;
    }
}
