// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider and PhysicMaterial (the engine is not here): they hold
// what is set on them; bounds and ClosestPoint are worked out from the transform and the shape; nothing collides. The
// box and the sphere answer the Physics queries (a ray that starts inside a shape does not hit it, as in Unity; a box
// query looks at their bounds); other colliders have no shape here and are never found.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 min = b.min;
            Vector3 max = b.max;
            return new Vector3(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
        }

        /// <summary>Whether the shape, grown by widen all round, is hit by the ray (unit direction) within
        /// maxDistance: where and with which outward normal.</summary>
        internal virtual bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal, float widen)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        /// <summary>Whether the shape touches or lies inside the sphere.</summary>
        internal virtual bool OverlapsSphere(Vector3 center, float radius) => false;

        /// <summary>Whether the shape touches the box (centre, half extents, orientation).</summary>
        internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => false;

        /// <summary>Whether the bounds touch the box: two boxes are apart only along an axis that separates them, one
        /// of either box's three face normals or one of the nine crossings of those.</summary>
        protected bool BoundsTouchBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Bounds b = bounds;
            Vector3[] boxAxes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            Vector3[] worldAxes = { Vector3.right, Vector3.up, Vector3.forward };
            List<Vector3> axes = new List<Vector3>(boxAxes);
            axes.AddRange(worldAxes);
            foreach (Vector3 u in boxAxes)
            {
                foreach (Vector3 w in worldAxes)
                    axes.Add(Vector3.Cross(u, w));
            }
            Vector3 offset = b.center - center;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-9f)
                    continue;
                float reach = Math.Abs(Vector3.Dot(boxAxes[0], axis)) * halfExtents.x + Math.Abs(Vector3.Dot(boxAxes[1], axis)) * halfExtents.y
                    + Math.Abs(Vector3.Dot(boxAxes[2], axis)) * halfExtents.z + Math.Abs(axis.x) * b.extents.x + Math.Abs(axis.y) * b.extents.y + Math.Abs(axis.z) * b.extents.z;
                if (Math.Abs(Vector3.Dot(offset, axis)) > reach)
                    return false;
            }
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f;
                Bounds result = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    result.Encapsulate(transform.TransformPoint(center + corner));
                }
                return result;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 e = size * 0.5f;
            local = new Vector3(Math.Clamp(local.x, -e.x, e.x), Math.Clamp(local.y, -e.y, e.y), Math.Clamp(local.z, -e.z, e.z));
            return transform.TransformPoint(center + local);
        }

        internal override bool OverlapsSphere(Vector3 position, float radius) => (ClosestPoint(position) - position).magnitude <= radius;

        internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => BoundsTouchBox(center, halfExtents, orientation);

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal, float widen)
        {
            distance = 0f;
            normal = Vector3.zero;
            // The slabs of the box in its own space; a point there at parameter t is the world point at distance t.
            Vector3 origin = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - center - origin;
            // Grown by widen in world units: its share of each local axis's scale.
            Vector3 scale = transform.lossyScale;
            Vector3 e = size * 0.5f + new Vector3(widen / Math.Abs(scale.x), widen / Math.Abs(scale.y), widen / Math.Abs(scale.z));
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-9f)
                {
                    if (origin[i] < -e[i] || origin[i] > e[i])
                        return false;
                    continue;
                }
                float t0 = (-e[i] - origin[i]) / direction[i], t1 = (e[i] - origin[i]) / direction[i];
                if (t0 > t1)
                    (t0, t1) = (t1, t0);
                if (t0 > enter)
                {
                    enter = t0;
                    axis = i;
                }
                exit = Math.Min(exit, t1);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance)
                return false;
            Vector3 local = Vector3.zero;
            local[axis] = direction[axis] > 0f ? -1f : 1f;
            distance = enter;
            normal = (transform.rotation * local).normalized;
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 offset = position - c;
            return offset.magnitude <= r ? position : c + offset.normalized * r;
        }

        internal override bool OverlapsSphere(Vector3 position, float radius) => (transform.TransformPoint(center) - position).magnitude <= WorldRadius + radius;

        internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => BoundsTouchBox(center, halfExtents, orientation);

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal, float widen)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius + widen;
            Vector3 toOrigin = ray.origin - c;
            float b = Vector3.Dot(toOrigin, ray.direction);
            float q = toOrigin.sqrMagnitude - r * r;
            float discriminant = b * b - q;
            if (q <= 0f || b > 0f || discriminant < 0f)
                return false;
            distance = -b - (float)Math.Sqrt(discriminant);
            if (distance > maxDistance)
                return false;
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    public partial class PhysicMaterial : Object
    {
    }
}
