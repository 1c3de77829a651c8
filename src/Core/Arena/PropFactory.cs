/*
 * Builds arena props from PropSpec records. BuildAll walks a list, and Build resolves the
 * collision mode and picks a per-kind shape routine. Each shape routine lays out its pieces and
 * colliders in the prop's own unscaled local frame. Every piece goes through a Placement, which
 * holds the spec, the kit, the resolved collision, the yaw rotation and the safe scale, and maps
 * each local point, size and radius into arena space before handing it to the slot from
 * ArenaKit.Use. Shape routines never apply position, yaw or scale themselves, so resizing a prop
 * means changing its local numbers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>Turns <see cref="PropSpec"/> records into mesh geometry + collision via <see cref="ArenaKit"/>.
    /// Every shape is built in local space then transformed by the spec's yaw/scale/position, so all pieces
    /// of a kind stay proportionally correct at any scale.</summary>
    public static partial class PropFactory
    {
        public static void BuildAll(IReadOnlyList<PropSpec> props, ArenaKit kit)
        {
            // A null list builds nothing; otherwise each spec is built on its own, in list order.
            if (props == null) return;
            for (var i = 0; i < props.Count; i++) Build(props[i], kit);
        }

        /// <summary>
        /// Collision used when a spec asks for Auto: railings get Blocker, signs and banners get
        /// None, and every other kind falls to Solid.
        /// </summary>
        public static PropCollision DefaultCollision(PropKind kind)
        {
            switch (kind)
            {
                case PropKind.Railing: return PropCollision.Blocker;
                case PropKind.Sign:
                case PropKind.Banner: return PropCollision.None;
                default: return PropCollision.Solid;
            }
        }

        public static void Build(PropSpec spec, ArenaKit kit)
        {
            // An explicit collision on the spec wins; only Auto is replaced by the kind's default,
            // so the value passed on is never Auto.
            var collision = spec.collision == PropCollision.Auto ? DefaultCollision(spec.kind) : spec.collision;
            var p = new Placement(spec, kit, collision);
            // A kind with no case here adds no geometry and no collider.
            switch (spec.kind)
            {
                // The crate's collider is added here rather than inside Crate, so CrateStack can
                // reuse Crate for all three of its crates and supply its own colliders. The unit
                // box centred 0.5 m up covers a 1 m crate from the floor.
                case PropKind.Crate: Crate(p, Vector3.zero, 1f, 0f); p.Collider(new Vector3(0f, 0.5f, 0f), Vector3.one); break;
                case PropKind.CrateStack: CrateStack(p); break;
                case PropKind.Barrel: Barrel(p); break;
                case PropKind.Pillar: Pillar(p); break;
                case PropKind.LightPost: LightPost(p); break;
                case PropKind.Railing: Railing(p); break;
                case PropKind.Sign: Sign(p); break;
                case PropKind.Planter: Planter(p); break;
                case PropKind.Vent: Vent(p); break;
                case PropKind.Banner: Banner(p); break;
            }
        }

        // ----- shapes (local space: width X, depth Z, height Y) -----

        static void Crate(Placement p, Vector3 offset, float size, float yaw)
        {
            // Draws one crate standing on offset with edge length size, turned yaw degrees about
            // its own vertical axis: a panel box in variant 0 of the spec's colour, framed by trim
            // bars.
            var panelSlot = ArenaKit.PropSlot(p.Spec.colorIndex, 0);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            var half = size * 0.5f;
            var center = offset + Vector3.up * half;
            // The panel is 92% of the crate, so the trim bars, whose outer faces lie on the full
            // size, stand proud of it.
            p.Box(panelSlot, center, Vector3.one * (size * 0.92f), rot, 0.02f * size);
            var bar = 0.085f * size;
            // inset puts each bar's outer face flush with the crate's outer face. For size 1, half
            // 0.5 and bar 0.085 give inset 0.4575, so a bar spans 0.415 to 0.5.
            var inset = half - bar * 0.5f;
            // Four vertical corner posts, one for each pairing of sx and sz.
            for (var sx = -1; sx <= 1; sx += 2)
                for (var sz = -1; sz <= 1; sz += 2)
                    p.Box(KitSlot.Trim, center + rot * new Vector3(sx * inset, 0f, sz * inset), new Vector3(bar, size, bar), rot, 0.012f * size);
            // Top (sy = 1) and bottom (sy = -1) rings of four horizontal bars. Each bar is size
            // minus two bar widths long (0.83 for size 1), so it fits between the corner posts. h
            // needs no rotation because the crate only turns about Y.
            for (var sy = -1; sy <= 1; sy += 2)
            {
                var h = Vector3.up * (sy * inset);
                p.Box(KitSlot.Trim, center + h + rot * new Vector3(0f, 0f, inset), new Vector3(size - bar * 2f, bar, bar), rot, 0.01f * size);
                p.Box(KitSlot.Trim, center + h + rot * new Vector3(0f, 0f, -inset), new Vector3(size - bar * 2f, bar, bar), rot, 0.01f * size);
                p.Box(KitSlot.Trim, center + h + rot * new Vector3(inset, 0f, 0f), new Vector3(bar, bar, size - bar * 2f), rot, 0.01f * size);
                p.Box(KitSlot.Trim, center + h + rot * new Vector3(-inset, 0f, 0f), new Vector3(bar, bar, size - bar * 2f), rot, 0.01f * size);
            }
            // Diagonal braces on the two ±Z faces. zz = 0.472 × size lies just outside the panel's
            // half-depth of 0.46 × size. Each brace runs from the lower -X corner to the upper +X
            // corner inside the frame, with its up vector along the face normal.
            for (var sz = -1; sz <= 1; sz += 2)
            {
                var zz = sz * (size * 0.46f + 0.012f * size);
                var from = center + rot * new Vector3(-inset + bar * 0.5f, -inset + bar * 0.5f, zz);
                var to = center + rot * new Vector3(inset - bar * 0.5f, inset - bar * 0.5f, zz);
                p.BoxBetween(KitSlot.Trim, from, to, new Vector2(bar * 0.8f, 0.025f * size), rot * Vector3.forward);
            }
        }

        static void CrateStack(Placement p)
        {
            // Two full crates sit 1.04 m apart centre to centre, leaving a 0.04 m gap. A 0.55 m
            // crate turned 14° rests on top of them at y = 1.
            Crate(p, new Vector3(-0.52f, 0f, 0f), 1f, 0f);
            Crate(p, new Vector3(0.52f, 0f, 0.04f), 1f, 4f);
            Crate(p, new Vector3(0.15f, 1f, 0.05f), 0.55f, 14f);
            // One box covers both bottom crates, x from -1.04 to 1.04 and 1 m high. The second box
            // sits at 1 + 0.275, half the small crate's height, turned the same 14° and slightly
            // larger than the 0.55 m crate.
            p.Collider(new Vector3(0f, 0.5f, 0.02f), new Vector3(2.08f, 1f, 1.06f));
            p.Collider(new Vector3(0.15f, 1f + 0.275f, 0.05f), new Vector3(0.62f, 0.55f, 0.62f), 14f);
        }

        static void Barrel(Placement p)
        {
            // Euler(-90, 0, 0) turns the cylinder's forward axis to +Y, so every cylinder here
            // stands upright and its length follows the spec's Y scale.
            var body = ArenaKit.PropSlot(p.Spec.colorIndex, 3);
            var axis = Quaternion.Euler(-90f, 0f, 0f);
            const float r = 0.3f, h = 0.9f, bar = 0.035f;
            p.Cylinder(body, new Vector3(0f, h * 0.5f, 0f), axis, 0.3f, h, 16, 0.02f);
            // Two hoops at 0.3 and 0.6 m, 0.012 m wider than the body, so they show outside it.
            p.Cylinder(KitSlot.Trim, new Vector3(0f, 0.300f, 0f), axis, r + 0.012f, bar, 16, 0f);
            p.Cylinder(KitSlot.Trim, new Vector3(0f, 0.600f, 0f), axis, r + 0.012f, bar, 16, 0f);
            // A metal lid just under the top, 0.03 m narrower than the body, then a small dark
            // disk off-centre slightly above the top.
            p.Cylinder(KitSlot.Metal, new Vector3(0f, h - 0.005f, 0f), axis, r - 0.03f, 0.02f, 16, 0f);
            p.Cylinder(KitSlot.Dark, new Vector3(0.12f, h + 0.008f, 0.05f), axis, 0.035f, 0.02f, 8, 0f);
            // The capsule takes the same 0.3 m radius and 0.9 m height as the body.
            p.Capsule(0.3f, 0.9f);
        }

        static void Pillar(Placement p)
        {
            const float h = 4f;
            // The plinth spans 0 to 0.3 m and the cap 3.76 to 4 m. The 3.6 m shaft centred at 2 m
            // runs from 0.2 to 3.8 m, so both of its ends are hidden inside them. The accent band
            // sits just under the cap.
            p.Box(KitSlot.Trim, new Vector3(0f, 0.15f, 0f), new Vector3(0.74f, 0.3f, 0.74f), 0.03f);
            p.Box(KitSlot.Wall, new Vector3(0f, h * 0.5f, 0f), new Vector3(0.56f, h - 0.4f, 0.56f), 0.035f);
            p.Box(KitSlot.Trim, new Vector3(0f, h - 0.12f, 0f), new Vector3(0.74f, 0.24f, 0.74f), 0.03f);
            p.Box(KitSlot.Accent, new Vector3(0f, h - 0.34f, 0f), new Vector3(0.58f, 0.05f, 0.58f), 0f);
            // Full-height collider, 0.62 m square, between the shaft width and the plinth width.
            p.Collider(new Vector3(0f, h * 0.5f, 0f), new Vector3(0.62f, h, 0.62f));
        }

        static void LightPost(Placement p)
        {
            const float height = 3.6f;
            var up = Quaternion.Euler(-90f, 0f, 0f);
            p.Box(KitSlot.Trim, new Vector3(0f, 0.15f, 0f), new Vector3(0.34f, 0.3f, 0.34f), 0.03f);
            // The trailing 0.04 is the end radius, so the pole narrows from 0.055 to 0.04 m.
            p.Cylinder(KitSlot.Metal, new Vector3(0f, height * 0.5f, 0f), up, 0.055f, height, 10, 0f, 0.04f);
            // The arm rises 0.1 m while reaching 0.75 m toward -Z, stopping short of the housing
            // centre at -0.85.
            p.BoxBetween(KitSlot.Metal, new Vector3(0f, height - 0.05f, 0f), new Vector3(0f, height + 0.05f, -0.75f), new Vector2(0.06f, 0.06f), Vector3.up);
            var housing = new Vector3(0f, height + 0.02f, -0.85f);
            p.Box(KitSlot.Trim, housing, new Vector3(0.32f, 0.1f, 0.5f), 0.02f);
            // The lamp panel sits 0.055 m below the housing centre, just past the housing's 0.05 m
            // half-height, so its face shows on the underside.
            p.Box(KitSlot.Lamp, housing - Vector3.up * 0.055f, new Vector3(0.26f, 0.02f, 0.42f), 0f);
            p.Cylinder(KitSlot.Accent, new Vector3(0f, 0.34f, 0f), up, 0.065f, 0.03f, 10, 0f);
            // Only the pole collides; the arm and housing get no collider.
            p.Collider(new Vector3(0f, height * 0.5f, 0f), new Vector3(0.22f, height, 0.22f));
        }

        static void Railing(Placement p)
        {
            const float height = 1.05f, length = 2f;
            var up = Quaternion.Euler(-90f, 0f, 0f);
            // Euler(0, 90, 0) turns forward to +X, so the rails run along X and their length
            // follows the spec's X scale.
            var alongX = Quaternion.Euler(0f, 90f, 0f);
            // Three posts at x = -1, 0 and 1 span the 2 m rail length.
            for (var i = 0; i <= 2; i++)
                p.Cylinder(KitSlot.Metal, new Vector3(-1f + i, height * 0.5f, 0f), up, 0.032f, height, 8, 0f);
            p.Cylinder(KitSlot.Metal, new Vector3(0f, height, 0f), alongX, 0.04f, length, 10, 0f);
            p.Cylinder(KitSlot.Metal, new Vector3(0f, height * 0.5f, 0f), alongX, 0.022f, length, 8, 0f);
            p.Box(KitSlot.Accent, new Vector3(0f, height + 0.042f, 0f), new Vector3(length - 0.01f, 0.012f, 0.03f), 0f);
            // The collider runs from the floor up to 3.25 m, about three times the rail height,
            // and is 0.12 m thick.
            p.Collider(new Vector3(0f, 1.625f, 0f), new Vector3(length, 3.25f, 0.12f));
        }

        static void Sign(Placement p)
        {
            const float width = 2.1f, height = 0.6f;
            // The backing plate is 2.1 × 0.6 m, centred on position and spanning z from -0.06 to
            // 0. For wall props, position is the point on the wall face.
            p.Box(KitSlot.Trim, new Vector3(0f, 0f, -0.03f), new Vector3(width, height, 0.06f), 0.015f);
            var face = -0.065f;
            // The printed face is 2 × 0.5 m, inside the plate's border. It sits 0.005 m in front
            // of the plate's -Z face, faces -Z, and carries UVs 0 to 1 across it.
            p.QuadUV(KitSlot.Sign, new Vector3(-1f, -0.25f, face), new Vector3(1f, -0.25f, face),
                new Vector3(1f, 0.25f, face), new Vector3(-1f, 0.25f, face), Vector3.back);
            // The two brackets are centred at y 0.33, above the plate's 0.3 m top edge.
            p.Box(KitSlot.Metal, new Vector3(-0.7f, height * 0.55f, -0.025f), new Vector3(0.05f, 0.12f, 0.05f), 0f);
            p.Box(KitSlot.Metal, new Vector3(0.7f, height * 0.55f, -0.025f), new Vector3(0.05f, 0.12f, 0.05f), 0f);
            p.Collider(Vector3.zero, new Vector3(width, height, 0.1f));
        }

        static void Planter(Placement p)
        {
            // The body uses variant 2 of the spec's colour. The rim overhangs the body by 0.03 m
            // per side, and the dark soil layer sits just inside the rim, its top 0.025 m above
            // the rim's top.
            var planter = ArenaKit.PropSlot(p.Spec.colorIndex, 2);
            p.Box(planter, new Vector3(0f, 0.22f, 0f), new Vector3(1.6f, 0.44f, 0.6f), 0.025f);
            p.Box(KitSlot.Trim, new Vector3(0f, 0.47f, 0f), new Vector3(1.66f, 0.06f, 0.66f), 0.015f);
            p.Box(KitSlot.Dark, new Vector3(0f, 0.48f, 0f), new Vector3(1.5f, 0.05f, 0.5f), 0f);
            // Three foliage spheres of different sizes overlap along X above the soil, each
            // squashed by its own shape vector.
            p.Sphere(KitSlot.Foliage, new Vector3(-0.45f, 0.68f, 0.02f), 0.3f, new Vector3(1.1f, 0.95f, 0.9f));
            p.Sphere(KitSlot.Foliage, new Vector3(0.05f, 0.76f, -0.03f), 0.36f, new Vector3(1f, 1.05f, 0.85f));
            p.Sphere(KitSlot.Foliage, new Vector3(0.52f, 0.65f, 0.04f), 0.26f, new Vector3(1.05f, 0.9f, 0.95f));
            p.Collider(new Vector3(0f, 0.25f, 0f), new Vector3(1.6f, 0.5f, 0.6f));
        }

        static void Vent(Placement p)
        {
            // height is the body's top. The body box centred at 0.455 with height 0.75 spans 0.08
            // to 0.83 and rests on the 0.08 m dark plinth.
            const float height = 0.83f, outerR = 0.36f, innerR = 0.31f;
            var body = ArenaKit.PropSlot(p.Spec.colorIndex, 2);
            var axis = Quaternion.Euler(-90f, 0f, 0f);
            p.Box(KitSlot.Dark, new Vector3(0f, 0.04f, 0f), new Vector3(1.3f, 0.08f, 0.9f), 0f);
            p.Box(body, new Vector3(0f, 0.455f, 0f), new Vector3(1.4f, 0.75f, 1f), 0.03f);
            // Five louvre slats, 0.1 m apart, on the front face at z = -0.504, just proud of the
            // body's -0.5 face.
            for (var i = 0; i < 5; i++) p.Box(KitSlot.Dark, new Vector3(-0.2f, 0.22f + i * 0.1f, -0.504f), new Vector3(0.75f, 0.035f, 0.02f), 0f);
            // The fan ring spans 0.83 to 0.95 m. The dark inner disk at 0.951 sits just above the
            // ring's top, under five grille bars 0.11 m apart and a metal hub.
            p.Cylinder(KitSlot.Trim, new Vector3(0.18f, height + 0.06f, 0.05f), axis, outerR, 0.12f, 16, 0.015f);
            p.Cylinder(KitSlot.Dark, new Vector3(0.18f, height + 0.121f, 0.05f), axis, innerR, 0.01f, 16, 0f);
            for (var i = -2; i <= 2; i++) p.Box(KitSlot.Metal, new Vector3(0.18f + i * 0.11f, height + 0.13f, 0.05f), new Vector3(0.025f, 0.02f, 0.6f), 0f);
            p.Cylinder(KitSlot.Metal, new Vector3(0.18f, height + 0.135f, 0.05f), axis, 0.07f, 0.03f, 10, 0f);
            p.Box(KitSlot.Accent, new Vector3(0.45f, 0.65f, -0.506f), new Vector3(0.12f, 0.04f, 0.02f), 0f);
            // The collider spans from the floor to the top of the ring, 0.95 m.
            p.Collider(new Vector3(0f, (height + 0.12f) * 0.5f, 0f), new Vector3(1.4f, height + 0.12f, 1f));
        }

        static void Banner(Placement p)
        {
            // The banner hangs down from the placement point, from top 0 to bottom -3. It is 1.2 m
            // wide, with the cloth 0.07 m in front of the point along -Z.
            const float top = 0f, bottom = -3f, w = 1.2f, pole = -0.07f;
            var cloth = ArenaKit.PropSlot(p.Spec.colorIndex, 1);
            // The hanging rod runs along X and is 0.2 m wider than the cloth.
            p.Cylinder(KitSlot.Metal, new Vector3(0f, 0.02f, -0.06f), Quaternion.Euler(0f, 90f, 0f), 0.025f, w + 0.2f, 8, 0f);
            const int seg = 6;
            // step is -0.5, so each of the six cloth strips is half a metre tall.
            const float step = (bottom - top) / seg;
            // For a height y on the cloth, finds the strip it falls in and returns that strip's
            // edge depth nearer -Z, less 0.01, so a decal placed there sits just in front of the
            // cloth. For y = -0.84, 0.84 / 3 × 6 = 1.68 gives strip 1, edges at about -0.0967 and
            // -0.0943, and a result of about -0.1067.
            float PoleZ(float y)
            {
                // Clamping to seg - 0.001 keeps y = bottom in strip 5 rather than a seventh strip.
                var i = Mathf.FloorToInt(Mathf.Clamp((top - y) / (top - bottom) * seg, 0f, seg - 0.001f));
                var z0 = pole - 0.03f * Mathf.Sin(i * 1.1f);
                var z1 = pole - 0.03f * Mathf.Sin((i + 1) * 1.1f);
                return Mathf.Min(z0, z1) - 0.01f;
            }
            // Each strip edge is pushed toward -Z by 0.03 × sin(edge index × 1.1), the same
            // formula PoleZ uses. Adjacent strips share an edge depth, so the rippled cloth joins
            // without gaps.
            for (var i = 0; i < seg; i++)
            {
                var y0 = top + step * i;
                var y1 = top + step * (i + 1);
                var z0 = pole - 0.03f * Mathf.Sin(i * 1.1f);
                var z1 = pole - 0.03f * Mathf.Sin((i + 1) * 1.1f);
                p.QuadDouble(cloth, new Vector3(-w * 0.5f, y0, z0), new Vector3(w * 0.5f, y0, z0), new Vector3(w * 0.5f, y1, z1), new Vector3(-w * 0.5f, y1, z1));
            }
            var foldY = bottom;
            var foldZ = pole - 0.03f * Mathf.Sin(seg * 1.1f);
            // Two quads below the last edge form the bottom. Their outer corners hang 0.35 m down
            // while the centre drops only 0.01 m, which cuts a V notch into the cloth.
            p.QuadDouble(cloth, new Vector3(-w * 0.5f, foldY, foldZ), new Vector3(0f, foldY, foldZ), new Vector3(0f, foldY - 0.01f, foldZ), new Vector3(-w * 0.5f, foldY - 0.35f, foldZ));
            p.QuadDouble(cloth, new Vector3(0f, foldY, foldZ), new Vector3(w * 0.5f, foldY, foldZ), new Vector3(w * 0.5f, foldY - 0.35f, foldZ), new Vector3(0f, foldY - 0.01f, foldZ));
            var crest = new Vector3(0f, -0.84f, PoleZ(-0.84f));
            // A diamond 0.56 m tall and 0.48 m wide, set on the cloth at y -0.84.
            p.Quad(KitSlot.Accent, crest + new Vector3(0f, 0.28f, 0f), crest + new Vector3(0.24f, 0f, 0f), crest + new Vector3(0f, -0.28f, 0f), crest + new Vector3(-0.24f, 0f, 0f), Vector3.back);
            var tassel = new Vector3(0f, -1.65f, PoleZ(-1.65f));
            // A thin 0.8 × 0.06 m strip, set on the cloth at y -1.65.
            p.Quad(KitSlot.Accent, tassel + new Vector3(-0.4f, 0.03f, 0f), tassel + new Vector3(0.4f, 0.03f, 0f), tassel + new Vector3(0.4f, -0.03f, 0f), tassel + new Vector3(-0.4f, -0.03f, 0f), Vector3.back);
        }

        // ----- placement transform -----

        readonly partial struct Placement
        {
            /// <summary>
            /// Built once per spec in Build. It caches the yaw rotation and safe scale so every
            /// piece of the prop reuses them.
            /// </summary>
            public readonly PropSpec Spec;
            readonly ArenaKit _kit;
            readonly PropCollision _collision;
            readonly Quaternion _rotation;
            readonly Vector3 _scale;

            public Placement(PropSpec spec, ArenaKit kit, PropCollision collision)
            {
                Spec = spec;
                _kit = kit;
                _collision = collision;
                _rotation = spec.Rotation;
                _scale = spec.SafeScale;
            }

            /// <summary>
            /// Maps a local point to arena space: scale per axis, then yaw, then add position. With
            /// scale (2, 1, 1), yaw 90 and position at the origin, local (1, 0, 0) becomes (2, 0,
            /// 0) and then about (0, 0, -2).
            /// </summary>
            Vector3 P(Vector3 local) => Spec.position + _rotation * Vector3.Scale(local, _scale);
            Vector3 S(Vector3 size) => Vector3.Scale(size, _scale);
            /// <summary>
            /// Radii take the mean of the X and Z scale, so radius 0.3 at scale (2, 1, 1) becomes
            /// 0.45.
            /// </summary>
            float Radius(float r) => r * (_scale.x + _scale.z) * 0.5f;

            public void Box(KitSlot slot, Vector3 center, Vector3 size, float bevel) => _kit.Use(slot).Box(P(center), S(size), _rotation, bevel);

            /// <summary>
            /// The piece's own rotation is applied after the placement yaw, so it turns within the
            /// prop's frame.
            /// </summary>
            public void Box(KitSlot slot, Vector3 center, Vector3 size, Quaternion localRotation, float bevel) => _kit.Use(slot).Box(P(center), S(size), _rotation * localRotation, bevel);

            /// <summary>
            /// The cross-section is scaled by the mean of all three scale components, and the up
            /// vector is turned by the yaw only.
            /// </summary>
            public void BoxBetween(KitSlot slot, Vector3 from, Vector3 to, Vector2 section, Vector3 localUp) =>
                _kit.Use(slot).BoxBetween(P(from), P(to), section * ((_scale.x + _scale.y + _scale.z) / 3f), 0f, _rotation * localUp);

            public void Cylinder(KitSlot slot, Vector3 center, Quaternion localRotation, float radius, float length, int segments, float bevel, float radiusEnd = -1f)
            {
                var local = localRotation * Vector3.forward;
                // Length is scaled along whichever local axis the cylinder's direction is closest
                // to, with 0.7 as the cut-off. Upright cylinders use Y, ones along X use X, and
                // any other direction falls to Z. The local axes apply because P scales before it
                // rotates.
                var lengthScale = Mathf.Abs(local.y) > 0.7f ? _scale.y : Mathf.Abs(local.x) > 0.7f ? _scale.x : _scale.z;
                // A negative radiusEnd passes on as -1; otherwise the end radius is scaled like
                // the start radius.
                _kit.Use(slot).Cylinder(P(center), _rotation * localRotation, Radius(radius), length * lengthScale, segments, true, bevel, radiusEnd >= 0f ? Radius(radiusEnd) : -1f);
            }

            /// <summary>A sphere that moves with this placement's rotation/position; per-axis scale squashes it.</summary>
            public void Sphere(KitSlot slot, Vector3 center, float radius, Vector3 shape) =>
                _kit.Use(slot).Sphere(P(center), radius, 7, 5, false, Vector3.Scale(shape, _scale));

            /// <summary>
            /// The normal is turned by the yaw only and is not scaled.
            /// </summary>
            public void Quad(KitSlot slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 localNormal) =>
                _kit.Use(slot).Quad(P(a), P(b), P(c), P(d), _rotation * localNormal);

            public void QuadDouble(KitSlot slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d) => _kit.Use(slot).QuadDoubleSided(P(a), P(b), P(c), P(d));

            /// <summary>
            /// Corners a to d get UVs (0,0), (1,0), (1,1) and (0,1) in that order, so a is the
            /// texture's lower-left corner.
            /// </summary>
            public void QuadUV(KitSlot slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 localNormal) =>
                _kit.Use(slot).QuadUV(P(a), P(b), P(c), P(d), new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), _rotation * localNormal);
        }
    }
}
