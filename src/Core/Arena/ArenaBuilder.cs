/*
 * Builds an arena's scene objects from a layout: a root named after the definition, a "Colliders"
 * child, one static combined mesh for all visuals, an optional skyline and a child holding bot
 * spawn points. Build creates one ArenaKit that every step shares. BuildFloor, BuildWalls,
 * BuildBlocks and PropFactory.BuildAll each add colliders through AddBox and visuals through
 * Use(slot).Box into the kit's single mesh builder. kit.Finish runs only after all of them, so
 * every box reaches the mesh it uploads onto "ArenaGeometry". The result is an ArenaInfo carrying
 * inner bounds, the player spawn, the created spawn points and the husk rules.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets;

namespace HeadPoper.Core.Arena
{
    public sealed class ArenaBuilder
    {
        /// <summary>
        /// Prefix of the root object's name, followed by the definition id or "custom".
        /// </summary>
        public const string RootPrefix = "Arena_";
        /// <summary>
        /// Height of the blocker caps placed on low perimeter walls and on thin, tall cover blocks.
        /// </summary>
        public const float PerchCapHeight = 2.2f;
        /// <summary>
        /// Perimeter walls strictly lower than this get parapet caps in BuildWalls.
        /// </summary>
        public const float LowWallHeight = 3f;
        /// <summary>
        /// Cover whose smaller horizontal side is at most this, and whose height is at least
        /// ThinCoverMinHeight, gets a perch cap in BuildBlocks.
        /// </summary>
        public const float ThinCover = 0.6f;
        public const float ThinCoverMinHeight = 1.5f;
        private readonly MaterialLibrary _materials;
        private readonly ArenaTheme _theme;

        public ArenaBuilder(MaterialLibrary materials, ArenaTheme theme)
        {
            _materials = materials;
            // A null theme falls back to a default ArenaTheme, because ArenaKit reads
            // theme.palette and theme.art without null checks on the theme itself.
            _theme = theme ?? new ArenaTheme();
        }

        // Legacy convenience for scenes that pass only a palette.
        public ArenaBuilder(MaterialLibrary materials, Palette palette, float accentEmission = 0f)
            : this(materials, new ArenaTheme { palette = palette ?? new Palette(), accentEmission = accentEmission })
        {
        }

        public ArenaInfo Build(ArenaDefinition definition, Transform parent)
        {
            // definition must not be null here. Passing it through lets the root be named from
            // definition.id and stores it in the returned ArenaInfo.
            return Build(definition.layout, parent, definition);
        }

        public ArenaInfo Build(ArenaLayout layout, Transform parent, ArenaDefinition definition = null)
        {
            // For example, a definition id of "docks" gives "Arena_docks", and a null definition
            // gives "Arena_custom".
            var rootGo = new GameObject(RootPrefix + (definition != null ? definition.id : "custom"));
            var root = rootGo.transform;
            root.SetParent(parent, false);

            OwnedMeshes.Attach(rootGo);

            // Every collider the kit creates is parented here with local placement, so collider
            // positions are relative to the arena root.
            var colliders = new GameObject("Colliders").transform;
            colliders.SetParent(root, false);

            var kit = new ArenaKit(_materials, _theme, colliders);

            BuildFloor(layout, kit);
            BuildWalls(layout, kit);
            BuildBlocks(layout, kit);
            PropFactory.BuildAll(layout.props, kit);

            var geometry = new GameObject("ArenaGeometry");
            geometry.transform.SetParent(root, false);
            // Must follow every contributor above: boxes added to the kit after this call would
            // not be part of the renderer it creates.
            kit.Finish(geometry);

            // The skyline is built under root as separate objects, not into the kit's combined
            // mesh, and only when the art settings enable it.
            if (kit.Art.skyline != null && kit.Art.skyline.enabled)
            {
                SkylineBuilder.Build(kit.Art.skyline, layout, _theme, _materials, root);
            }

            var spawnPoints = BuildSpawnPoints(layout, root);

            // Bounds cover the playable interior only, from the floor top at y = 0 up to the wall
            // height, excluding wall thickness. For example, size (20, 30) with height 4 gives
            // center (0, 2, 0) and size (20, 4, 30). They are computed from layout values alone,
            // not from the parent's transform.
            var height = layout.wallHeight;
            var center = new Vector3(0f, height * 0.5f, 0f);
            var size = new Vector3(layout.size.x, height, layout.size.y);
            var bounds = new Bounds(center, size);

            // layout.huskSpawns fills the husk-rules parameter, and ArenaInfo swaps a null there
            // for default rules.
            return new ArenaInfo(
                bounds,
                layout.playerSpawn,
                Quaternion.Euler(0f, layout.playerSpawnYaw, 0f),
                spawnPoints,
                layout.huskSpawns,
                definition,
                root
            );
        }

        /// <summary>
        /// The floor collider's top face lies at y = 0. It is widened by a wall thickness on each
        /// side so it also runs under the perimeter walls.
        /// </summary>
        private static void BuildFloor(ArenaLayout layout, ArenaKit kit)
        {
            var thickness = layout.wallThickness;
            var floorThickness = layout.floorThickness;
            var size = layout.size;

            kit.AddBox(
                "Floor",
                new Vector3(0f, -floorThickness * 0.5f, 0f),
                new Vector3(size.x + thickness * 2f, floorThickness, size.y + thickness * 2f),
                Quaternion.identity
            );

            // The border is clamped to a quarter of the smaller side, so the inner floor keeps at
            // least half of each dimension. For example, size (20, 12) with floorBorder 5 clamps
            // to 3, leaving a 14 x 6 inner floor.
            var borderWidth = Mathf.Clamp(kit.Art.floorBorder, 0f, Mathf.Min(size.x, size.y) * 0.25f);
            var halfX = size.x * 0.5f;
            var halfZ = size.y * 0.5f;

            var floor = kit.Use(KitSlot.Floor);
            // Visual inner floor only, covering the area inside the border strips. Unlike the
            // collider, it does not extend under the walls.
            floor.Box(new Vector3(0f, -floorThickness * 0.5f, 0f),
                new Vector3(size.x - borderWidth * 2f, floorThickness, size.y - borderWidth * 2f));

            // North and south strips span the full width, while east and west strips are shortened
            // by two border widths so the corners are not covered twice.
            if (borderWidth > 0f)
            {
                var border = kit.Use(KitSlot.FloorBorder);
                border.Box(new Vector3(0f, -floorThickness * 0.5f, halfZ - borderWidth * 0.5f),
                    new Vector3(size.x, floorThickness, borderWidth));
                border.Box(new Vector3(0f, -floorThickness * 0.5f, -halfZ + borderWidth * 0.5f),
                    new Vector3(size.x, floorThickness, borderWidth));
                border.Box(new Vector3(halfX - borderWidth * 0.5f, -floorThickness * 0.5f, 0f),
                    new Vector3(borderWidth, floorThickness, size.y - borderWidth * 2f));
                border.Box(new Vector3(-halfX + borderWidth * 0.5f, -floorThickness * 0.5f, 0f),
                    new Vector3(borderWidth, floorThickness, size.y - borderWidth * 2f));
            }
        }

        private static void BuildWalls(ArenaLayout layout, ArenaKit kit)
        {
            var art = kit.Art;
            var halfX = layout.size.x * 0.5f;
            var halfZ = layout.size.y * 0.5f;
            var thickness = layout.wallThickness;
            var height = layout.wallHeight;
            var bevel = kit.Bevel;

            // Solid collision is absolute — never scaled by the decorative wall art.
            kit.AddBox("Wall_N", new Vector3(0f, height * 0.5f, halfZ + thickness * 0.5f),
                new Vector3(layout.size.x + thickness * 2f, height, thickness), Quaternion.identity);
            // The north and south colliders include the wall thickness at both ends so they close
            // the corners. The east and west colliders span only the interior length.
            kit.AddBox("Wall_S", new Vector3(0f, height * 0.5f, -halfZ - thickness * 0.5f),
                new Vector3(layout.size.x + thickness * 2f, height, thickness), Quaternion.identity);
            kit.AddBox("Wall_E", new Vector3(halfX + thickness * 0.5f, height * 0.5f, 0f),
                new Vector3(thickness, height, layout.size.y), Quaternion.identity);
            kit.AddBox("Wall_W", new Vector3(-halfX - thickness * 0.5f, height * 0.5f, 0f),
                new Vector3(thickness, height, layout.size.y), Quaternion.identity);

            // Low walls get blocker caps along their top.
            if (height < LowWallHeight)
            {
                // Each cap's bottom sits on the wall top (centre at height + 1.1, spanning height
                // to height + 2.2). It is 0.2 thicker than the wall and shifted so it overhangs
                // 0.1 into the arena and 0.1 beyond the outer face. For example, thickness 0.5
                // gives capThickness 0.7.
                var capY = height + PerchCapHeight * 0.5f;
                var capThickness = thickness + 0.2f;
                var northSouthCap = new Vector3(layout.size.x + capThickness * 2f, PerchCapHeight, capThickness);
                kit.AddBox("ParapetCap_N", new Vector3(0f, capY, halfZ + capThickness * 0.5f - 0.1f),
                    northSouthCap, Quaternion.identity, PropCollision.Blocker);
                kit.AddBox("ParapetCap_S", new Vector3(0f, capY, -halfZ - capThickness * 0.5f + 0.1f),
                    northSouthCap, Quaternion.identity, PropCollision.Blocker);
                // East and west caps span only the interior length, because the north and south
                // caps already extend past the corners by capThickness on each side.
                var eastWestCap = new Vector3(capThickness, PerchCapHeight, layout.size.y);
                kit.AddBox("ParapetCap_E", new Vector3(halfX + capThickness * 0.5f - 0.1f, capY, 0f),
                    eastWestCap, Quaternion.identity, PropCollision.Blocker);
                kit.AddBox("ParapetCap_W", new Vector3(-halfX - capThickness * 0.5f + 0.1f, capY, 0f),
                    eastWestCap, Quaternion.identity, PropCollision.Blocker);
            }

            // Decorative wall art: skirting, accent stripe, pilasters and lamps.
            var walls = kit.Use(KitSlot.Wall);
            // Visual wall shells repeat the collider dimensions but go into the Wall submesh with
            // the kit bevel.
            walls.Box(new Vector3(0f, height * 0.5f, halfZ + thickness * 0.5f),
                new Vector3(layout.size.x + thickness * 2f, height, thickness), bevel);
            walls.Box(new Vector3(0f, height * 0.5f, -halfZ - thickness * 0.5f),
                new Vector3(layout.size.x + thickness * 2f, height, thickness), bevel);
            walls.Box(new Vector3(halfX + thickness * 0.5f, height * 0.5f, 0f),
                new Vector3(thickness, height, layout.size.y), bevel);
            walls.Box(new Vector3(-halfX - thickness * 0.5f, height * 0.5f, 0f),
                new Vector3(thickness, height, layout.size.y), bevel);

            // offset is the centre of a wall's inner face at floor level, along is the direction
            // the wall runs, and outward points from that wall into the arena. For example, the
            // north wall at +halfZ uses Vector3.back.
            var sides = new[]
            {
                (offset: new Vector3(0f, 0f, halfZ), along: Vector3.right, outward: Vector3.back, length: layout.size.x),
                (offset: new Vector3(0f, 0f, -halfZ), along: Vector3.right, outward: Vector3.forward, length: layout.size.x),
                (offset: new Vector3(halfX, 0f, 0f), along: Vector3.forward, outward: Vector3.left, length: layout.size.y),
                (offset: new Vector3(-halfX, 0f, 0f), along: Vector3.forward, outward: Vector3.right, length: layout.size.y),
            };
            foreach (var side in sides)
            {
                // Absolute values turn the signed directions into positive box extents for the
                // sizes below.
                var tangent = new Vector3(Mathf.Abs(side.along.x), 0f, Mathf.Abs(side.along.z));
                var normal = new Vector3(Mathf.Abs(side.outward.x), 0f, Mathf.Abs(side.outward.z));
                // True for the east and west sides, whose strips are shortened to stop where the
                // north and south strips already cover the corners.
                var runsAlongZ = Mathf.Abs(side.along.z) > 0.5f;

                if (art.wallSkirting)
                {
                    // 0.14 is twice the 0.07 skirting depth, which is the amount the north and
                    // south skirting already occupies at each end.
                    var skirtLength = runsAlongZ ? side.length - 0.14f : side.length;
                    // The skirting is 0.22 tall and centred at 0.11, so it rests on the floor. It
                    // is 0.07 deep and centred 0.035 off the face, so its back touches the wall.
                    kit.Use(KitSlot.Trim).Box(
                        side.offset + side.outward * 0.035f + Vector3.up * 0.11f,
                        tangent * skirtLength + normal * 0.07f + Vector3.up * 0.22f,
                        0.015f);
                }

                // The stripe is drawn only when its height is positive and at least 0.15 below the
                // wall top.
                if (art.wallAccentHeight > 0f && art.wallAccentHeight < height - 0.15f)
                {
                    // 0.048 is twice the stripe depth of 0.024, for the same corner reason as the
                    // skirting.
                    var stripeLength = runsAlongZ ? side.length - 0.048f : side.length;
                    kit.Use(KitSlot.Accent).Box(
                        side.offset + side.outward * 0.012f + Vector3.up * art.wallAccentHeight,
                        tangent * stripeLength + normal * 0.024f + Vector3.up * 0.065f);
                }

                if (art.wallPillars && art.wallPillarSpacing > 1f)
                {
                    // Pilasters are centred along the side at whole-spacing steps. For example,
                    // length 20 with spacing 6 gives count 3, start -6, and positions -6, 0 and 6.
                    // A spacing longer than the side gives count 0 and no pilasters.
                    var count = Mathf.FloorToInt(side.length / art.wallPillarSpacing);
                    var start = -(count - 1) * 0.5f * art.wallPillarSpacing;
                    for (var i = 0; i < count; i++)
                    {
                        // The centre sits 0.12 off the wall face, half the 0.24 pilaster depth, so
                        // the pilaster's back is flush with the wall.
                        var c = side.offset + side.along * (start + i * art.wallPillarSpacing) +
                                side.outward * 0.12f + Vector3.up * (height * 0.5f);
                        var pillarSize = tangent * 0.5f + normal * 0.24f + Vector3.up * height;
                        // Trim border plate (separate submesh), then the collider-bearing pillar.
                        var borderCenter = c + side.outward * 0.0025f;
                        // The plate is slightly wider and deeper than the collider. Its extra
                        // 0.0025 offset equals half of the extra 0.005 depth, so its back stays
                        // flush (0.1225 = 0.245 / 2).
                        var borderSize = tangent * 0.52f + normal * 0.245f + Vector3.up * height;
                        kit.Use(KitSlot.Trim).Box(borderCenter, borderSize, bevel);
                        // Only the Trim plate above is rendered. This call adds the matching
                        // collider.
                        kit.AddBox("Pilaster", c, pillarSize, Quaternion.identity);

                        // The lamp sits 0.45 below the wall top, just in front of the pilaster
                        // face, and only on walls taller than 2.5.
                        if (height > 2.5f)
                        {
                            // Lamps near the top of the pilasters.
                            kit.Use(KitSlot.Lamp).Box(
                                c + side.outward * 0.125f + Vector3.up * (height * 0.5f - 0.45f),
                                tangent * 0.22f + normal * 0.012f + Vector3.up * 0.06f);
                        }
                    }
                }
            }

            // Top cap trim along the wall tops.
            if (art.wallCap)
            {
                var cap = kit.Use(KitSlot.Trim);
                // The 0.1-tall rim is centred at height + 0.05, so it rests on the wall top. North
                // and south rims overhang the wall by 0.08 on every side.
                var rim = height + 0.05f;
                cap.Box(new Vector3(0f, rim, halfZ + thickness * 0.5f),
                    new Vector3(layout.size.x + thickness * 2f + 0.16f, 0.1f, thickness + 0.16f), 0.02f);
                cap.Box(new Vector3(0f, rim, -halfZ - thickness * 0.5f),
                    new Vector3(layout.size.x + thickness * 2f + 0.16f, 0.1f, thickness + 0.16f), 0.02f);
                // Shortened by 0.16 so the east and west rims end exactly at the inner edge of the
                // north and south rims' 0.08 overhang.
                var zCapLength = layout.size.y - 0.16f;
                cap.Box(new Vector3(halfX + thickness * 0.5f, rim, 0f),
                    new Vector3(thickness + 0.16f, 0.1f, zCapLength), 0.02f);
                cap.Box(new Vector3(-halfX - thickness * 0.5f, rim, 0f),
                    new Vector3(thickness + 0.16f, 0.1f, zCapLength), 0.02f);
            }
        }

        private static void BuildBlocks(ArenaLayout layout, ArenaKit kit)
        {
            var art = kit.Art;
            var bevel = kit.Bevel;
            for (var i = 0; i < layout.blocks.Count; i++)
            {
                var block = layout.blocks[i];
                var size = block.size;
                var center = block.center;
                // Collider names combine the style and the block index, for example "Platform_3".
                // Every style gets a collider before its visuals are chosen.
                kit.AddBox($"{block.style}_{i}", center, size, Quaternion.identity);

                // Thin, tall cover gets a blocker cap on top.
                if (block.style == BlockStyle.Cover &&
                    Mathf.Min(size.x, size.z) <= ThinCover && size.y >= ThinCoverMinHeight)
                {
                    // The cap's bottom rests on the block top, since its centre is raised by half
                    // the block height plus half the cap height. It is 0.06 wider and deeper than
                    // the block. For example, a (0.5, 1.8, 3) cover qualifies because 0.5 <= 0.6
                    // and 1.8 >= 1.5.
                    kit.AddBox(
                        $"PerchCap_{i}",
                        center + Vector3.up * ((size.y + PerchCapHeight) * 0.5f),
                        new Vector3(size.x + 0.06f, PerchCapHeight, size.z + 0.06f),
                        Quaternion.identity,
                        PropCollision.Blocker
                    );
                }

                if (block.style == BlockStyle.Platform)
                {
                    var top = center + Vector3.up * (size.y * 0.5f);
                    // For a thick platform, the body is lowered 0.06 and made 0.12 shorter, so its
                    // top stops 0.12 below the block top where the trim band fills in. The dark
                    // skirt spans from just below the base to 0.12 above it, 0.01 wider than the
                    // body so it shows over it.
                    if (size.y > 0.24f)
                    {
                        // Body under a trim band on top, with a dark skirt at the base.
                        kit.Use(KitSlot.Platform).Box(center - Vector3.up * 0.06f,
                            new Vector3(size.x, size.y - 0.12f, size.z), bevel);
                        kit.Use(KitSlot.Trim).Box(new Vector3(top.x, top.y - 0.06f, top.z),
                            new Vector3(size.x + 0.04f, 0.12f, size.z + 0.04f), 0.02f);
                        kit.Use(KitSlot.Dark).Box(new Vector3(center.x, center.y - size.y * 0.5f + 0.06f - 0.0025f, center.z),
                            new Vector3(size.x + 0.01f, 0.125f, size.z + 0.01f));
                    }
                    else
                    {
                        kit.Use(KitSlot.Platform).Box(center, size, bevel);
                    }
                    // Platforms and accents skip the cover styling below, so only Cover blocks
                    // reach it.
                    continue;
                }

                if (block.style == BlockStyle.Accent)
                {
                    // Accent slab, slightly larger than its collider.
                    kit.Use(KitSlot.Accent).Box(center, size + Vector3.one * 0.01f);
                    continue;
                }

                // With top trim, the cover body is 0.07 shorter and lowered 0.035, and a 0.07
                // band, 0.03 wider, fills its top. Covers shorter than 0.5 always use the plain
                // bevelled box.
                if (art.coverTopTrim && size.y >= 0.5f)
                {
                    kit.Use(KitSlot.Cover).Box(center - Vector3.up * 0.035f,
                        new Vector3(size.x, size.y - 0.07f, size.z), bevel);
                    kit.Use(KitSlot.Trim).Box(new Vector3(center.x, center.y + size.y * 0.5f - 0.035f, center.z),
                        new Vector3(size.x + 0.03f, 0.07f, size.z + 0.03f), 0.018f);
                }
                else
                {
                    kit.Use(KitSlot.Cover).Box(center, size, bevel);
                }
            }
        }

        /// <summary>
        /// Open spawn points come first and peek points after, so list indices run through all
        /// botSpawnPoints and then all peekSpawns. Each point is parented before its position is
        /// set, and position is assigned in world space.
        /// </summary>
        private static List<SpawnPoint> BuildSpawnPoints(ArenaLayout layout, Transform root)
        {
            var spawnRoot = new GameObject("BotSpawnPoints").transform;
            spawnRoot.SetParent(root, false);

            var list = new List<SpawnPoint>(layout.botSpawnPoints.Count + layout.peekSpawns.Count);
            for (var i = 0; i < layout.botSpawnPoints.Count; i++)
            {
                var go = new GameObject($"SpawnPoint_{i}");
                go.transform.SetParent(spawnRoot, false);
                go.transform.position = layout.botSpawnPoints[i];
                var point = go.AddComponent<SpawnPoint>();
                // Every open spawn point is configured with the same lane half-width from the
                // layout.
                point.ConfigureOpen(layout.openLaneHalfWidth);
                list.Add(point);
            }
            for (var i = 0; i < layout.peekSpawns.Count; i++)
            {
                var spawn = layout.peekSpawns[i];
                var go = new GameObject($"PeekPoint_{i}");
                go.transform.SetParent(spawnRoot, false);
                go.transform.position = spawn.position;
                var point = go.AddComponent<SpawnPoint>();
                // Each peek point copies its direction and distances from the matching PeekSpawn
                // entry.
                point.ConfigurePeek(spawn.peekDirection, spawn.peekDistance, spawn.shoulderDistance);
                list.Add(point);
            }
            return list;
        }
    }
}
