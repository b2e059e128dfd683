using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using InterestingLevels.Planning;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace InterestingLevels
{
    /// <summary>
    /// Keeps valuables out of doorways, walls and places nobody can reach, and keeps loose props from
    /// cluttering doorways or piling up in overcrowded rooms.
    /// </summary>
    internal static class Clutter
    {
        private sealed class Obj
        {
            public PhysGrabObject G;
            public ValuableObject V;
            public bool Loose;
            public Module Room;
            public Vector3 Pos;
            public float Value;
        }

        // Doorways, extraction points and the exit truck, each kept clear within a radius on its own floor.
        private struct Zone
        {
            public Vector3 P;
            public float R;
            public string Kind;
        }

        private static readonly List<Zone> Zones = new List<Zone>();
        private static bool _zonesBuilt;

        /// <summary>Spawn spots swapped before placement, and ones left for the cleanup after the build.</summary>
        internal static int PreSwapped, PreSkipped;

        /// <summary>Where valuables have already been placed this level, so the next one looks elsewhere first.</summary>
        private static readonly List<Vector3> Placed = new List<Vector3>();
        private static int _cleanedLevel;

        private static readonly int Mask = -5;

        /// <summary>The most objects looked at in one cleanup.</summary>
        private const int MaxObjects = 800;

        /// <summary>The most fixes a single level can make, so a badly crowded level stays as the game made it.</summary>
        private const int MaxFixes = 120;

        internal static bool On
        {
            get { return Cfg.ClutterCleanup.Value && Health.On(Feature.Clutter); }
        }

        internal static void BeginLevel()
        {
            Zones.Clear();
            Placed.Clear();
            _zonesBuilt = false;
            PreSwapped = PreSkipped = 0;
        }

        /// <summary>
        /// Works out the doorways and other places a valuable must not be left in.
        /// </summary>
        internal static void BuildZones()
        {
            Zones.Clear();
            _zonesBuilt = true;

            // Loose objects avoid doorways, so the paths the generator built stay walkable.
            // One per pair of neighbouring modules on the grid, looking only right and up so each is recorded once.
            var modules = new Dictionary<(int, int), Module>();
            foreach (var m in UnityEngine.Object.FindObjectsByType<Module>(UnityEngine.FindObjectsSortMode.None))
                if (m != null && Acc.GridX != null && Acc.GridY != null) modules[(Acc.GridX.Invoke(m), Acc.GridY.Invoke(m))] = m;
            foreach (var kv in modules)
                foreach (var dir in new[] { (1, 0), (0, 1) })
                    if (modules.TryGetValue((kv.Key.Item1 + dir.Item1, kv.Key.Item2 + dir.Item2), out var n) && n != kv.Value)
                        Zones.Add(new Zone
                        {
                            P = (kv.Value.transform.position + n.transform.position) * 0.5f,
                            R = 1.3f,
                            Kind = "doorway",
                        });

            // Extraction points and the exit truck are kept clear too.
            foreach (var e in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(UnityEngine.FindObjectsSortMode.None))
                if (e != null) Zones.Add(new Zone { P = e.transform.position, R = 2.8f, Kind = "extraction point" });

            var gen = LevelGenerator.Instance;
            if (gen != null && gen.LevelPathTruck != null)
                Zones.Add(new Zone { P = gen.LevelPathTruck.transform.position, R = 3.5f, Kind = "truck" });
        }

        internal static bool InZone(Vector3 p, out string kind)
        {
            kind = null;
            foreach (var z in Zones)
            {
                var d = p - z.P;
                // Zones only apply within 3 units of height, so a doorway on the floor above or
                // below does not block this spot.
                if (Mathf.Abs(d.y) > 3f) continue;      // different floor; these zones are floor-level
                d.y = 0f;
                // Squared distances are compared so no square root is needed; a doorway of radius
                // 1.3 catches points within 1.69 squared.
                if (d.sqrMagnitude < z.R * z.R) { kind = z.Kind; return true; }
            }
            return false;
        }

        /// <summary>
        /// True if a valuable of this size can sit here: not in a zone, not on top of another
        /// valuable, and not in a wall or prop.
        /// </summary>
        internal static bool SpotOk(ValuableVolume v, int size, out string reason)
        {
            reason = null;
            if (v == null) { reason = "missing"; return false; }
            if (!_zonesBuilt) BuildZones();
            var p = v.transform.position;
            if (InZone(p, out var kind)) { reason = "in a " + kind; return false; }

            var box = VolumeSupply.Box[Mathf.Clamp(size, 0, 6)];
            // Example: a box 1.0 wide and 0.6 deep gives 1.0 * 0.5 + 0.25 = 0.75, so another
            // placed valuable closer than 0.75 blocks the spot.
            var min = Mathf.Max(box.x, box.z) * 0.5f + 0.25f;    // follows the measured size, so small squares are not held back by a fixed rule
            foreach (var o in Placed)
            {
                var d = o - p;
                if (d.sqrMagnitude < min * min) { reason = "on top of another valuable"; return false; }
            }

            var prop = v.GetComponentInParent<ValuablePropSwitch>();
            var owner = prop != null && prop.PropParent != null ? prop.PropParent.transform : null;
            // The box is lifted by half its height plus 0.05 so it starts above the floor the
            // volume rests on, and its half-extents are only 0.3 of the full size, so light
            // contact with nearby walls does not count.
            var hits = Physics.OverlapBox(p + v.transform.up * (box.y * 0.5f + 0.05f), box * 0.3f, v.transform.rotation, Mask, QueryTriggerInteraction.Ignore);
            foreach (var c in hits)
            {
                if (c == null) continue;
                if (owner != null && c.transform.IsChildOf(owner)) continue;     // its own prop, which the volume floats a little above
                if (c.transform.IsChildOf(v.transform)) continue;                // its own parts
                reason = c.attachedRigidbody != null ? "inside another object" : "inside a wall or prop";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for a later volume of the same size that passes the spot check and swaps it into the bad one's place.
        /// </summary>
        internal static ValuableVolume Alternative(ValuableDirector vd, ValuableVolume bad, int size)
        {
            var name = Acc.SizeNames[size] + "Volumes";
            var list = Acc.Field(typeof(ValuableDirector), name)?.GetValue(vd) as List<ValuableVolume>;
            if (list == null) return null;
            int i = list.IndexOf(bad);
            if (i < 0) return null;
            // Only entries after the bad one are tried, so spots already handed out earlier in the
            // list are never taken back.
            for (int j = i + 1; j < list.Count; j++)
            {
                if (!SpotOk(list[j], size, out _)) continue;
                var pick = list[j];
                // The two entries trade places rather than the bad one being dropped, so the list
                // keeps its length and the rejected spot is still tried by a later spawn.
                list[j] = list[i];            // put the bad one back so a later spawn can still use it
                list[i] = pick;
                return pick;
            }
            return null;
        }

        internal static void OnPlaced(Vector3 p) { Placed.Add(p); }

        private static int LimitFor(Module m, int limit)
        {
            // The junk room and the novelty rooms are meant to be crowded, so they get a higher ceiling.
            if (ThemedRooms.Of(m) != LootTheme.JunkRoom && CrazyGame.Of(m) != CrazyRoom.Domino)
                return CrazyGame.Of(m) != CrazyRoom.Pantry ? limit : limit * 3 / 2;
            return limit * 2;
        }

        internal static void Cleanup(LevelGenerator lg)
        {
            int lvl = lg.GetInstanceID();
            // The generator instance id marks the level, so a second call for the same level does
            // nothing.
            if (_cleanedLevel == lvl) return;
            _cleanedLevel = lvl;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long budget = Cfg.CleanupBudgetMs.Value;
            if (!_zonesBuilt) BuildZones();   // usually already built during placement

            var modules = UnityEngine.Object.FindObjectsByType<Module>(UnityEngine.FindObjectsSortMode.None).Where(m => m != null).ToList();
            if (modules.Count == 0) return;
            // Anything more than 8 below the lowest module counts as fallen out of the level.
            float minY = modules.Min(m => m.transform.position.y) - 8f;   // well below any level floor

            int limit = Cfg.PropDensityLimit.Value;
            var all = new List<Obj>();
            int moved = 0, swapped = 0, thinned = 0, stuck = 0, lost = 0;
            var issues = new List<string>();

            foreach (var g in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(UnityEngine.FindObjectsSortMode.None))
            {
                if (g == null) continue;
                if (all.Count >= MaxObjects) { issues.Add("object cap reached"); break; }
                var v = g.GetComponent<ValuableObject>();
                bool loose = v == null && g.GetComponent<NotValuableObject>() != null;
                if (v == null && !loose) continue;                          // not loot or a distraction
                if (g.GetComponent<ItemAttributes>() != null) continue;     // an item, not placed loot
                if (g.GetComponent<PhysGrabHinge>() != null || g.GetComponent<PhysGrabCart>() != null) continue;
                if (g.GetComponent<CosmeticWorldObject>() != null) continue;
                if (g.GetComponentInParent<PlayerAvatar>() != null || g.GetComponentInParent<EnemyRigidbody>() != null) continue; // part of a player or enemy
                if (g.GetComponentInParent<ExtractionPoint>() != null) continue; // belongs to an extraction point

                var o = new Obj
                {
                    G = g, V = v, Loose = loose, Pos = Center(g),
                    Value = v != null && Acc.DollarValueCurrent != null ? Acc.DollarValueCurrent(v) : 0f,
                };
                o.Room = Nearest(modules, o.Pos);
                // Broken objects are removed before they reach the list, and they are counted both
                // as removed and as broken.
                if (g.rb == null || !HasSolidCollider(g) || (v != null && v.valuePreset == null)) { if (Remove(g)) { thinned++; lost++; } continue; } // phantom or broken
                all.Add(o);
            }

            // Free spawn spots to re-place valuables into, and where valuables already sit.
            var spots = UnityEngine.Object.FindObjectsByType<ValuableVolume>(UnityEngine.FindObjectsSortMode.None).Where(v => v != null).ToList();
            var occupied = all.Where(o => !o.Loose).Select(o => o.Pos).ToList();

            // how many objects each room already holds
            var perRoom = new Dictionary<Module, int>();
            foreach (var o in all) if (o.Room != null) { perRoom.TryGetValue(o.Room, out int c); perRoom[o.Room] = c + 1; }

            // Pass 1: anything that has fallen out of the level, ended up inside a doorway, or is lodged in a
            // wall or prop comes out. Stuck and fallen objects are checked in every room, not only crowded
            // ones: a sealed room or a narrow shaft can hold a handful of objects that the density cap never touches.
            foreach (var o in all)
            {
                // The important fixes get four times the normal time budget, while the later
                // passes stop at the plain budget.
                if (sw.ElapsedMilliseconds > budget * 4 || moved + thinned + swapped >= MaxFixes) { issues.Add("hard limit reached during the important fixes"); break; }  // a broken level cannot hang the generator forever
                string why = null;
                if (o.Pos.y < minY) why = "fell out of the level";
                else if (InZone(o.Pos, out var kind)) why = "blocking a " + kind;
                else if (!o.Loose && Stuck(o.G)) why = "stuck in a wall or prop";
                if (why == null) continue;

                if (o.Loose)
                {
                    // Only a loose object blocking a zone is nudged; a fallen one, or one that
                    // could not be nudged, is destroyed instead.
                    if (why.StartsWith("blocking") && Nudge(o, modules)) { moved++; }
                    else if (Remove(o.G)) { thinned++; if (o.Room != null) perRoom[o.Room]--; o.G = null; }
                    // a loose object we could not move is left alone; it may just have been dropped there
                }
                else if (Swap(o, null)) { swapped++; }
                else { stuck++; }

                if (Cfg.DebugLogging.Value) issues.Add(Name(o) + ": " + why);
            }

            // Pass 2: valuables out of reach of the navmesh or on top of another valuable are re-placed.
            all.RemoveAll(o => o.G == null);
            bool capped = false;
            var kept = new List<Obj>();
            foreach (var o in all)
            {
                if (sw.ElapsedMilliseconds > budget || moved + thinned + swapped >= MaxFixes) { capped = true; break; }
                if (o.Loose) continue;
                string why = null;
                if (!NavMesh.SamplePosition(o.Pos, out _, 4f, NavMesh.AllAreas)) why = "out of reach";
                else if (kept.Any(s => (s.Pos - o.Pos).sqrMagnitude < 0.45f * 0.45f)) why = "on top of another valuable";
                if (why == null) { kept.Add(o); continue; }

                if (Swap(o, null)) { swapped++; if (Cfg.DebugLogging.Value) issues.Add(Name(o) + ": " + why); }
                else stuck++;
                // A valuable that was moved, or could not be moved, still counts as kept, so later
                // ones are compared against its spot.
                kept.Add(o);
            }

            // Pass 2b: loose objects spilled into one heap. Keep one per cluster, the rest go, since dozens of
            // identical props in a single pile buries whatever the level needed that spot for.
            if (!capped) foreach (var grp in all.Where(o => o.Loose && o.G != null).GroupBy(o => BaseName(o.G.name)))
            {
                var items = grp.ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].G == null) continue;
                    var near = items.Where(o => o.G != null && (o.Pos - items[i].Pos).sqrMagnitude < 0.5f * 0.5f).ToList();
                    // A heap means at least three props of the same base name within 0.5 of one
                    // another; the first in the list is kept.
                    if (near.Count < 3) continue;
                    foreach (var o in near.Skip(1)) { if (Remove(o.G)) { thinned++; if (o.Room != null) perRoom[o.Room]--; o.G = null; } }
                    if (Cfg.DebugLogging.Value) issues.Add($"pile of {near.Count} '{grp.Key}' cleared");
                }
            }

            // Pass 3: rooms over their limit shed loose props first, then move their cheapest valuables elsewhere.
            all.RemoveAll(o => o.G == null);
            if (!capped && sw.ElapsedMilliseconds <= budget) foreach (var room in perRoom.Where(kv => kv.Value > LimitFor(kv.Key, limit)).Select(kv => kv.Key).ToList())
            {
                var outs = all.Where(o => o.Room == room).OrderBy(o => o.Loose ? 0 : 1).ThenBy(o => o.Value).ToList();   // moveable props first, then cheapest valuables
                // Example: with a limit of 10 and 14 objects, a junk room has a limit of 20 and
                // sheds nothing, while a plain room sheds 4.
                int over = perRoom[room] - LimitFor(room, limit);
                foreach (var o in outs)
                {
                    if (over <= 0) break;
                    if (sw.ElapsedMilliseconds > budget) break;
                    // Only removals lower this room's count directly; Swap lowers it itself when
                    // it moves a valuable out.
                    if (o.Loose) { if (Remove(o.G)) { thinned++; over--; perRoom[room]--; } }
                    else if (Swap(o, room)) { swapped++; over--; }
                }
                if (Cfg.DebugLogging.Value) issues.Add($"room at {room.transform.position} had {perRoom[room] + over} objects (limit {limit})");
            }
            else capped = true;

            sw.Stop();

            // Counts from the placement stage are included, so a level fixed only before the build
            // still gets a log line.
            bool anything = moved + thinned + swapped + stuck + PreSwapped + PreSkipped > 0;
            if (Cfg.DebugLogging.Value || anything)
            {
                Plugin.Log.LogInfo(
                    $"[clutter] spawn spots swapped {PreSwapped}, left for cleanup {PreSkipped}; after build: valuables re-placed {swapped}, props moved {moved}, removed {thinned}"
                    + (lost > 0 ? $" ({lost} broken)" : "") + (stuck > 0 ? $", could not fix {stuck}" : "") + $"{(capped ? ", time budget reached (the rest is left as the game placed it)" : "")} ({sw.Elapsed.TotalMilliseconds:0.0} ms)"
                    + (Cfg.DebugLogging.Value && issues.Count > 0 ? "\n  " + string.Join("\n  ", issues.Take(40)) : ""));
            }

            // Moves a valuable to a free spawn spot of its own size in a plain, reachable room that has room to spare,
            // preferring deeper rooms as the depth gradient asks.
            bool Swap(Obj target, Module avoid)
            {
                // A valuable whose size has no index is never moved.
                int size = Acc.SizeIndex(target.V.volumeType);
                if (size < 0) return false;
                var candidates = new List<(ValuableVolume, Module)>();
                foreach (var spot in spots)
                {
                    if (Acc.SizeIndex(spot.VolumeType) != size) continue;
                    var at = spot.transform.position;
                    if (InZone(at, out _)) continue;
                    bool taken = false;
                    foreach (var q in occupied)
                        if ((q - at).sqrMagnitude < 0.8f * 0.8f) { taken = true; break; }
                    if (taken) continue;
                    var home = spot.Module != null ? spot.Module : spot.GetComponentInParent<Module>();
                    if (home == null || home == avoid) continue;
                    if (perRoom.TryGetValue(home, out int count) && count >= LimitFor(home, limit)) continue;
                    // Themed and novelty rooms never receive re-placed valuables.
                    if (ThemedRooms.Of(home) != default(LootTheme) || CrazyGame.IsCrazy(home)) continue;
                    if (!NavMesh.SamplePosition(at, out _, 2.5f, NavMesh.AllAreas)) continue;
                    var box = VolumeSupply.Box[size];
                    if (Physics.CheckBox(at + spot.transform.up * (box.y * 0.5f + 0.05f), box * 0.3f, spot.transform.rotation, Mask, QueryTriggerInteraction.Ignore)) continue;
                    candidates.Add((spot, home));
                    // At most 24 candidates are collected, which keeps each swap cheap on large
                    // levels.
                    if (candidates.Count >= 24) break;
                }
                if (candidates.Count == 0) return false;

                // Example: with a depth gradient of 0.5, a room at depth 2 weighs 1 + 0.5 * 2 * 2
                // = 3, against 1 for depth 0.
                var weights = candidates.Select(t => 1d + Cfg.DepthGradient.Value * 2d * MapState.DepthOf(t.Item2)).ToList();
                // Math.Max keeps the index at zero or above if the weighted pick returns a
                // negative value.
                var pick = candidates[Math.Max(0, MapState.Rng.PickWeighted(weights))];
                // The object is raised by its half height plus 0.1 so it lands on the spot's
                // surface and not inside it.
                Teleport(target.G, pick.Item1.transform.position + Vector3.up * (0.1f + HalfHeight(target.G)), pick.Item1.transform.rotation);
                // Both the occupied list and the room counts are updated, so later swaps in this
                // same cleanup see the new layout.
                occupied.Remove(target.Pos);
                if (target.Room != null && perRoom.ContainsKey(target.Room)) perRoom[target.Room]--;
                target.Pos = pick.Item1.transform.position;
                target.Room = pick.Item2;
                occupied.Add(target.Pos);
                perRoom.TryGetValue(pick.Item2, out int after);
                perRoom[pick.Item2] = after + 1;
                return true;
            }
        }

        private static Vector3 Center(PhysGrabObject g)
        {
            return g.rb != null ? g.rb.worldCenterOfMass : g.transform.position;
        }

        private static Module Nearest(List<Module> modules, Vector3 p)
        {
            Module best = null; float bd = float.MaxValue;
            foreach (var m in modules)
            {
                var d = m.transform.position - p; d.y = 0f;
                float s = d.sqrMagnitude;
                if (s < bd) { bd = s; best = m; }
            }
            return best;
        }

        // An object without an enabled solid collider is a phantom.
        private static bool HasSolidCollider(PhysGrabObject g)
        {
            foreach (var c in g.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger && c.enabled) return true;
            return false;
        }

        private static float HalfHeight(PhysGrabObject g)
        {
            bool any = false; Bounds b = default;
            foreach (var c in g.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            // With no solid collider a half height of 0.3 is used.
            return any ? b.extents.y : 0.3f;
        }

        /// <summary>
        /// True if the object sits inside a wall, floor or prop rather than resting on top of one.
        /// Level walls are plain colliders with no rigidbody, so only those count.
        /// </summary>
        private static bool Stuck(PhysGrabObject g)
        {
            var cols = g.GetComponentsInChildren<Collider>();
            bool any = false; Bounds b = default;
            foreach (var c in cols)
            {
                if (c == null || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            if (!any) return false;
            // The box is a fifth of the object's bounds around its centre, so touching a surface
            // is fine and only a centre buried in level geometry counts as stuck.
            var hits = Physics.OverlapBox(b.center, b.extents * 0.2f, Quaternion.identity, Mask, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h == null || h.attachedRigidbody != null) continue;   // other objects do not count
                // The object's own colliders have no rigidbody check to skip them when they are
                // not attached to one, so they are skipped here.
                if (Array.IndexOf(cols, h) >= 0) continue;                 // its own mesh
                return true;
            }
            return false;
        }

        private static bool Nudge(Obj o, List<Module> modules)
        {
            var m = o.Room ?? Nearest(modules, o.Pos);
            if (m == null) return false;
            var dir = m.transform.position - o.Pos; dir.y = 0f;
            // An object almost at its room's centre has no direction to move in.
            if (dir.sqrMagnitude < 0.01f) return false;
            // Aim a little way towards the middle of the room, so the prop ends up out of the opening
            // where it was blocking.
            var target = o.Pos + dir.normalized * 2.2f;
            // The ray starts 2 above the target and reaches 5 down; a surface steeper than about
            // 37 degrees from flat is not used.
            if (!Physics.Raycast(target + Vector3.up * 2f, Vector3.down, out var hit, 5f, Mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.8f) return false;
            if (InZone(hit.point, out _)) return false;            // still in a zone
            Teleport(o.G, hit.point + Vector3.up * (0.1f + HalfHeight(o.G)), o.G.transform.rotation);
            o.Pos = hit.point;
            return true;
        }

        private static void Teleport(PhysGrabObject g, Vector3 pos, Quaternion rot)
        {
            // If the game's teleport throws, the transform and body are moved directly.
            try { g.Teleport(pos, rot); }
            catch { g.transform.SetPositionAndRotation(pos, rot); if (g.rb != null) { g.rb.position = pos; g.rb.rotation = rot; } }
            // Leftover speed is cleared so the object does not slide or tumble away from its new
            // spot; kinematic bodies are left as they are.
            if (g.rb != null && !g.rb.isKinematic) { g.rb.linearVelocity = Vector3.zero; g.rb.angularVelocity = Vector3.zero; }
        }

        private static bool Remove(PhysGrabObject g)
        {
            if (g == null) return false;
            try
            {
                var pv = g.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && pv != null)
                {
                    // A non-master client reports failure, so the object is kept and counted as
                    // not removed.
                    if (!PhotonNetwork.IsMasterClient) return false;   // only the master may delete networked objects
                    PhotonNetwork.Destroy(g.gameObject);
                }
                else UnityEngine.Object.Destroy(g.gameObject);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"[clutter] could not remove {g.name}: {e.Message}");
                return false;
            }
        }

        private static string BaseName(string n)
        {
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // The name is cut only when "(Clone)" comes after at least one character, so clones of
            // one prop share one group.
            return (i > 0 ? n.Substring(0, i) : n).Trim();
        }

        private static string Name(Obj o) { return o.G != null ? BaseName(o.G.name) : "object"; }
    }
}
