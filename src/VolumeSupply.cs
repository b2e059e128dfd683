/*
 * Tops up a level's valuable spawn volumes after generation. Run counts the existing volumes per
 * size and per room, then fills vault and hidden rooms, themed rooms and crazy-room slots. Finally
 * it brings each size up to a target based on the room count, first by retyping volumes of larger
 * sizes and then by placing new ones through TryAdd. TryAdd raycasts onto a room's floor and
 * rejects spots too close to others in the shared _spots list, which Run clears and reseeds before
 * any placement. All passes share one running added count, each with its own ceiling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace InterestingLevels;

/// <summary>
/// Valuable supply: counts the valuable volumes a level actually has per size, adds extra
/// volumes in vault, hidden, themed and crazy rooms, then tops each size up to a per-room
/// target, first by converting surplus volumes of the next size up, then by adding new
/// volumes on room floors.
/// </summary>
internal static class VolumeSupply
{
    /// <summary>
    /// Ceiling on new volumes for the vault/hidden pass and the base pass. The themed and crazy
    /// passes stop at 28 and 32 instead, so once they push the count past 20 the base pass can only
    /// convert.
    /// </summary>
    private const int TotalAddCap = 20;
    /// <summary>
    /// A room stops being picked by the base pass once it has received this many new volumes from
    /// any pass, since addedPerModule is filled by every pass.
    /// </summary>
    private const int PerRoomAddCap = 2;

    /// <summary>The seven box sizes of the volume types, smallest first.</summary>
    internal static readonly Vector3[] Box =
    {
        new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.8f, 0.8f, 0.8f),
        new Vector3(1.2f, 1.2f, 1.2f), new Vector3(2.1f, 1.0f, 1.2f), new Vector3(0.9f, 1.9f, 0.9f),
        new Vector3(1.2f, 3.0f, 1.2f),
    };

    internal static void Run(Level level)
    {
        var sw = Stopwatch.StartNew();
        // Captured once: volumes added later by TryAdd are not in this array, so the conversion
        // pass only retypes volumes that existed before Run.
        var actual = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);
        var countBySize = new int[7];
        var byModule = new Dictionary<Module, int>();
        foreach (var v in actual)
        {
            // A type without a size index still counts for its room below, so it counts toward
            // vault and hidden targets but toward no size.
            int idx = Acc.SizeIndex(v.VolumeType);
            if (idx >= 0)
                countBySize[idx]++;
            var m = v.GetComponentInParent<Module>();
            if (m != null)
                byModule[m] = byModule.TryGetValue(m, out var n) ? n + 1 : 1;
        }
        var presets = Acc.Presets(level);
        var presetSizes = new int[7];
        foreach (var pre in presets)
            for (int i = 0; i < 7; i++)
            {
                var list = Acc.PresetList(pre, i);
                if (list == null) continue;
                // Per size, the number of non-null preset entries not marked broken. A size with
                // zero here is never added to or converted into.
                presetSizes[i] += list.Where(p => p != null && !Catalog.Get(p).Broken).Count();
            }
        // rooms minus the start room and the excluded module types
        var rooms = new List<Module>();
        foreach (var m in UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
        {
            if (m == null) continue;
            // StartRoom is a delegate that may be null, and then no module is excluded as the
            // start room.
            if (Acc.StartRoom != null && Acc.StartRoom(m)) continue;
            if (m.type == Module.Type.Extraction || m.type == Module.Type.Cart) continue;
            rooms.Add(m);
        }
        // Without rooms nothing is placed at all, not even in vault or hidden rooms.
        if (rooms.Count == 0) return;
        int added = 0, converted = 0;
        var addedPerModule = new Dictionary<Module, int>();
        var failedPerModule = new Dictionary<Module, int>();
        // _spots is static and outlives a level, so it is reset here and seeded with every
        // existing volume before any placement.
        _spots.Clear();
        foreach (var v in actual) if (v != null) _spots.Add(v.transform.position);
        var applied = new List<string>();
        // vault and hidden rooms first, then the base fill
        foreach (var m in rooms)
        {
            var tag = MapState.TagOf(m);
            if (tag == Planning.RoomTag.Vault || tag == Planning.RoomTag.Hidden)
            {
                bool scavenging = tag == Planning.RoomTag.Hidden && MapState.Has(Planning.Modifier.ScavengerHunt) &&
                               Health.On(Feature.ModifierEffects);
                // Want is the room's total volume count, existing ones included. A vault that
                // already holds 4 gets at most one more, from the first entry of its size list
                // that succeeds.
                int want = tag == Planning.RoomTag.Vault ? 5 : scavenging ? 7 : 3;
                int roomActual = byModule.TryGetValue(m, out var a) ? a : 0;
                // Size indices tried in order; a size with no presets or no free floor spot is
                // skipped, not retried.
                int[] add = tag == Planning.RoomTag.Vault
                    ? new[] { 2, 1, 3, 2, 1 }
                    : scavenging
                        ? new[] { 0, 0, 1, 0, 0, 1, 0 }
                        : new[] { 0, 1, 0 };
                for (int i = 0; i < add.Length && roomActual < want && added < TotalAddCap; i++)
                {
                    int size = add[i];
                    if (presetSizes[size] == 0) continue;
                    if (!TryAdd(m, size, attempts: 6)) continue;
                    roomActual++; added++;
                    countBySize[size]++;
                    Count(addedPerModule, m);
                }
            }
        }
        // themed rooms: add volumes of the theme's sizes until the room has what the theme wants
        if (ThemedRooms.Active)
            foreach (var kv in ThemedRooms.All)
            {
                var tm = kv.Key;
                if (tm == null) continue;
                int themedHere = 0;
                foreach (var v in actual)
                    if (v != null && (v.Module != null ? v.Module : v.GetComponentInParent<Module>()) == tm)
                    {
                        int s = Acc.SizeIndex(v.VolumeType);
                        if (s >= 0 && ThemedRooms.OnTheme(kv.Value, s)) themedHere++;
                    }
                int want = ThemedRooms.Want(kv.Value);
                int lifted = 0;
                foreach (int size in ThemedRooms.AddSizes(kv.Value))
                {
                    if (themedHere >= want || added >= 28) break;
                    if (presetSizes[size] == 0) continue;
                    if (!TryAdd(tm, size, attempts: 6)) continue;
                    themedHere++; added++; lifted++;
                    countBySize[size]++;
                    Count(addedPerModule, tm);
                }
                if (lifted > 0) applied.Add($"{ThemedRooms.Label(kv.Value)} +{lifted}");
            }
        // crazy rooms: add the volume sizes their slot asks for
        foreach (var (m, sizes) in CrazyGame.SpotsWanted())
        {
            int lifted = 0;
            foreach (var size in sizes)
            {
                if (added >= 32) break;
                if (presetSizes[size] == 0) continue;
                if (!TryAdd(m, size, attempts: 8)) continue;
                added++; lifted++;
                countBySize[size]++;
                Count(addedPerModule, m);
            }
            if (lifted > 0) applied.Add($"{CrazyGame.Of(m)} +{lifted}");
        }
        // base: each size up to its per-room target, by conversion first, then by adding
        for (int size = 6; size >= 0; size--)
        {
            if (presetSizes[size] == 0) continue;
            // Target per size is rooms times PerRoom, rounded and clamped to 1..14. With 10 rooms
            // and size 3 (0.5) the target is 5; with 4 such volumes present the deficit is 1.
            int deficit = Mathf.Clamp(Mathf.RoundToInt(rooms.Count * PerRoom[size]), 1, 14) - countBySize[size];
            if (deficit <= 0) continue;
            // conversion pass: take surplus from the next size up
            for (int from = 0; from < 7 && deficit > 0; from++)
            {
                // Down names the size each size converts into, so this picks the larger sizes that
                // feed the current one. Sizes run from largest to smallest, so a volume converted
                // into size 5 can move on to size 2 later in the same run.
                if (Down[from] != size) continue;
                int target = Mathf.Clamp(Mathf.RoundToInt(rooms.Count * PerRoom[from]), 1, 14);
                // A donor keeps one above its own target while it has presets: with 10 rooms, a
                // size 3 target of 5 and 8 present, 2 can be converted. A donor with no usable
                // presets gives up all its volumes.
                int surplus = countBySize[from] - target - (presetSizes[from] > 0 ? 1 : 0);
                if (presetSizes[from] == 0) surplus = countBySize[from];
                if (surplus <= 0) continue;
                foreach (var v in actual)
                {
                    if (surplus <= 0 || deficit <= 0) break;
                    if (v == null || Acc.SizeIndex(v.VolumeType) != from) continue;
                    // Retyping casts the size index to the enum, as TryAdd does.
                    v.VolumeType = (ValuableVolume.Type)size;
                    countBySize[from]--;
                    countBySize[size]++;
                    surplus--; deficit--; converted++;
                }
            }
            int tries = 0;
            var gotten = 0;
            // Stops at the deficit, the shared cap, MaxAdd for this size, or twice the room count
            // in picks, so repeated failures cannot loop forever.
            while (deficit > 0 && added < TotalAddCap && gotten < MaxAdd[size] && tries++ < rooms.Count * 2)
            {
                var m = PickRoom(rooms, addedPerModule, failedPerModule);
                // A negative pick from PickWeighted yields null and ends adding for this size.
                if (m == null) break;
                if (TryAdd(m, size, attempts: 8))
                {
                    deficit--; added++; gotten++;
                    countBySize[size]++;
                    Count(addedPerModule, m);
                }
                else
                    Count(failedPerModule, m);
            }
            if (gotten > 0) applied.Add($"{Catalog.SizeLabels[size]} +{gotten}");
        }
        // Logged whenever anything was added or converted, and otherwise only with debug logging.
        if (Cfg.DebugLogging.Value || added > 0 || converted > 0)
            Plugin.Log.LogInfo($"[volumes] {actual.Length} spawn spots found; added {added}" +
                               (applied.Count > 0 ? $" ({string.Join(", ", applied)})" : "") +
                               $", converted {converted} ({sw.Elapsed.TotalMilliseconds:0.0} ms).");
    }

    private static void Count(Dictionary<Module, int> d, Module m) => d[m] = d.TryGetValue(m, out var n) ? n + 1 : 1;

    private static Module? PickRoom(List<Module> rooms, Dictionary<Module, int> addedPerModule, Dictionary<Module, int> failed)
    {
        var w = new List<double>(rooms.Count);
        foreach (var m in rooms)
        {
            int got = addedPerModule.TryGetValue(m, out var g) ? g : 0;
            int f = failed.TryGetValue(m, out var x) ? x : 0;
            // Rooms with PerRoomAddCap additions or two failed attempts get weight 0. Others weigh
            // 0.5 plus their depth, so deeper rooms are chosen more often.
            w.Add(got >= PerRoomAddCap || f >= 2 ? 0 : 0.5 + MapState.DepthOf(m));
        }
        int i = MapState.Rng.PickWeighted(w);
        return i < 0 ? null : rooms[i];
    }

    /// <summary>
    /// Indexed by size, as Box is. PerRoom scales the room count into a target, and MaxAdd caps new
    /// volumes per size in the base pass. Down gives the smaller size a surplus volume converts
    /// into; -1 means size 0 never converts.
    /// </summary>
    private static readonly float[] PerRoom = { 1.0f, 1.0f, 0.8f, 0.5f, 0.35f, 0.35f, 0.25f };
    private static readonly int[] MaxAdd = { 6, 6, 6, 6, 5, 5, 3 };
    private static readonly int[] Down = { -1, 0, 1, 2, 3, 2, 5 };

    /// <summary>Settled spawn spots across the map (own and room-added), for proximity checks.</summary>
    private static readonly List<Vector3> _spots = new List<Vector3>();

    /// <summary>
    /// Place a valuable volume on this room's floor: raycast down at random points over the
    /// module area, skipping steep, moving, occupied or crowded spots, clutter zones and other
    /// rooms' floors.
    /// </summary>
    private static bool TryAdd(Module module, int size, int attempts)
    {
        // Sample points fall within 75% of half the module width around the module origin on X and
        // Z.
        float pad = Acc.ModuleWidth * Acc.TileSize * 0.5f * 0.75f;
        var mp = module.transform.position;
        var box = Box[size];
        // The ray starts at least 3 m above the module origin and reaches 3 m below it.
        float startY = mp.y + Mathf.Max(3f, Acc.ModuleHeight * Acc.TileSize * 0.9f);
        int mask = -5; // every layer but Ignore Raycast
        for (int i = 0; i < attempts; i++)
        {
            var start = new Vector3(mp.x + (float)(MapState.Rng.Next01() * 2d - 1d) * pad,
                startY, mp.z + (float)(MapState.Rng.Next01() * 2d - 1d) * pad);
            if (!Physics.Raycast(start, Vector3.down, out var hit, startY - mp.y + 3f, mask,
                    QueryTriggerInteraction.Ignore))
                continue;
            // A normal Y below 0.85 is a slope steeper than about 32 degrees.
            if (hit.normal.y < 0.85f) continue;                       // steep or a wall top
            if (hit.rigidbody != null) continue;                      // anything that moves
            if (hit.collider.GetComponentInParent<Module>() != module) continue; // stay on this room's floor
            if (Clutter.On && Clutter.InZone(hit.point, out _)) continue; // never inside a clutter zone
            var rot = Quaternion.Euler(0, 90 * MapState.Rng.Range(0, 4), 0); // random 90° turn
            // The box is raised by half its height plus 0.06 m, so it sits just above the floor
            // and the floor itself does not count as an occupant.
            if (Physics.CheckBox(hit.point + Vector3.up * (box.y * 0.5f + 0.06f), box * 0.5f, rot, mask,
                    QueryTriggerInteraction.Ignore))
                continue; // something is already there
            // Minimum spacing is half the larger footprint side plus 0.6 m; for size 4 (2.1 by
            // 1.2) that is 1.65 m.
            if (NearOtherSpot(hit.point, Mathf.Max(box.x, box.z) * 0.5f + 0.6f)) continue;
            var go = new GameObject("InterestingLevels Spawn Spot (" + Catalog.SizeLabels[size] + ")");
            // Parented while keeping world position, so GetComponentInParent finds this room for
            // the new volume.
            go.transform.SetParent(module.transform, true);
            go.transform.SetPositionAndRotation(hit.point + Vector3.up * 0.02f, rot);
            var v = go.AddComponent<ValuableVolume>();
            v.VolumeType = (ValuableVolume.Type)size;
            v.Module = module;
            // Recorded so later attempts in any pass keep their distance from it.
            _spots.Add(go.transform.position);
            return true;
        }
        return false;
    }

    private static bool NearOtherSpot(Vector3 p, float radius)
    {
        foreach (var s in _spots)
            if ((s - p).sqrMagnitude < radius * radius) return true;
        return false;
    }
}
