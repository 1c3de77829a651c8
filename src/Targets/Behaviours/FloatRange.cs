/*
 * A serializable min/max pair; Sample draws a uniform value from min up to max with the given
 * generator.
 */
using System;

namespace HeadPoper.Targets.Behaviours
{
    [Serializable]
    public struct FloatRange
    {
        public float min;
        public float max;

        public FloatRange(float min, float max) { this.min = min; this.max = max; }
        public float Sample(Random rng) => min + (max - min) * (float)rng.NextDouble();
    }
}
