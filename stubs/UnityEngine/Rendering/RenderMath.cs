// Private maths for the rendering stand-ins (camera projection, bounds), written here so they do not wait on the
// maths stand-in; plain vector and matrix arithmetic.
using System;

namespace UnityEngine
{
    internal static partial class RenderMath
    {
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));

        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // v' = q v q^-1 for a unit quaternion.
        public static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }

        public static Vector3 MultiplyPoint3x4(Matrix4x4 m, Vector3 p) => new Vector3(
            m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03,
            m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13,
            m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23);

        // The world-space box around a local box carried by a transform matrix.
        public static Bounds TransformBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 c = MultiplyPoint3x4(m, local.center);
            Vector3 e = local.extents;
            Vector3 size = 2f * new Vector3(
                MathF.Abs(m.m00) * e.x + MathF.Abs(m.m01) * e.y + MathF.Abs(m.m02) * e.z,
                MathF.Abs(m.m10) * e.x + MathF.Abs(m.m11) * e.y + MathF.Abs(m.m12) * e.z,
                MathF.Abs(m.m20) * e.x + MathF.Abs(m.m21) * e.y + MathF.Abs(m.m22) * e.z);
            return new Bounds(c, size);
        }

        public static Bounds BoundsOf(Vector3[] points, int count)
        {
            if (count <= 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            Vector3 min = points[0];
            Vector3 max = points[0];
            for (int i = 1; i < count; i++)
            {
                min = Min(min, points[i]);
                max = Max(max, points[i]);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
