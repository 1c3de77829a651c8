/*
 * Serializable settings classes, with no behaviour, that describe how an arena looks. ArenaTheme
 * gathers one palette, lighting rig, sky, fog, post look and art block, and the art block nests
 * the skyline. Builders such as DefenseCanalArena.Theme create an ArenaTheme and overwrite single
 * fields, so every field they leave alone keeps the default written here. The Tooltip, Header and
 * Range attributes only shape Unity's inspector; Range clamps inspector edits, not values assigned
 * in code.
 */
using System;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Sky gradient: zenith, horizon and ground colours with adjustable falloff,
    /// plus a sun disc with a soft halo.
    /// </summary>
    [Serializable]
    public sealed class SkyConfig
    {
        /// <summary>
        /// The gradient runs from zenith overhead, through horizon, to ground below. The two
        /// falloff values further down shift where these bands meet.
        /// </summary>
        public Color zenith = new Color(0.30f, 0.52f, 0.82f);
        public Color horizon = new Color(0.78f, 0.86f, 0.94f);
        public Color ground = new Color(0.36f, 0.38f, 0.42f);

        [Tooltip("Higher = the zenith colour reaches further down towards the horizon.")]
        public float zenithFalloff = 2.2f;
        [Tooltip("Higher = the ground colour starts closer to the horizon.")]
        public float groundFalloff = 6f;

        public Color sunColor = new Color(1f, 0.95f, 0.85f);
        /// <summary>
        /// The default 0.035 gives a small disc; the canal theme raises it to 0.05.
        /// </summary>
        [Tooltip("Sun disc angular size (0..1, roughly the cosine falloff width).")]
        public float sunSize = 0.035f;
        [Tooltip("HDR multiplier of the sun disc (above the bloom threshold makes it glow).")]
        public float sunIntensity = 6f;
        [Tooltip("Soft halo around the sun disc.")]
        public float sunHalo = 0.35f;
    }

    /// <summary>
    /// Render fog: colour, mode, linear-fade distances and density for the exponential modes.
    /// </summary>
    [Serializable]
    public sealed class FogConfig
    {
        public bool enabled = true;
        /// <summary>
        /// In Linear mode Unity fades fog between start and end and ignores density. The
        /// exponential modes use density instead.
        /// </summary>
        public FogMode mode = FogMode.Linear;
        public Color color = new Color(0.74f, 0.81f, 0.89f);
        /// <summary>
        /// With these defaults the first 35 m stay clear and fog reaches full strength at 160 m.
        /// </summary>
        public float start = 35f;
        public float end = 160f;
        [Tooltip("Density for the exponential modes.")]
        public float density = 0.01f;
    }

    /// <summary>
    /// The per-arena post-processing look: bloom, white balance, exposure, contrast,
    /// saturation, colour filter and vignette.
    /// </summary>
    [Serializable]
    public sealed class PostLook
    {
        [Tooltip("Bloom threshold override (gamma); 0 = the global default. Only emissive accents should pass it.")]
        public float bloomThreshold;
        [Tooltip("White balance temperature (-100 cool .. 100 warm).")]
        [Range(-100f, 100f)] public float temperature;
        [Tooltip("White balance tint (-100 green .. 100 magenta).")]
        [Range(-100f, 100f)] public float tint;
        /// <summary>
        /// Exposure, contrast and saturation default to small positive values, so a theme that
        /// leaves them alone still gets a mild boost.
        /// </summary>
        [Tooltip("Exposure in EV applied before tonemapping.")]
        public float exposure = 0.35f;
        [Range(-100f, 100f)] public float contrast = 8f;
        [Range(-100f, 100f)] public float saturation = 8f;
        public Color colorFilter = Color.white;
        public float bloomIntensity = 0.7f;
        [Range(0f, 1f)] public float vignette = 0.2f;
    }

    /// <summary>
    /// The far skyline: low-poly buildings ringing the arena outside its walls.
    /// </summary>
    [Serializable]
    public sealed class SkylineConfig
    {
        /// <summary>
        /// The skyline is off by default; the canal theme switches it on.
        /// </summary>
        public bool enabled;
        [Tooltip("Builds a building shell under the arena floor (for rooftop arenas) using the wall material.")]
        public bool buildingBelow;
        [Tooltip("Seed for building placement and sizes.")]
        public int seed = 7;
        [Tooltip("Number of buildings in the ring.")]
        public int count = 60;
        /// <summary>
        /// A 55 m minimum distance clears the corners of the default 40 x 40 m floor, whose
        /// half-diagonal is about 28.3 m.
        /// </summary>
        [Tooltip("Closest building distance from the arena centre (metres).")]
        public float innerRadius = 55f;
        [Tooltip("Farthest building distance from the arena centre (metres).")]
        public float outerRadius = 150f;
        /// <summary>
        /// With the default minimum of -14, some roofs can end up as much as 14 m below the arena
        /// floor.
        /// </summary>
        [Tooltip("Building roof heights relative to the arena floor (min, max).")]
        public Vector2 heightRange = new Vector2(-14f, 38f);
        [Tooltip("Building footprint size range (metres).")]
        public Vector2 widthRange = new Vector2(10f, 26f);
        [Tooltip("Where building bases end (far below the arena so they read as streets below).")]
        public float baseY = -70f;
        public Color color = new Color(0.20f, 0.20f, 0.27f);
        public Color windowColor = new Color(1f, 0.82f, 0.6f);
        [Tooltip("HDR multiplier of lit windows.")]
        public float windowEmission = 2.2f;
        [Tooltip("Small blinking-free red beacon lights on the tallest roofs.")]
        public bool beacons = true;
    }

    /// <summary>
    /// Procedural surface art for one arena: floor pattern, wall panels with pilasters,
    /// skirting and cap, block chamfers and trim, emission levels and the skyline backdrop.
    /// </summary>
    [Serializable]
    public sealed class ArenaArt
    {
        [Header("Floor")]
        public FloorPattern floorPattern = FloorPattern.Tiles;
        /// <summary>
        /// One texture repeat holds four tiles. The default 1 m tile therefore gives 4 m repeats,
        /// and the canal's 1.6 m gives 6.4 m repeats.
        /// </summary>
        [Tooltip("Metres per floor tile (the texture holds 4 x 4 tiles).")]
        public float floorTileSize = 1f;
        [Tooltip("Width (metres) of the darker border strip along the walls (0 = none).")]
        public float floorBorder = 0.6f;

        [Header("Walls")]
        [Tooltip("Metres per wall panel (the texture holds 4 panels).")]
        public float wallPanelWidth = 2f;
        [Tooltip("Pilasters along the inner wall faces.")]
        public bool wallPillars = true;
        [Tooltip("Spacing between wall pilasters (metres).")]
        public float wallPillarSpacing = 8f;
        [Tooltip("Skirting board along the bottom of the inner wall faces.")]
        public bool wallSkirting = true;
        [Tooltip("Cap/coping strip on top of the walls.")]
        public bool wallCap = true;
        [Tooltip("Glowing accent strip along the inner walls at this height (metres; <= 0 = none).")]
        public float wallAccentHeight = 1.1f;

        [Header("Blocks")]
        [Tooltip("Edge chamfer size for blocks and walls (metres). Chamfers catch light and read as edge highlights.")]
        public float bevel = 0.035f;
        [Tooltip("Darker trim band on top of cover blocks.")]
        public bool coverTopTrim = true;
        [Tooltip("Metres per cover/platform surface repeat.")]
        public float blockTextureSize = 2f;

        [Header("Emission (HDR multipliers)")]
        [Tooltip("Lamps on light posts and props.")]
        public float lampEmission = 4.5f;
        [Tooltip("Sign faces and small indicator lights.")]
        public float signEmission = 3f;

        [Header("Backdrop")]
        public SkylineConfig skyline = new SkylineConfig();
    }

    /// <summary>
    /// The complete per-arena visual definition: surface palette, lighting rig, sky, fog,
    /// post-processing look and art.
    /// </summary>
    [Serializable]
    public sealed class ArenaTheme
    {
        /// <summary>
        /// Field initializers give every ArenaTheme its own sub-objects, so editing one arena's
        /// palette or art does not change another arena's theme.
        /// </summary>
        public Palette palette = new Palette();
        public LightingConfig lighting = new LightingConfig();
        public SkyConfig sky = new SkyConfig();
        public FogConfig fog = new FogConfig();
        public PostLook post = new PostLook();
        public ArenaArt art = new ArenaArt();

        [Tooltip("HDR emission multiplier for Accent blocks and accent strips (well above the bloom threshold so accents glow).")]
        public float accentEmission = 6f;
    }
}
