// Stand-in for Unity's Gradient, GradientColorKey and GradientAlphaKey (UnityEngine): only the members the game calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha blend linearly between their keys and hold their end values outside them.
    // A new gradient runs white to white, opaque throughout, as in Unity.
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            var ck = m_ColorKeys;
            if (ck.Length > 0)
            {
                int i = Segment(ck.Length, j => ck[j].time, time, out float u);
                c = i < 0 ? ck[0].color : Color.LerpUnclamped(ck[i].color, ck[i + 1].color, u);
                if (i < 0 && time > ck[0].time) c = ck[ck.Length - 1].color;
            }
            float a = 1f;
            var ak = m_AlphaKeys;
            if (ak.Length > 0)
            {
                int i = Segment(ak.Length, j => ak[j].time, time, out float u);
                a = i < 0 ? ak[0].alpha : Mathf.LerpUnclamped(ak[i].alpha, ak[i + 1].alpha, u);
                if (i < 0 && time > ak[0].time) a = ak[ak.Length - 1].alpha;
            }
            c.a = a;
            return c;
        }

        // The segment [i, i+1] holding time, with the blend u; -1 when time is before the first or after the last key.
        static int Segment(int count, Func<int, float> timeOf, float time, out float u)
        {
            u = 0f;
            if (count < 2 || time <= timeOf(0) || time >= timeOf(count - 1)) return -1;
            int i = 0;
            while (i < count - 2 && time >= timeOf(i + 1)) i++;
            float t0 = timeOf(i), t1 = timeOf(i + 1);
            u = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
            return i;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            var result = (T[])(keys ?? new T[0]).Clone();
            for (int n = 1; n < result.Length; n++)
            {
                T k = result[n];
                int i = n;
                while (i > 0 && timeOf(result[i - 1]) > timeOf(k)) { result[i] = result[i - 1]; i--; }
                result[i] = k;
            }
            return result;
        }
    }
}
