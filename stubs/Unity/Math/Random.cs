// Stand-in for Unity's Random (UnityEngine): only the members the game calls.
using System;

namespace UnityEngine
{
    // One shared xorshift128 generator, seeded from the clock at start.
    public static class Random
    {
        static uint s0, s1, s2, s3;

        static Random()
        {
            int seed = Environment.TickCount ^ (int)DateTime.UtcNow.Ticks;
            // Spread the seed over the four words (a linear congruential step each); the state is never all zero.
            uint s = (uint)seed;
            s0 = s;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
            if ((s0 | s1 | s2 | s3) == 0) s3 = 1u;
        }

        static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // A float in [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        // min included, max excluded; when max < min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            ulong r = ((ulong)NextUInt() << 32 | NextUInt()) % (ulong)Math.Abs(span);
            return span > 0 ? (int)(minInclusive + (long)r) : (int)(minInclusive - (long)r);
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float phi = Range(0f, 2f * Mathf.PI);
                float r = MathF.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(phi), r * MathF.Sin(phi), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float phi = Range(0f, 2f * Mathf.PI);
                float r = MathF.Sqrt(value);
                return new Vector2(r * MathF.Cos(phi), r * MathF.Sin(phi));
            }
        }

        // A uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = Range(0f, 2f * Mathf.PI), u3 = Range(0f, 2f * Mathf.PI);
                float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
                return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
            }
        }
    }
}
