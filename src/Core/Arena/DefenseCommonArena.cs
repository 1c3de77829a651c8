using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Shared building helpers for the base-defense maps: lanes, lane arrows,
    /// build pads, terrace stairs, raised decks and perimeter gates.
    /// </summary>
    internal static class DefenseCommonArena
    {
        public const float LaneWidth = 3.6f;
        const float MarkY = 0.03f; // lane paint sits just above the floor to avoid z-fighting

        /// <summary>
        /// Waypoints are placed at y = 0 whichever terrace the path crosses, and every lane gets
        /// the same LaneWidth.
        /// </summary>
        public static DefenseLane Lane(string id, float gateYaw, params Vector2[] xz)
        {
            var l = new DefenseLane { id = id, width = LaneWidth, gateYaw = gateYaw };
            foreach (var p in xz) l.waypoints.Add(new Vector3(p.x, 0f, p.y));
            return l;
        }

        /// <summary>
        /// Each segment gets arrows from 1.8 m past its start to 1.2 m before its end, so a segment
        /// of 3 m or less, including a repeated point, gets none. An 18.5 m segment gets five, at
        /// 1.8, 5.3, 8.8, 12.3 and 15.8.
        /// </summary>
        public static void Arrows(ArenaLayout l, IList<Vector2> pts, float spacing = 3.5f)
        {
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                float len = Vector2.Distance(a, b);
                var d = (b - a) / len;
                for (float t = 1.8f; t < len - 1.2f; t += spacing)
                {
                    var c = a + d * t;
                    // A tail 0.16 wide behind the centre, then three blocks narrowing from 0.7 to
                    // 0.22, make the head, whose tip ends 0.56 m ahead of c.
                    Part(l, c, d, -0.55f, 0.05f, 0.16f);
                    Part(l, c, d, 0.05f, 0.22f, 0.7f);
                    Part(l, c, d, 0.22f, 0.39f, 0.46f);
                    Part(l, c, d, 0.39f, 0.56f, 0.22f);
                }
            }
        }

        /// <summary>
        /// Blocks are axis-aligned, so a diagonal direction is drawn along whichever axis
        /// dominates. Min and Max keep the extents ordered when the direction is negative.
        /// </summary>
        static void Part(ArenaLayout l, Vector2 c, Vector2 dir, float a0, float a1, float width)
        {
            float hw = width * 0.5f;
            if (Mathf.Abs(dir.x) > 0.5f)
            {
                float x0 = c.x + dir.x * a0, x1 = c.x + dir.x * a1;
                ArenaSketch.Block(l, Mathf.Min(x0, x1), Mathf.Max(x0, x1), c.y - hw, c.y + hw, 0f, MarkY, BlockStyle.Accent);
            }
            else
            {
                float z0 = c.y + dir.y * a0, z1 = c.y + dir.y * a1;
                ArenaSketch.Block(l, c.x - hw, c.x + hw, Mathf.Min(z0, z1), Mathf.Max(z0, z1), 0f, MarkY, BlockStyle.Accent);
            }
        }

        /// <summary>Registers a build pad and paints a 2.6 m square outline around it.</summary>
        public static void Pad(ArenaDefinition def, float x, float y, float z, float yaw = 0f)
        {
            var l = def.layout;
            def.defense.pads.Add(new BuildPad { position = new Vector3(x, y, z), yaw = yaw, radius = 1.2f });
            // Strips are 0.1 thick. The two side strips are cut short by 0.1 at each end so the
            // corners are not covered twice.
            ArenaSketch.Block(l, x - 1.3f, x + 1.3f, z - 1.3f, z - 1.3f + 0.1f, y, y + MarkY, BlockStyle.Accent);
            ArenaSketch.Block(l, x - 1.3f, x + 1.3f, z + 1.3f - 0.1f, z + 1.3f, y, y + MarkY, BlockStyle.Accent);
            ArenaSketch.Block(l, x - 1.3f, x - 1.3f + 0.1f, z - 1.3f + 0.1f, z + 1.3f - 0.1f, y, y + MarkY, BlockStyle.Accent);
            ArenaSketch.Block(l, x + 1.3f - 0.1f, x + 1.3f, z - 1.3f + 0.1f, z + 1.3f - 0.1f, y, y + MarkY, BlockStyle.Accent);
        }

        // Terrace steps along Z in the given direction, each step one riser higher than the last.
        public static float StairsZ(ArenaLayout l, float x0, float x1, float zStart, float dir,
                                    float baseY, int steps, float riser = 0.6f)
        {
            for (int i = 0; i < steps; i++)
            {
                // Every step is 0.9 m deep and solid down to baseY.
                float z0 = zStart + dir * 0.9f * i, z1 = zStart + dir * 0.9f * (i + 1);
                ArenaSketch.Block(l, x0, x1, Mathf.Min(z0, z1), Mathf.Max(z0, z1), baseY, baseY + riser * (i + 1), BlockStyle.Cover);
            }
            // Returns the far edge of the last step so the next piece can start there. With zStart
            // 0, dir -1 and 3 steps it returns -2.7, and the top step reaches baseY + 1.8. Zero
            // steps draw nothing and return zStart.
            return zStart + dir * 0.9f * steps;
        }

        // A raised deck with railings along both long edges.
        public static void DeckZ(ArenaLayout l, float x0, float x1, float z0, float z1, float top)
        {
            // The slab is 0.2 m thick and hangs below top.
            ArenaSketch.Block(l, x0, x1, z0, z1, top - 0.2f, top, BlockStyle.Platform);
            // Railings start 1 m in and stop 0.9 m short of z1, so z1 must exceed z0 by at least
            // 1.9 for any to appear.
            for (float z = z0 + 1f; z <= z1 - 0.9f; z += 2f)
            {
                l.props.Add(new PropSpec(PropKind.Railing, new Vector3(x0 + 0.06f, top, z), 90f, -1));
                l.props.Add(new PropSpec(PropKind.Railing, new Vector3(x1 - 0.06f, top, z), 90f, -1));
            }
        }

        /// <summary>
        /// A gate in the perimeter wall: two jambs, a lintel across the 3.6 m opening
        /// and a hanging sign bar on its inner face.
        /// </summary>
        public static void Gate(ArenaLayout l, float side, float z, float wallX)
        {
            // side is -1 for the west wall and +1 for the east. Either way the frame spans 0.1 to
            // 0.9 m inward of wallX, so wallX -27.5 gives -27.4 to -26.6.
            float inner = wallX - side * 0.1f, outer = wallX - side * 0.9f;
            float x0 = Mathf.Min(inner, outer), x1 = Mathf.Max(inner, outer);
            const float half = 1.8f;
            // Jambs are 0.6 m wide and 3.6 m tall and flank an opening as wide as a lane.
            ArenaSketch.Block(l, x0, x1, z - half - 0.6f, z - half, 0f, LaneWidth, BlockStyle.Cover);
            ArenaSketch.Block(l, x0, x1, z + half, z + half + 0.6f, 0f, LaneWidth, BlockStyle.Cover);
            ArenaSketch.Block(l, x0, x1, z - half, z + half, 3f, LaneWidth, BlockStyle.Platform); // lintel
            // The bar is 0.08 m thick and goes on the face of the frame toward the arena interior.
            float bx0 = side < 0f ? x1 : x0 - 0.08f;
            float bx1 = side < 0f ? x1 + 0.08f : x0;
            ArenaSketch.Block(l, bx0, bx1, z - half, z + half, 2.8f, 3f, BlockStyle.Accent); // hanging sign bar
        }
    }
}
