using HeadPoper.Core.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Modes.Defense.Art
{
    // Defense tower art: machined graphite bodies with per-tower emissive
    // accents — five tower families with 3 upgrade levels each. Every part is
    // built with 4 slot SUBMESHES (0 hull, 1 trim, 2 accent, 3 bright-emissive
    // accent) so the shared MaterialLibrary materials stay intact.
    public sealed class DefenseArt : IDefenseModels
    {
        /// <summary>
        /// Submesh slot indices. They index the array from Mats, so hull 0, trim 1, accent 2 and
        /// bright emissive 3 must keep that order there.
        /// </summary>
        private const int D = 0, St = 1, Ac = 2, Gl = 3;
        public AudioClip Sound(string id) => DefenseSfx.Get(id);
        /// <summary>
        /// Turns a part laid along +Z, such as a tube, so its axis is vertical. Ring uses it for
        /// flat bands.
        /// </summary>
        static readonly Quaternion Up = Quaternion.Euler(90f, 0f, 0f);

        // Accent color per id — ONLY the accent slots use it, so towers
        // stay inside their own cyan/violet/frost-blue/amber/gold family.
        static Color Accent(string id)
        {
            // Unknown ids get this grey. BuildTower also builds them with the turret shape, so an
            // unknown id yields a grey turret.
            switch (id)
            {
                case "turret": return new Color(0.08f, 0.85f, 0.78f);    // cyan-mint
                case "shatter": return new Color(0.62f, 0.30f, 1.00f);   // violet
                case "frost": return new Color(0.45f, 0.82f, 1.00f);     // frost blue
                case "mortar": return new Color(1.00f, 0.48f, 0.08f);    // ember amber
                case "marksman": return new Color(1.00f, 0.80f, 0.18f);  // gold
                default: return new Color(0.7f, 0.7f, 0.7f);
            }
        }

        // One small material set per tower: hull (graphite), trim, accent,
        // bright emissive detail.
        static Material[] Mats(MaterialLibrary m, Color accent, float glow = 3.2f) => new[]
        {
            m.Get(new Color(0.09f, 0.10f, 0.12f), 0.45f, 0.6f),  // 0 hull
            m.Get(new Color(0.42f, 0.45f, 0.50f), 0.4f, 0.5f),  // 1 trim
            m.Get(accent * 0.78f, 0.3f, 0.2f),                   // 2 accent (low emissive)
            m.GetEmissive(accent, glow, 0.3f)                    // 3 bright emissive
        };

        /// <summary>
        /// SetParent with false keeps pos as a local offset from parent.
        /// </summary>
        static GameObject Child(Transform parent, string name, Vector3 pos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            return go;
        }

        static void Rend(GameObject go, MeshBuilder b, Material[] mats)
        {
            // A builder with no geometry gets no renderer, and that object stays an empty
            // transform.
            if (!b.IsEmpty)
                b.ToRenderer(go, mats, go.name, ShadowCastingMode.On, true);
        }

        // A thin flat ring (trim strip / halo band) at height y.
        static void Ring(MeshBuilder b, float y, float outer, float inner, float h, int slot, int seg = 16)
            => b.Submesh(slot).Tube(new Vector3(0f, y, 0f), Up, outer, inner, h, seg);

        // Builds one tower at its upgrade level (1-3) with Pivot/Barrel/Muzzle children.
        public GameObject BuildTower(string towerId, int level, Transform parent, MaterialLibrary materials)
        {
            // Out-of-range levels are clamped, so 0 builds level 1 and 5 builds level 3. The
            // object name uses the clamped value.
            level = Mathf.Clamp(level, 1, 3);
            var root = new GameObject($"Tower_{towerId}_L{level}");
            root.transform.SetParent(parent, false);
            // All three points start at the root origin. Each tower builder moves Pivot and
            // Barrel, and Muzzle is placed after the switch.
            var pivot = Child(root.transform, "Pivot", Vector3.zero);
            var barrel = Child(pivot.transform, "Barrel", Vector3.zero);
            var muzzle = Child(barrel.transform, "Muzzle", Vector3.zero);
            var acc = Accent(towerId);

            // ---- shared pad: hex plinth in trim + glowing rim + 3 level pips
            // (lit up to the current level) ----
            var bs = new MeshBuilder(); // structure: hull / trim / accent
            // Pivot and barrel geometry go into separate builders because they render on the Pivot
            // and Barrel objects. Their coordinates are local to those objects, so turning the
            // objects turns the geometry.
            var pv = new MeshBuilder(); // rotating pivot housing
            var br = new MeshBuilder(); // rotating barrel
            bs.Submesh(St).CylinderBetween(Vector3.zero, new Vector3(0, 0.20f, 0), 1.02f, 6, false, 0.02f);
            Ring(bs, 0.20f, 0.93f, 0.86f, 0.024f, Gl, 6); // glow rim
            for (int i = 0; i < 3; i++)
            {
                // Pips sit at -32, 0 and +32 degrees around +Z at radius 0.74. Pip i glows only
                // when i < level, so level 2 lights the first two. The 0.03 tall box centred at
                // 0.213 rests on the 0.20 plinth top.
                float ang = (i - 1) * 32f * Mathf.Deg2Rad;
                bs.Submesh(i < level ? Gl : D).Box(
                    new Vector3(Mathf.Sin(ang) * 0.74f, 0.213f, Mathf.Cos(ang) * 0.74f),
                    new Vector3(0.12f, 0.03f, 0.12f), Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f), 0.006f);
            }

            // Every tower builder assigns both out values, so the switch always leaves them set.
            Vector3 muzzleLocal;
            float pickH;
            switch (towerId)
            {
                case "shatter":
                    Shatter(level, bs, pv, br, pivot, barrel, out muzzleLocal, out pickH);
                    break;
                case "frost":
                    Frost(level, bs, pv, br, pivot, barrel, out muzzleLocal, out pickH);
                    break;
                case "mortar":
                    Mortar(level, bs, pv, br, pivot, barrel, out muzzleLocal, out pickH);
                    break;
                case "marksman":
                    Marksman(level, bs, pv, br, pivot, barrel, out muzzleLocal, out pickH);
                    break;
                default:
                    Turret(level, bs, pv, br, pivot, barrel, out muzzleLocal, out pickH);
                    break;
            }
            // muzzleLocal is in Barrel space, so it follows the barrel's offset and any pitch the
            // tower builder gave it.
            muzzle.transform.localPosition = muzzleLocal;

            // One material array serves all three renderers, so the slot a part was built in
            // decides its material on every renderer.
            var mats = Mats(materials, acc);
            Rend(root, bs, mats);
            Rend(pivot, pv, mats);
            Rend(barrel, br, mats);
            OwnedMeshes.Attach(root); // mesh-leak guard

            // Pick collider over the tower footprint, as tall as the tower.
            var col = root.AddComponent<BoxCollider>();
            // The box spans y = 0 to pickH above the root. For a level 3 turret, pickH 1.95 gives
            // a centre at 0.975. The 1.5 square footprint is narrower than the 2.04 wide plinth.
            col.center = new Vector3(0f, pickH * 0.5f, 0f);
            col.size = new Vector3(1.5f, pickH, 1.5f);
            return root;
        }

        // ===================== 1 — TURRET (dual rail gun) ===================
        // The baseline gun: boxy turret housing, twin axial rail barrels and
        // muzzle collars. L1: twin rails. L2: longer rails, side coolant tanks,
        // rear magazine and a stabilizer collar. L3: quad barrel bank, glow
        // side strips, a glowing coil behind the breech and an emitter ring.
        static void Turret(int L, MeshBuilder bs, MeshBuilder pv, MeshBuilder br, GameObject pivot, GameObject barrel,
            out Vector3 muzzle, out float h)
        {
            // structure: pedestal + accent ring.
            bs.Submesh(St).CylinderBetween(new Vector3(0, 0.19f, 0), new Vector3(0f, 0.85f, 0f), 0.34f, 8, false, 0.02f, 0.30f);
            Ring(bs, 0.82f, 0.45f, 0.30f, 0.10f, Ac);
            // The pivot sits 0.25 above the 0.85 pedestal top.
            pivot.transform.localPosition = new Vector3(0f, 1.1f, 0f);

            // pivot housing: turret body + accent strip on top
            pv.Submesh(St).Box(new Vector3(0f, 0f, -0.05f), new Vector3(0.7f, 0.42f, 0.8f), 0.04f);
            pv.Submesh(Ac).Box(new Vector3(0f, 0.235f, -0.05f), new Vector3(0.52f, 0.05f, 0.62f), 0.01f); // accent strip
            if (L >= 2)
            {
                // heavier: flanking coolant tanks + rear magazine
                for (int s = -1; s <= 1; s += 2)
                    pv.Submesh(Ac).Box(new Vector3(s * 0.385f, 0f, -0.02f), new Vector3(0.07f, 0.34f, 0.64f), 0.012f);
                pv.Submesh(D).Box(new Vector3(0f, 0.04f, -0.55f), new Vector3(0.44f, 0.30f, 0.30f), 0.03f);
            }
            if (L >= 3)
            {
                // full bank: glow side strips + coil with a glowing tip behind the breech
                for (int s = -1; s <= 1; s += 2)
                    pv.Submesh(Gl).Box(new Vector3(s * 0.428f, 0.02f, -0.02f), new Vector3(0.012f, 0.06f, 0.5f), 0f);
                pv.Submesh(D).CylinderBetween(new Vector3(0.22f, 0.24f, -0.3f), new Vector3(0.22f, 0.70f, -0.3f), 0.025f, 6, true);
                pv.Submesh(Gl).Sphere(new Vector3(0.22f, 0.72f, -0.3f), 0.06f, 6, 4, false);
            }

            // barrels: L3 = quad bank (wider grouping), others twin
            barrel.transform.localPosition = new Vector3(0f, 0.02f, 0.3f);
            float blen = L == 2 ? 1.15f : L == 1 ? 0.95f : 1.3f;
            float bw = L == 1 ? 0.055f : 0.065f;
            br.Submesh(D).Box(new Vector3(0f, 0f, .12f), new Vector3(L == 3 ? 0.56f : 0.46f, L == 3 ? 0.32f : 0.26f, 0.34f), 0.03f); // housing
            if (L < 3)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    // The rail is centred at 0.1 + blen/2, so it runs from z 0.1 to 0.1 + blen.
                    // The collar at blen + 0.06 covers its last stretch.
                    br.Submesh(St).Cylinder(new Vector3(s * 0.13f, 0f, .1f + blen * .5f), Quaternion.identity,
                        bw, blen, 10, true, 0.008f);                       // rail barrel
                    br.Submesh(Ac).Cylinder(new Vector3(s * 0.13f, 0f, blen + .06f), Quaternion.identity,
                        bw + 0.018f, 0.1f, 10, true);                      // accent muzzle collar
                }
                if (L == 2) // stabilizer collar ring
                    br.Submesh(Ac).Tube(new Vector3(0f, 0f, 0.4f), Quaternion.identity, 0.28f, 0.18f, 0.12f, 12);
            }
            else
            {
                for (int s = -1; s <= 1; s += 2)
                    for (int v = -1; v <= 1; v += 2)
                    {
                        // The quad bank places rails at x ±0.15 and y ±0.075, giving four corners
                        // around the barrel axis.
                        var c = new Vector3(s * 0.15f, v * 0.075f, 0f);
                        br.Submesh(St).Cylinder(c + new Vector3(0, 0, .1f + blen * .5f), Quaternion.identity,
                            bw, blen, 10, true, 0.008f);
                        br.Submesh(Ac).Cylinder(c + new Vector3(0, 0, blen + .06f), Quaternion.identity, bw + 0.018f, 0.1f, 10, true);
                    }
                br.Submesh(Gl).Tube(new Vector3(0f, 0f, 0.62f), Quaternion.identity, 0.30f, 0.255f, 0.05f, 12); // bright emitter ring
                br.Submesh(Ac).Tube(new Vector3(0f, 0f, 0.4f), Quaternion.identity, 0.30f, 0.20f, 0.12f, 12);   // heavy stabilizer
            }
            // Placing the muzzle 0.15 past blen puts it just beyond the collar's front end. At L1
            // that is z 1.10.
            muzzle = new Vector3(0f, 0f, blen + 0.15f);
            h = L == 3 ? 1.95f : L == 2 ? 1.65f : 1.50f;
        }

        // ===================== 2 — SHATTER (violet plasma emitter) ==========
        // Short-range shatterer: hex hull with a glowing belt, two charge arms
        // rising from a central mast and a violet nucleus. L1: two arms. L2:
        // secondary emitter coils + nucleus ring. L3: front/back arms + an
        // outer accent ring.
        static void Shatter(int L, MeshBuilder bs, MeshBuilder pv, MeshBuilder br, GameObject pivot, GameObject barrel,
            out Vector3 muzzle, out float h)
        {
            bs.Submesh(St).CylinderBetween(new Vector3(0, 0.19f, 0), new Vector3(0f, 0.7f, 0f), 0.42f, 6, false, 0.02f, 0.24f);
            Ring(bs, 0.42f, 0.50f, 0.38f, 0.07f, Gl, 6); // glowing belt
            pivot.transform.localPosition = new Vector3(0f, 0.7f, 0f);

            // pivot: octagonal hub + charge collar(s)
            pv.Submesh(D).CylinderBetween(Vector3.zero, new Vector3(0f, 0.32f, 0f), 0.20f, 8, true, 0.01f);
            pv.Submesh(Ac).Box(new Vector3(0f, 0.37f, 0f), new Vector3(0.62f, 0.09f, 0.2f), 0.015f); // accent pointer
            // Collars step up 0.09 from y 0.10, one per level, and only the top one glows. At L3
            // they sit at 0.10, 0.19 and 0.28.
            for (int i = 0; i < L; i++) // one collar per level, the top one glowing
                Ring(pv, 0.10f + i * 0.09f, 0.26f, 0.19f, 0.035f, i == L - 1 ? Gl : Ac, 10);

            // barrel mast up the center (the nucleus sits on it)
            barrel.transform.localPosition = new Vector3(0f, 0.42f, 0f);
            float top = L == 2 ? 1.05f : L == 1 ? 0.85f : 1.35f;
            float arm = L == 3 ? 0.28f : 0.22f;
            // two charge arms going out from the mast, each with a glowing cap
            for (int s = -1; s <= 1; s += 2)
            {
                br.Submesh(St).CylinderBetween(new Vector3(s * 0.17f, 0f, 0f), new Vector3(s * arm, top, 0f), 0.058f, 6, false, 0.01f, 0.045f);
                br.Submesh(Gl).Sphere(new Vector3(s * arm, top + 0.03f, 0f), 0.075f, 8, 5, false); // emissive emitter cap
                if (L >= 2)
                    br.Submesh(Ac).CylinderBetween(new Vector3(s * 0.2f, top * 0.3f, 0f), new Vector3(s * (0.2f + (arm - 0.17f) * 0.3f), top * 0.52f, 0f), 0.078f, 6); // secondary emitter coil
            }
            if (L == 3) // 2 more arms front/back
                for (int s = -1; s <= 1; s += 2)
                {
                    br.Submesh(St).CylinderBetween(new Vector3(0, 0f, s * 0.17f), new Vector3(0, top * 0.7f, s * 0.26f), 0.052f, 6, false, 0.01f, 0.04f);
                    br.Submesh(Gl).Sphere(new Vector3(0, top * .7f + .03f, s * .26f), 0.065f, 8, 5, false);
                }
            // violet shatter nucleus with its rings
            float ny = top * 0.52f;
            // The nucleus radius is 0.15, 0.20 or 0.27 per level. The ring radii and the muzzle
            // offset below are all derived from it.
            float ns = L == 3 ? 0.27f : L == 2 ? 0.20f : 0.15f;
            br.Submesh(Gl).Sphere(new Vector3(0f, ny, 0f), ns, 10, 6, false);
            if (L >= 2) br.Submesh(Gl).Tube(new Vector3(0f, ny, 0f), Quaternion.identity, ns + 0.16f, ns + 0.12f, 0.03f, 20);
            if (L >= 3) br.Submesh(Ac).Tube(new Vector3(0f, ny, 0f), Quaternion.identity, ns + 0.30f, ns + 0.25f, 0.035f, 20);
            // The muzzle sits 0.1 in front of the nucleus surface. At L1, ns 0.15 and top 0.85
            // give (0, 0.442, 0.25).
            muzzle = new Vector3(0f, ny, ns + 0.1f);
            // 1.12 is the pivot height 0.7 plus the barrel offset 0.42, so the pick box reaches
            // the arm tops plus 0.15. At L1 that is 2.12.
            h = 1.12f + top + 0.15f;
        }

        // ===================== 3 — FROST PRISM (crystal ice emitter) ========
        // Slow-ice ray: glowing prism cluster on a pedestal with frost rings,
        // and an ice-blue ray tube.
        static void Frost(int L, MeshBuilder bs, MeshBuilder pv, MeshBuilder br, GameObject pivot, GameObject barrel,
            out Vector3 muzzle, out float h)
        {
            bs.Submesh(St).CylinderBetween(new Vector3(0, 0.19f, 0), new Vector3(0f, 0.9f, 0f), 0.27f, 8, false, 0.01f);
            // There are level + 1 rings. They climb 0.17 from y 0.34, narrow by 0.02 each and
            // alternate accent and glow. At L3 the fourth ring sits at 0.85, below the 0.9
            // pedestal top.
            for (int i = 0; i < L + 1; i++) // base frost rings (one more per level)
                Ring(bs, 0.34f + i * 0.17f, 0.44f - i * 0.02f, 0.30f, 0.07f, i % 2 == 0 ? Ac : Gl, 10);
            pivot.transform.localPosition = new Vector3(0f, 0.9f, 0f);

            // pivot: crystal cluster — central prism + N outward spines (L1:3, L2:5, L3:8)
            float ch = L == 2 ? 1.2f : L == 1 ? 0.9f : 1.55f; // central prism height
            pv.Submesh(Gl).CylinderBetween(Vector3.zero, new Vector3(0, ch, 0), 0.24f, 6, false, 0f, 0.025f); // bright prism
            pv.Submesh(Ac).CylinderBetween(new Vector3(0, -0.01f, 0), new Vector3(0, 0.08f, 0), 0.30f, 6, false, 0.01f);
            int n = L == 3 ? 8 : L == 2 ? 5 : 3;
            for (int i = 0; i < n; i++)
            {
                // At L3 every odd spine is turned 0.2 rad off the even spacing and made longer,
                // 0.9 against 0.55.
                float a = i * Mathf.PI * 2f / n + (L == 3 && i % 2 == 1 ? 0.2f : 0f);
                float len = L == 3 && i % 2 == 1 ? 0.9f : 0.55f;
                var b = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                pv.Submesh(Gl).CylinderBetween(b * 0.2f, b * (0.38f + 0.1f * len) + new Vector3(0, len * (L == 1 ? .7f : .9f), 0),
                    0.085f, 5, false, 0f, 0.012f); // prism spine
            }
            if (L >= 3) pv.Submesh(Gl).Tube(new Vector3(0f, ch * 0.62f, 0f), Up, 0.52f, 0.47f, 0.03f, 18); // bright step ring
            if (L >= 2) pv.Submesh(Ac).Tube(new Vector3(0f, ch * 0.3f, 0f), Up, 0.36f, 0.30f, 0.04f, 10);  // accent lower ring

            // barrel: icy ray emitter tube along the pivot's forward axis
            barrel.transform.localPosition = new Vector3(0f, 0.12f, 0.1f);
            br.Submesh(D).Tube(new Vector3(0, 0, 0.1f), Quaternion.identity, 0.14f, 0.07f, 0.2f, 8);
            br.Submesh(Gl).CylinderBetween(new Vector3(0, 0, 0.15f), new Vector3(0, 0, 0.7f), 0.075f, 6, false, 0f, 0.012f);
            muzzle = new Vector3(0f, 0f, 0.75f);
            // The height is pivot height 0.9 plus prism height plus 0.05. At L1 that is 1.85.
            h = 0.9f + ch + 0.05f;
        }

        // ===================== 4 — MORTAR (artillery cannon) ================
        // AoE throw: trunnion-mounted cannon on a wide platform, pitched skyward.
        // L1: one barrel. L2: longer barrel, side armor racks, breech band.
        // L3: twin barrels, wider trunnions + heavy crew armor.
        static void Mortar(int L, MeshBuilder bs, MeshBuilder pv, MeshBuilder br, GameObject pivot, GameObject barrel,
            out Vector3 muzzle, out float h)
        {
            bs.Submesh(St).CylinderBetween(new Vector3(0, 0.19f, 0), new Vector3(0f, 0.55f, 0f), 0.88f, 8, false, 0.02f, 0.72f);
            Ring(bs, 0.54f, 0.75f, 0.60f, 0.05f, Ac, 8); // amber trim band
            if (L >= 2) // amber side armor racks
                for (int i = 0; i < 4; i++)
                {
                    // Racks sit at 45, 135, 225 and 315 degrees at radius 0.86. The same rotation
                    // turns both the offset and the box, so each faces outward, between the L3
                    // armor blocks at 0, 90, 180 and 270.
                    bs.Submesh(Ac).Box(Quaternion.Euler(0, i * 90f + 45f, 0) * new Vector3(0f, 0.38f, 0.86f),
                        new Vector3(0.5f, 0.34f, 0.1f), Quaternion.Euler(0, i * 90f + 45f, 0), 0.02f);
                }
            if (L >= 3) // heavier crew armor
                for (int i = 0; i < 4; i++)
                    bs.Submesh(D).Box(Quaternion.Euler(0, i * 90f, 0) * new Vector3(0f, 0.35f, 0.9f), new Vector3(0.3f, 0.2f, 0.12f),
                        Quaternion.Euler(0, i * 90f, 0), 0.02f);
            pivot.transform.localPosition = new Vector3(0f, 0.75f, 0f);

            // pivot: traversing base + trunnion housings, wider at L3
            pv.Submesh(D).CylinderBetween(new Vector3(0f, -0.2f, 0f), new Vector3(0f, 0.14f, 0f), 0.52f, 10, true, 0.015f);
            float halfx = L == 3 ? 0.62f : 0.46f;
            for (int s = -1; s <= 1; s += 2) // left/right trunnion housings + accent plate
            {
                pv.Submesh(St).Box(new Vector3(s * halfx, 0.2f, 0f), new Vector3(0.12f, 0.55f, 0.5f), 0.02f);
                pv.Submesh(Ac).Box(new Vector3(s * (halfx + 0.065f), 0.38f, 0f), new Vector3(0.02f, 0.18f, 0.3f), 0.004f);
            }

            // barrel: one heavy tube (L1/L2) or twin bore (L3), each with an
            // accent recoil collar near the breech
            barrel.transform.localPosition = new Vector3(0f, 0.38f, 0f);
            // A negative pitch about X tilts local +Z upward, so the barrel and its child muzzle
            // aim 55 degrees above horizontal.
            barrel.transform.localRotation = Quaternion.Euler(-55f, 0f, 0f); // muzzle pitched skyward
            float tlen = L == 1 ? 0.95f : 1.1f;
            int bores = L == 3 ? 2 : 1;
            float rad = L == 1 ? 0.30f : 0.34f;
            // At L3 the two bores sit at x = ±0.28. A 0.25 radius keeps the trunks apart, and the
            // 0.28 recoil collars just meet on the centre line.
            if (L == 3) rad = 0.25f;
            for (int i = 0; i < bores; i++)
            {
                float lx = bores == 2 ? (i == 0 ? -0.28f : 0.28f) : 0f;
                // Each trunk is centred at z 0.35 and spans tlen, so its front end is at 0.35 +
                // tlen/2, where the bright rim sits.
                br.Submesh(D).Tube(new Vector3(lx, 0, 0.35f), Quaternion.identity, rad, rad - 0.1f, tlen, 12); // steel trunk
                br.Submesh(Ac).Tube(new Vector3(lx, 0, 0.62f), Quaternion.identity, rad + 0.03f, rad - 0.07f, 0.12f, 12); // recoil collar
                br.Submesh(Gl).Tube(new Vector3(lx, 0, 0.35f + tlen * 0.5f + 0.01f), Quaternion.identity, rad + 0.02f, rad - 0.02f, 0.025f, 12); // bright muzzle rim
                br.Submesh(Gl).Cylinder(new Vector3(lx, 0, 0.3f), Quaternion.identity, rad - 0.11f, 0.03f, 10, false); // bright bore chamber
            }
            if (L >= 2) // reinforced breech band
                br.Submesh(St).Box(new Vector3(0f, -rad - 0.05f, 0.05f), new Vector3(0.5f, 0.1f, 0.4f), 0.02f);
            // The muzzle sits 0.06 past the trunk's front end. x stays 0, so at L3 it lies midway
            // between the two bores.
            muzzle = new Vector3(0f, 0f, 0.35f + tlen * 0.5f + 0.06f);
            h = L == 2 ? 1.85f : L == 1 ? 1.7f : 2.1f;
        }

        // ===================== 5 — MARKSMAN (gold relay mast) ===============
        // Tall mast braced by three struts, a rotating relay head and a long
        // boom; rings on the mast, a glowing lens and receiver collars on the
        // boom are added per level.
        static void Marksman(int L, MeshBuilder bs, MeshBuilder pv, MeshBuilder br, GameObject pivot, GameObject barrel,
            out Vector3 muzzle, out float h)
        {
            // The mast top is the same at every level. Only the mast rings, boom length and head
            // details change with the level.
            float mast = 1.7f; // fixed mast top all levels; rotor sits on top
            var mastTop = new Vector3(0f, mast, 0f);
            bs.Submesh(D).CylinderBetween(new Vector3(0, 0.19f, 0), mastTop, 0.12f, 8, true);
            for (int s = 0; s < 3; s++)
            {
                // Three struts 120 degrees apart, offset by 0.5 rad, run from radius 0.78 on the
                // plinth to 0.08 just under the mast top.
                float a = s * 120f * Mathf.Deg2Rad + 0.5f;
                bs.Submesh(St).CylinderBetween(new Vector3(Mathf.Sin(a) * 0.78f, 0.19f, Mathf.Cos(a) * 0.78f),
                    new Vector3(Mathf.Sin(a) * 0.08f, mast - 0.05f, Mathf.Cos(a) * 0.08f), 0.065f, 6, false, 0.005f, 0.05f);
            }
            // emitter rings on the mast, added per level
            if (L >= 2) Ring(bs, 0.62f, 0.60f, 0.52f, 0.06f, Ac, 12);
            if (L >= 3) Ring(bs, 1.05f, 0.44f, 0.37f, 0.05f, Gl, 12);
            pivot.transform.localPosition = mastTop;

            // pivot: rotor hub + accent side plates
            pv.Submesh(D).Box(new Vector3(0f, 0.04f, 0f), new Vector3(0.46f, 0.2f, 0.56f), 0.03f);
            for (int s = -1; s <= 1; s += 2)
                pv.Submesh(Ac).Box(new Vector3(s * 0.25f, 0.06f, 0f), new Vector3(0.05f, 0.24f, 0.46f), 0.01f); // side plates
            if (L >= 3) // receiver lens: strut up to a glowing lens
            {
                pv.Submesh(D).CylinderBetween(new Vector3(0f, 0.14f, -0.2f), new Vector3(0f, 0.62f, -0.2f), 0.022f, 6, true);
                pv.Submesh(Gl).Sphere(new Vector3(0f, 0.64f, -0.2f), 0.055f, 6, 4, false);
            }

            // barrel: boom arm facing +Z with a short relay dish
            barrel.transform.localPosition = new Vector3(0f, 0.27f, 0f);
            float blen = L == 2 ? 1.7f : L == 1 ? 1.4f : 2.0f;
            for (int s = -1; s <= 1; s += 2)
                br.Submesh(St).BoxBetween(new Vector3(s * 0.07f, 0f, -0.35f), new Vector3(s * 0.07f, 0f, blen), new Vector2(0.06f, 0.08f), 0.008f);
            br.Submesh(Gl).Box(new Vector3(0f, -0.005f, blen * .33f), new Vector3(0.045f, 0.03f, blen * 1f), 0f);
            br.Submesh(D).Box(new Vector3(0f, -0.06f, 0f), new Vector3(0.2f, 0.07f, 0.5f), 0.01f);
            br.Submesh(D).Tube(new Vector3(0f, 0.14f, 0.1f), Quaternion.identity, 0.07f, 0.05f, 0.5f, 10); // dish back rib
            br.Submesh(Ac).Tube(new Vector3(0f, 0.14f, 0.3f), Quaternion.identity, 0.085f, 0.06f, 0.05f, 10); // dish rim
            br.Submesh(Ac).Box(new Vector3(0f, 0.07f, 0.1f), new Vector3(0.05f, 0.05f, 0.05f), 0f); // accent rotor pivot dot
            // receiver collars along the boom (more per level)
            int bars = L == 3 ? 4 : L == 2 ? 2 : 0;
            // Collars spread evenly from z 0.5 to blen - 0.1. At L3, blen 2.0 gives 0.5, about
            // 0.97, about 1.43 and 1.9, and L1 has none. Max(1, ...) keeps the step finite if bars
            // were 1.
            for (int i = 0; i < bars; i++)
                br.Submesh(Gl).Tube(new Vector3(0f, 0f, 0.5f + i * (blen - 0.6f) / Mathf.Max(1, bars - 1)), Quaternion.identity,
                    0.145f, 0.115f, 0.05f, 10);
            for (int s = -1; s <= 1; s += 2)
                br.Submesh(Ac).Box(new Vector3(s * 0.07f, 0f, blen + 0.03f), new Vector3(0.075f, 0.1f, 0.06f), 0.008f); // receiver pips
            muzzle = new Vector3(0f, 0f, blen + 0.1f);
            h = L == 2 ? 2.35f : L == 1 ? 2.2f : 2.6f;
        }

        // ------------------------------------------------------------ base --
        // The central core: a plinth with corner pylons topped by glowing
        // emitter cubes, diagonal coolant struts and gravity rings around a
        // glowing core.
        public GameObject BuildBase(Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("DefenseBase"); root.transform.SetParent(parent, false);
            var accCyan = new Color(0.2f, 0.9f, 1f);
            // The base uses glow 3.0 rather than the tower default of 3.2.
            var mats = Mats(materials, accCyan, 3.0f);
            var b = new MeshBuilder();
            b.Submesh(St).Box(new Vector3(0, 0.15f, 0), new Vector3(3.0f, 0.3f, 3.0f), 0.05f); // plinth
            b.Submesh(D).Box(new Vector3(0, 0.4f, 0), new Vector3(2.3f, 0.22f, 2.3f), 0.04f);  // hull deck breaking the slab
            for (int i = -1; i <= 1; i += 2) // glowing edge strips
                b.Submesh(Gl).Box(new Vector3(0, 0.306f, i * 1.3f), new Vector3(2.7f, 0.012f, 0.07f), 0f);
            for (int i = -1; i <= 1; i += 2)
                b.Submesh(Gl).Box(new Vector3(i * 1.3f, 0.306f, 0), new Vector3(0.07f, 0.012f, 2.7f), 0f);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    var o = new Vector3(sx * 1.2f, 0f, sz * 1.2f);
                    b.Submesh(D).Frustum(o + new Vector3(0, .85f, 0), new Vector2(.36f, .36f), new Vector2(.22f, .22f), 1.1f); // pylon
                    b.Submesh(Ac).Box(o + new Vector3(0, 1.43f, 0), new Vector3(.3f, .08f, .3f), 0.01f); // accent cap
                    b.Submesh(Gl).Box(o + new Vector3(0, 1.50f, 0), new Vector3(.14f, .06f, .14f), 0f); // bright emitter cube
                }
            b.Submesh(St).CylinderBetween(new Vector3(0, .5f, 0), new Vector3(0, 1.3f, 0), 0.6f, 8, false, 0.02f, 0.38f);
            Ring(b, 0.9f, 0.7f, 0.52f, 0.07f, Ac, 8);
            for (int i = 0; i < 4; i++) // diagonal coolant struts: accent coil + emissive tip dot
            {
                float a = (45f + i * 90f) * Mathf.Deg2Rad;
                b.Submesh(Ac).CylinderBetween(new Vector3(Mathf.Sin(a) * 0.4f, 1.3f, Mathf.Cos(a) * 0.4f),
                    new Vector3(Mathf.Sin(a) * 0.72f, 2.35f, Mathf.Cos(a) * 0.72f), 0.07f, 6, false, 0.005f, 0.05f);
                b.Submesh(Gl).Sphere(new Vector3(Mathf.Sin(a) * 0.72f, 2.4f, Mathf.Cos(a) * 0.72f), 0.08f, 6, 4, false);
            }
            b.Submesh(Gl).Tube(new Vector3(0, 1.95f, 0), Up, 0.95f, 0.9f, 0.03f, 24); // mid gravity ring
            // This ring has the same centre and height as the mid ring but is tilted 30 degrees,
            // so the two rings cross.
            b.Submesh(Ac).Tube(new Vector3(0, 1.95f, 0), Quaternion.Euler(30, 0, 0), 0.86f, 0.8f, 0.03f, 24);
            b.Submesh(Gl).CylinderBetween(new Vector3(0, 2.6f, 0), new Vector3(0, 4.2f, 0), 0.05f, 6, true); // active beam spine
            b.Submesh(Ac).CylinderBetween(new Vector3(0, 2.45f, 0), new Vector3(0, 2.75f, 0), 0.20f, 6, false, 0f, 0.07f); // echo projector
            Rend(root, b, mats);
            OwnedMeshes.Attach(root);
            // The box spans y 0 to 1.5 over the 3.0 plinth. Struts, rings and the core above 1.5
            // lie outside it.
            var col = root.AddComponent<BoxCollider>(); // full-footprint base collider
            col.center = new Vector3(0, 0.75f, 0); col.size = new Vector3(3.0f, 1.5f, 3.0f);

            // The core sits at y 1.95, the same height as both gravity rings. Its 0.5 radius stays
            // inside the tilted ring's 0.8 inner radius.
            var core = Child(root.transform, "Core", new Vector3(0, 1.95f, 0)); // bright cyan core
            var cb = new MeshBuilder();
            cb.Sphere(Vector3.zero, 0.5f, 8, 5, false);
            // The core uses a material made here rather than one from Mats, and it has a single
            // submesh, so it is rendered directly instead of through Rend.
            var cmat = materials.CreateUnique(accCyan, 0.5f, 0f); MaterialLibrary.SetEmission(cmat, accCyan, 3.5f);
            cb.ToRenderer(core, new[] { cmat }, "Core", ShadowCastingMode.On, true);
            return root;
        }

        // ------------------------------------------------------------ helmet --
        public GameObject BuildHelmet(float headDiameter, int tier, Transform parent, MaterialLibrary materials)
        {
            tier = Mathf.Clamp(tier, 1, 3);
            float r = headDiameter * 0.5f;
            // Heights are given in head radii. With a 0.4 head, r is 0.2 and Y(1.55) is 0.31 above
            // the origin.
            Vector3 Y(float y) => new Vector3(0f, y * r, 0f); // offset along the head's up axis
            var root = new GameObject($"Helmet_T{tier}"); root.transform.SetParent(parent, false);
            var mats = new[]
            {
                materials.Get(tier == 1 ? new Color(0.42f, 0.28f, 0.18f) : new Color(0.2f, 0.22f, 0.26f), 0.25f, 0.5f), // 0 shell/leather
                materials.Get(tier == 3 ? new Color(0.36f, 0.4f, 0.47f) : new Color(0.55f, 0.58f, 0.62f), 0.5f, 0.85f), // 1 trim/brim/metal
                materials.Get(new Color(0.09f, 0.09f, 0.1f), 0.3f, 0.5f),                                               // 2 dark detail
                materials.GetEmissive(new Color(1f, 0.25f, 0.08f), 3.5f, 0.3f)                                          // 3 emissive
            };
            var b = new MeshBuilder();

            // One helmet concept per tier, scaled to the head.
            if (tier == 1)
            {
                // ---- Tier 1: leather miner cap + soft brim + lamp ----
                b.Submesh(D).CylinderBetween(Y(0.32f), Y(1.55f), r * 1.10f, 10, false, 0.01f, r * 0.88f); // skull cap
                b.Submesh(St).Tube(Y(0.30f), Up, r * 1.20f, r * 1.04f, r * 0.12f, 10);                    // soft brim
                b.Submesh(St).Tube(Y(1.55f), Up, r * 0.92f, r * 0.80f, r * 0.08f, 10);                    // crown band so the cap shape reads
                b.Submesh(Ac).Box(new Vector3(r * 0.5f, r * 0.9f, r * 0.8f), new Vector3(r * 0.5f, r * 0.35f, r * 0.12f),
                    Quaternion.Euler(0f, 30f, 0f), 0.01f);                                                // mining lamp
                b.Submesh(St).CylinderBetween(new Vector3(-r * 0.95f, r * 1.2f, 0), new Vector3(0, r * 1.9f, 0), r * 0.05f, 5, true); // straps
                b.Submesh(St).CylinderBetween(new Vector3(r * 0.95f, r * 1.2f, 0), new Vector3(0, r * 1.9f, 0), r * 0.05f, 5, true);
            }
            else if (tier == 2)
            {
                // ---- Tier 2: segmented riot helmet with top crest ----
                float[] W = { 1.12f, 1.10f, 0.98f, 0.74f, 0.40f };
                // W and elv describe five profile stations. Each of the four segments runs from
                // station i to i + 1, tapering from W[i] to W[i+1], so both arrays need one more
                // entry than the loop count.
                float[] elv = { 0.30f, 0.55f, 0.85f, 1.08f, 1.24f };
                for (int i = 0; i < 4; i++)
                    b.Submesh(D).CylinderBetween(Y(elv[i]), Y(elv[i + 1]), r * W[i], 10, false, 0.008f, r * W[i + 1]);
                b.Submesh(St).Tube(Y(0.30f), Up, r * 1.22f, r * 1.07f, r * 0.12f, 10);                    // base collar
                b.Submesh(St).Box(Y(1.0f) + new Vector3(0, 0, 0), new Vector3(r * 0.14f, r * 0.14f, r * 2.1f),
                    Quaternion.identity, 0.01f);                                                          // top crest stripe
                for (int i = 0; i < 8; i++) // ventilation dots
                {
                    float a = i * 45f * Mathf.Deg2Rad;
                    b.Submesh(St).Sphere(new Vector3(Mathf.Sin(a) * r * 1.2f, r * 0.43f, Mathf.Cos(a) * r * 1.2f) * 1f,
                        r * 0.05f, 5, 3, false);
                }
                for (int s = -1; s <= 1; s += 2) // ear guards
                    b.Submesh(D).Box(new Vector3(s * r * 1.04f, r * 0f, -r * 0.1f), new Vector3(r * 0.1f, r * 0.7f, r * 0.8f), 0.008f);
            }
            else
            {
                // ---- Tier 3: heavy war helm with face guard, glowing visor slit,
                // cheek plates, crest and neck guard ----
                float[] W = { 1.18f, 1.16f, 1.02f, 0.78f, 0.40f };
                // The first station starts below the origin, at -0.25 r, so this helm reaches
                // lower than tier 2, which starts at 0.30 r.
                float[] elv = { -0.25f, 0.40f, 0.80f, 1.10f, 1.30f };
                for (int i = 0; i < 4; i++)
                    b.Submesh(D).CylinderBetween(Y(elv[i]), Y(elv[i + 1]), r * W[i], 10, false, 0.008f, r * W[i + 1]);
                b.Submesh(St).Box(new Vector3(0f, r * 0.08f, r * 1.12f), new Vector3(r * 1.5f, r * 0.62f, r * 0.2f), 0.012f * r); // face guard
                b.Submesh(Gl).Box(new Vector3(0f, r * 0.12f, r * 1.235f), new Vector3(r * 1.2f, r * 0.1f, r * 0.04f), 0f);        // glowing visor slit
                b.Submesh(Ac).Box(new Vector3(0f, r * 0.44f, r * 1.14f), new Vector3(r * 1.3f, r * 0.08f, r * 0.2f), 0f);         // dark brow band
                for (int s = -1; s <= 1; s += 2)
                {
                    b.Submesh(St).Box(new Vector3(s * r * 1.14f, -r * 0.1f, 0f), new Vector3(r * 0.14f, r * 0.9f, r * 1.2f), 0.01f * r); // cheek plate
                    b.Submesh(Ac).Sphere(new Vector3(s * r * 1.23f, r * 0.15f, r * 0.3f), r * 0.07f, 5, 3, false);                  // rivets
                    b.Submesh(Ac).Sphere(new Vector3(s * r * 1.23f, -r * 0.3f, r * 0.3f), r * 0.07f, 5, 3, false);
                }
                b.Submesh(St).Box(Y(1.18f) + new Vector3(0f, 0f, -r * 0.1f), new Vector3(r * 0.16f, r * 0.34f, r * 1.7f), 0.01f * r); // crest
                b.Submesh(Ac).Box(new Vector3(0f, -r * 0.3f, -r * 1f), new Vector3(r * 1.3f, r * 0.7f, r * 0.2f), 0.01f * r);        // neck guard
            }

            Rend(root, b, mats);
            OwnedMeshes.Attach(root);
            return root;
        }

        // ------------------------------------------------------------- pad --
        public GameObject BuildPad(float radius, Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("BuildPad"); root.transform.SetParent(parent, false);
            float y0 = 0.005f;
            var b = new MeshBuilder();
            // Submesh 0 takes the first material passed below (accMat) and 1 takes the second, so
            // these indices do not follow the D/St slot names.
            b.Submesh(0).Tube(new Vector3(0, y0 + 0.003f, 0), Up, radius, radius * 0.88f, 0.006f, 6); // outer hex accent ring
            b.Submesh(0).Tube(new Vector3(0, y0 + 0.0045f, 0), Up, radius * 0.5f, radius * 0.44f, 0.009f, 6); // inner accent ring
            b.Submesh(1).Tube(new Vector3(0, y0 + 0.002f, 0), Up, radius * 0.86f, radius * 0.52f, 0.004f, 6); // structure ring bridging outer/inner
            // buildable contour: cyan emissive accent + dark structure body
            var accMat = materials.CreateUnique(new Color(0.3f, 0.9f, 1f), 0.3f, 0f);
            MaterialLibrary.SetEmission(accMat, new Color(0.3f, 0.9f, 1f), 2.2f);
            var structMat = materials.Get(new Color(0.06f, 0.09f, 0.12f), 0.5f, 0.3f);
            // Shadow casting is off here, unlike the tower, base and helmet parts.
            b.ToRenderer(root, new[] { accMat, structMat }, "BuildPad", ShadowCastingMode.Off, false);
            OwnedMeshes.Attach(root);
            root.AddComponent<DefensePadPulse>().Material = accMat; // pulsing accent glow
            return root;
        }
    }
}
