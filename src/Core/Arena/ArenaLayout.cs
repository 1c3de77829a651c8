/*
 * Holds one arena's level data as serializable public fields and lists, and builds the built-in
 * training arena. CreateDefault starts from the field defaults: a 40 x 40 m floor, 5 m walls and
 * the player at z = -16. It then appends cover boxes, raised platforms, thin walls, ledge accent
 * strips, eight bot spawn pads and six peek spots. Props stay empty and the husk rules keep their
 * defaults. Other builders, such as DefenseCanalArena, create an ArenaLayout the same way,
 * overwrite the sizes and fill the lists themselves.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// An arena's level data: walls, cover, paintable accents, physics props,
    /// platforms, the bots' spawn pads, peek spots and where the player starts.
    /// </summary>
    [Serializable]
    public sealed class ArenaLayout
    {
        /// <summary>
        /// Floor extent in metres. The canal layout sets (50, 40) and places blocks from -25 to 25
        /// on x and -20 to 20 on z, so the first value spans x, the second spans z, and the floor
        /// is centred on the origin.
        /// </summary>
        public Vector2 size = new Vector2(40f, 40f);
        public float wallHeight = 5f;
        public float wallThickness = 1f;
        public float floorThickness = 0.2f;
        public Vector3 playerSpawn = new Vector3(0f, 0f, -16f);
        public float playerSpawnYaw;
        /// <summary>
        /// Each ArenaBlock takes a centre and a full size, as ArenaSketch.Block shows when it
        /// converts corner coordinates. A box standing on the floor therefore has a centre y equal
        /// to half its height.
        /// </summary>
        public List<ArenaBlock> blocks = new List<ArenaBlock>();
        public List<PropSpec> props = new List<PropSpec>();
        public List<Vector3> botSpawnPoints = new List<Vector3>();
        /// <summary>Half-width of the open lane in metres.</summary>
        public float openLaneHalfWidth = 2f;
        /// <summary>Around-the-corner spawn spots.</summary>
        public List<PeekSpawn> peekSpawns = new List<PeekSpawn>();
        /// <summary>Extra husk spawn rules.</summary>
        public HuskSpawnRules huskSpawns = new HuskSpawnRules();

        /// <summary>The built-in training arena (platform/cover/props/spawns).</summary>
        public static ArenaLayout CreateDefault()
        {
            var layout = new ArenaLayout();

            // Low cover blocks.
            layout.blocks.Add(new ArenaBlock(new Vector3(-6f, 0.6f, 2f), new Vector3(3f, 1.2f, 1f), BlockStyle.Cover));
            // These boxes are 1.2 m tall and centred at y = 0.6, so their bottoms rest on the
            // floor at y = 0.
            layout.blocks.Add(new ArenaBlock(new Vector3(5f, 0.6f, 4f), new Vector3(3f, 1.2f, 1f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(0f, 1f, 10f), new Vector3(4f, 2f, 1f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(-13f, 0.75f, 8f), new Vector3(2f, 1.5f, 2f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(13f, 0.75f, 9f), new Vector3(2f, 1.5f, 2f), BlockStyle.Cover));

            // Elevated platforms (tops at 2 m, 3 m and 2.5 m).
            layout.blocks.Add(new ArenaBlock(new Vector3(-10f, 1f, 15f), new Vector3(5f, 2f, 4f), BlockStyle.Platform));
            // Each top height is the centre plus half the height: 1.5 + 3/2 = 3 m here, 1 + 2/2 =
            // 2 m for the west platform, and 1.25 + 2.5/2 = 2.5 m for the centre one.
            layout.blocks.Add(new ArenaBlock(new Vector3(10f, 1.5f, 16f), new Vector3(5f, 3f, 4f), BlockStyle.Platform));
            layout.blocks.Add(new ArenaBlock(new Vector3(0f, 1.25f, 17.5f), new Vector3(6f, 2.5f, 3f), BlockStyle.Platform));

            // Thin cover walls.
            layout.blocks.Add(new ArenaBlock(new Vector3(-7f, 1.1f, -8.5f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(7f, 1.1f, -3.5f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(-14f, 1.1f, 14f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));
            layout.blocks.Add(new ArenaBlock(new Vector3(14f, 1.1f, 12.5f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));
            // Cover wall on top of the west platform.
            layout.blocks.Add(new ArenaBlock(new Vector3(-10.8f, 3.1f, 14.2f), new Vector3(2.4f, 2.2f, 0.4f), BlockStyle.Cover));

            // Paintable accent strips along the ledge faces.
            layout.blocks.Add(new ArenaBlock(new Vector3(-10f, 2.025f, 12.95f), new Vector3(5.02f, 0.05f, 0.12f), BlockStyle.Accent));
            // This strip's bottom is at 3.025 - 0.05/2 = 3.0 m, the platform top. At z = 13.95 its
            // 0.12 m depth spans 13.89 to 14.01, straddling the platform's front face at 16 - 4/2
            // = 14. Its 5.02 m width overhangs the 5 m platform by 1 cm on each side.
            layout.blocks.Add(new ArenaBlock(new Vector3(10f, 3.025f, 13.95f), new Vector3(5.02f, 0.05f, 0.12f), BlockStyle.Accent));
            layout.blocks.Add(new ArenaBlock(new Vector3(0f, 2.525f, 15.95f), new Vector3(6.02f, 0.05f, 0.12f), BlockStyle.Accent));

            // The bots' spawn pads.
            layout.botSpawnPoints.Add(new Vector3(-6f, 0f, 3.5f));
            layout.botSpawnPoints.Add(new Vector3(5f, 0f, 5.5f));
            layout.botSpawnPoints.Add(new Vector3(-2.5f, 0f, 11.5f));
            layout.botSpawnPoints.Add(new Vector3(9f, 0f, 1f));
            layout.botSpawnPoints.Add(new Vector3(-13f, 0f, 10.5f));
            layout.botSpawnPoints.Add(new Vector3(14.5f, 0f, 5f));
            // The heights y = 3 and y = 2.5 equal the tops of the east and centre platforms, and
            // these x, z points fall inside those footprints, so these bots start standing on
            // them.
            layout.botSpawnPoints.Add(new Vector3(10f, 3f, 16.5f));     // on the high platforms
            layout.botSpawnPoints.Add(new Vector3(0f, 2.5f, 17.5f));

            // Around-the-corner spots beside the cover.
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(-7.6f, 0f, -7.7f), Vector3.right, 2.1f, 1.3f));
            // The arguments are the spot, a unit direction, then the two values ArenaSketch.Peek
            // calls wide and shoulder. This pair mirrors the two thin walls at x = ±7, with
            // opposite directions.
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(7.6f, 0f, -2.7f), Vector3.left, 2.1f, 1.3f));
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(1.2f, 0f, 11.1f), Vector3.right, 1.8f, 1.1f));
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(-15.4f, 0f, 14.8f), Vector3.right, 2f, 1.3f));
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(14.6f, 0f, 13.3f), Vector3.left, 2.4f, 1.5f));
            // Up on the west platform.
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(-11f, 2f, 15f), Vector3.right, 2.2f, 1.4f));

            return layout;
        }
    }
}
