// Stand-in for Unity's navigation: the mesh is the floor areas in the scene (NavFloor); floors of
// one node are joined, and nodes are joined by the links the game adds between connected rooms.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners = new Vector3[0];
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
    }

    /// <summary>One walkable rectangle: half sizes in x and z around its transform, at its height.</summary>
    public sealed class NavFloor : Component
    {
        public float halfX = 2.5f, halfZ = 2.5f;
        /// <summary>The room (or area) this floor belongs to; links join nodes.</summary>
        public int node;
        /// <summary>A closed floor is on the mesh but joined to nothing.</summary>
        public bool open = true;

        internal Vector3 Closest(Vector3 p)
        {
            var c = transform.position;
            return new Vector3(Mathf.Clamp(p.x, c.x - halfX, c.x + halfX), c.y, Mathf.Clamp(p.z, c.z - halfZ, c.z + halfZ));
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly HashSet<(int, int)> Links = new HashSet<(int, int)>();

        public static void Link(int a, int b) { Links.Add((a, b)); Links.Add((b, a)); }
        public static void ClearLinks() => Links.Clear();

        private static NavFloor[] Floors() => Object.FindObjectsByType<NavFloor>(FindObjectsSortMode.None);

        private static NavFloor Nearest(Vector3 p, IEnumerable<NavFloor> floors, out Vector3 at)
        {
            NavFloor best = null;
            at = p;
            float bestD = float.MaxValue;
            foreach (var f in floors)
            {
                var c = f.Closest(p);
                var d = (c - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = f; at = c; }
            }
            return best;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var f = Nearest(sourcePosition, Floors(), out var at);
            if (f == null || (at - sourcePosition).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = at };
            return true;
        }

        /// <summary>A breadth-first walk over the joined floors. When the target can't be reached the path is
        /// partial and ends at the reachable point closest to it.</summary>
        public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
        {
            var floors = Floors();
            // A point within an agent's reach (2 m) of a floor is mapped onto it, as a path query does.
            var from = Nearest(source, floors, out var s);
            var to = Nearest(target, floors, out var t);
            if ((s - source).sqrMagnitude > 4f) from = null;
            if ((t - target).sqrMagnitude > 4f) to = null;
            path.status = NavMeshPathStatus.PathInvalid;
            path.corners = new Vector3[0];
            if (from == null || to == null) return false;
            var prev = new Dictionary<NavFloor, NavFloor> { [from] = null };
            var queue = new Queue<NavFloor>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var f = queue.Dequeue();
                if (f == to) break;
                if (!f.open) continue;
                foreach (var g in floors)
                    if (g.open && !prev.ContainsKey(g) && (g.node == f.node || Links.Contains((f.node, g.node))))
                    {
                        prev[g] = f;
                        queue.Enqueue(g);
                    }
            }
            var end = to;
            var last = t;
            if (!prev.ContainsKey(to))
            {
                end = Nearest(target, prev.Keys, out last);
                path.status = NavMeshPathStatus.PathPartial;
            }
            else path.status = NavMeshPathStatus.PathComplete;
            var corners = new List<Vector3> { last };
            for (var f = prev[end]; f != null && f != from; f = prev[f]) corners.Add(f.transform.position);
            corners.Add(s);
            corners.Reverse();
            path.corners = corners.ToArray();
            return true;
        }

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var v = new List<Vector3>();
            foreach (var f in Floors())
            {
                // The corners of a 4 x 4 grid of quads per floor.
                var c = f.transform.position;
                for (int i = 0; i <= 4; i++)
                    for (int j = 0; j <= 4; j++)
                        v.Add(c + new Vector3(-f.halfX + f.halfX * i / 2f, 0, -f.halfZ + f.halfZ * j / 2f));
            }
            return new NavMeshTriangulation { vertices = v.ToArray() };
        }
    }
}
