// Stand-in for Unity's AnimationCurve and Keyframe (UnityEngine): only the members the game calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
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

    // Keys kept sorted by time; between two keys a cubic Hermite segment uses the left key's outTangent and the
    // right key's inTangent (slopes in value per unit time). Outside the keys the curve holds its end values.
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve() { m_Keys = new Keyframe[0]; }

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                // A stable insertion sort by time: keys given in order stay in order.
                var sorted = (Keyframe[])(value ?? new Keyframe[0]).Clone();
                for (int n = 1; n < sorted.Length; n++)
                {
                    Keyframe k = sorted[n];
                    int i = n;
                    while (i > 0 && sorted[i - 1].time > k.time) { sorted[i] = sorted[i - 1]; i--; }
                    sorted[i] = k;
                }
                m_Keys = sorted;
            }
        }

        public int length => m_Keys.Length;

        public Keyframe this[int index] => m_Keys[index];

        public float Evaluate(float time)
        {
            var k = m_Keys;
            if (k.Length == 0) return 0f;
            if (k.Length == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (i < k.Length - 2 && time >= k[i + 1].time) i++;
            return EvaluateSegment(k[i], k[i + 1], time);
        }

        static float EvaluateSegment(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float m0 = a.outTangent, m1 = b.inTangent;
            // An infinite tangent makes a stepped (constant) segment.
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
            float s = (time - a.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.value + h10 * dt * m0 + h01 * b.value + h11 * dt * m1;
        }

        // Gives key index one tangent for both sides: the mean of the slopes to its neighbours (weight 0), leaning
        // toward the right-hand slope as weight goes to 1 and the left-hand one as it goes to -1. An end key takes
        // the slope of its one segment.
        public void SmoothTangents(int index, float weight)
        {
            var k = m_Keys;
            if (index < 0 || index >= k.Length || k.Length < 2) return;
            float? left = index > 0 ? Slope(k[index - 1], k[index]) : (float?)null;
            float? right = index < k.Length - 1 ? Slope(k[index], k[index + 1]) : (float?)null;
            float w = Mathf.Clamp(weight, -1f, 1f);
            float tangent = left.HasValue && right.HasValue
                ? left.Value * (1f - w) * 0.5f + right.Value * (1f + w) * 0.5f
                : (left ?? right).Value;
            k[index].inTangent = tangent;
            k[index].outTangent = tangent;
        }

        static float Slope(Keyframe a, Keyframe b) => b.time > a.time ? (b.value - a.value) / (b.time - a.time) : 0f;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }
}
