// Stand-in for the Unity engine's physics (not the engine itself): colliders register with a plain world, and rays,
// boxes and spheres are tested against the colliders' world boxes by layer mask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The collider's world box: its local box through the transform.
        public virtual Bounds bounds => Bounds.Through(transform.localToWorldMatrix, LocalBox);

        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        internal override void Added() => All.Add(this);
        internal override void OnDestroyed() { All.Remove(this); base.OnDestroyed(); }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        public static int NameToLayer(string name) { int i = Array.IndexOf(Names, name); return i < 0 ? 0 : i; }
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        // The game's layers by number, as the game's code names them.
        internal static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost",
            "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
    }

    public static class Physics
    {
        private static IEnumerable<Collider> InMask(int mask) =>
            Collider.All.Where(c => c.Live && !c.isTrigger && (mask & 1 << c.gameObject.layer) != 0);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            var ray = new Ray(origin, direction);
            int n = 0;
            foreach (var c in InMask(layerMask).ToArray())
            {
                if (n >= results.Length) break;
                if (!c.bounds.IntersectRay(ray, out float d) || d > maxDistance) continue;
                var point = ray.GetPoint(d);
                results[n++] = new RaycastHit { collider = c, distance = d, point = point, normal = -ray.direction };
            }
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance) =>
            RaycastNonAlloc(origin, direction, results, maxDistance, -1);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            var hits = new RaycastHit[64];
            int n = RaycastNonAlloc(origin, direction, hits, maxDistance, layerMask);
            hit = hits.Take(n).OrderBy(h => h.distance).FirstOrDefault();
            return n > 0;
        }

        // A box (center, half extents, rotation) against the colliders' world boxes: the box's own world box is used.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            var box = Bounds.Through(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            return Fill(InMask(mask).Where(c => c.bounds.Intersects(box)), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction query) =>
            OverlapBoxNonAlloc(center, halfExtents, results, orientation, mask);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
            Fill(InMask(layerMask).Where(c => c.bounds.SqrDistance(position) <= radius * radius), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction query) =>
            OverlapSphereNonAlloc(position, radius, results, layerMask);

        private static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            int n = 0;
            foreach (var c in found) { if (n >= results.Length) break; results[n++] = c; }
            return n;
        }
    }
}
