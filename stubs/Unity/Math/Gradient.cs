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
