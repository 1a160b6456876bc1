// Stand-in for the Unity engine: colliders with world bounds, rigidbodies and overlap queries; there is no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's colliders and overlap queries without a physics step: colliders compute
    /// world bounds and closest points from their transforms on each call, and the queries test
    /// those against live, enabled colliders in the layer mask.
    /// </summary>
    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Multiply = 1,
        Minimum = 2,
        Maximum = 3
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        // World-space AABB; empty when the collider is disabled or its GameObject inactive, as in Unity.
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds() : new Bounds();

        // Exact for box, sphere and capsule; the world bounds stand in for other shapes.
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, new Vector3(0f, 0f, 0f));

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override Bounds WorldBounds() => Mesh.TransformBounds(new Bounds(center, size), transform.localToWorldMatrix);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            Vector3 h = size * 0.5f, c = center;
            Vector3 clamped = new Vector3(
                Math.Clamp(local.x, c.x - Math.Abs(h.x), c.x + Math.Abs(h.x)),
                Math.Clamp(local.y, c.y - Math.Abs(h.y), c.y + Math.Abs(h.y)),
                Math.Clamp(local.z, c.z - Math.Abs(h.z), c.z + Math.Abs(h.z)));
            return clamped == local ? position : transform.localToWorldMatrix.MultiplyPoint3x4(clamped);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(radius) * MaxAbs(MaxAbs(s.x, s.y), s.z);
            }
        }

        internal override Bounds WorldBounds()
        {
            float r = WorldRadius;
            return new Bounds(transform.TransformPoint(center), new Vector3(2f * r, 2f * r, 2f * r));
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d * (r / d.magnitude);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0, 1, 2 = the local X, Y, Z axis.
        public int direction { get; set; } = 1;

        // World segment end points and radius: the radius scales with the larger of the two cross
        // axes, the height with the capsule's own axis.
        internal void WorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            r = Math.Abs(radius) * across;
            float half = Math.Max(0f, Math.Abs(height * along) * 0.5f - r);
            Vector3 axis = transform.localToWorldMatrix.GetColumn(Math.Clamp(direction, 0, 2));
            axis = axis.sqrMagnitude > 0f ? axis * (1f / axis.magnitude) : axis;
            Vector3 c = transform.TransformPoint(center);
            a = c - axis * half;
            b = c + axis * half;
        }

        internal override Bounds WorldBounds()
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r);
            Vector3 min = new Vector3(Math.Min(a.x, b.x) - r, Math.Min(a.y, b.y) - r, Math.Min(a.z, b.z) - r);
            Vector3 max = new Vector3(Math.Max(a.x, b.x) + r, Math.Max(a.y, b.y) + r, Math.Max(a.z, b.z) + r);
            return new Bounds((min + max) * 0.5f, max - min);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Math.Clamp(Vector3.Dot(position - a, ab) / ab.sqrMagnitude, 0f, 1f) : 0f;
            Vector3 onAxis = a + ab * t;
            Vector3 d = position - onAxis;
            return d.sqrMagnitude <= r * r ? position : onAxis + d * (r / d.magnitude);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds() => sharedMesh == null
            ? base.WorldBounds()
            : Mesh.TransformBounds(sharedMesh.bounds, transform.localToWorldMatrix);
    }

    /// <summary>
    /// Velocities are only stored and nothing integrates them, unlike Unity's physics step.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    // Queries test live, enabled colliders on active GameObjects in the layer mask, triggers included.
    public static class Physics
    {
        /// <summary>
        /// MeshCollider hits are judged on the collider's world AABB here, whereas Unity tests the
        /// mesh itself.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Candidates(layerMask)
                .Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                .ToArray();
        }

        // The oriented query box is tested against each collider's world AABB (separating axes of
        // both boxes' faces).
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            // Unity tests against the colliders' actual shapes, so near the AABB corners of
            // spheres and capsules this reports hits Unity would not.
            Matrix4x4 m = Matrix4x4.TRS(center, orientation, new Vector3(1f, 1f, 1f));
            Vector3[] axes = { m.GetColumn(0), m.GetColumn(1), m.GetColumn(2) };
            float[] h = { Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z) };
            List<Collider> hits = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask))
            {
                Bounds b = collider.bounds;
                Vector3 d = b.center - center, e = b.extents;
                bool separated = false;
                Vector3[] tests = { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f), axes[0], axes[1], axes[2] };
                foreach (Vector3 l in tests)
                {
                    float ra = h[0] * Math.Abs(Vector3.Dot(axes[0], l)) + h[1] * Math.Abs(Vector3.Dot(axes[1], l)) + h[2] * Math.Abs(Vector3.Dot(axes[2], l));
                    float rb = e.x * Math.Abs(l.x) + e.y * Math.Abs(l.y) + e.z * Math.Abs(l.z);
                    if (Math.Abs(Vector3.Dot(d, l)) > ra + rb)
                    {
                        separated = true;
                        break;
                    }
                }
                if (!separated)
                    hits.Add(collider);
            }
            return hits.ToArray();
        }

        /// <summary>
        /// Empty, since the queries read transforms when called; Unity copies pending transform
        /// changes into the physics scene here.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        private static IEnumerable<Collider> Candidates(int layerMask)
        {
            return Object.LiveObjects.OfType<Collider>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0)
                .ToList();
        }
    }
}
