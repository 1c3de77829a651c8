/*
 * Builds the Red Quarry defense map. Create takes the theme and terrain layout, then Fill adds the
 * defense data on top. Fill has to run after the layout is set, because Arrows and Pad draw blocks
 * into def.layout and Fill copies the layout's player spawn. Layout places the terrace banks,
 * ledges, risers, base wall, two gates and husk spawn spots, then adds props. Fill sets the lanes,
 * arrow paint, base, vantage points and build pads.
 */
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Red Quarry — two lanes run through a terraced quarry and merge before
    /// the base; sentry pads sit on the floor, the ledges and the upper hall.
    /// </summary>
    public static class DefenseQuarryArena
    {
        public const string Id = "defense_quarry";

        /// <summary>
        /// The terraces rise in 0.7 m steps. Pads and vantage points use the same constants, so
        /// changing one keeps them on their surfaces. For example, the pad at (19, T2, 5.5) sits on
        /// the ledge spanning x 15..27.5, z 3..8.2, whose top is T2.
        /// </summary>
        const float T1 = 0.7f, T2 = 1.4f, T3 = 2.1f; // terrace ledge tops

        public static ArenaDefinition Create()
        {
            var def = new ArenaDefinition
            {
                id = Id,
                displayName = "Red Quarry",
                description = "Two lanes carve through a terraced quarry and merge at the base. Hold the high ground.",
                unlockLevel = 0,
                theme = Theme(),
                defense = new DefenseLayout(),
                layout = Layout(),
            };
            // Runs after the initializer so that def.layout and def.defense both exist when Fill
            // draws into and fills them.
            Fill(def);
            return def;
        }

        /// <summary>
        /// Same as ArenaSketch.Block, but with Platform style unless a style is given.
        /// </summary>
        static void Bank(ArenaLayout l, float x0, float x1, float z0, float z1, float y0, float y1, BlockStyle s = BlockStyle.Platform)
            => ArenaSketch.Block(l, x0, x1, z0, z1, y0, y1, s);

        static ArenaLayout Layout()
        {
            // The 55 x 45 floor spans x -27.5..27.5 and z -22.5..22.5. The banks, gates and wall
            // props below use those edges.
            var l = new ArenaLayout
            {
                size = new Vector2(55f, 45f),
                wallHeight = 7f, wallThickness = 1f, floorThickness = 0.2f,
                playerSpawn = new Vector3(8f, 0f, -18f), playerSpawnYaw = 0f, // hold the base
                openLaneHalfWidth = 2f,
            };

            // --- first terrace ---
            Bank(l, -27.5f, 27.5f, 17.8f, 22.5f, 0f, T1);
            // The gaps left between first-terrace banks are the floor-level lane trenches. Each is
            // 3.6 m wide to match LaneWidth. The west lane at z 16 runs between z 14.2 and 17.8,
            // the east lane at z 10 between 8.2 and 11.8, and the central hall at x 0 between -1.8
            // and 1.8.
            Bank(l, -6.2f, 27.5f, 11.8f, 17.8f, 0f, T1);
            Bank(l, -6.2f, 6.4f, 4.8f, 11.8f, 0f, T1);
            Bank(l, -27.5f, -9.8f, -12f, 14.2f, 0f, T1);
            Bank(l, -9.8f, -1.8f, -12f, 1.2f, 0f, T1);
            Bank(l, 10f, 27.5f, 1.2f, 8.2f, 0f, T1);
            Bank(l, 1.8f, 27.5f, -12f, 1.2f, 0f, T1);

            // --- raised ledges ---
            Bank(l, -27f, -16f, -6f, 9f, T1, T2, BlockStyle.Cover);
            // Cover ledges sit on the first terrace from T1 to T2. The two Platform terraces stack
            // from T2 to T3 on top of them.
            Bank(l, 8f, 27f, -11f, -3f, T1, T2, BlockStyle.Cover);
            Bank(l, 15f, 27.5f, 3f, 8.2f, T1, T2, BlockStyle.Cover);
            Bank(l, -27.5f, -21f, -2f, 6f, T2, T3, BlockStyle.Platform); // west high terrace

            Bank(l, 18f, 27.5f, -11f, -5f, T2, T3, BlockStyle.Platform); // east high terrace

            // low curbs either side of the way down to the base
            Bank(l, -8f, -4f, -13f, -12f, 0f, 0.35f);
            Bank(l, 4f, 8f, -13f, -12f, 0f, 0.35f);

            // --- terrace risers (low steps) ---
            Bank(l, -16f, -15.2f, 0f, 3f, T1, 1.05f);
            // Half steps from T1 to 1.05, which is midway to T2, placed against the edge of a
            // raised ledge.
            Bank(l, 12f, 15f, -3f, -2.2f, T1, 1.05f);
            Bank(l, 14.2f, 15f, 3.2f, 6.2f, T1, 1.05f);

            // --- the base: back wall with an accent strip ---
            ArenaSketch.Block(l, -4f, 4f, -22.3f, -20.6f, 0f, 3.5f, BlockStyle.Cover);
            // A thin strip, 0.08 m deep, on the north face of the base wall at z -20.6, which
            // faces the base at z -17.
            ArenaSketch.Block(l, -3f,  3f, -20.6f, -20.52f, 1.8f, 2.4f, BlockStyle.Accent);

            // Side -1 on the west wall at -27.5 places the gate between x -27.4 and -26.6. Each
            // gate's z matches the first waypoint of the lane that starts there: z 16 for lane A
            // and z 10 for lane B.
            DefenseCommonArena.Gate(l, -1f, 16f, -27.5f);
            DefenseCommonArena.Gate(l, 1f, 10f, 27.5f);

            ArenaSketch.Open(l, -10f, -17f, 0f);
            ArenaSketch.Open(l, 10f, -16f, 0f);
            ArenaSketch.Open(l, 0f, 3f, 0f);

            // With edge spawning turned off, husks appear only at these two spots, just inside the
            // gates next to the lane starts.
            l.huskSpawns.useEdges = false;
            l.huskSpawns.extraSpots.Add(new Vector3(-26f, 0f, 16f));
            l.huskSpawns.extraSpots.Add(new Vector3(26f, 0f, 10f));

            AddProps(l.props);
            return l;
        }

        static void Fill(ArenaDefinition def)
        {
            var d = def.defense;

            // Two main lanes from the west and east gates merge at the centre and run down to the base.
            var west = new List<Vector2> { new(-26.5f, 16f), new(-8f, 16f), new(-8f, 3f), new(0f, 3f) };
            // Both lanes end at (0, 3), where the hall path starts. Arrows are painted on each
            // list separately, so the shared stretch down to the base is painted once, through the
            // hall list.
            var east = new List<Vector2> { new(26.5f, 10f), new(8.2f, 10f), new(8.2f, 3f), new(0f, 3f) };
            var hall = new List<Vector2> { new(0f, 3f), new(0f, -12f) };
            // Lane A's yaw is 90 at the west gate and lane B's is 270 at the east gate. Both
            // continue to (0, -17), which is basePosition. The hall list stops at z -12, so no
            // arrows are painted on the final stretch into the base.
            d.lanes.Add(DefenseCommonArena.Lane("A", 90f, west[0], west[1], west[2], west[3], new Vector2(0f, -12f), new Vector2(0f, -17f)));
            d.lanes.Add(DefenseCommonArena.Lane("B", 270f, east[0], east[1], east[2], east[3], new Vector2(0f, -12f), new Vector2(0f, -17f)));
            // On the first segment, from (-26.5, 16) to (-8, 16), the length is 18.5, so arrows
            // fall at t = 1.8, 5.3, 8.8, 12.3 and 15.8. The next step, 19.3, would pass the 17.3
            // limit.
            DefenseCommonArena.Arrows(def.layout, west, 3.5f);
            DefenseCommonArena.Arrows(def.layout, east, 3.5f);
            DefenseCommonArena.Arrows(def.layout, hall, 3.5f);

            d.basePosition = new Vector3(0f, 0f, -17f);
            d.baseYaw = 0f;
            d.baseRadius = 2.5f;

            // Copied from the layout so the defense spawn cannot drift from the arena spawn.
            d.playerSpawn = def.layout.playerSpawn;
            d.playerSpawnYaw = 0f;

            // Two vantage points sit on the T3 high terraces and one sits on the central T1 bank
            // north of the merge point.
            d.vantagePoints.Add(new Vector3(-24.5f, T3, 2f));
            d.vantagePoints.Add(new Vector3(23f, T3, -8f));
            d.vantagePoints.Add(new Vector3(0f, T1, 8f));

            // These rows stand on the banks north and south of the west lane at z 16 and take
            // opposite yaws. Each 2.6 m outline stays within its bank: z 18.7..21.3 and z
            // 10.7..13.3.
            foreach (var x in new float[] { -22f, -14f }) DefenseCommonArena.Pad(def, x, T1, 20f, 180f);
            foreach (var x in new float[] { -21f, -14f }) DefenseCommonArena.Pad(def, x, T1, 12f, 0f);

            DefenseCommonArena.Pad(def, -12.5f, T1, 6f, 90f);
            DefenseCommonArena.Pad(def, -3.5f, T1, 8f, 270f);
            DefenseCommonArena.Pad(def, 10f, T1, 14.5f, 180f);
            DefenseCommonArena.Pad(def, 17f, T1, 14.5f, 180f);
            DefenseCommonArena.Pad(def, 13f, T1, 5.5f, 270f);
            DefenseCommonArena.Pad(def, 19f, T2, 5.5f, 270f);
            // Four pads flank the hall at x ±4.5, yaw 90 on the west side and 270 on the east.
            DefenseCommonArena.Pad(def, -4.5f, T1, -2f, 90f);
            DefenseCommonArena.Pad(def, -4.5f, T1, -8f, 90f);
            DefenseCommonArena.Pad(def, 4.5f, T1, -2f, 270f);
            DefenseCommonArena.Pad(def, 4.5f, T1, -8f, 270f);
            DefenseCommonArena.Pad(def, -19f, T2, 3f, 90f);
            DefenseCommonArena.Pad(def, 12f, T2, -7f, 270f);
        }

        static void AddProps(List<PropSpec> props)
        {
            // Props on the terraces use the T1 height so they rest on the bank tops instead of the
            // floor.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-12f, 0f, -17f), 0f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(12f, 0f, -17f), 0f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-3f, T1, 14.5f), 180f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(20f, T1, 12.5f), 180f));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(-19f, 0f, -20f), 15f, new Vector3(1.4f, 1f, 1.4f), 0));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(-15f, 0f, -20.5f), 0f, 2));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(16f, 0f, -20.5f), 0f, 0));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(20f, 0f, -17f), 0f, 2));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(20.8f, 0f, -17.4f), 0f, 2));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-22f, T1, -9f), 0f, 1));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(0f, T1, 7f), 0f, 2));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(2f, T1, 9f), 20f, new Vector3(1.4f, 1f, 1.4f), 0));
            props.Add(new PropSpec(PropKind.Vent, new Vector3(23f, T1, 15f), 180f));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-24f, T1, 20f), 0f));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(24f, T1, 20f), 0f));
            // The sign hangs 0.05 m inside the north wall at z 22.5, and the banners hang the same
            // distance inside the south wall.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(0f, 5f, 22.45f), 180f, new Vector3(1.4f, 1f, 1f), -1));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-20f, 6f, -22.45f), 0f, 1));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(20f, 6f, -22.45f), 0f, 1));
        }

        static ArenaTheme Theme()
        {
            // Fog starts at 60, beyond the 55 m width of the floor. The skyline ring starts at
            // radius 55 and runs out to 180.
            var theme = new ArenaTheme
            {
                accentEmission = 3.0f,
                palette =
                {
                    floor = new Color(0.58f, 0.36f, 0.27f),
                    wall = new Color(0.66f, 0.40f, 0.29f),
                    cover = new Color(0.78f, 0.50f, 0.32f),
                    platform = new Color(0.64f, 0.38f, 0.27f),
                    accent = new Color(0.95f, 0.88f, 0.12f),
                    trim = new Color(0.28f, 0.16f, 0.12f),
                    metal = new Color(0.40f, 0.30f, 0.26f),
                    lamp = new Color(1f, 0.85f, 0.50f),
                    foliage = new Color(0.42f, 0.50f, 0.22f),
                    smoothness = 0.03f,
                    props = new List<Color>
                    {
                        new Color(0.9f, 0.7f, 0.14f),
                        new Color(0.30f, 0.34f, 0.40f),
                        new Color(0.82f, 0.30f, 0.18f),
                        new Color(0.88f, 0.82f, 0.7f),
                    },
                    botBody = new Color(0.14f, 0.24f, 0.60f),
                    botHead = new Color(0.85f, 0.95f, 1f),
                    background = new Color(0.55f, 0.75f, 0.95f),
                },
                art =
                {
                    floorPattern = FloorPattern.Tiles, floorTileSize = 2.2f, floorBorder = 0.5f,
                    wallPanelWidth = 3.2f, wallPillarSpacing = 7f, wallAccentHeight = 0.6f,
                    blockTextureSize = 3f, lampEmission = 3f, signEmission = 2f,
                    skyline =
                    {
                        enabled = true, seed = 21, count = 34, innerRadius = 55f, outerRadius = 180f,
                        heightRange = new Vector2(3f, 16f), widthRange = new Vector2(18f, 40f), baseY = -3f,
                        color = new Color(0.62f, 0.38f, 0.30f), windowEmission = 0f, beacons = false,
                    },
                },
                sky =
                {
                    zenith = new Color(0.12f, 0.42f, 0.90f),
                    horizon = new Color(0.80f, 0.90f, 0.98f),
                    ground = new Color(0.52f, 0.36f, 0.28f),
                    sunColor = new Color(1f, 0.97f, 0.85f), sunSize = 0.04f, sunIntensity = 7f,
                },
                lighting =
                {
                    sunEuler = new Vector3(52f, 35f, 0f),
                    sunColor = new Color(1f, 0.93f, 0.80f), sunIntensity = 1.6f,
                    fillEuler = new Vector3(28f, 210f, 0f),
                    fillColor = new Color(0.72f, 0.82f, 1f), fillIntensity = 0.30f,
                    ambientSky = new Color(0.52f, 0.66f, 0.90f),
                    ambientEquator = new Color(0.66f, 0.52f, 0.44f),
                    ambientGround = new Color(0.44f, 0.32f, 0.26f),
                },
                fog = { color = new Color(0.82f, 0.82f, 0.82f), start = 60f, end = 240f },
                post = { exposure = 0.30f, saturation = 14f, bloomIntensity = 0.55f, vignette = 0.18f, temperature = 12f },
            };
            return theme;
        }
    }
}
