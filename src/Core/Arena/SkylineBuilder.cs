/*
 * Builds a ring of background towers around the arena into one MeshBuilder and bakes it into a
 * single renderer under parent. Build draws footprints from a System.Random seeded with
 * config.seed and skips any that crowd earlier towers. Tower adds the body, one of three roof
 * types and an optional mast or beacons, and BuildingBelow can add a block under the floor. The
 * Facade, Roof and Beacon submesh indices must match the order of the material list. Every draw
 * shares one generator, so a seed repeats its skyline only while the order and number of draws
 * stay fixed.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Generates the distant city skyline ring: a deterministic (seeded) set of windowed tower
    /// boxes with varied roofs (terraces, flat slabs, frustum penthouses, rooftop blocks),
    /// optional roof masts and beacons, and an optional building below the arena floor.
    /// One baked mesh, purely cosmetic. Facades use the procedural window texture, tinted
    /// by the config's colours.
    /// </summary>
    public static class SkylineBuilder
    {
        const int Facade = 0, Roof = 1, Beacon = 2;
        // Metres of facade per window-texture repeat.
        const float WindowRepeat = 24f;

        public static GameObject Build(SkylineConfig config, ArenaLayout layout, ArenaTheme theme, MaterialLibrary materials, Transform parent)
        {
            var mesh = new MeshBuilder();
            var random = new System.Random(config.seed);
            var halfX = layout.size.x * 0.5f + layout.wallThickness;
            var halfZ = layout.size.y * 0.5f + layout.wallThickness;
            // The ring starts at least 20 m outside the arena's outer corner. For size (40, 30)
            // and wall 1, halfX 21 and halfZ 16 give a half-diagonal of about 26.4, so inner is at
            // least 46.4.
            var inner = Mathf.Max(config.innerRadius, Mathf.Sqrt(halfX * halfX + halfZ * halfZ) + 20f);
            var placed = new List<Rect>(config.count);

            var attempts = 0;
            // Attempts are capped at twelve per requested tower, so a crowded ring can end with
            // fewer than config.count towers. Rejected attempts still use up random draws.
            while (placed.Count < config.count && attempts++ < config.count * 12)
            {
                var angle = (float)random.NextDouble() * Mathf.PI * 2f;
                // Taking the square root of a uniform value spreads towers evenly by area instead
                // of crowding the inner edge. The outer radius is kept at least 1 m past inner.
                var radius = Mathf.Lerp(inner, Mathf.Max(inner + 1f, config.outerRadius), Mathf.Sqrt((float)random.NextDouble()));
                var width = Lerp(random, config.widthRange.x, config.widthRange.y);
                var depth = Lerp(random, config.widthRange.x, config.widthRange.y);
                var centerGround = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                // The footprint lies in the ground plane, with the Rect's y standing for world Z.
                var footprint = new Rect(centerGround.x - width * 0.5f, centerGround.y - depth * 0.5f, width, depth);
                if (Overlaps(placed, footprint, 3f)) continue;
                // The footprint stays reserved even if Tower then skips the tower for being too
                // short.
                placed.Add(footprint);
                var prominence = Mathf.InverseLerp(inner, config.outerRadius, radius);
                // prominence is 0 at the inner radius and 1 at the outer. A tower on the inner
                // edge reaches at most 55% of the height range, while one at the outer edge can
                // reach all of it. The 1.4 power biases heights low.
                var height = Mathf.Lerp(config.heightRange.x, config.heightRange.y, Mathf.Pow((float)random.NextDouble(), 1.4f) * (0.55f + 0.45f * prominence));
                Tower(mesh, random, config, centerGround, width, depth, height);
            }

            if (config.buildingBelow) BuildingBelow(mesh, layout, config);

            var go = new GameObject("Skyline");
            go.transform.SetParent(parent, false);
            var tint = config.color;
            // Material order is submesh order: the windowed facade, the roof at 75% of the tint,
            // then the red emissive beacons.
            var materialsArray = new List<Material>
            {
                materials.GetEmissiveTextured(tint, ProceduralTextures.WindowsBase(), ProceduralTextures.WindowsEmission(), config.windowColor, config.windowEmission, 0.05f),
                materials.Get(tint * 0.75f, 0.05f),
                materials.GetEmissive(new Color(1f, 0.18f, 0.12f), 6f, 0.08f)
            };
            var renderer = mesh.ToRenderer(go, materialsArray, "SkylineMesh", ShadowCastingMode.Off, false);
            renderer.lightProbeUsage = LightProbeUsage.Off;
            go.isStatic = true;
            return go;
        }

        static void Tower(MeshBuilder mesh, System.Random random, SkylineConfig config, Vector2 c, float width, float depth, float top)
        {
            // 1/24, the reciprocal of WindowRepeat, so one window-texture repeat covers 24 m of
            // facade.
            var u = 0.041666668f; // WindowRepeat^-1
            var baseY = config.baseY;
            // A tower less than 4 m above baseY adds nothing and takes no further random draws.
            if (top - baseY < 4f) return;
            // roof 1 gives a terrace and roof 2 a frustum; 0 and 3 both fall to the flat slab, so
            // half the towers get flat roofs.
            var roof = random.Next(4);
            var offsetX = (float)random.NextDouble();
            // Random UV offsets keep the window grids of neighbouring towers from lining up.
            var offsetY = (float)random.NextDouble();
            var bodyTop = roof == 1 ? top - 6f : top; // terraces set back a penthouse block
            mesh.Submesh(Facade);
            mesh.UvScale = u;
            mesh.UvOffset = new Vector2(offsetX, offsetY);
            mesh.Box(new Vector3(c.x, (baseY + bodyTop) * 0.5f, c.y), new Vector3(width, bodyTop - baseY, depth));
            mesh.Submesh(Roof);
            mesh.UvScale = 1f;
            // Roof pieces are drawn untextured. The case-1 penthouse switches the scale back to u
            // but keeps this zero offset.
            mesh.UvOffset = Vector2.zero;
            switch (roof)
            {
                case 1: // windowed penthouse block with a terrace slab
                    mesh.Submesh(Facade);
                    mesh.UvScale = u;
                    // The penthouse fills the 6 m the body was lowered by, centred 3 m above
                    // bodyTop at 70% of the footprint; the slab then caps it at top.
                    mesh.Box(new Vector3(c.x, bodyTop + 3f, c.y), new Vector3(width * 0.7f, 6f, depth * 0.7f));
                    mesh.Submesh(Roof);
                    mesh.UvScale = 1f;
                    mesh.Box(new Vector3(c.x, top + 0.4f, c.y), new Vector3(width * 0.72f, 0.8f, depth * 0.72f));
                    break;
                case 2: // frustum penthouse with its own faceted roof
                    // The frustum spans top to top + 5 and narrows from the full footprint to 35%
                    // of it.
                    mesh.Frustum(new Vector3(c.x, top + 2.5f, c.y), new Vector2(width, depth), new Vector2(width * 0.35f, depth * 0.35f), 5f, Vector2.zero, default(Quaternion));
                    break;
                default: // flat slab with a few rooftop blocks
                    mesh.Box(new Vector3(c.x, top + 0.5f, c.y), new Vector3(width + 0.4f, 1f, depth + 0.4f));
                    var blocks = 1 + random.Next(3);
                    for (var i = 0; i < blocks; i++)
                    {
                        // Each block's centre lies within 30% of the width and depth from the
                        // tower centre. Its centre height, top + 1 + 0.3 × bs, puts the base of
                        // the 0.6 × bs tall block on the slab's top at top + 1.
                        var bx = c.x + Lerp(random, -width * 0.3f, width * 0.3f);
                        var bz = c.y + Lerp(random, -depth * 0.3f, depth * 0.3f);
                        var bs = Lerp(random, 2f, 5f);
                        mesh.Box(new Vector3(bx, top + 1f + bs * 0.3f, bz), new Vector3(bs, bs * 0.6f, bs * 0.8f));
                    }
                    break;
            }

            // Roof antenna: the radio mast with the warning beacon, or a pair of corner beacons.
            var roofY = roof == 2 ? top + 5f : top + 1f;
            // roofY is the frustum tip for roof 2 and top + 1 otherwise. With probability 0.45 the
            // tower gets a 4–12 m mast set 20% of the width off-centre, with a beacon cube 0.3 m
            // above its tip when beacons are on.
            if (random.NextDouble() < 0.45)
            {
                var mastHeight = Lerp(random, 4f, 12f);
                mesh.Submesh(Roof);
                mesh.Cylinder(new Vector3(c.x + width * 0.2f, roofY + mastHeight * 0.5f, c.y), Quaternion.Euler(-90f, 0f, 0f), 0.25f, mastHeight, 6, false);
                if (config.beacons)
                {
                    mesh.Submesh(Beacon);
                    mesh.Box(new Vector3(c.x + width * 0.2f, roofY + mastHeight + 0.3f, c.y), Vector3.one * 0.7f);
                }
            }
            else if (config.beacons && top > config.heightRange.y * 0.6f)
            {
                // Without a mast, only towers taller than 60% of the upper height bound get
                // beacons: two, on opposite corners of the roof.
                mesh.Submesh(Beacon);
                mesh.Box(new Vector3(c.x - width * 0.45f, roofY + 0.3f, c.y - depth * 0.45f), Vector3.one * 0.6f);
                mesh.Box(new Vector3(c.x + width * 0.45f, roofY + 0.3f, c.y + depth * 0.45f), Vector3.one * 0.6f);
            }
        }

        static void BuildingBelow(MeshBuilder mesh, ArenaLayout layout, SkylineConfig config)
        {
            // A solid windowed block under the arena floor, capped by a roof slab.
            var halfX = layout.size.x * 0.5f + layout.wallThickness;
            var halfZ = layout.size.y * 0.5f + layout.wallThickness;
            // bottom lies 0.02 m below the underside of the floor.
            var bottom = -layout.floorThickness - 0.02f;
            mesh.Submesh(Facade);
            mesh.UvScale = 0.041666668f;
            mesh.UvOffset = new Vector2(0.37f, 0.11f);
            // The facade spans from baseY up to bottom - 3, set 0.3 m inside the walls' outer
            // faces on each side, with a fixed UV offset.
            mesh.Box(new Vector3(0f, (config.baseY + bottom) * 0.5f - 1.5f, 0f), new Vector3(halfX * 2f - 0.6f, bottom - config.baseY - 3f, halfZ * 2f - 0.6f));
            mesh.Submesh(Roof);
            mesh.UvScale = 1f;
            mesh.UvOffset = Vector2.zero;
            // The roof slab fills the 3 m up to bottom and overhangs the outer faces by 0.15 m per
            // side.
            mesh.Box(new Vector3(0f, bottom - 1.5f, 0f), new Vector3(halfX * 2f + 0.3f, 3f, halfZ * 2f + 0.3f));
        }

        static bool Overlaps(List<Rect> placed, Rect candidate, float gap)
        {
            // Only the candidate is grown by gap on each side, which keeps it at least gap away
            // from every earlier footprint along X or along Z.
            var expanded = new Rect(candidate.x - gap, candidate.y - gap, candidate.width + gap * 2f, candidate.height + gap * 2f);
            for (var i = 0; i < placed.Count; i++)
                if (placed[i].Overlaps(expanded)) return true;
            return false;
        }

        /// <summary>
        /// Returns a uniform value from a up to b; each call uses one draw.
        /// </summary>
        static float Lerp(System.Random random, float a, float b) => a + (b - a) * (float)random.NextDouble();
    }
}
