// Stand-in for Unity's physics and asset bundles: queries test the axis-aligned bounds of the
// scene's colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Vector3 center;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        protected virtual Vector3 LocalSize => Vector3.zero;

        /// <summary>World bounds: the local box scaled, turned about y and placed at the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var s = Vector3.Scale(LocalSize, transform.lossyScale);
                var e = s * 0.5f;
                var r = transform.rotation;
                var ax = r * new Vector3(e.x, 0, 0);
                var ay = r * new Vector3(0, e.y, 0);
                var az = r * new Vector3(0, 0, e.z);
                var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                      Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                      Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(transform.TransformPoint(center), ext * 2f);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        protected override Vector3 LocalSize => Vector3.one * radius * 2f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        protected override Vector3 LocalSize => new Vector3(radius * 2f, height, radius * 2f);
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        protected override Vector3 LocalSize => sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity derives the centre of mass from the attached colliders, while this stub always
        /// returns the transform's position.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live(QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                  .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>The nearest collider box the ray enters within maxDistance (slab test).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            // layerMask is never read, so every layer can be hit, unlike Unity, which skips layers
            // outside the mask; each collider is also tested as its world axis-aligned box rather
            // than its true shape.
            hitInfo = default;
            var d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var c in Live(q))
            {
                var b = c.bounds;
                if (!Slab(origin, d, b, out var t, out var n) || t > best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
            }
            return found;
        }

        private static bool Slab(Vector3 o, Vector3 d, Bounds b, out float tNear, out Vector3 normal)
        {
            tNear = 0f; normal = Vector3.up;
            float tFar = float.MaxValue;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(dd[i]) < 1e-8f)
                {
                    if (oo[i] < lo[i] || oo[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tNear)
                {
                    tNear = t1;
                    normal = new Vector3(i == 0 ? sign : 0, i == 1 ? sign : 0, i == 2 ? sign : 0);
                }
                tFar = MathF.Min(tFar, t2);
                if (tNear > tFar) return false;
            }
            // A ray that starts inside a collider doesn't hit it.
            return tNear > 0f;
        }

        /// <summary>
        /// orientation and layerMask are ignored here, so the query box stays axis-aligned and
        /// every layer counts, whereas Unity turns the box by orientation and filters by layer.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Live(q).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
            => OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;
    }

    /// <summary>A bundle that lists the asset names it holds.</summary>
    public class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        public bool isStreamedSceneAssetBundle;
        internal readonly List<string> AssetNames = new List<string>();

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();
        public string[] GetAllAssetNames() => AssetNames.ToArray();
    }
}
