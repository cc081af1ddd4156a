// Stand-in for UnityEngine.GeometryUtility (the engine is not here): frustum planes and box tests, real maths.
using System;

namespace UnityEngine
{
    public partial class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
            => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);

        // Planes in Unity's order: left, right, bottom, top, near, far; normals point into the frustum.
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            Vector4 r0 = worldToProjectionMatrix.GetRow(0);
            Vector4 r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2);
            Vector4 r3 = worldToProjectionMatrix.GetRow(3);
            return new[] { ToPlane(r3 + r0), ToPlane(r3 - r0), ToPlane(r3 + r1), ToPlane(r3 - r1), ToPlane(r3 + r2), ToPlane(r3 - r2) };
        }

        private static Plane ToPlane(Vector4 p)
        {
            Vector3 n = new Vector3(p.x, p.y, p.z);
            float mag = n.magnitude;
            return mag > 0f ? new Plane(n / mag, p.w / mag) : new Plane(n, p.w);
        }

        // True when the box is inside or crosses every plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float radius = e.x * MathF.Abs(n.x) + e.y * MathF.Abs(n.y) + e.z * MathF.Abs(n.z);
                if (plane.GetDistanceToPoint(c) + radius < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
