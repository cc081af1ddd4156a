// Stand-in for UnityEngine.Random (the engine is not here): a seedable xorshift128 generator of its own, seeded from
// the clock at start like the engine's; InitState gives repeatable sequences.
using System;

namespace UnityEngine
{
    public partial class Random
    {
        [Serializable]
        public partial struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        private static State s_State = Seeded(Environment.TickCount ^ Guid.NewGuid().GetHashCode());

        public static void InitState(int seed) => s_State = Seeded(seed);

        private static State Seeded(int seed)
        {
            // Spread the seed over the four words (a multiplicative congruential step), never all zero.
            State st;
            uint s = (uint)seed;
            st.s0 = s;
            st.s1 = s = s * 1812433253u + 1u;
            st.s2 = s = s * 1812433253u + 1u;
            st.s3 = s * 1812433253u + 1u;
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0u)
            {
                st.s3 = 1u;
            }
            return st;
        }

        private static uint NextUInt()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        // In [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFFu;

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Max excluded; min when the range is empty. With max below min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + (long)(NextUInt() % (uint)((long)maxExclusive - minInclusive)));
            }
            return (int)(minInclusive - (long)(NextUInt() % (uint)((long)minInclusive - maxExclusive)));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        // Uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                float u1 = value;
                float u2 = value * 2f * MathF.PI;
                float u3 = value * 2f * MathF.PI;
                float a = MathF.Sqrt(1f - u1);
                float b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
            }
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
            => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value);
            float s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            Color c = Color.HSVToRGB(h, s, v, true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
