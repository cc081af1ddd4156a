// Stand-in for UnityEngine.Gradient and its keys (the engine is not here): colour and alpha keys evaluated for real.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // A new gradient is opaque white, as Unity's.
    [Serializable]
    public partial class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                int i = FindSegment(n, k => m_ColorKeys[k].time, time, out float f);
                c = i < 0 ? m_ColorKeys[0].color : (i >= n - 1 ? m_ColorKeys[n - 1].color : Color.LerpUnclamped(m_ColorKeys[i].color, m_ColorKeys[i + 1].color, f));
            }
            int m = m_AlphaKeys.Length;
            c.a = 1f;
            if (m > 0)
            {
                int i = FindSegment(m, k => m_AlphaKeys[k].time, time, out float f);
                c.a = i < 0 ? m_AlphaKeys[0].alpha : (i >= m - 1 ? m_AlphaKeys[m - 1].alpha : m_AlphaKeys[i].alpha + (m_AlphaKeys[i + 1].alpha - m_AlphaKeys[i].alpha) * f);
            }
            return c;
        }

        // Index of the key starting the segment holding time (-1 before the first, count-1 after the last) and the
        // fraction through it; in Fixed mode a segment takes the value of the key that ends it.
        private int FindSegment(int count, Func<int, float> timeOf, float time, out float fraction)
        {
            fraction = 0f;
            if (time <= timeOf(0))
            {
                return -1;
            }
            if (time >= timeOf(count - 1))
            {
                return count - 1;
            }
            int i = 0;
            while (i < count - 2 && time >= timeOf(i + 1))
            {
                i++;
            }
            float span = timeOf(i + 1) - timeOf(i);
            fraction = mode == GradientMode.Fixed ? 1f : (span > 0f ? (time - timeOf(i)) / span : 1f);
            return i;
        }
    }
}
