// Stand-in for UnityEngine.AnimationCurve, Keyframe and WrapMode (the engine is not here): curves evaluated for real,
// cubic Hermite between keys using their tangents (key weights are not kept).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only three members here; Unity's WrapMode also has Default, Once and Clamp.
    /// </summary>
    public enum WrapMode
    {
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    [Serializable]
    public partial struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        private Keyframe[] m_Curve;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve() : this(new Keyframe[0]) { }

        // A copy of the keys, sorted by time; setting replaces them all.
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Curve.Clone();
            set
            {
                m_Curve = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
                Array.Sort(m_Curve, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Curve.Length;
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => Linear(timeStart, value, timeEnd, value);

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public float Evaluate(float time)
        {
            int count = m_Curve.Length;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                return m_Curve[0].value;
            }
            float start = m_Curve[0].time;
            float end = m_Curve[count - 1].time;
            if (time < start)
            {
                time = Wrap(time, start, end, preWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, end, postWrapMode);
            }
            if (time <= start)
            {
                return m_Curve[0].value;
            }
            if (time >= end)
            {
                return m_Curve[count - 1].value;
            }
            int i = 0;
            while (i < count - 2 && time >= m_Curve[i + 1].time)
            {
                i++;
            }
            return Hermite(m_Curve[i], m_Curve[i + 1], time);
        }

        private static float Wrap(float time, float start, float end, WrapMode mode)
        {
            float span = end - start;
            if (span <= 0f)
            {
                return start;
            }
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong:
                    float t = Mathf.Repeat(time - start, span * 2f);
                    return start + span - MathF.Abs(t - span);
                default:
                    return Mathf.Clamp(time, start, end);
            }
        }

        private static float Hermite(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            float m0 = k0.outTangent;
            float m1 = k1.inTangent;
            if (float.IsInfinity(m0) || float.IsInfinity(m1))
            {
                return k0.value;
            }
            float s = (time - k0.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * k0.value + h10 * dt * m0 + h01 * k1.value + h11 * dt * m1;
        }
    }
}
