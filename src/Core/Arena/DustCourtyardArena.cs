/*
 * Builds the "courtyard" ArenaDefinition: Create fills in its metadata and calls Layout and Theme,
 * which make a new ArenaLayout and ArenaTheme on every call. Layout sets the 44 × 40 bounds and
 * the spawn, then works on that one layout object in order. Solid blocks come first. Open lanes
 * and Peek points follow, placed by the blocks' coordinates. AddProps then appends decoration to
 * layout.props, and the husk spawn settings are filled in last. Theme only sets colour, art, sky,
 * lighting, fog and post-processing values.
 */
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// "Dust Courtyard" — a desert courtyard: a raised north walkway,
    /// cover blocks along the sides and low crates on the plaza, for mid
    /// and long range duels. Authored with ArenaSketch.
    /// </summary>
    public static class DustCourtyardArena
    {
        /// <summary>
        /// Nothing is cached, so every call rebuilds the layout and theme and returns a separate
        /// definition.
        /// </summary>
        public static ArenaDefinition Create()
        {
            return new ArenaDefinition
            {
                id = "courtyard",
                displayName = "Dust Courtyard",
                description = "Sun-baked colonnades and a raised walkway. Mid to long range duels.",
                unlockLevel = 5,
                layout = Layout(),
                theme = Theme()
            };
        }

        private static ArenaLayout Layout()
        {
            // A size of 44 × 40 gives half-extents of 22 in x and 20 in z, the figures the wall
            // props below sit just inside (x ±21.95, z ±19.95). The player spawn at z -17.5 is 2.5
            // m in from the south edge at -20.
            var layout = new ArenaLayout
            {
                size = new Vector2(44f, 40f),
                wallHeight = 5.5f,
                wallThickness = 1f,
                floorThickness = 0.2f,
                playerSpawn = new Vector3(0f, 0f, -17.5f),
                playerSpawnYaw = 0f,
                openLaneHalfWidth = 2f
            };

            // Central fountain plinth: the busiest point of the court.
            ArenaSketch.Block(layout, -4f, 4f, -3f, 3f, 0f, 0.5f, BlockStyle.Platform);

            // North walkway against the north wall, with a glowing rim.
            ArenaSketch.Block(layout, -14f, 14f, 14f, 20f, 0f, 2.4f, BlockStyle.Platform);
            // Block arguments read as x span, z span, then bottom and top height. This strip is
            // 0.12 m deep (z 13.95–14.07) and 0.05 m tall, lying on the walkway's 2.4 m top at its
            // south edge z 14. If the walkway moves, this strip and the railings in AddProps (y
            // 2.4, z 14.2) must move with it.
            ArenaSketch.Block(layout, -14f, 14f, 13.95f, 14.07f, 2.4f, 2.45f, BlockStyle.Accent);

            // West market colonnade and east palm terrace (cover + height).
            ArenaSketch.Block(layout, -22f, -16f, 8f, 14f, 0f, 3.6f, BlockStyle.Cover);
            // The colonnade fills x -22 to -16 and reaches the 22 m half-width. The terrace fills
            // x 16 to 22 and z -2 to 6, and is 0.4 m lower at 3.2 m.
            ArenaSketch.Block(layout, 16f, 22f, -2f, 6f, 0f, 3.2f, BlockStyle.Cover);

            // Accent strips on the inner faces of the colonnade and terrace.
            ArenaSketch.Block(layout, -16.08f, -16f, 9.2f, 10.6f, 0f, 2.3f, BlockStyle.Accent);
            // Each strip is 0.08 m thick in x at the x = ±16 faces and 1.4 m long. Each lies
            // inside its block's z span: 9.2–10.6 within 8–14, and 1.5–2.9 within -2 to 6.
            ArenaSketch.Block(layout, 16f, 16.08f, 1.5f, 2.9f, 0f, 2.3f, BlockStyle.Accent);

            // Plaza clutter: low cover walls.
            ArenaSketch.Block(layout, -10.2f, -7.8f, -8.2f, -7.8f, 0f, 2.2f, BlockStyle.Cover);
            // Each low wall is 2.4 m by 0.4 m and 2.2 m high. The first four Peek calls below sit
            // just north of these four walls, so their z values have to follow any change here.
            ArenaSketch.Block(layout, 6f, 8.4f, -3.2f, -2.8f, 0f, 2.2f, BlockStyle.Cover);
            ArenaSketch.Block(layout, -9.2f, -6.8f, 6.8f, 7.2f, 0f, 2.2f, BlockStyle.Cover);
            ArenaSketch.Block(layout, 7f, 9.4f, 10.8f, 11.2f, 0f, 2.2f, BlockStyle.Cover);

            // Raised beams over both sides of the plaza.
            ArenaSketch.Block(layout, -12.9f, -12.1f, -8.5f, 8.5f, 3.3f, 4f, BlockStyle.Platform);
            // Both beams span 0.8 m in x, centred on ±12.5, and run 3.3 to 4 m high over z -8.5 to
            // 8.5. This covers the pillar row that AddProps places at x ±12.5, z -8 to 8.
            ArenaSketch.Block(layout, 12.1f, 12.9f, -8.5f, 8.5f, 3.3f, 4f, BlockStyle.Platform);

            // Open lanes across the plaza.
            ArenaSketch.Open(layout, -6.5f, -12.5f);
            // The two-argument Open form is used for ground-level lanes; the later calls pass a
            // third value equal to the surface height they stand on.
            ArenaSketch.Open(layout, 6.5f, -12f);
            ArenaSketch.Open(layout, -6.2f, -2f);
            ArenaSketch.Open(layout, 6.5f, 1.5f);

            // Plaza cross-cuts around the central block.
            ArenaSketch.Open(layout, 0f, 0f, 0.5f);
            // The call before this one passes 0.5, the plinth's top height, which puts its opening
            // on top of the central block. These two stay at ground level north of it.
            ArenaSketch.Open(layout, -2.5f, 9f);
            ArenaSketch.Open(layout, 3.5f, 8.5f);

            // Lanes by the west colonnade and east terrace.
            ArenaSketch.Open(layout, -17.5f, -5.5f);
            ArenaSketch.Open(layout, 17.5f, -7f);
            ArenaSketch.Open(layout, -19f, -1f);

            // Open lanes on top of the north walkway.
            ArenaSketch.Open(layout, -9f, 17f, 2.4f);
            // The value 2.4 equals the walkway's top, and z 16.5–17.5 falls inside its z 14–20
            // span, so these three openings lie on the walkway itself.
            ArenaSketch.Open(layout, -1f, 17.5f, 2.4f);
            ArenaSketch.Open(layout, 8f, 16.5f, 2.4f);

            // Corner peeks.
            ArenaSketch.Peek(layout, -9.4f, -7.3f, 1f, 2.3f, 1.4f);
            // Each Peek lies inside the x span of a cover block and 0.5–1.2 m north of its north
            // face. For example, (7.6, -2.3) is 0.5 m past the wall face at z -2.8. The last two
            // follow the colonnade (north face 14) and the terrace (north face 6).
            ArenaSketch.Peek(layout, 7.6f, -2.3f, -1f, 2.6f, 1.7f);
            ArenaSketch.Peek(layout, -8f, 8f, -1f, 2.6f, 1.6f);
            ArenaSketch.Peek(layout, 8.2f, 12.2f, 1f, 2.8f, 1.7f);
            ArenaSketch.Peek(layout, -18.5f, 15.2f, 1f, 3.2f, 2f);
            ArenaSketch.Peek(layout, 19f, 7.2f, -1f, 3.4f, 2.3f);

            // Props are appended straight into the layout's own list after all blocks and lanes
            // exist.
            AddProps(layout.props);
            // Only these three husk spawn settings are assigned here; any other fields keep the
            // values a new ArenaLayout already holds.
            layout.huskSpawns.edgeInset = 1.5f;
            layout.huskSpawns.edgeSpacing = 3f;
            layout.huskSpawns.minPlayerDistance = 13f;
            // Extra spawn spots in the north corners.
            layout.huskSpawns.extraSpots.Add(new Vector3(18.5f, 0f, 16f));
            // Both extra spots lie north of the walkway's south edge at z 14 and outside its x
            // span of ±14, in the corners beside the walkway.
            layout.huskSpawns.extraSpots.Add(new Vector3(-18.5f, 0f, 17f));
            return layout;
        }

        /// <summary>
        /// Appends to the given list without clearing it, so running it twice on one layout would
        /// add every prop a second time.
        /// </summary>
        private static void AddProps(List<PropSpec> props)
        {
            // Sandstone pillars stepping along both sides of the plaza.
            for (var i = -2; i <= 2; i++)
            {
                // The loop runs i from -2 to 2, giving z -8, -4, 0, 4 and 8. That makes ten
                // pillars mirrored at x ±12.5, all under the raised beams.
                props.Add(new PropSpec(PropKind.Pillar, new Vector3(-12.5f, 0f, i * 4f)));
                props.Add(new PropSpec(PropKind.Pillar, new Vector3(12.5f, 0f, i * 4f)));
            }

            // Walkway rim railings (visual frame under the glowing rim).
            for (var i = 0; i < 14; i++)
                props.Add(new PropSpec(PropKind.Railing, new Vector3(-13f + i * 2f, 2.4f, 14.2f)));

            // Planters beside the fountain block.
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-5.2f, 0f, -3.6f)));
            // The four planters at x ±5.2, z ±3.6 sit 1.2 m beyond the plinth's x ±4 edges and 0.6
            // m beyond its z ±3 edges.
            props.Add(new PropSpec(PropKind.Planter, new Vector3(5.2f, 0f, -3.6f)));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-5.2f, 0f, 3.6f)));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(5.2f, 0f, 3.6f)));

            // Planters against the south wall.
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-6f, 0f, -19.4f)));
            // A z of -19.4 keeps these planters 0.6 m in from the south half-extent of 20.
            props.Add(new PropSpec(PropKind.Planter, new Vector3(6f, 0f, -19.4f)));

            // Planters along the east and west walls.
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-21.3f, 0f, -14f), 90f));
            // Wall planters use yaw 90 on both sides. An x of ±21.3 keeps them 0.7 m off the 22 m
            // half-width.
            props.Add(new PropSpec(PropKind.Planter, new Vector3(21.3f, 0f, -14f), 90f));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-21.3f, 0f, -10f), 90f));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(21.3f, 0f, -11f), 90f));

            // Clutter stacks.
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-14.8f, 0f, 9f), 0f, 0));
            // The final int argument stays within 0–3, matching the four entries of the props
            // colour list in Theme. FrostDepotArena's Container helper names this same argument
            // color.
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-14.8f, 0f, 9.8f), 0f, 2));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-14.25f, 0f, 9.45f), 0f, 0));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(-21.4f, 0f, 6.2f), 90f, 0));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(15f, 0f, 0.6f), 0f, 2));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(15f, 0f, 1.5f), 0f, 0));
            // This overload also takes a scale, here 1.4 × 1 × 1.4, between the yaw and the int.
            props.Add(new PropSpec(PropKind.Crate, new Vector3(20.6f, 0f, 9.6f), 14f, new Vector3(1.4f, 1f, 1.4f), 2));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(20f, 0f, -16.8f), 8f, 1));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(-19.4f, 0f, -17.8f), -12f, new Vector3(1.3f, 1f, 1.3f), 0));
            // These corner barrels at z 18.4–18.9 stand outside the walkway's x ±14 ends, near the
            // two extra husk spawn spots.
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(18.4f, 0f, 18.4f), 0f, 0));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-18.6f, 0f, 18.4f), 0f, 2));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-17.8f, 0f, 18.9f), 0f, 0));

            // Lamp posts against the east and west walls.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-21.7f, 0f, -3f), -90f));
            // Lamp yaw is mirrored across the plaza: -90 at x -21.7 and 90 at x 21.7.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(21.7f, 0f, -5f), 90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-21.7f, 0f, 3.5f), -90f));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(21.7f, 0f, 11f), 90f));

            // Banners on the walls.
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-21.95f, 5.2f, -6f), -90f, 0));
            // Banners hang at y 5.2, 0.3 m below the 5.5 m wall height, and 0.05 m inside the wall
            // lines. Side-wall banners take yaw ±90; the south-wall pair takes 0.
            props.Add(new PropSpec(PropKind.Banner, new Vector3(21.95f, 5.2f, -9f), 90f, 1));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(21.95f, 5.2f, 9.5f), 90f, 3));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-14.5f, 5.2f, -19.95f), 0f, 2));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(14.5f, 5.2f, -19.95f), 0f, 2));

            // Arena signage on the north wall, either side of center.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(-7f, 5f, 19.95f),
                0f, new Vector3(1.4f, 1f, 1f), -1, PropCollision.Auto));
            // Signs pass -1 where other props pass a 0–3 index, together with PropCollision.Auto.
            // They sit at y 5 on the north wall line, z 19.95.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(7f, 5f, 19.95f),
                0f, new Vector3(1.4f, 1f, 1f), -1, PropCollision.Auto));
        }

        /// <summary>
        /// Skyline radii of 52 to 190 start well outside the arena's corners, about 29.7 m from the
        /// centre at (±22, ±20). The fog ramp, from 50 to 230, covers that whole skyline band.
        /// </summary>
        private static ArenaTheme Theme()
        {
            // The nested "palette = { ... }" form sets members on objects that ArenaTheme already
            // holds rather than creating new ones. A null palette, art, skyline, sky, lighting,
            // fog or post would therefore throw here. The props list, by contrast, is replaced
            // with a new four-colour list.
            return new ArenaTheme
            {
                accentEmission = 3.5f,
                palette =
                {
                    floor = new Color(0.86f, 0.72f, 0.52f),
                    wall = new Color(0.92f, 0.78f, 0.58f),
                    cover = new Color(0.90f, 0.75f, 0.54f),
                    platform = new Color(0.82f, 0.64f, 0.44f),
                    accent = new Color(0.04f, 0.78f, 0.80f),
                    trim = new Color(0.42f, 0.27f, 0.16f),
                    metal = new Color(0.36f, 0.28f, 0.20f),
                    lamp = new Color(1f, 0.78f, 0.42f),
                    foliage = new Color(0.34f, 0.52f, 0.24f),
                    props = new List<Color>
                    {
                        new Color(0.78f, 0.36f, 0.20f),    // terracotta
                        new Color(0.12f, 0.50f, 0.56f),    // teal ceramic
                        new Color(0.88f, 0.66f, 0.24f),    // brass
                        new Color(0.92f, 0.86f, 0.72f)     // cream linen
                    },
                    botBody = new Color(0.10f, 0.20f, 0.74f),
                    botHead = new Color(0.60f, 0.92f, 1f),
                    background = new Color(0.96f, 0.88f, 0.74f),
                    smoothness = 0.04f
                },
                art =
                {
                    floorPattern = FloorPattern.Tiles,
                    floorTileSize = 1.4f,
                    floorBorder = 0.7f,
                    wallPanelWidth = 2.6f,
                    wallPillarSpacing = 5.5f,
                    wallAccentHeight = 1f,
                    blockTextureSize = 2.5f,
                    lampEmission = 3.5f,
                    signEmission = 2.5f,
                    skyline =
                    {
                        enabled = true,
                        seed = 5,
                        count = 48,
                        innerRadius = 52f,
                        outerRadius = 190f,
                        heightRange = new Vector2(2f, 18f),
                        widthRange = new Vector2(12f, 28f),
                        baseY = -3f,
                        color = new Color(0.80f, 0.63f, 0.46f),
                        windowColor = new Color(1f, 0.86f, 0.60f),
                        windowEmission = 0.25f,
                        beacons = false
                    }
                },
                sky =
                {
                    zenith = new Color(0.16f, 0.44f, 0.88f),
                    horizon = new Color(0.97f, 0.89f, 0.74f),
                    ground = new Color(0.58f, 0.47f, 0.34f),
                    // Sharper horizon band + hotter, smaller sun disk
                    // for the high-noon look.
                    zenithFalloff = 2f,
                    sunColor = new Color(1f, 0.96f, 0.82f),
                    sunSize = 0.04f,
                    sunIntensity = 7f
                },
                lighting =
                {
                    sunEuler = new Vector3(58f, -28f, 0f),
                    sunColor = new Color(1f, 0.93f, 0.78f),
                    sunIntensity = 1.55f,
                    fillEuler = new Vector3(25f, 150f, 0f),
                    fillColor = new Color(0.78f, 0.86f, 1f),
                    fillIntensity = 0.30f,
                    ambientSky = new Color(0.58f, 0.68f, 0.86f),
                    ambientEquator = new Color(0.66f, 0.58f, 0.46f),
                    ambientGround = new Color(0.48f, 0.38f, 0.27f)
                },
                fog =
                {
                    // Warm dust haze so distant walls recede without
                    // hiding the silhouettes.
                    color = new Color(0.95f, 0.86f, 0.70f),
                    start = 50f,
                    end = 230f
                },
                post =
                {
                    exposure = 0.30f,
                    contrast = 10f,
                    saturation = 12f,
                    bloomIntensity = 0.6f,
                    vignette = 0.20f,
                    temperature = 18f
                }
            };
        }
    }
}
