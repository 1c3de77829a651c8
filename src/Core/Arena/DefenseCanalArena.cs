/*
 * Builds the "defense_canal" arena definition. Create sets the id, text, unlock level, theme, a
 * fresh DefenseLayout and the level layout, and only then calls Fill. The order matters because
 * Fill reads def.layout.playerSpawn and passes def.layout to the route arrows. Layout raises banks
 * to Bank height on a 50 x 40 m floor, leaving 3.6 m floor-level channels that the lane route
 * follows. Fill adds the lane, base, vantage points and fifteen pads, and Theme supplies a dusk
 * look.
 */
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// A defense level: a dry canal with raised banks around a pump house.
    /// </summary>
    public static class DefenseCanalArena
    {
        public const string Id = "defense_canal";

        /// <summary>Bank top height.</summary>
        private const float Bank = 0.7f;

        public static ArenaDefinition Create()
        {
            var def = new ArenaDefinition
            {
                id = Id,
                displayName = "Canal Lock",
                description = "Defend the pump house at the end of a dry canal."
                              + " Bridges and banks overlook the winding lane.",
                unlockLevel = 0,
                theme = Theme(),
                defense = new DefenseLayout(),
                layout = Layout()
            };
            Fill(def);
            return def;
        }

        private static ArenaLayout Layout()
        {
            var layout = new ArenaLayout
            {
                size = new Vector2(50f, 40f),
                wallHeight = 6f,
                wallThickness = 1f,
                floorThickness = 0.2f,
                playerSpawn = new Vector3(-17f, 0f, -9f),
                playerSpawnYaw = 0f,
                openLaneHalfWidth = 2f
            };

            // The banks, all at BANK height.
            ArenaSketch.Block(layout, -25f, 25f, 13.8f, 20f, 0f, Bank, BlockStyle.Platform);       // inner bank
            // The gaps between banks form the floor-level lane. The west bay edge at z = 10.2 and
            // the inner bank at 13.8 leave 3.6 m around z = 12. The west bay at x = 10.2 and the
            // east bay at 13.8 leave 3.6 m around x = 12. The south bay at z = -0.8 and the bridge
            // deck at 2.8 leave 3.6 m around z = 1.
            ArenaSketch.Block(layout, -25f, 10.2f, 4f, 10.2f, 0f, Bank, BlockStyle.Platform);      // west bay
            ArenaSketch.Block(layout, -9f, 10.2f, 2.8f, 4f, 0f, Bank, BlockStyle.Platform);        // the bridge deck
            ArenaSketch.Block(layout, 13.8f, 25f, -20f, 13.8f, 0f, Bank, BlockStyle.Platform);     // east bay
            // The south bay starts at x = -9, so west of it the z = 1 channel opens onto the floor
            // where the base stands at x = -15.
            ArenaSketch.Block(layout, -9f, 13.8f, -20f, -0.8f, 0f, Bank, BlockStyle.Platform);     // south bay

            // Two lock steps, +0.35 each.
            ArenaSketch.Block(layout, -10f, -9f, -12f, -8f, 0f, 0.35f, BlockStyle.Platform);
            ArenaSketch.Block(layout, -10f, -9f, -17f, -14f, 0f, 0.35f, BlockStyle.Platform);

            // Stairs down the bank faces, each with a deck on top.
            float z1 = DefenseCommonArena.StairsZ(layout, 4.8f, 7.2f, 4.4f, 1f, Bank, 3, 0.6f);
            DefenseCommonArena.DeckZ(layout, 4.8f, 7.2f, z1, 16.5f, 3f);
            float z2 = DefenseCommonArena.StairsZ(layout, -4f, -1.6f, -7.9f, 1f, Bank, 3, 0.6f);
            DefenseCommonArena.DeckZ(layout, -4f, -1.6f, z2, 6.5f, 3f);

            // The lock's store and its accent strip.
            ArenaSketch.Block(layout, -24.5f, -19f, -3f, 5f, 0f, 4.5f, BlockStyle.Cover);
            // A strip 0.08 m deep and 2.3 m tall, built outward from the store's east face at x =
            // -19 and covering z 0 to 2.
            ArenaSketch.Block(layout, -19f, -18.92f, 0f, 2f, 0f, 2.3f, BlockStyle.Accent);

            DefenseCommonArena.Gate(layout, -1f, 12f, -25f);

            // Runner spawn pads.
            ArenaSketch.Open(layout, -20f, -14f, 0f);
            // Open takes x, then z, then y, so this pad sits at world (-13, 0, -8); all three
            // runner pads are on the floor.
            ArenaSketch.Open(layout, -13f, -8f, 0f);
            ArenaSketch.Open(layout, 0f, 1f, 0f);

            // Edge spawning is switched off, and one extra spot is added at (-23, 0, 12), beside
            // the lane route's first point (-24, 12).
            layout.huskSpawns.useEdges = false;
            layout.huskSpawns.extraSpots.Add(new Vector3(-23f, 0f, 12f));

            AddProps(layout.props);
            return layout;
        }

        private static void Fill(ArenaDefinition def)
        {
            var d = def.defense;
            // Lane route; the arrows stop short of the base.
            var route = new List<Vector2>
            {
                new Vector2(-24f, 12f), // west home (bank)
                new Vector2(12f, 12f),
                new Vector2(12f, 1f),
                new Vector2(-9f, 1f),
                new Vector2(-12f, 1f)
            };
            // Route points are world (x, z). The lane ends at (-15, 1), matching basePosition
            // below. The arrow route stops at x = -12, 3 m earlier, just outside the 2.5 m base
            // radius.
            d.lanes.Add(DefenseCommonArena.Lane("A", 90f, new[]
            {
                new Vector2(-24f, 12f), new Vector2(12f, 12f), new Vector2(12f, 1f), new Vector2(-9f, 1f), new Vector2(-15f, 1f)
            }));
            DefenseCommonArena.Arrows(def.layout, route, 3.5f);

            // Base on the bank, next to the pump house.
            d.basePosition = new Vector3(-15f, 0f, 1f);
            d.baseYaw = 90f;
            d.baseRadius = 2.5f;
            // Vector3 is a struct, so this copies the layout's start position. The defense yaw of
            // 20 degrees differs from the layout's yaw of 0.
            d.playerSpawn = def.layout.playerSpawn;
            d.playerSpawnYaw = 20f;
            // The point (6, 3, 13) lies within the 4.8 to 7.2 x span of the first stair deck, and
            // (-2.8, 3, 0.5) lies within the -4 to -1.6 span of the second.
            d.vantagePoints.Add(new Vector3(6f, 3f, 13f));
            d.vantagePoints.Add(new Vector3(-2.8f, 3f, 0.5f));

            // 15 pads at bank height.
            foreach (float x in new[] { -16f, -9f, -2f, 11f })
            {
                // Each pad is given x, Bank, z and a yaw in degrees. This row sits on the inner
                // bank (z 13.8 to 20), and yaw 180 faces -z towards the channel at z = 12.
                DefenseCommonArena.Pad(def, x, Bank, 16.5f, 180f);
            }
            foreach (float x in new[] { -20f, -14f, -7f, 1f })
            {
                // This row sits on the west bay (z 4 to 10.2). Yaw 0 faces +z, again towards the z
                // = 12 channel.
                DefenseCommonArena.Pad(def, x, Bank, 7f, 0f);
            }
            DefenseCommonArena.Pad(def, 8.6f, Bank, 6.8f, 0f);
            foreach (float x in new[] { -7f, 2f, 8f, 12f })
            {
                // This row sits on the south bay (z -20 to -0.8) and faces +z towards the z = 1
                // channel. The rows add up as 4 + 4 + 1 + 4 + 2 for the fifteen pads.
                DefenseCommonArena.Pad(def, x, Bank, -3f, 0f);
            }
            // These pads sit on the east bay (x 13.8 to 25), where yaw 270 faces -x towards the x
            // = 12 channel.
            DefenseCommonArena.Pad(def, 17f, Bank, 9f, 270f);
            DefenseCommonArena.Pad(def, 17f, Bank, 3f, 270f);
        }

        /// <summary>
        /// The final int ranges from -1 to 3 here, while the theme's props palette holds four
        /// colours, indices 0 to 3.
        /// </summary>
        private static void AddProps(List<PropSpec> props)
        {
            // Lamps.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-11f, Bank, 9.7f), 180f, -1));
            // Lamps at y = Bank stand on bank tops: (-11, 9.7) is on the west bay, (-3, 14.4) on
            // the inner bank, (3, -1.4) on the south bay and (14.4, 6) on the east bay. The last
            // two lamps are on the floor.
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-3f, Bank, 14.4f), 0f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(3f, Bank, -1.4f), 0f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(14.4f, Bank, 6f), 90f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-19f, 0f, -13f), 0f, -1));
            props.Add(new PropSpec(PropKind.LightPost, new Vector3(-12f, 0f, -17f), 0f, -1));

            // Loading-yard details: vents, barrels, crates, planters.
            props.Add(new PropSpec(PropKind.Vent, new Vector3(-21f, 0f, 6.5f), 0f, -1));
            props.Add(new PropSpec(PropKind.Vent, new Vector3(-21f, 0f, -5.2f), 0f, -1));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-23.5f, 0f, -8f), 0f, 0));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(-22.7f, 0f, -8.4f), 0f, 2));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(-23.2f, 0f, -16f), 90f, 1));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(-11f, 0f, -18.3f), 12f,
                new Vector3(1.3f, 1f, 1.3f), 0, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.Crate, new Vector3(23.5f, Bank, -14f), 20f,
                new Vector3(1.4f, 1f, 1.4f), 2, PropCollision.Auto));
            props.Add(new PropSpec(PropKind.CrateStack, new Vector3(21f, Bank, 16f), 0f, 3));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(1f, Bank, -14f), 0f, 1));
            props.Add(new PropSpec(PropKind.Barrel, new Vector3(1.8f, Bank, -14.3f), 0f, 1));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-23f, Bank, 7f), 90f, -1));
            props.Add(new PropSpec(PropKind.Planter, new Vector3(-23f, Bank, 17f), 90f, -1));

            // At z = -19.95 the banner sits 5 cm inside the south edge of the 40 m deep floor, and
            // y = 5.2 keeps it below the 6 m wall top.
            props.Add(new PropSpec(PropKind.Banner, new Vector3(-14f, 5.2f, -19.95f), 0f, 0));
            props.Add(new PropSpec(PropKind.Banner, new Vector3(10f, 5.2f, -19.95f), 0f, 2));
            props.Add(new PropSpec(PropKind.Sign, new Vector3(0f, 5f, 19.95f), 180f,
                new Vector3(1.4f, 1f, 1f), -1, PropCollision.Auto));
        }

        /// <summary>Dusk canal look: dark concrete banks, orange lamps, dusk sky.</summary>
        private static ArenaTheme Theme()
        {
            // Theme starts from the ArenaTheme defaults and overwrites only the fields below,
            // lowering accent emission from 6 to 4.
            var theme = new ArenaTheme { accentEmission = 4f };
            var palette = theme.palette;
            palette.floor = new Color(0.28f, 0.34f, 0.37f);
            palette.wall = new Color(0.34f, 0.38f, 0.41f);
            palette.cover = new Color(0.50f, 0.48f, 0.44f);
            palette.platform = new Color(0.38f, 0.44f, 0.47f);
            palette.accent = new Color(1f, 0.50f, 0.10f);
            palette.trim = new Color(0.12f, 0.14f, 0.17f);
            palette.metal = new Color(0.28f, 0.32f, 0.35f);
            palette.lamp = new Color(1f, 0.68f, 0.32f);
            palette.foliage = new Color(0.20f, 0.34f, 0.24f);
            palette.smoothness = 0.12f;
            palette.props = new System.Collections.Generic.List<Color>
            {
                new Color(0.62f, 0.30f, 0.18f),
                new Color(0.18f, 0.44f, 0.50f),
                new Color(0.70f, 0.56f, 0.22f),
                new Color(0.46f, 0.46f, 0.52f)
            };
            palette.botBody = new Color(0.20f, 0.18f, 0.40f);
            palette.botHead = new Color(1f, 0.80f, 0.55f);
            palette.background = new Color(0.30f, 0.20f, 0.30f);

            var art = theme.art;
            art.floorPattern = FloorPattern.Tiles;
            art.floorTileSize = 1.6f;
            art.floorBorder = 0.5f;
            art.wallPanelWidth = 2.8f;
            art.wallPillarSpacing = 6f;
            art.wallAccentHeight = 0.5f;
            art.blockTextureSize = 2.5f;
            art.lampEmission = 4f;
            art.signEmission = 2.5f;
            var skyline = art.skyline;
            // With an inner radius of 48, the nearest buildings clear the floor's corners, whose
            // half-diagonal is sqrt(25² + 20²) ≈ 32 m. Bases rise from the default -70 to -4, and
            // roofs range from 4 to 30 m, all above floor level.
            skyline.enabled = true;
            skyline.seed = 11;
            skyline.count = 46;
            skyline.innerRadius = 48f;
            skyline.outerRadius = 170f;
            skyline.heightRange = new Vector2(4f, 30f);
            skyline.baseY = -4f;
            skyline.color = new Color(0.14f, 0.12f, 0.20f);
            skyline.windowColor = new Color(1f, 0.70f, 0.40f);
            skyline.windowEmission = 1.2f;

            var sky = theme.sky;
            sky.zenith = new Color(0.10f, 0.10f, 0.30f);
            sky.horizon = new Color(0.98f, 0.52f, 0.30f);
            sky.ground = new Color(0.20f, 0.14f, 0.22f);
            sky.sunColor = new Color(1f, 0.58f, 0.30f);
            sky.sunSize = 0.05f;
            sky.sunIntensity = 6f;

            var lighting = theme.lighting;
            // An x rotation of only 16 degrees keeps the directional light low, matching the dusk
            // sky's orange horizon.
            lighting.sunEuler = new Vector3(16f, -50f, 0f);
            lighting.sunColor = new Color(1f, 0.58f, 0.32f);
            lighting.sunIntensity = 1.5f;
            lighting.fillEuler = new Vector3(30f, 140f, 0f);
            lighting.fillColor = new Color(0.45f, 0.50f, 0.95f);
            lighting.fillIntensity = 0.35f;
            lighting.ambientSky = new Color(0.36f, 0.34f, 0.60f);
            lighting.ambientEquator = new Color(0.46f, 0.36f, 0.42f);
            lighting.ambientGround = new Color(0.24f, 0.20f, 0.26f);

            // Only the colour and distances change, so fog stays enabled in Linear mode and
            // density has no effect.
            var fog = theme.fog;
            fog.color = new Color(0.62f, 0.38f, 0.42f);
            fog.start = 40f;
            fog.end = 200f;

            var post = theme.post;
            post.exposure = 0.2f;
            post.saturation = 12f;
            post.bloomIntensity = 0.9f;
            post.vignette = 0.28f;
            post.temperature = 8f;
            return theme;
        }
    }
}
