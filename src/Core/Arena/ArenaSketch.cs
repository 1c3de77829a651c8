using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Data-side authoring helpers for built-in arenas: plain coordinates in, layout lists
    /// filled.
    /// </summary>
    public static class ArenaSketch
    {
        /// <summary>A solid box from its corner coordinates (y0..y1 = bottom / top).</summary>
        public static void Block(ArenaLayout layout, float x0, float x1, float z0, float z1,
            float y0, float y1, BlockStyle style)
        {
            // Expects x0 < x1, y0 < y1 and z0 < z1. For example, (-25, 25, 13.8, 20, 0, 0.7) gives
            // centre (0, 0.35, 16.9) and size (50, 0.7, 6.2).
            layout.blocks.Add(new ArenaBlock(
                new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f),
                new Vector3(x1 - x0, y1 - y0, z1 - z0), style));
        }

        /// <summary>An extra bot spawn pad.</summary>
        public static void Open(ArenaLayout layout, float x, float z, float y = 0f)
        {
            // Arguments run x, z, y, unlike Vector3.
            layout.botSpawnPoints.Add(new Vector3(x, y, z));
        }

        /// <summary>Around-the-corner spot; direction/wide/shoulder feed PeekSpawn.</summary>
        public static void Peek(ArenaLayout layout, float x, float z, float direction,
            float wide, float shoulder, bool alongZ = false, float y = 0f)
        {
            // direction is used as given, not normalised: -1 with alongZ becomes (0, 0, -1).
            var dir = alongZ ? new Vector3(0f, 0f, direction) : new Vector3(direction, 0f, 0f);
            layout.peekSpawns.Add(new PeekSpawn(new Vector3(x, y, z), dir, wide, shoulder));
        }
    }
}
