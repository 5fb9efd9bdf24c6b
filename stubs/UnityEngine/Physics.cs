// Stand-in for the Unity engine's physics (not the engine itself): colliders register with a plain world, and rays,
// boxes and spheres are tested against the colliders' world boxes by layer mask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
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
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        /// <summary>
        /// Triggers are always left out of these queries, whereas Unity's queries hit triggers by
        /// default, since Physics.queriesHitTriggers starts as true.
        /// </summary>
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
                // The hit is found against the collider's world box, and the normal is always the
                // reverse of the ray direction. Unity instead hits the collider's real shape and
                // gives that surface's normal.
                results[n++] = new RaycastHit { collider = c, distance = d, point = point, normal = -ray.direction };
            }
            return n;
        }

        // A box (center, half extents, rotation) against the colliders' world boxes: the box's own world box is used.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            var box = Bounds.Through(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            return Fill(InMask(mask).Where(c => c.bounds.Intersects(box)), results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
            Fill(InMask(layerMask).Where(c => c.bounds.SqrDistance(position) <= radius * radius), results);

        private static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            int n = 0;
            foreach (var c in found) { if (n >= results.Length) break; results[n++] = c; }
            return n;
        }
    }
}
