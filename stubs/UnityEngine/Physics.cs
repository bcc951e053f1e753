// Stand-in for Unity's physics queries and bodies. Rays and box overlaps are answered against the enabled
// BoxColliders of active objects; nothing moves a body by itself: the host moves players and cars.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's colliders, rigidbodies and physics queries, with each BoxCollider listed at
    /// attach time so that queries only walk that list and drop destroyed boxes as they go.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Sphere, capsule and other colliders without an override report an empty box at their
        /// position in this stub, unlike Unity, whose bounds cover the whole collider.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(Center, Vector3.zero);
                var (x, y, z) = Axes();
                foreach (float i in new[] { -1f, 1f }) foreach (float j in new[] { -1f, 1f }) foreach (float k in new[] { -1f, 1f })
                    b.Encapsulate(Center + x * i + y * j + z * k);
                return b;
            }
        }

        internal Vector3 Center => transform.TransformPoint(center);

        internal override void Attached() => Physics.boxes.Add(this);

        // The box's three half-axes in the world.
        internal (Vector3, Vector3, Vector3) Axes()
        {
            var r = transform.rotation;
            var half = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            return (r * Vector3.right * Math.Abs(half.x), r * Vector3.up * Math.Abs(half.y), r * Vector3.forward * Math.Abs(half.z));
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds => Renderer.WorldBounds(sharedMesh, transform);
    }

    public sealed class SphereCollider : Collider { }

    public sealed class CapsuleCollider : Collider { }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Stored only: nothing in this stub applies gravity to a body, unlike Unity, where a body
        /// with useGravity set falls under Physics.gravity.
        /// </summary>
        public bool useGravity { get; set; } = true;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            linearVelocity += mode == ForceMode.VelocityChange ? force : force * Time.fixedDeltaTime;
        }
    }

    public static class Physics
    {
        // Every box collider made, so that a query need not look through every object.
        internal static readonly List<BoxCollider> boxes = new List<BoxCollider>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;

        // Bodies and transforms are one here, so there is nothing to sync.
        public static void SyncTransforms() { }

        /// <summary>The nearest box the ray enters within the distance; a box it starts inside is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var box in Boxes(layerMask, triggers))
            {
                var (ax, ay, az) = box.Axes();
                var rel = origin - box.Center;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                foreach (var axis in new[] { ax, ay, az })
                {
                    float half = axis.magnitude;
                    var unit = half > 0f ? axis / half : Vector3.zero;
                    float o = Vector3.Dot(rel, unit), d = Vector3.Dot(dir, unit);
                    if (Math.Abs(d) < 1e-8f) { if (Math.Abs(o) > half) { near = float.PositiveInfinity; break; } continue; }
                    float t1 = (-half - o) / d, t2 = (half - o) / d;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    near = Math.Max(near, t1);
                    far = Math.Min(far, t2);
                }
                if (near < 0f || near > far || near > best) continue;
                best = near;
                found = true;
                hit = new RaycastHit { point = origin + dir * near, distance = near, collider = box };
            }
            return found;
        }

        /// <summary>The boxes that overlap an oriented box, by the separating axis test; how many were written.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        {
            var a = new[] { orientation * Vector3.right * halfExtents.x, orientation * Vector3.up * halfExtents.y, orientation * Vector3.forward * halfExtents.z };
            int count = 0;
            foreach (var box in Boxes(layerMask, triggers))
            {
                if (count == results.Length) break;
                var (bx, by, bz) = box.Axes();
                var b = new[] { bx, by, bz };
                var axes = a.Concat(b).Concat(a.SelectMany(i => b.Select(j => Vector3.Cross(i, j)))).Where(v => v.sqrMagnitude > 1e-8f);
                var gap = box.Center - center;
                if (axes.All(l => Math.Abs(Vector3.Dot(gap, l)) <= a.Concat(b).Sum(e => Math.Abs(Vector3.Dot(e, l)))))
                    results[count++] = box;
            }
            return count;
        }

        static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide
                || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            boxes.RemoveAll(b => b.destroyed);
            return boxes.Where(b => b.gameObject.activeInHierarchy && b.enabled && (layerMask & (1 << b.gameObject.layer)) != 0 && (withTriggers || !b.isTrigger));
        }
    }
}
