/*
 * Builds the Neon Alley arena definition entirely from hard-coded data. Create pairs Layout with
 * Theme. Layout fills an ArenaLayout with buildings, ledges, neon strips, standing and peek spots,
 * props and husk spawn settings, using ArenaSketch helpers and list adds. Theme sets colours,
 * surface art, skyline, sky, lighting, fog and post values. Each call builds fresh objects, so no
 * state is shared between calls. Coordinates fit the layout size of 30 by 44: the outermost blocks
 * reach x ±15 and z ±22.
 */
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    public static class NeonAlleyArena
    {
        /// <summary>
        /// Sets the east facades at x 3.5 and sizes the centre sign on the north wall. The west row
        /// and its strips use a literal -3.5, so changing this value alone moves only the east side
        /// of the 7-wide street.
        /// </summary>
        private const float StreetHalf = 3.5f;
        private const float BuildingTop = 8f;

        /// <summary>
        /// Layout and Theme run on every call, so callers get independent objects they may change
        /// freely.
        /// </summary>
        public static ArenaDefinition Create()
        {
            return new ArenaDefinition
            {
                id = "alley",
                displayName = "Neon Alley",
                description = "Rain-slick night streets. Tight corners, short peeks and neon glare.",
                unlockLevel = 3,
                layout = Layout(),
                theme = Theme()
            };
        }

        /// <summary>
        /// With size 30 by 44 the floor spans x -15..15 and z -22..22. playerSpawn at z -19.5 lies
        /// in the entry court, south of the first buildings at z -12.
        /// </summary>
        private static ArenaLayout Layout()
        {
            ArenaLayout arena = new ArenaLayout
            {
                size = new Vector2(30f, 44f),
                wallHeight = 10f,
                wallThickness = 1f,
                floorThickness = 0.2f,
                playerSpawn = new Vector3(0f, 0f, -19.5f),
                playerSpawnYaw = 0f,
                openLaneHalfWidth = 1.5f
            };

            // West row of buildings.
            ArenaSketch.Block(arena, -15f, -3.5f, -12f, -4f, 0f, 8f, BlockStyle.Cover);
            // The west row leaves gaps at z -4..1 and 9..13, which form the side alleys. Its
            // heights run 8, 9, 8, against 9, 8, 9 on the east.
            ArenaSketch.Block(arena, -15f, -3.5f, 1f, 9f, 0f, 9f, BlockStyle.Cover);
            ArenaSketch.Block(arena, -15f, -3.5f, 13f, 22f, 0f, 8f, BlockStyle.Cover);

            // East row of buildings.
            ArenaSketch.Block(arena, StreetHalf, 15f, -12f, -6f, 0f, 9f, BlockStyle.Cover);
            // The east gaps at z -6..-1 and 7..12 are offset from the west ones, so no side alley
            // lines up straight across the street.
            ArenaSketch.Block(arena, StreetHalf, 15f, -1f, 7f, 0f, 8f, BlockStyle.Cover);
            ArenaSketch.Block(arena, StreetHalf, 15f, 12f, 22f, 0f, 9f, BlockStyle.Cover);

            // Low cover in the entry court.
            ArenaSketch.Block(arena, -9.7f, -7.3f, -16.2f, -15.8f, 0f, 2.2f, BlockStyle.Cover);
            // Each entry-court block is 0.4 deep and 2.2 high, which leaves its top below the 2.3
            // to 2.6 values passed to the nearby Peek calls.
            ArenaSketch.Block(arena, 7.3f, 9.7f, -14.2f, -13.8f, 0f, 2.2f, BlockStyle.Cover);
            // This pair spans |x| 3.4 to 5, flanking the mouth of the street where it meets the
            // court.
            ArenaSketch.Block(arena, 3.4f, 5f, -15f, -14.6f, 0f, 2.2f, BlockStyle.Cover);
            ArenaSketch.Block(arena, -5f, -3.4f, -15f, -14.6f, 0f, 2.2f, BlockStyle.Cover);

            // Raised ledges over the street.
            ArenaSketch.Block(arena, -3.5f, -1.5f, 2f, 6f, 2.8f, 3f, BlockStyle.Platform);
            // The ledges are 0.2 thick with tops at 3. Their inner edges stop at x ±1.5, the same
            // figure as openLaneHalfWidth. The raised Open spots (-2.5, 4) and (2.5, 1.2) fall
            // inside these spans.
            ArenaSketch.Block(arena, 1.5f, StreetHalf, -0.5f, 3f, 2.8f, 3f, BlockStyle.Platform);

            // Neon strips along the facades.
            ArenaSketch.Block(arena, -3.5f, -3.4f, -11.6f, -4.4f, 4.5f, 4.6f, BlockStyle.Accent);
            // Each strip is 0.1 thick on a facade face and inset 0.4 from its building's ends. For
            // example, the building at z -12..-4 gets a strip at -11.6..-4.4. Heights alternate
            // between 4.5 and 5.5 along each side.
            ArenaSketch.Block(arena, -3.5f, -3.4f, 1.4f, 8.6f, 5.5f, 5.6f, BlockStyle.Accent);
            ArenaSketch.Block(arena, -3.5f, -3.4f, 13.4f, 21.6f, 4.5f, 4.6f, BlockStyle.Accent);
            ArenaSketch.Block(arena, 3.4f, StreetHalf, -11.6f, -6.4f, 5.5f, 5.6f, BlockStyle.Accent);
            ArenaSketch.Block(arena, 3.4f, StreetHalf, -0.6f, 6.6f, 4.5f, 4.6f, BlockStyle.Accent);
            ArenaSketch.Block(arena, 3.4f, StreetHalf, 12.4f, 21.6f, 5.5f, 5.6f, BlockStyle.Accent);
            // These two run across the south faces of the first west and east buildings at z -12,
            // facing the entry court. They sit higher, at 6.4 and 7.4.
            ArenaSketch.Block(arena, -14.6f, -4f, -12f, -11.9f, 6.4f, 6.5f, BlockStyle.Accent);
            ArenaSketch.Block(arena, 4f, 14.6f, -12f, -11.9f, 7.4f, 7.5f, BlockStyle.Accent);

            // Open standing spots.
            ArenaSketch.Open(arena, 1f, -10.5f, 0f);
            // Street spots zig-zag within |x| ≤ 1 from z -10.5 to 17. The later entries cover the
            // court corners and the area in front of the street mouth.
            ArenaSketch.Open(arena, -0.5f, -5f, 0f);
            ArenaSketch.Open(arena, 0.5f, 0f, 0f);
            ArenaSketch.Open(arena, -0.8f, 6.5f, 0f);
            ArenaSketch.Open(arena, 0.6f, 10.5f, 0f);
            ArenaSketch.Open(arena, -0.4f, 17f, 0f);
            ArenaSketch.Open(arena, -12.8f, -13f, 0f);
            ArenaSketch.Open(arena, 11.5f, -15.5f, 0f);
            ArenaSketch.Open(arena, -1.6f, -12.2f, 0f);
            ArenaSketch.Open(arena, 1.2f, -14.5f, 0f);
            // Height 3 matches the ledge tops, so these two spots stand on the raised ledges.
            ArenaSketch.Open(arena, -2.5f, 4f, 3f);
            ArenaSketch.Open(arena, 2.5f, 1.2f, 3f);

            // Peek spots around corners and cover.
            ArenaSketch.Peek(arena, -9.9f, -15.2f, 1f, 2.3f, 1f, false, 0f);
            // Entry-court peeks sit just past an end of a low cover block. For example, (-9.9,
            // -15.2) lies 0.2 beyond the -9.7 end of the block at z -16.2..-15.8. The later four
            // sit near the side-alley gaps.
            ArenaSketch.Peek(arena, 9.9f, -13.2f, -1f, 2.3f, 1f, false, 0f);
            ArenaSketch.Peek(arena, 4.7f, -13.8f, 1f, 2.6f, 1.6f, false, 0f);
            ArenaSketch.Peek(arena, -4.7f, -13.8f, -1f, 2.6f, 1.6f, false, 0f);
            ArenaSketch.Peek(arena, -5.2f, -2.4f, 1f, 2.5f, 1.3f, false, 0f);
            ArenaSketch.Peek(arena, 5.2f, -3.6f, -1f, 2.5f, 1.3f, false, 0f);
            ArenaSketch.Peek(arena, 5.2f, 9.5f, -1f, 2.5f, 1.3f, false, 0f);
            ArenaSketch.Peek(arena, -5.2f, 10.7f, 1f, 2.5f, 1.3f, false, 0f);

            // Props go into the list that the layout already holds, so arena.props must be
            // non-null after construction.
            AddProps(arena.props);

            // Writes into the existing huskSpawns object and its extraSpots list rather than
            // replacing them.
            arena.huskSpawns.edgeInset = 1.2f;
            arena.huskSpawns.edgeSpacing = 2.5f;
            arena.huskSpawns.minPlayerDistance = 11f;
            // Each side spot falls in a gap between buildings: (-13.5, -1.5) in the west gap z
            // -4..1, and (13.5, -2.2) in the east gap z -6..-1. The nearest of the six to
            // playerSpawn is about 21.9 away, roughly twice minPlayerDistance.
            arena.huskSpawns.extraSpots.Add(new Vector3(-13.5f, 0f, -1.5f));
            arena.huskSpawns.extraSpots.Add(new Vector3(13.5f, 0f, -2.2f));
            arena.huskSpawns.extraSpots.Add(new Vector3(-11.5f, 0f, 11f));
            arena.huskSpawns.extraSpots.Add(new Vector3(12f, 0f, 8.2f));
            arena.huskSpawns.extraSpots.Add(new Vector3(0f, 0f, 20.5f));
            arena.huskSpawns.extraSpots.Add(new Vector3(-1.5f, 0f, 14.5f));
            return arena;
        }

        /// <summary>
        /// Two PropSpec forms are used here. One takes kind, position, yaw and an integer. The
        /// other also takes a scale vector and a PropCollision value.
        /// </summary>
        private static void AddProps(List<PropSpec> props)
        {
            // Light posts, railings and signs pass -1 as the integer. Crates, barrels, stacks,
            // vents and banners pass 0 to 3.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-14.6f, 0f, -14.2f), -90f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(14.6f, 0f, -18.6f), 90f, -1));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(-12.6f, 0f, -21.45f), 3f, new Vector3(1.9f, 1.25f, 0.9f), 0, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(12.2f, 0f, -21.45f), -4f, new Vector3(1.9f, 1.25f, 0.9f), 0, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-11f, 0f, -12.9f), 0f, 1));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-10.3f, 0f, -13.1f), 0f, 2));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(12.6f, 0f, -12.55f), 184f, new Vector3(1f, 1f, 0.85f), 3, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Vent, new Vector3(-14.2f, 0f, -8.2f), 90f, 2));
            props.Add(new PropSpec(PropKind.Vent, new Vector3(-8.6f, 0f, -21.1f), 0f, 2));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(14.4f, 0f, -11.3f), 0f, 1));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(14.4f, 0f, -10.5f), 0f, 3));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-3.1f, 0f, -9.6f), -90f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(3.1f, 0f, 11f), 90f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-3.1f, 0f, 16.5f), -90f, -1));
            props.Add(new PropSpec(PropKind.Vent, new Vector3(-14.4f, 0f, 0f), 90f, 2));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(14.4f, 0f, -5f), 90f, 3));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-13.9f, 0f, 11.4f), 0f, 1));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-13.9f, 0f, 10.7f), 0f, 2));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(13.6f, 0f, 10.4f), 12f, 3));

            // Railings on the raised ledges.
            props.Add(new PropSpec(PropKind.Railing, new Vector3(-1.55f, 3f, 3f), 90f, -1));
            // The railings stand at height 3, 0.05 inside the ledges' inner edges at x ±1.5. Their
            // z values, 3 and 5, and 0 and 2, fall within the ledge spans 2..6 and -0.5..3.
            props.Add(new PropSpec(PropKind.Railing, new Vector3(-1.55f, 3f, 5f), 90f, -1));
            props.Add(new PropSpec(PropKind.Railing, new Vector3(1.55f, 3f, 0f), 90f, -1));
            props.Add(new PropSpec(PropKind.Railing, new Vector3(1.55f, 3f, 2f), 90f, -1));

            // Neon signs on the facades.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(-3.5f, 6.4f, -8f), -90f, new Vector3(1.6f, 1.6f, 1f), -1, PropCollision.Auto));
            // Signs are placed on the facade planes x -3.5 and x StreetHalf, with yaw -90 on the
            // west and 90 on the east. Their heights of 6.4 to 7.4 sit above the neon strips.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(-3.5f, 6.9f, 5f), -90f, new Vector3(1.6f, 1.6f, 1f), -1, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(-3.5f, 6.4f, 17.5f), -90f, new Vector3(1.6f, 1.6f, 1f), -1, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(StreetHalf, 6.9f, -9f), 90f, new Vector3(1.6f, 1.6f, 1f), -1, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(StreetHalf, 6.4f, 3f), 90f, new Vector3(1.6f, 1.6f, 1f), -1, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(StreetHalf, 7.4f, 17f), 90f, new Vector3(1.6f, 1.6f, 1f), -1, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(-9.5f, 7.4f, -12f), 0f, new Vector3(2.4f, 2.4f, 1f), -1, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(9.5f, 8.4f, -12f), 0f, new Vector3(2.4f, 2.4f, 1f), -1, PropCollision.Auto));
            // This sign's scale reads StreetHalf, so changing the street width also resizes it.
            // Its z of 21.95 puts it 0.05 inside the north edge.
            props.Add(new PropSpec(PropKind.Sign, new Vector3(0f, 7.2f, 21.95f), 0f, new Vector3(StreetHalf, StreetHalf, 1f), -1, PropCollision.Auto));

            // Banners on the end walls.
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-8f, 8.6f, 21.95f), 0f, 3));
            // Banners hang 0.05 inside the z ±22 ends, with yaw 0 on the north wall and 180 on the
            // south.
            props.Add(new PropSpec(PropKind.Banner, new Vector3(8f, 8.6f, 21.95f), 0f, 3));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-6.5f, 8.4f, -21.95f), 180f, 2));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(6.5f, 8.4f, -21.95f), 180f, 2));
        }

        /// <summary>
        /// palette, art, sky and skyline use nested initializers of the form `member = { ... }`.
        /// These set fields on objects ArenaTheme already holds and do not create them.
        /// palette.props, however, is replaced with a new list.
        /// </summary>
        private static ArenaTheme Theme()
        {
            // The skyline's innerRadius of 46 lies well outside the arena's half-diagonal,
            // sqrt(15² + 22²) ≈ 26.6, so no tower overlaps the playable area.
            ArenaTheme theme = new ArenaTheme
            {
                accentEmission = 5.5f,
                palette =
                {
                    floor = new UnityEngine.Color(0.34f, 0.35f, 0.46f),
                    wall = new UnityEngine.Color(0.32f, 0.3f, 0.44f),
                    cover = new UnityEngine.Color(0.4f, 0.38f, 0.52f),
                    platform = new UnityEngine.Color(0.3f, 0.32f, 0.44f),
                    accent = new UnityEngine.Color(1f, 0.1f, 0.62f),
                    trim = new UnityEngine.Color(0.07f, 0.07f, 0.12f),
                    metal = new UnityEngine.Color(0.26f, 0.28f, 0.36f),
                    lamp = new UnityEngine.Color(0.25f, 0.92f, 1f),
                    foliage = new UnityEngine.Color(0.2f, 0.5f, 0.4f),
                    smoothness = 0.42f,
                    props = new List<UnityEngine.Color>
                    {
                        new UnityEngine.Color(0.16f, 0.42f, 0.34f),
                        new UnityEngine.Color(0.55f, 0.2f, 0.42f),
                        new UnityEngine.Color(0.7f, 0.52f, 0.16f),
                        new UnityEngine.Color(0.2f, 0.34f, 0.6f)
                    },
                    botBody = new UnityEngine.Color(0.78f, 0.95f, 0.12f),
                    botHead = new UnityEngine.Color(0.97f, 1f, 0.55f),
                    background = new UnityEngine.Color(0.12f, 0.07f, 0.22f)
                },
                art =
                {
                    floorPattern = FloorPattern.Plates,
                    floorTileSize = 1.5f,
                    floorBorder = 0.35f,
                    wallPanelWidth = 2.5f,
                    wallPillarSpacing = 7f,
                    wallAccentHeight = 2.6f,
                    blockTextureSize = 3f,
                    lampEmission = 5f,
                    signEmission = 4.5f,
                    // City towers ringing the streets.
                    skyline =
                    {
                        enabled = true, seed = 21, count = 75,
                        innerRadius = 46f, outerRadius = 170f,
                        heightRange = new Vector2(12f, 70f), widthRange = new Vector2(9f, 22f),
                        baseY = -4f,
                        color = new UnityEngine.Color(0.1f, 0.09f, 0.18f),
                        windowColor = new UnityEngine.Color(1f, 0.45f, 0.85f), windowEmission = 2.6f,
                        beacons = true
                    }
                },
                sky =
                {
                    zenith = new UnityEngine.Color(0.02f, 0.03f, 0.12f),
                    horizon = new UnityEngine.Color(0.3f, 0.12f, 0.4f),
                    ground = new UnityEngine.Color(0.08f, 0.05f, 0.12f),
                    zenithFalloff = 1.5f,
                    sunColor = new UnityEngine.Color(0.65f, 0.75f, 1f),
                    sunSize = 0.03f,
                    sunIntensity = 3f
                }
            };

            // Lighting, fog and post are set by plain assignments after construction, and they
            // also write into existing members.
            theme.lighting.sunEuler = new Vector3(62f, 20f, 0f);
            theme.lighting.sunColor = new UnityEngine.Color(0.55f, 0.66f, 1f);
            theme.lighting.sunIntensity = 0.7f;
            theme.lighting.fillEuler = new Vector3(30f, 200f, 0f);
            theme.lighting.fillColor = new UnityEngine.Color(1f, 0.35f, 0.75f);
            theme.lighting.fillIntensity = 0.5f;
            theme.lighting.ambientSky = new UnityEngine.Color(0.24f, 0.24f, 0.46f);
            theme.lighting.ambientEquator = new UnityEngine.Color(0.26f, 0.2f, 0.38f);
            theme.lighting.ambientGround = new UnityEngine.Color(0.1f, 0.08f, 0.15f);

            // The fog colour repeats palette.background exactly (0.12, 0.07, 0.22). Changing one
            // without the other breaks that match.
            theme.fog.color = new UnityEngine.Color(0.12f, 0.07f, 0.22f);
            theme.fog.start = 22f;
            theme.fog.end = 120f;

            // These are the post-processing values set on theme.post. This file shows no units or
            // ranges for them.
            theme.post.exposure = 0.5f;
            theme.post.contrast = 14f;
            theme.post.saturation = 18f;
            theme.post.bloomIntensity = 1.5f;
            theme.post.vignette = 0.34f;
            theme.post.temperature = -10f;
            theme.post.tint = 12f;

            return theme;
        }
    }
}
