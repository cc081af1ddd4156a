// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction (the engine is not here): there is no
// physics simulation; settings and ignored pairs are kept. The ray, line and sphere queries look at the enabled box and
// sphere colliders of active objects on the layers of the mask (trigger colliders unless the query ignores them; the
// global setting hits them, Unity's default): a ray reports the nearest hit, RaycastAll every hit, the overlaps every
// collider touching the sphere, OverlapBox every collider whose bounds touch the box; SphereCast is a ray against the
// colliders widened by its radius, reporting the nearest touch.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSimulation { get; set; } = true;

        /// <summary>
        /// Empty, because queries here read the transforms each time they run. Unity's call pushes
        /// pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Boxes are grown by radius along each local axis and keep square edges and corners.
            // Near an edge or corner, a hit can come earlier than Unity's swept sphere would give,
            // or where Unity's would miss, since it rounds them.
            return Nearest(Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction, radius), out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlaps(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlaps(position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        /// <summary>Fills results with the colliders touching the sphere, as many as fit, and returns how many.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlaps(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                // A sphere collider or a rotated box can be reported when only its world-axis
                // bounds reach the box. Unity tests the shape itself.
                if (collider.OverlapsBox(center, halfExtents, orientation))
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }

        /// <summary>The colliders a query looks at: enabled, on an active object, on a layer of the mask, and not
        /// a trigger when the query ignores triggers.</summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Object found in UnityEngine.StandIn.Engine.FindObjects(typeof(Collider), false, false))
            {
                Collider collider = (Collider)found;
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                yield return collider;
            }
        }

        /// <summary>The colliders the ray meets, each widened by radius (a swept sphere's): the hit point is on the
        /// collider itself.</summary>
        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, float radius = 0f)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction == Vector3.zero)
            {
                return hits;
            }
            Ray ray = new Ray(origin, direction);
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.IntersectRay(ray, maxDistance, out float distance, out Vector3 normal, radius))
                {
                    hits.Add(new RaycastHit { point = ray.GetPoint(distance) - normal * radius, normal = normal, distance = distance, collider = collider });
                }
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            foreach (RaycastHit hit in hits)
            {
                if (hitInfo.collider is null || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                }
            }
            return hits.Count > 0;
        }

        private static List<Collider> Overlaps(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.OverlapsSphere(position, radius))
                {
                    found.Add(collider);
                }
            }
            return found;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null)
            {
                return;
            }
            collider1.SetIgnored(collider2, ignore);
            collider2.SetIgnored(collider1, ignore);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return !(collider1 is null) && !(collider2 is null) && collider1.IsIgnored(collider2);
        }
    }

    public partial class Collider
    {
        private HashSet<Collider> ignoredColliders;

        internal void SetIgnored(Collider other, bool ignore)
        {
            if (ignore)
            {
                (ignoredColliders ??= new HashSet<Collider>()).Add(other);
            }
            else
            {
                ignoredColliders?.Remove(other);
            }
        }

        internal bool IsIgnored(Collider other) => ignoredColliders != null && ignoredColliders.Contains(other);
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Vector2 textureCoord { get; private set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }
}
