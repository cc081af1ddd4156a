// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider and PhysicMaterial (the engine is not here): they hold
// what is set on them; bounds and ClosestPoint are worked out from the transform and the shape; nothing collides. The
// box and the sphere answer the Physics queries (a ray that starts inside a shape does not hit it, as in Unity); other
// colliders have no shape here and are never found.
using System;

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

        /// <summary>Whether the shape is hit by the ray (unit direction) within maxDistance: where and with which
        /// outward normal.</summary>
        internal virtual bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        /// <summary>Whether the shape touches or lies inside the sphere.</summary>
        internal virtual bool OverlapsSphere(Vector3 center, float radius) => false;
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

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            // The slabs of the box in its own space; a point there at parameter t is the world point at distance t.
            Vector3 origin = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - center - origin;
            Vector3 e = size * 0.5f;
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

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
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
