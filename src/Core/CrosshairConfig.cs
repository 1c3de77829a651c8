/*
 * Stores crosshair appearance settings as public fields with defaults, plus the allowed bounds for
 * size, thickness, gap and outline. It can copy all settings from another instance or go back to
 * the defaults.
 */
using UnityEngine;

namespace HeadPoper.Core
{
    public sealed class CrosshairConfig
    {
        /// <summary>
        /// These bounds are not applied anywhere in this class: CopyFrom and the field initializers
        /// use values as given.
        /// </summary>
        public const float MinSize = 1f;
        public const float MaxSize = 30f;
        public const float MinThickness = 1f;
        public const float MaxThickness = 8f;
        public const float MinGap = 0f;
        public const float MaxGap = 30f;
        public const float MaxOutline = 4f;

        public CrosshairStyle Style;
        public float Size = 6f;
        public float Thickness = 1f;
        public float Gap = 1.5f;
        public Color Color = new Color(0.2f, 1f, 0.4f, 1f);
        public bool Outline = true;
        public float OutlineThickness = 0.5f;
        public bool Dynamic = true;

        /// <summary>
        /// Copies every field, so the two configs hold equal values afterwards; other must not be
        /// null.
        /// </summary>
        public void CopyFrom(CrosshairConfig other)
        {
            Style = other.Style;
            Size = other.Size;
            Thickness = other.Thickness;
            Gap = other.Gap;
            Color = other.Color;
            Outline = other.Outline;
            OutlineThickness = other.OutlineThickness;
            Dynamic = other.Dynamic;
        }

        public void ResetToDefaults()
        {
            // A fresh instance carries the field initializers, so the defaults are defined in one
            // place.
            CopyFrom(new CrosshairConfig());
        }
    }
}
