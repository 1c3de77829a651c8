using UnityEngine;

namespace HeadPoper.UI
{
    /// <summary>
    /// Easing curves for the UI's hand-written tweens. t is clamped to 0..1, so a caller can pass a
    /// raw elapsed / duration and get 0 before the start and 1 after the end.
    /// </summary>
    public static class Ease
    {
        /// <summary>
        /// Overshoots past 1 and settles back. k sets the overshoot: 1.70158 peaks about 10% over,
        /// 2.4 about 19%.
        /// </summary>
        public static float OutBack(float t, float k)
        {
            t = Mathf.Clamp01(t) - 1f;
            return 1f + (k + 1f) * t * t * t + k * t * t;
        }

        /// <summary>Fast start, soft landing.</summary>
        public static float OutCubic(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            return 1f - t * t * t;
        }

        /// <summary>Soft start, fast finish; used for exits.</summary>
        public static float InCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }
    }
}
