/*
 * Declares crosshair styles, plus the FPS counter's detail level and screen positions.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace HeadPoper.Core
{
    public enum CrosshairStyle
    {
        Cross,
        Dot,
        CrossAndDot,
    }

    public enum FpsDetail
    {
        FpsOnly,
        Full,
    }

    public enum FpsPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        TopCentre,
    }
}
