/*
 * Holds mutable display defaults for the HUD as public fields. Each new instance starts from these
 * values, and callers read the fields directly, with no checks on their ranges.
 */
using UnityEngine;

namespace HeadPoper.UI
{
    /// <summary>
    /// Display-only tuning for the HUD: colors, timings and geometry.
    /// </summary>
    public sealed class HudSettings
    {
        // --- hit feedback tiers ---
        public Color bodyHitColor = Color.white;
        public Color headshotColor = new Color(1f, 0.25f, 0.2f, 1f);
        public float bodyHitHold    = 0.10f;
        public float headshotHold   = 0.25f;
        public float fadeFraction   = 0.40f;

        // --- hitmarker geometry ---
        public float hitmarkerLength    = 7f;
        public float hitmarkerThickness = 2f;
        public float hitmarkerOffset    = 6f;
        public float headshotScale      = 1.8f;

        // --- kill-pop ---
        public float killPopDuration = 0.70f;
        public float killPopRise     = 36f;

        // --- theme ---
        public Color panelColor    = UiTheme.Panel;
        /// <summary>
        /// Theme colors are copied from UiTheme when an instance is constructed, so later changes
        /// to UiTheme do not reach an existing instance.
        /// </summary>
        public Color panelLight    = UiTheme.PanelRaised;
        public Color accent        = UiTheme.Accent;
        public Color textColor     = UiTheme.Text;
        public Color dimTextColor  = UiTheme.TextDim;
    }
}
