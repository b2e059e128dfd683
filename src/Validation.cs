using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace InterestingLevels;

// Post-build harness check: when a level is generated, confirm it's actually usable, the truck spawn is
// on the navmesh, rooms exist and include a start room, extraction points exist, and (for our layouts)
// the map grid is connected. Cheap, never an exception; results go to the log.
internal static class Validation
{
    internal static int LastIssues;   // issues found by the last check

    internal static void Run(LevelGenerator lg)
    {
        var issues = new List<string>();
        try
        {
            Vector3 truckPos = Vector3.zero;
            bool haveTruck = lg.LevelPathTruck != null;
            if (!haveTruck) issues.Add("no truck spawn point");
            else truckPos = lg.LevelPathTruck.transform.position;

            // The same 4 m sample radius is used for the truck and for each extraction point, so
            // both ends snap to the navmesh the same way.
            bool onMesh = haveTruck && NavMesh.SamplePosition(truckPos, out _, 4f, NavMesh.AllAreas);
            if (haveTruck && !onMesh)
                issues.Add($"truck area not on the navmesh");

            var rooms = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None);
            if (rooms.Length == 0) issues.Add("no rooms spawned");
            // Acc.StartRoom may be null, and then the start-room check is skipped rather than
            // reported as missing.
            if (Acc.StartRoom != null && !rooms.Any(m => m != null && Acc.StartRoom(m)))
                issues.Add("no start room");

            if (MapState.Plan != null && MapState.FromLayout)
            {
                if (!MapState.Plan.AllConnected()) issues.Add("map grid not connected");
            }

            var extractions = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            // Missing extraction points only count as an issue when the level asks for at least
            // one; a null accessor counts as zero.
            if ((Acc.ExtractionAmount?.Invoke(lg) ?? 0) > 0 && extractions.Length == 0) issues.Add("no extraction points");

            // Reachability: each extraction point should be reachable from the truck area over the navmesh.
            if (onMesh)
            {
                // The truck point is sampled again here to get the snapped navmesh position;
                // onMesh already shows this sample succeeds.
                NavMesh.SamplePosition(truckPos, out var fromHit, 4f, NavMesh.AllAreas);
                // One NavMeshPath is reused for every extraction point to avoid an allocation per
                // point.
                var path = new NavMeshPath();
                int unreachable = extractions.Count(p => p != null && !Reachable(fromHit.position, p.transform.position, path));
                if (unreachable > 0) issues.Add($"{unreachable} extraction point(s) look unreachable on the navmesh");
            }
        }
        catch (Exception e) { issues.Add("check failed: " + e.Message); }

        // This is set even when the check threw, so it includes the "check failed" entry.
        LastIssues = issues.Count;
        if (issues.Count == 0) { if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[check] map OK: start room, truck, rooms connected, extraction points reachable."); }
        else Plugin.Log.LogWarning($"[check] level '{MapState.LevelName}' (seed {MapState.Seed}, {(MapState.FromLayout ? "mod layout" : "game layout")}): {string.Join("; ", issues)}. " +
                                   "The level stays playable; please report this with the log.");
    }

    // The point has to be on (or next to) the navmesh, and there has to be a full path to it.
    internal static bool Reachable(Vector3 from, Vector3 target, NavMeshPath path)
    {
        // A target more than 4 m from any navmesh counts as unreachable outright.
        if (!NavMesh.SamplePosition(target, out var toHit, 4f, NavMesh.AllAreas)) return false;
        if (!NavMesh.CalculatePath(from, toHit.position, NavMesh.AllAreas, path)) return false;
        if (path.status == NavMeshPathStatus.PathComplete) return true;
        // A partial path still counts when it ends within a couple of metres of the target (gap we accept).
        return path.status == NavMeshPathStatus.PathPartial && path.corners.Length > 0
               && (path.corners[path.corners.Length - 1] - toHit.position).sqrMagnitude < 16f;
    }
}
