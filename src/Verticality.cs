using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;

namespace InterestingLevels;

/// <summary>
/// Multi-level rooms: a room's walkable height range is measured from the level navmesh (after
/// it is built) and remembered per prefab. At long-drop levels the tallest known room goes to
/// the front of the pick order, and known multi-level rooms get a configurable chance of moving
/// up the pick order (Verticality bias).
/// Scores live in "InterestingLevels.vertical.txt" (auto saved); delete to re-learn.
/// </summary>
internal static class Verticality
{
    /// <summary>height range, in meters, at or above which a room counts as multi-level</summary>
    private const float MultiLevel = 1.6f;

    /// <summary>prefab resource path -> remembered height range (meters)</summary>
    private static readonly Dictionary<string, float> Scores = new Dictionary<string, float>();

    /// <summary>grid position -> prefab resource path, recorded per level</summary>
    private static readonly Dictionary<(int, int), string> Planned = new Dictionary<(int, int), string>();

    /// <summary>
    /// Load reads the file only once per session; later calls return at once, so edits to the file
    /// while playing are not picked up.
    /// </summary>
    private static bool _loaded;

    private static string FilePath => Path.Combine(Paths.ConfigPath, "InterestingLevels.vertical.txt");

    internal static void BeginLevel()
    {
        // Cleared before loading so grid positions from the previous level never map to this
        // level's prefabs.
        Planned.Clear();
        Load();
    }

    /// <summary>The prefab planned at a module's grid position this level.</summary>
    internal static string? PrefabAt(Module module)
    {
        // Without the grid accessors there is no way to key the lookup, so the answer is null
        // rather than a wrong room.
        if (module == null || Acc.GridX == null || Acc.GridY == null) return null;
        return Planned.TryGetValue((Acc.GridX(module), Acc.GridY(module)), out var path) ? path : null;
    }

    internal static IEnumerable<KeyValuePair<(int, int), string>> PlannedModules => Planned;

    /// <summary>Whether any room is known multi-level already.</summary>
    internal static bool AnyMultiLevelKnown()
    {
        Load();
        foreach (var v in Scores.Values)
            if (v >= MultiLevel) return true;
        return false;
    }

    /// <summary>Records the prefab of the module just spawned at a grid position (host only).</summary>
    internal static void RecordPlanned(LevelGenerator lg, int x, int y)
    {
        // Only the host records, since only the host's plan decides which prefab stands at each
        // position.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!Acc.LastModuleSpawn(lg, out var prefab, out var sx, out var sy)) return;
        // The last spawn must match the position asked about; otherwise a stale spawn would be
        // recorded under the wrong cell.
        if (sx != x || sy != y) return;
        var path = prefab.ResourcePath;
        if (!string.IsNullOrEmpty(path)) Planned[(x, y)] = path;
    }

    /// <summary>Moves known multi-level rooms up the shuffled pick lists: at long-drop levels the
    /// tallest known room goes first; each known multi-level room then gets a chance scaled by
    /// the configured bias.</summary>
    internal static void Promote(LevelGenerator lg, bool longDrop)
    {
        float bias = Cfg.VerticalityBias.Value;  // 0 keeps the vanilla order at normal levels
        string? tallest = null;
        if (longDrop)
        {
            // Long-drop levels always promote with at least bias 1.5, which gives a chance of 0.35
            // * 1.5 = 0.525 per room below.
            bias = Mathf.Max(bias, 1.5f);
            // Starting at the threshold means only a room strictly taller than 1.6 m can become
            // the tallest; with none known, nothing is moved to the front.
            float best = MultiLevel;
            foreach (var kv in Scores)
                if (kv.Value > best) { best = kv.Value; tallest = kv.Key; }
            if (tallest != null)
                for (int tier = 1; tier <= 3; tier++)
                {
                    var list = Acc.ShuffledList(lg, "Normal", tier);
                    var idx = list?.FindIndex(p => p != null && p.ResourcePath == tallest) ?? -1;
                    // Index 0 is already the front and -1 means absent, so only a positive index
                    // needs moving.
                    if (idx > 0)   // moved to the front of the list
                    {
                        var room = list![idx];
                        list.RemoveAt(idx);
                        list.Insert(0, room);
                    }
                }
        }
        // With a zero bias at a normal level, or nothing learned yet, the lists keep their
        // shuffled order.
        if (bias <= 0f || Scores.Count == 0) return;
        // each known multi-level room gets a Bernoulli chance of moving up every draw
        float chance = Mathf.Clamp01(0.35f * bias);
        int moved = 0;
        foreach (var type in new[] { "Normal", "Passage", "DeadEnd" })
            for (int tier = 1; tier <= 3; tier++)
            {
                var list = Acc.ShuffledList(lg, type, tier);
                if (list == null || list.Count < 2) continue;
                var hits = new List<PrefabRef>();
                var rest = new List<PrefabRef>();
                // Hits and the rest keep their relative order from the shuffled list; only the
                // chosen rooms are pulled ahead, so the rest stay in vanilla order.
                foreach (var p in list)
                    if (p != null && Scores.TryGetValue(p.ResourcePath ?? "", out var s) && s >= MultiLevel
                        && MapState.Rng.Chance(chance))
                        hits.Add(p);
                    else
                        rest.Add(p!);
                // Lists with no hit are left untouched, so list identity and contents stay as the
                // game built them.
                if (hits.Count == 0) continue;
                MapState.Rng.Shuffle(hits);   // several multi-level rooms land in varying order
                // The tallest room, moved to the front at a long-drop level, stays first.
                if (tallest != null && list[0]?.ResourcePath == tallest) { var first = list[0]; rest.Remove(first); hits.Remove(first); hits.Insert(0, first); }
                list.Clear();
                list.AddRange(hits);
                list.AddRange(rest);
                moved += hits.Count;
            }
        if (moved > 0 && Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[vertical] {moved} multi-level room(s) moved up the pick order.");
    }

    /// <summary>Measures the walkable height range of this level's planned rooms from the navmesh.</summary>
    internal static void Learn(LevelGenerator lg)
    {
        if (Planned.Count == 0) return;
        var sw = Stopwatch.StartNew();
        NavMeshTriangulation tri;
        // The navmesh must already be built; a failure is logged and learning skipped for this
        // level.
        try { tri = NavMesh.CalculateTriangulation(); }
        catch (Exception e) { Plugin.Log.LogInfo($"[vertical] navmesh: {e.Message}"); return; }
        var verts = tri.vertices;
        // Empty or very large meshes (over 400000 vertices) are skipped to keep this pass bounded.
        if (verts == null || verts.Length == 0 || verts.Length > 400000) return;
        float span = Acc.ModuleWidth * Acc.TileSize;
        // 90% of half a module span: vertices near a cell border belong to neither cell, so
        // doorways shared by two rooms are not counted twice.
        float toleranceXZ = span * 0.5f * 0.9f;
        var any = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None).FirstOrDefault(m =>
            m != null && Acc.GridX != null);
        if (any == null || span <= 0.1f) return;
        // world origin of grid (0,0), from any module's position and grid coordinates
        float origX = any.transform.position.x - Acc.GridX(any) * span;
        float origZ = any.transform.position.z - Acc.GridY(any) * span;
        var points = new Dictionary<(int, int), List<float>>();
        foreach (var key in Planned.Keys) points[key] = new List<float>(64);
        foreach (var v in verts)
        {
            var gx = Mathf.RoundToInt((v.x - origX) / span);
            var gy = Mathf.RoundToInt((v.z - origZ) / span);
            if (!points.TryGetValue((gx, gy), out var list)) continue;
            if (Mathf.Abs(v.x - (gx * span + origX)) > toleranceXZ) continue;
            if (Mathf.Abs(v.z - (gy * span + origZ)) > toleranceXZ) continue;
            list.Add(v.y);
        }
        int measured = 0;
        foreach (var kv in points)
        {
            var ys = kv.Value;
            // Fewer than 12 vertices give no stable percentile, so such cells are not scored at
            // all.
            if (ys.Count < 12) continue;  // too few points to measure
            ys.Sort();
            // The 5th to 95th percentile span ignores stray vertices; with 100 points it is ys[95]
            // - ys[5].
            float range = ys[(int)(ys.Count * 0.95f)] - ys[(int)(ys.Count * 0.05f)];
            var path = Planned[kv.Key];
            // A repeat measurement is averaged with the stored value, so e.g. 2.0 then 1.0 gives
            // 1.5 and one odd level cannot flip a room alone.
            Scores[path] = Scores.TryGetValue(path, out var prev) ? (prev + range) * 0.5f : range;
            measured++;
        }
        // keep the file bounded: the 1500 tallest rooms stay
        if (Scores.Count > 2000)
        {
            // Trimming to 1500 once over 2000 leaves headroom, so the sort does not run after
            // every level; low-range rooms are dropped first.
            var keep = Scores.OrderByDescending(x => x.Value).Take(1500).ToList();
            Scores.Clear();
            foreach (var kv in keep) Scores[kv.Key] = kv.Value;
        }
        if (measured > 0) Save();
        if (Cfg.DebugLogging.Value)
        {
            int multi = 0;
            foreach (var v in Scores.Values) if (v >= MultiLevel) multi++;
            Plugin.Log.LogInfo($"[vertical] measured {measured} room(s) in {sw.Elapsed.TotalMilliseconds:0.0} ms; " +
                               $"{multi}/{Scores.Count} known rooms are multi-level.");
        }
    }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                // The last tab splits the line, so a path containing tabs still parses; the header
                // line has no tab and is skipped.
                var tab = line.LastIndexOf('\t');
                if (tab > 0 && float.TryParse(line.Substring(tab + 1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var range))
                    Scores[line.Substring(0, tab)] = range;
            }
        }
        catch (Exception e) { Plugin.Log.LogInfo($"[vertical] could not read {FilePath}: {e.Message}"); }
    }

    private static void Save()
    {
        try
        {
            // The invariant culture keeps "0.00" with a dot, matching how Load parses it on any
            // system locale.
            var lines = new List<string>(Scores.Count + 1) { "# InterestingLevels: walkable height range (m) per room, learned while playing. Safe to delete." };
            foreach (var kv in Scores)
                lines.Add(kv.Key + "\t" + kv.Value.ToString("0.00", CultureInfo.InvariantCulture));
            File.WriteAllLines(FilePath, lines);
        }
        catch (Exception e) { Plugin.Log.LogInfo($"[vertical] could not save: {e.Message}"); }
    }
}
