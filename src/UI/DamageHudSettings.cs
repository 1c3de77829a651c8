/*
 * Plain data holding default colors, alphas, timings and sizes for a red hit-flash vignette, a
 * pulsing low-health vignette and short-lived hit indicators.
 */
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.UI
{
    public sealed class DamageHudSettings
    {
        public Color vignetteColor = new Color(0.85f, 0.04f, 0.02f, 1f);

        [Tooltip("Vignette alpha right after a hit.")]
        public float flashAlpha = 0.75f;

        [Tooltip("Seconds for the hit flash to fade.")]
        public float flashDuration = 0.6f;

        [Tooltip("Below this health fraction a faint pulsing vignette stays on.")]
        public float lowHealthFraction = 0.3f;

        public float lowHealthAlpha = 0.28f;
        public float lowHealthPulseHz = 1.4f;

        [Tooltip("Inner radius (0..1 of half-screen) where the vignette starts.")]
        public float vignetteInner = 0.55f;

        public Color indicatorColor = new Color(1f, 0.15f, 0.1f, 1f);
        public float indicatorRadius = 170f;
        public Vector2 indicatorSize = new Vector2(130f, 10f);
        public float indicatorDuration = 1.2f;
        /// <summary>
        /// Caps how many hit indicators can show at the same time.
        /// </summary>
        public int maxIndicators = 4;
    }
}
