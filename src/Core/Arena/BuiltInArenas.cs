/*
 * Builds the ArenaDefinition values for the game's built-in arenas and declares the serializable
 * data shapes for defense-mode layouts. Five factories only forward to the Create method of
 * another arena class, while Yard and Rooftop are assembled here from a layout helper and an
 * ArenaTheme. Yard starts from ArenaLayout.CreateDefault and edits a fresh theme's defaults.
 * Rooftop builds its whole layout (size, blocks, bot and peek spawns, props, husk spawn tuning)
 * and a theme with a replaced palette. DefenseLayout, DefenseLane and BuildPad are plain field
 * holders whose lists start empty rather than null.
 */
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    public static class BuiltInArenas
    {
        /// <summary>
        /// Yard and Rooftop write YardId and RooftopId into their definitions' id field; the alley,
        /// courtyard and depot constants are not read anywhere in this file.
        /// </summary>
        public const string YardId = "yard";
        public const string RooftopId = "rooftop";
        public const string AlleyId = "alley";
        public const string CourtyardId = "courtyard";
        public const string DepotId = "depot";

        /// <summary>
        /// Alley, Courtyard, DefenseCanal, DefenseQuarry and Depot return whatever their arena
        /// class's Create returns, so changes to those arenas belong in those classes, not here.
        /// </summary>
        public static ArenaDefinition Alley()
        {
            return NeonAlleyArena.Create();
        }

        public static ArenaDefinition Courtyard()
        {
            return DustCourtyardArena.Create();
        }

        public static ArenaDefinition DefenseCanal()
        {
            return DefenseCanalArena.Create();
        }

        public static ArenaDefinition DefenseQuarry()
        {
            return DefenseQuarryArena.Create();
        }

        public static ArenaDefinition Depot()
        {
            return FrostDepotArena.Create();
        }

        public static ArenaDefinition Yard()
        {
            // Only some palette fields are set here; accent, bot, lamp and prop colors are never
            // assigned in Yard, so they keep ArenaTheme's defaults.
            var theme = new ArenaTheme();
            var pal = theme.palette;
            pal.floor = new Color(0.47f, 0.48f, 0.51f);
            pal.wall = new Color(0.64f, 0.65f, 0.68f);
            pal.cover = new Color(0.78f, 0.76f, 0.72f);
            pal.platform = new Color(0.58f, 0.60f, 0.64f);
            pal.trim = new Color(0.20f, 0.22f, 0.26f);
            pal.metal = new Color(0.34f, 0.36f, 0.40f);
            pal.smoothness = 0.10f;
            // Yard's accent glow is 6, slightly below Rooftop's 7.
            theme.accentEmission = 6f;

            // Grid pavement, a wall accent band, soft daylight ambience and
            // a distant pale skyline.
            theme.art.floorPattern = FloorPattern.Grid;
            theme.art.floorTileSize = 1f;
            theme.art.wallAccentHeight = 1.15f;
            theme.lighting.fillIntensity = 0.35f;
            theme.lighting.ambientSky = new Color(0.58f, 0.65f, 0.76f);
            theme.lighting.ambientEquator = new Color(0.52f, 0.54f, 0.57f);
            theme.lighting.ambientGround = new Color(0.38f, 0.36f, 0.34f);
            theme.post.bloomIntensity = 0.85f;
            theme.post.temperature = 4f;
            theme.post.exposure = 0.30f;
            pal.cover = new Color(0.84f, 0.78f, 0.68f);
            pal.platform = new Color(0.52f, 0.60f, 0.64f);

            // The skyline ring places 55 buildings between radius 75 and 200, with heights drawn
            // from 6 to 48 and bases at y -2; beacons are switched off.
            var sky = theme.art.skyline;
            sky.enabled = true;
            sky.seed = 3;
            sky.count = 55;
            sky.innerRadius = 75f;
            sky.outerRadius = 200f;
            sky.heightRange = new Vector2(6f, 48f);
            sky.baseY = -2f;
            sky.color = new Color(0.56f, 0.62f, 0.70f);
            sky.windowColor = new Color(0.75f, 0.88f, 1f);
            sky.windowEmission = 0.5f;
            sky.beacons = false;
            theme.sky.zenith = new Color(0.30f, 0.53f, 0.86f);
            theme.sky.horizon = new Color(0.80f, 0.87f, 0.94f);
            theme.sky.ground = new Color(0.40f, 0.42f, 0.45f);
            theme.fog.color = new Color(0.78f, 0.85f, 0.92f);
            theme.fog.start = 45f;
            theme.fog.end = 240f;
            // Color is a Unity struct, so this copies the horizon value as it stands now; it must
            // stay after the horizon is set, and later edits to the horizon will not reach the
            // background.
            theme.palette.background = theme.sky.horizon;

            // Yard and Rooftop both use unlockLevel 0.
            return new ArenaDefinition
            {
                id = YardId,
                displayName = "Training Yard",
                description = "Open yard with low cover, peek walls and raised platforms.",
                unlockLevel = 0,
                layout = YardLayout(),
                theme = theme
            };
        }

        public static ArenaDefinition Rooftop()
        {
            return new ArenaDefinition
            {
                id = RooftopId,
                displayName = "Rooftop",
                description = "Tight dusk rooftop. Close peeks and fast husk waves.",
                unlockLevel = 0,
                layout = RooftopLayout(),
                theme = RooftopTheme()
            };
        }

        /// <summary>
        /// Size, walls, blocks and spawns come from ArenaLayout.CreateDefault; this method only
        /// appends props to that default layout.
        /// </summary>
        static ArenaLayout YardLayout()
        {
            var layout = ArenaLayout.CreateDefault();

            // Add pins y to 0 for floor props and passes yaw and variant through unchanged, while
            // Place takes a full position for props mounted above the floor.
            void Add(PropKind kind, float x, float z, float yaw, int variant)
                => layout.props.Add(new PropSpec(kind, new Vector3(x, 0f, z), yaw, variant));

            void Place(PropKind kind, Vector3 position, float yaw, int variant)
                => layout.props.Add(new PropSpec(kind, position, yaw, variant));

            // Street lamps along the side walls.
            Add(PropKind.LightPost, -18.7f, -6f, -90f, -1);
            Add(PropKind.LightPost, -18.7f, 6f, -90f, -1);
            Add(PropKind.LightPost, 18.7f, -6f, 90f, -1);
            Add(PropKind.LightPost, 18.7f, 6f, 90f, -1);

            // Crate stacks and barrels in the corners.
            Add(PropKind.CrateStack, -17.6f, -18.2f, 8f, -1);
            Add(PropKind.Crate, -15.6f, -18.6f, -12f, 1);
            Add(PropKind.Barrel, -18.6f, -15.8f, 0f, -1);
            Add(PropKind.Barrel, -18.4f, -15f, 0f, 1);
            Add(PropKind.CrateStack, 17.6f, -18.3f, -6f, 1);
            Add(PropKind.Barrel, 18.6f, -16f, 0f, 0);
            Add(PropKind.CrateStack, -17.6f, 18.3f, 180f, 0);
            Add(PropKind.Barrel, -15.4f, 18.8f, 0f, 3);
            Add(PropKind.Crate, 17.9f, 18.4f, 20f, 2);
            Add(PropKind.Barrel, 16.6f, 18.9f, 0f, 3);
            Add(PropKind.Barrel, 18.8f, 16.9f, 0f, 0);
            // A couple of crates along the side walls for extra cover variety.
            Add(PropKind.Crate, 18.7f, -0.8f, 6f, 2);
            Add(PropKind.Crate, -18.7f, 0.6f, -4f, 0);

            // Planters against the south wall.
            Add(PropKind.Planter, -5f, -19.4f, 0f, -1);
            Add(PropKind.Planter, 5f, -19.4f, 0f, -1);

            // Vents + wall dressing.
            Add(PropKind.Vent, -19.2f, -11.5f, 90f, 2);
            Add(PropKind.Vent, 19.2f, -11.5f, -90f, 2);
            // Banners and signs go through Place because they hang at heights of 3.4 to 4.6 rather
            // than on the floor; the ±19.95 coordinates put them on the outer edges.
            Place(PropKind.Banner, new Vector3(-4.2f, 4.6f, 19.95f), 0f, 1);
            Place(PropKind.Banner, new Vector3(4.2f, 4.6f, 19.95f), 0f, 1);
            Place(PropKind.Sign, new Vector3(-14f, 4.1f, 19.95f), 0f, -1);
            Place(PropKind.Sign, new Vector3(14f, 4.1f, 19.95f), 0f, -1);
            Place(PropKind.Sign, new Vector3(19.95f, 3.4f, -12f), 90f, -1);
            Place(PropKind.Sign, new Vector3(-19.95f, 3.4f, -12f), -90f, -1);
            return layout;
        }

        /// <summary>
        /// Unlike Yard, nothing here comes from CreateDefault, so any ArenaLayout field not set in
        /// this initializer keeps its class default.
        /// </summary>
        static ArenaLayout RooftopLayout()
        {
            var layout = new ArenaLayout
            {
                size = new Vector2(26f, 22f),
                wallHeight = 1.5f,
                wallThickness = 0.6f,
                floorThickness = 0.3f,
                playerSpawn = new Vector3(0f, 0f, -8.5f),
                playerSpawnYaw = 0f,
                openLaneHalfWidth = 1.6f
            };

            // Low covers in the main courtyard.
            layout.blocks.Add(new ArenaBlock(new Vector3(-3f, 0.6f, -0.5f), new Vector3(2.2f, 1.2f, 1.4f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(3.5f, 0.6f, 1.5f), new Vector3(2.2f, 1.2f, 1.4f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(-10f, 0.5f, -3f), new Vector3(1.5f, 1f, 1.5f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(10f, 0.75f, 4f), new Vector3(1.5f, 1.5f, 2f), BlockStyle.Cover));

            // Raised crate block on the side aisle.
            layout.blocks.Add(new ArenaBlock(new Vector3(-9.5f, 1.5f, 8.2f), new Vector3(4f, 3f, 3.4f), BlockStyle.Cover));

            // Raised plate against the north wall.
            layout.blocks.Add(new ArenaBlock(new Vector3(1f, 1f, 8.925f), new Vector3(8f, 2f, 3.65f), BlockStyle.Platform));

            // Two tall, thin peek walls.
            layout.blocks.Add(new ArenaBlock(new Vector3(-6f, 1.1f, 2f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(6.5f, 1.1f, 6f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));

            // Neon trim on plate, crate block and the north wall.
            layout.blocks.Add(new ArenaBlock(new Vector3(1f, 2.025f, 7.08f), new Vector3(8.02f, 0.05f, 0.12f), BlockStyle.Accent));
            // The same rule as the plate trim: y 3.025 is the crate top plus half the thickness,
            // and z 6.48 is just in front of its 6.5 face.
            layout.blocks.Add(new ArenaBlock(new Vector3(-9.5f, 3.025f, 6.48f), new Vector3(4.02f, 0.05f, 0.12f), BlockStyle.Accent));
            // Spans the full 26-unit layout width at z 10.97, just below the 1.5 wall height.
            layout.blocks.Add(new ArenaBlock(new Vector3(0f, 1.45f, 10.97f), new Vector3(26f, 0.06f, 0.08f), BlockStyle.Accent));

            // Bot spawn points.
            layout.botSpawnPoints.Add(new Vector3(-3f, 0f, 1.2f));
            layout.botSpawnPoints.Add(new Vector3(3.5f, 0f, 3.2f));
            layout.botSpawnPoints.Add(new Vector3(-8.5f, 0f, 0.5f));
            layout.botSpawnPoints.Add(new Vector3(9.5f, 0f, -1.5f));
            layout.botSpawnPoints.Add(new Vector3(8f, 0f, 9f));
            // On the raised plate.
            layout.botSpawnPoints.Add(new Vector3(-1.5f, 2f, 8.8f));
            layout.botSpawnPoints.Add(new Vector3(3.5f, 2f, 8.8f));

            // Peek spots beside the two peek walls.
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(-6.6f, 0f, 2.8f), Vector3.right, 2.1f, 1.3f));
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(7.1f, 0f, 6.8f), Vector3.left, 2.1f, 1.3f));

            // Rooftop clutter as props.
            void Add(PropKind kind, float x, float z, float yaw, int variant)
                => layout.props.Add(new PropSpec(kind, new Vector3(x, 0f, z), yaw, variant));

            // Defined after the blocks and spawns, but local functions can be called anywhere in
            // the method.
            void Place(PropKind kind, Vector3 position, float yaw, int variant)
                => layout.props.Add(new PropSpec(kind, position, yaw, variant));

            Add(PropKind.Vent, -10.6f, -8.9f, 0f, 2);
            Add(PropKind.Vent, 11.2f, -7.4f, 90f, 2);
            // Streetlights at the edges.
            Add(PropKind.LightPost, -12.35f, -10.3f, -90f, -1);
            Add(PropKind.LightPost, 12.35f, -10.3f, 90f, -1);
            Add(PropKind.LightPost, 12.35f, 10.3f, 90f, -1);
            // Planters behind the player spawn.
            Add(PropKind.Planter, -5.2f, -10.3f, 0f, -1);
            Add(PropKind.Planter, 5.2f, -10.3f, 0f, -1);
            // z 6.49 sits on the crate block's front face, which is at 6.5, and y 2.35 is below
            // its top at 3.
            Place(PropKind.Sign, new Vector3(-9.5f, 2.35f, 6.49f), 0f, -1);
            // Uses the longer PropSpec constructor to flatten the banner to 0.75 height and pick
            // PropCollision.Auto; x -7.49 is just outside the crate block's east face at -7.5,
            // with yaw -90.
            layout.props.Add(new PropSpec(PropKind.Banner, new Vector3(-7.49f, 2.9f, 8.6f), -90f, new Vector3(1f, 0.75f, 1f), 3, PropCollision.Auto));

            // Railing along the back of the raised plate.
            for (int i = 0; i < 4; i++)
                Place(PropKind.Railing, new Vector3(-2f + i * 2f, 2f, 10.6f), 0f, -1);

            // Cover-adjacent clutter.
            Add(PropKind.Barrel, -6.7f, 10.3f, 0f, 0);
            Add(PropKind.Barrel, -6f, 10.4f, 0f, 3);
            Add(PropKind.Crate, -12.2f, 4.4f, 12f, 1);
            Add(PropKind.CrateStack, 11.3f, -0.2f, 90f, 0);

            // These only tune the existing huskSpawns settings; the 9-unit minimum player distance
            // is measured against a player spawn at z -8.5 in a 22-deep arena.
            layout.huskSpawns.edgeInset = 1.2f;
            layout.huskSpawns.edgeSpacing = 2f;
            layout.huskSpawns.minPlayerDistance = 9f;
            return layout;
        }

        static ArenaTheme RooftopTheme()
        {
            // The palette is replaced outright with a new Palette, so any Palette field not listed
            // here takes Palette's own default, not ArenaTheme's.
            var theme = new ArenaTheme
            {
                palette = new Palette
                {
                    floor = new Color(0.38f, 0.36f, 0.42f),
                    wall = new Color(0.40f, 0.38f, 0.42f),
                    cover = new Color(0.52f, 0.51f, 0.55f),
                    platform = new Color(0.44f, 0.43f, 0.48f),
                    trim = new Color(0.16f, 0.15f, 0.19f),
                    accent = new Color(1f, 0.22f, 0.55f),
                    metal = new Color(0.30f, 0.30f, 0.34f),
                    botBody = new Color(0.10f, 0.62f, 0.78f),
                    botHead = new Color(0.55f, 1f, 0.95f),
                    lamp = new Color(1f, 0.80f, 0.55f),
                    smoothness = 0.12f
                },
                accentEmission = 7f
            };

            // Four prop colors, assigned after construction; the list order is kept as written.
            theme.palette.props = new List<Color>
            {
                new Color(0.80f, 0.42f, 0.22f), // terracotta planter
                new Color(0.22f, 0.40f, 0.56f), // slate blue
                new Color(0.62f, 0.60f, 0.58f), // concrete grey
                new Color(0.55f, 0.18f, 0.36f)  // magenta
            };

            // Plate floor, pillared walls with an accent band, and emissive
            // lamps and signs.
            var art = theme.art;
            art.floorPattern = FloorPattern.Plates;
            art.floorTileSize = 1.5f;
            art.floorBorder = 0.45f;
            art.wallAccentHeight = 0.55f;
            art.wallPillarSpacing = 6.5f;
            art.lampEmission = 5.5f;
            art.signEmission = 4f;

            // buildingBelow is enabled and the height range starts at -28, unlike Yard's 6 to 48.
            var sky = art.skyline;
            sky.enabled = true;
            sky.buildingBelow = true;
            sky.seed = 11;
            sky.count = 80;
            sky.innerRadius = 62f;
            sky.outerRadius = 170f;
            sky.heightRange = new Vector2(-28f, 34f);
            sky.color = new Color(0.17f, 0.16f, 0.23f);
            sky.windowColor = new Color(1f, 0.78f, 0.52f);
            sky.windowEmission = 2.6f;

            theme.sky.zenith = new Color(0.10f, 0.12f, 0.30f);
            theme.sky.horizon = new Color(0.98f, 0.56f, 0.36f);
            theme.sky.ground = new Color(0.16f, 0.13f, 0.18f);
            theme.sky.zenithFalloff = 1.4f;
            theme.sky.sunColor = new Color(1f, 0.70f, 0.45f);
            theme.sky.sunSize = 0.05f;
            theme.sky.sunIntensity = 8f;
            // As in Yard, this copies the horizon color after it is set, so background and horizon
            // match only while this order is kept.
            theme.palette.background = theme.sky.horizon;

            var lighting = theme.lighting;
            lighting.sunEuler = new Vector3(14f, -62f, 0f);
            lighting.sunColor = new Color(1f, 0.68f, 0.45f);
            lighting.sunIntensity = 1.35f;
            lighting.fillEuler = new Vector3(35f, 130f, 0f);
            lighting.fillColor = new Color(0.45f, 0.52f, 0.95f);
            lighting.fillIntensity = 0.45f;
            lighting.ambientSky = new Color(0.36f, 0.38f, 0.58f);
            lighting.ambientEquator = new Color(0.58f, 0.44f, 0.44f);
            lighting.ambientGround = new Color(0.22f, 0.19f, 0.22f);

            // Fog here starts closer (35) and ends farther (260) than Yard's 45 to 240.
            theme.fog.color = new Color(0.62f, 0.44f, 0.45f);
            theme.fog.start = 35f;
            theme.fog.end = 260f;
            theme.post.exposure = 0.45f;
            theme.post.saturation = 12f;
            theme.post.bloomIntensity = 0.9f;
            theme.post.vignette = 0.26f;
            theme.post.temperature = 6f;
            return theme;
        }
    }

    /// <summary>
    /// Every list is created at construction, so a new or deserialized-empty instance has empty
    /// lists rather than null ones; baseRadius defaults to 2.5.
    /// </summary>
    [System.Serializable]
    public sealed class DefenseLayout
    {
        public Vector3 basePosition;
        public float baseYaw;
        public float baseRadius = 2.5f;
        public Vector3 playerSpawn;
        public float playerSpawnYaw;
        public List<DefenseLane> lanes = new List<DefenseLane>();
        public List<BuildPad> pads = new List<BuildPad>();
        // Authored high-ground points.
        public List<Vector3> vantagePoints = new List<Vector3>();
    }

    [System.Serializable]
    public sealed class DefenseLane
    {
        /// <summary>
        /// Defaults to "A", so lanes that do not set an id all share that value.
        /// </summary>
        public string id = "A";
        // Yaw in degrees of the lane's gate.
        public float gateYaw;
        // Waypoints along the lane's path.
        public List<Vector3> waypoints = new List<Vector3>();
        /// <summary>
        /// Lanes default to a width of 3.
        /// </summary>
        public float width = 3f;
    }

    [System.Serializable]
    public sealed class BuildPad
    {
        public Vector3 position;
        public float yaw;
        /// <summary>
        /// Pads default to a radius of 1.2.
        /// </summary>
        public float radius = 1.2f;
    }
}
