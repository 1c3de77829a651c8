/*
 * Declares the three graphics quality levels and the four floor patterns.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace HeadPoper.Core.Rendering
{
    public enum GraphicsQuality { Low, Medium, High }

    public enum FloorPattern { Plain, Tiles, Grid, Plates }
}
