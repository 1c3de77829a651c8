/*
 * Builds the "depot" ArenaDefinition: Create combines metadata with a layout and a theme that are
 * rebuilt on every call. Layout sets a 36 × 50 field and places three accent-topped cover bars
 * down the mid lane. It then adds ground, raised and Peek points whose coordinates come from
 * container positions that AddProps creates afterwards, so moving a container means revisiting
 * those calls. Containers are Crate props at one fixed scale added through the Container helper,
 * coloured by rotating a single five-entry index array. Theme only sets visual values.
 */
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// "Frost Depot" — a snowed-in cargo depot: rows of containers on both
    /// sides of a long mid lane, with low cover bars in the middle, for
    /// sniper duels with tight cover. Authored with ArenaSketch.
    /// </summary>
    public static class FrostDepotArena
    {
        // Size of a 2.4 × 2.6 × 6 m cargo container.
        private static readonly Vector3 ContainerScale = new Vector3(2.4f, 2.6f, 6f);

        /// <summary>
        /// Layout and Theme run again on each call, so each caller gets its own objects.
        /// </summary>
        public static ArenaDefinition Create()
        {
            return new ArenaDefinition
            {
                id = "depot",
                displayName = "Frost Depot",
                description = "Snowed-in container yard with 45 m lanes. Sniper country with tight cover.",
                unlockLevel = 8,
                layout = Layout(),
                theme = Theme()
            };
        }

        private static ArenaLayout Layout()
        {
            // Half-extents are 18 in x and 25 in z, matching the wall props at ±17.95 and 24.95.
            // The spawn at z -22.5 is 2.5 m in from the south edge, among the spawn-end crates in
            // AddProps.
            var layout = new ArenaLayout
            {
                size = new Vector2(36f, 50f),
                wallHeight = 6f,
                wallThickness = 1f,
                floorThickness = 0.2f,
                playerSpawn = new Vector3(0f, 0f, -22.5f),
                playerSpawnYaw = 0f,
                openLaneHalfWidth = 2.2f
            };

            // Three low cover bars, each with a glowing top strip.
            var catwalkZs = new[] { -6.5f, 1.5f, 12f };
            // Each z is a bar's centre. The bars are 2.6 m wide, 0.8 m deep and 1.5 m high, and
            // they sit clear of the mid-lane Open points below.
            foreach (var z in catwalkZs)
            {
                ArenaSketch.Block(layout, -1.3f, 1.3f, z - 0.4f, z + 0.4f, 0f, 1.5f, BlockStyle.Cover);
                // This 0.06 m accent layer spans 1.5 to 1.56, sitting exactly on the bar's top.
                // Changing the bar height means changing both bounds here.
                ArenaSketch.Block(layout, -1.3f, 1.3f, z - 0.4f, z + 0.4f, 1.5f, 1.56f, BlockStyle.Accent);
            }

            // Mid lane openings.
            ArenaSketch.Open(layout, 0f, -12.5f);
            // Mid-lane points stay within x ±1.5 and fall between the bars. For example, -3.5 is
            // 2.6 m north of the -6.5 bar's far face at -6.1.
            ArenaSketch.Open(layout, -0.5f, -3.5f);
            ArenaSketch.Open(layout, 1.5f, 5f);
            ArenaSketch.Open(layout, -1.5f, 9f);
            ArenaSketch.Open(layout, 0.5f, 17.5f);
            ArenaSketch.Open(layout, 0f, 22.5f);

            // Raised openings over the container rows.
            ArenaSketch.Open(layout, -7f, -15.5f, 2.6f);
            // Height 2.6 equals ContainerScale.y, and each point matches a container from
            // AddProps: (-7, -15.5) and (7, 4.5) on the inner rows, (-12.5, 3) and (12.5, 16.5) on
            // the outer rows. These openings therefore sit on container roofs.
            ArenaSketch.Open(layout, 7f, 4.5f, 2.6f);
            ArenaSketch.Open(layout, -12.5f, 3f, 2.6f);
            ArenaSketch.Open(layout, 12.5f, 16.5f, 2.6f);

            // Container corner peeks.
            ArenaSketch.Peek(layout, -7.3f, -11.25f, 1f, 2.4f, 1.3f);
            // Each Peek sits midway in the 2.5 m gap between neighbouring inner-row containers.
            // The 6 m east containers at z -12.5 and -4 end at -9.5 and start at -7, and the
            // midpoint of that gap is -8.25. The third argument is 1 on the west row and -1 on the
            // east.
            ArenaSketch.Peek(layout, 7.3f, -8.25f, -1f, 2.4f, 1.3f);
            ArenaSketch.Peek(layout, -7.3f, -2.75f, 1f, 2.4f, 1.3f);
            ArenaSketch.Peek(layout, 7.3f, 0.25f, -1f, 2.4f, 1.3f);
            ArenaSketch.Peek(layout, -7.3f, 5.75f, 1f, 2.4f, 1.3f);
            ArenaSketch.Peek(layout, 7.3f, 8.75f, -1f, 2.4f, 1.3f);
            ArenaSketch.Peek(layout, -7.3f, 14.25f, 1f, 2.4f, 1.3f);
            ArenaSketch.Peek(layout, 7.3f, 17.25f, -1f, 2.4f, 1.3f);

            // Containers and other props are appended only after every Open and Peek call has been
            // made.
            AddProps(layout.props);
            layout.huskSpawns.edgeInset = 1.5f;
            layout.huskSpawns.edgeSpacing = 3f;
            // Unlike the courtyard, no extra spawn spots are added, so only these three settings
            // change.
            layout.huskSpawns.minPlayerDistance = 14f;
            return layout;
        }

        /// <summary>
        /// Each container is a Crate at yaw 0 scaled by ContainerScale, with its 6 m length along
        /// z. The y value defaults to 0 for ground level; callers pass 2.6, the container height,
        /// to stack one container on another.
        /// </summary>
        private static void Container(List<PropSpec> props, float x, float z, int color, float y = 0f)
        {
            props.Add(new PropSpec(PropKind.Crate, new Vector3(x, y, z), 0f,
                ContainerScale, color));
        }

        /// <summary>
        /// Appends to the given list and never clears it.
        /// </summary>
        private static void AddProps(List<PropSpec> props)
        {
            // Container rows on both sides of the mid lane.
            var westZs = new[] { -15.5f, -7f, 1.5f, 10f, 18.5f };
            // East z values are the west ones shifted by +3, so the two rows are staggered. Each
            // row steps 8.5 m, which leaves 2.5 m gaps between the 6 m containers.
            var eastZs = new[] { -12.5f, -4f, 4.5f, 13f, 21.5f };
            // These five colour indices all lie in 0–3. The modulo offsets below rotate this one
            // array for each row.
            var rowColors = new[] { 0, 1, 2, 3, 1 };
            for (var i = 0; i < 5; i++)
            {
                Container(props, -7f, westZs[i], rowColors[i]);
                // (i + 2) % 5 shifts the east row two places: i = 0 takes rowColors[2] = 2, and i
                // = 3 wraps around to rowColors[0] = 0.
                Container(props, 7f, eastZs[i], rowColors[(i + 2) % 5]);
            }
            // Outer container rows at x ±12.5, plus three containers
            // stacked on top of the rows.
            var westStepZs = new[] { -14f, -5.5f, 3f, 11.5f, 20f };
            // The outer rows have five and four entries. Each loop uses its own array's Length, so
            // the counts can differ without reading past either array.
            var eastStepZs = new[] { -9f, -0.5f, 8f, 16.5f };
            for (var i = 0; i < westStepZs.Length; i++)
                Container(props, -12.5f, westStepZs[i], rowColors[(i + 1) % 5]);
            // With i from 0 to 3, (i + 3) % 5 reads rowColors indices 3, 4, 0 and 1.
            for (var i = 0; i < eastStepZs.Length; i++)
                Container(props, 12.5f, eastStepZs[i], rowColors[(i + 3) % 5]);
            // At y 2.6 this container stacks on the west inner container at z -7, which is also
            // listed in westZs.
            Container(props, -7f, -7f, 3, 2.6f);
            Container(props, -7f, 10f, 0, 2.6f);
            // This one stacks on the east outer container at z -0.5 from eastStepZs.
            Container(props, 12.5f, -0.5f, 1, 2.6f);

            // Cargo crates near the spawn end.
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(-14.4f, 0f, -22.6f), 5f, 3));
            // Spawn-end cargo lies between z -22 and -23.9, around the player spawn at z -22.5.
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(14.2f, 0f, -22f), -6f, 0));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(-9.6f, 0f, -23.8f), 10f, 0));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(9.8f, 0f, -23.9f), 0f, 3));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(10.5f, 0f, -23.7f), 0f, 1));

            // Mid-lane cover and wall vents.
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(-3f, 0f, 7.8f), 90f, 3));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(4.2f, 0f, -1.2f), 0f, 3));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(4.9f, 0f, -0.8f), 0f, 0));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-4f, 0f, 19.8f), 0f, 3));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-3.3f, 0f, 20.2f), 0f, 1));
            // Vents at x ±16.9 stand 1.1 m in from the 18 m half-width, with mirrored yaw.
            props.Add(new PropSpec(PropKind.Vent, new Vector3(-16.9f, 0f, -12f), 90f, 2));
            props.Add(new PropSpec(PropKind.Vent, new Vector3(16.9f, 0f, 2f), -90f, 2));

            // Cover along both edge lanes.
            props.Add(new PropSpec(PropKind.Crate, new Vector3(16.8f, 0f, -16f), 14f, 3));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(-16.6f, 0f, 8f), 90f, 1));

            // Lamp posts along both side walls.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-17.6f, 0f, -16f), -90f));
            // West lamps at x -17.6 use yaw -90 and east lamps at 17.6 use 90. Each wall carries
            // four lamps, at different z positions.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-17.6f, 0f, -8f), -90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-17.6f, 0f, 0f), -90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-17.6f, 0f, 16f), -90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(17.6f, 0f, -20f), 90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(17.6f, 0f, -8f), 90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(17.6f, 0f, 8f), 90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(17.6f, 0f, 16f), 90f));

            // Depot signs and banners on the walls.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(-17.95f, 4.2f, -12f), -90f));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(17.95f, 4.2f, 12f), 90f));
            // The north-wall sign is scaled 2.6 × 2 and passes -1 with PropCollision.Auto, like
            // the courtyard signs. The two side signs use the yaw-only overload.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(0f, 4.6f, 24.95f),
                0f, new Vector3(2.6f, 2f, 1f), -1, PropCollision.Auto));
            // Banners hang at y 5.7, 0.3 m below the 6 m wall height.
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-6f, 5.7f, 24.95f), 0f, 3));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(6f, 5.7f, 24.95f), 0f, 3));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-17.95f, 5.7f, 10f), -90f, 1));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(17.95f, 5.7f, -10f), 90f, 1));
        }

        /// <summary>
        /// Skyline radii of 54 to 190 begin beyond the arena's corners, about 30.8 m from the
        /// centre at (±18, ±25). Fog here ends at 170, short of the skyline's outer radius of 190.
        /// </summary>
        private static ArenaTheme Theme()
        {
            // As in the courtyard theme, the nested initialisers fill objects that ArenaTheme
            // already holds, while the props list is replaced.
            return new ArenaTheme
            {
                accentEmission = 4f,
                palette =
                {
                    floor = new Color(0.88f, 0.92f, 0.98f),
                    wall = new Color(0.58f, 0.66f, 0.76f),
                    cover = new Color(0.66f, 0.72f, 0.80f),
                    platform = new Color(0.6f, 0.68f, 0.78f),
                    accent = new Color(1f, 0.46f, 0.06f),
                    trim = new Color(0.14f, 0.17f, 0.22f),
                    metal = new Color(0.32f, 0.36f, 0.42f),
                    lamp = new Color(1f, 0.80f, 0.48f),
                    foliage = new Color(0.30f, 0.45f, 0.36f),
                    props = new List<Color>
                    {
                        new Color(0.70f, 0.24f, 0.18f),    // klein red
                        new Color(0.20f, 0.40f, 0.66f),    // glacier blue
                        new Color(0.24f, 0.52f, 0.44f),    // fir green
                        new Color(0.88f, 0.68f, 0.18f)     // high-vis yellow
                    },
                    botBody = new Color(0.86f, 0.10f, 0.18f),
                    botHead = new Color(1f, 0.88f, 0.22f),
                    background = new Color(0.80f, 0.84f, 0.88f),
                    smoothness = 0.12f
                },
                art =
                {
                    floorPattern = FloorPattern.Tiles,
                    floorTileSize = 3f,
                    floorBorder = 0.5f,
                    wallPanelWidth = 2f,
                    wallPillarSpacing = 8f,
                    wallAccentHeight = 0f,
                    blockTextureSize = 2f,
                    lampEmission = 5f,
                    signEmission = 3.5f,
                    skyline =
                    {
                        enabled = true,
                        seed = 33,
                        count = 42,
                        innerRadius = 54f,
                        outerRadius = 190f,
                        heightRange = new Vector2(5f, 28f),
                        widthRange = new Vector2(12f, 30f),
                        baseY = -3f,
                        color = new Color(0.54f, 0.60f, 0.68f),
                        windowColor = new Color(1f, 0.82f, 0.55f),
                        windowEmission = 1f,
                        beacons = true
                    }
                },
                sky =
                {
                    zenith = new Color(0.50f, 0.56f, 0.64f),
                    horizon = new Color(0.82f, 0.85f, 0.89f),
                    ground = new Color(0.70f, 0.74f, 0.80f),
                    zenithFalloff = 1.6f,
                    sunColor = new Color(0.9f, 0.93f, 1f),
                    sunSize = 0.02f,
                    sunIntensity = 1.5f
                },
                lighting =
                {
                    sunEuler = new Vector3(48f, -32f, 0f),
                    sunColor = new Color(0.86f, 0.91f, 1f),
                    sunIntensity = 0.95f,
                    fillEuler = new Vector3(25f, 150f, 0f),
                    fillColor = new Color(0.7f, 0.8f, 1f),
                    fillIntensity = 0.4f,
                    ambientSky = new Color(0.64f, 0.70f, 0.80f),
                    ambientEquator = new Color(0.60f, 0.64f, 0.72f),
                    ambientGround = new Color(0.62f, 0.66f, 0.74f)
                },
                fog =
                {
                    // Cold blue snow haze, thickening far down the long
                    // lanes.
                    color = new Color(0.78f, 0.83f, 0.89f),
                    start = 32f,
                    end = 170f
                },
                post =
                {
                    exposure = 0.15f,
                    contrast = 6f,
                    saturation = -18f,
                    bloomIntensity = 0.9f,
                    vignette = 0.28f,
                    temperature = -20f
                }
            };
        }
    }
}
