// Stand-in for the maker's HawkMathUtils (global namespace; the library is not here): small maths helpers,
// computed for real. ComputeForce/ComputeTorque are proportional-derivative controllers (stiffness (2*pi*f)^2,
// damping 2*zeta*(2*pi*f)) scaled by the body's mass or inertia tensor.
using System;
using UnityEngine;

public static class HawkMathUtils
{
    /// <summary>The angle wrapped into [0, 360).</summary>
    public static float Clamp0360(float angle)
    {
        float result = angle % 360f;
        if (result < 0f)
        {
            result += 360f;
        }
        return result >= 360f ? 0f : result;
    }

    /// <summary>The angle taken into (-180, 180] and clamped to [min, max].</summary>
    public static float ClampAngle(float angle, float min, float max)
    {
        float a = Clamp0360(angle);
        if (a > 180f)
        {
            a -= 360f;
        }
        return Math.Clamp(a, min, max);
    }

    /// <summary>Where value's projection lies on the segment from a to b, clamped to 0..1 (0 when a equals b).</summary>
    public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
    {
        Vector3 ab = b - a;
        float lengthSquared = Vector3.Dot(ab, ab);
        if (lengthSquared == 0f)
        {
            return 0f;
        }
        return Math.Clamp(Vector3.Dot(value - a, ab) / lengthSquared, 0f, 1f);
    }

    /// <summary>Maps value from [fromMin, fromMax] to [toMin, toMax] (not clamped).</summary>
    public static float ConvertRange(float value, float fromMin, float fromMax, float toMin, float toMax)
    {
        if (fromMax == fromMin)
        {
            return toMin;
        }
        return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
    }

    public static bool IsInLayerMask(int layer, int mask) => (mask & (1 << layer)) != 0;

    /// <summary>True when each channel differs by less than one step of 8-bit colour.</summary>
    public static bool ColorCompareEst(Color a, Color b)
    {
        const float tolerance = 1f / 255f;
        return Math.Abs(a.r - b.r) < tolerance && Math.Abs(a.g - b.g) < tolerance && Math.Abs(a.b - b.b) < tolerance && Math.Abs(a.a - b.a) < tolerance;
    }

    /// <summary>The id's low three bytes as red, green and blue (opaque).</summary>
    public static Color UniqueIDToColor(uint id)
    {
        return new Color((id & 0xFF) / 255f, ((id >> 8) & 0xFF) / 255f, ((id >> 16) & 0xFF) / 255f, 1f);
    }

    public static uint ColorToUniqueID(Color color)
    {
        uint r = ToByte(color.r);
        uint g = ToByte(color.g);
        uint b = ToByte(color.b);
        return r | (g << 8) | (b << 16);
    }

    private static uint ToByte(float channel) => (uint)Math.Clamp((int)MathF.Round(channel * 255f), 0, 255);

    /// <summary>The force that pulls the body towards <paramref name="targetPosition"/> (5 Hz, critically damped).</summary>
    public static Vector3 ComputeForce(Rigidbody rigidbody, Vector3 targetPosition)
    {
        const float frequency = 5f;
        const float damping = 1f;
        float omega = 2f * MathF.PI * frequency;
        float kp = omega * omega;
        float kd = 2f * damping * omega;
        Vector3 acceleration = (targetPosition - rigidbody.position) * kp - rigidbody.velocity * kd;
        return acceleration * rigidbody.mass;
    }

    /// <summary>The torque that turns the body towards <paramref name="targetRotation"/>.</summary>
    public static Vector3 ComputeTorque(Rigidbody rigidbody, Quaternion targetRotation, float frequency, float damping)
    {
        float omega = 2f * MathF.PI * frequency;
        float kp = omega * omega;
        float kd = 2f * damping * omega;

        Quaternion error = Multiply(targetRotation, Conjugate(Normalize(rigidbody.rotation)));
        if (error.w < 0f)
        {
            error = new Quaternion(-error.x, -error.y, -error.z, -error.w);
        }
        float sinHalf = MathF.Sqrt(error.x * error.x + error.y * error.y + error.z * error.z);
        Vector3 angleAxis = Vector3.zero;
        if (sinHalf > 1e-6f)
        {
            float angle = 2f * MathF.Atan2(sinHalf, error.w);
            angleAxis = new Vector3(error.x, error.y, error.z) * (angle / sinHalf);
        }

        Vector3 acceleration = angleAxis * kp - rigidbody.angularVelocity * kd;

        Quaternion inertiaFrame = Multiply(Normalize(rigidbody.rotation), rigidbody.inertiaTensorRotation);
        Vector3 local = Rotate(Conjugate(inertiaFrame), acceleration);
        Vector3 tensor = rigidbody.inertiaTensor;
        local = new Vector3(local.x * tensor.x, local.y * tensor.y, local.z * tensor.z);
        return Rotate(inertiaFrame, local);
    }

    private static Quaternion Normalize(Quaternion q)
    {
        float length = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return length < 1e-9f ? new Quaternion(0f, 0f, 0f, 1f) : new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
    }

    private static Quaternion Conjugate(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    private static Quaternion Multiply(Quaternion a, Quaternion b)
    {
        return new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    private static Vector3 Rotate(Quaternion q, Vector3 v)
    {
        Quaternion p = Multiply(Multiply(q, new Quaternion(v.x, v.y, v.z, 0f)), Conjugate(q));
        return new Vector3(p.x, p.y, p.z);
    }
}
