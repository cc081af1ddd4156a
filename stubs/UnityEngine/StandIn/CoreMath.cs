// The rotation maths that Transform needs (the engine is not here), written privately so that the engine's core
// does not wait on the maths stand-in: Unity's conventions (Euler angles in degrees applied Z, then X, then Y).
using System;

namespace UnityEngine.StandIn
{
    internal static class CoreMath
    {
        const float Deg2Rad = MathF.PI / 180f;
        const float Rad2Deg = 180f / MathF.PI;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Unscale(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public static Vector3 Normalize(Vector3 v)
        {
            float m = v.magnitude;
            return m > 1e-5f ? v / m : Vector3.zero;
        }

        public static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 RotateVector(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-12f ? Quaternion.identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n < 1e-12f ? Quaternion.identity : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = Normalize(axis);
            if (axis.sqrMagnitude == 0f)
                return Quaternion.identity;
            float h = degrees * Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        public static Quaternion Euler(Vector3 e) =>
            Mul(Mul(AngleAxis(e.y, Vector3.up), AngleAxis(e.x, Vector3.right)), AngleAxis(e.z, Vector3.forward));

        public static Vector3 ToEuler(Quaternion q)
        {
            q = Normalize(q);
            float r00 = 1f - 2f * (q.y * q.y + q.z * q.z), r02 = 2f * (q.x * q.z + q.y * q.w);
            float r10 = 2f * (q.x * q.y + q.z * q.w), r11 = 1f - 2f * (q.x * q.x + q.z * q.z), r12 = 2f * (q.y * q.z - q.x * q.w);
            float r20 = 2f * (q.x * q.z - q.y * q.w), r22 = 1f - 2f * (q.x * q.x + q.y * q.y);
            float sx = Math.Clamp(-r12, -1f, 1f);
            float x = MathF.Asin(sx), y, z;
            if (MathF.Abs(sx) < 0.99999f)
            {
                y = MathF.Atan2(r02, r22);
                z = MathF.Atan2(r10, r11);
            }
            else
            {
                y = MathF.Atan2(-r20, r00);
                z = 0f;
            }
            return new Vector3(Wrap(x * Rad2Deg), Wrap(y * Rad2Deg), Wrap(z * Rad2Deg));
        }

        static float Wrap(float degrees)
        {
            degrees %= 360f;
            if (degrees < 0f)
                degrees += 360f;
            return degrees >= 360f ? 0f : degrees + 0f;
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = Normalize(forward);
            // A zero forward vector gives the identity rotation here, without the "Look rotation
            // viewing vector is zero" message that Unity logs.
            if (f.sqrMagnitude == 0f)
                return Quaternion.identity;
            Vector3 r = Cross(up, f);
            if (r.sqrMagnitude < 1e-10f)
                return FromTo(Vector3.forward, f);
            r = Normalize(r);
            Vector3 u = Cross(f, r);
            return FromBasis(r, u, f);
        }

        // The rotation whose matrix has the columns x, y, z.
        static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
        {
            float m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z;
            float trace = m00 + m11 + m22, s;
            if (trace > 0f)
            {
                s = MathF.Sqrt(trace + 1f) * 2f;
                return Normalize(new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s));
            }
            if (m00 > m11 && m00 > m22)
            {
                s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return Normalize(new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s));
            }
            if (m11 > m22)
            {
                s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return Normalize(new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s));
            }
            s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return Normalize(new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s));
        }

        public static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            Vector3 a = Normalize(from), b = Normalize(to);
            float d = Dot(a, b);
            if (d >= 1f - 1e-6f)
                return Quaternion.identity;
            if (d <= -1f + 1e-6f)
            {
                Vector3 axis = Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f)
                    axis = Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }
    }
}
