using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    /// <summary>Procedural primitive towers and props.</summary>
    public sealed class DefensePlaceholders : IDefenseModels
    {
        public static readonly DefensePlaceholders Models = new DefensePlaceholders();

        /// <summary>
        /// Reads from a newly built default DefenseSettings, so the color comes from the default
        /// tower table; an unknown id falls back to white.
        /// </summary>
        static Color TowerColor(string id)
        {
            var def = new DefenseSettings().Tower(id);
            return def != null ? def.color : Color.white;
        }

        static GameObject Prim(PrimitiveType type, string name, Transform parent, Vector3 pos, Vector3 scale, Material m)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // Object.Destroy is deferred to the end of the frame, so the collider still exists for
            // the rest of this call.
            Object.Destroy(go.GetComponent<Collider>());
            // Passing false keeps pos and scale as values relative to the parent instead of world
            // values.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        public GameObject BuildTower(string towerId, int level, Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("Tower_" + towerId);
            root.transform.SetParent(parent, false);

            var accent = TowerColor(towerId);
            var metal = materials.Get(new Color(0.25f, 0.27f, 0.3f), 0.3f, 0.4f);
            var dark = materials.Get(accent * 0.8f, 0.25f, 0f);
            var glow = materials.GetEmissive(accent, 2.5f, 0.08f);

            Prim(PrimitiveType.Cylinder, "Base", root.transform, new Vector3(0, 0.3f, 0), new Vector3(1.6f, 0.3f, 1.6f), metal);
            // Level 1 gets no bands. Level 3 gets Band1 and Band2 at heights 0.76 and 0.90, with
            // widths 1.18 and 1.06, so each band is narrower than the one below.
            for (int i = 1; i < level; i++)   // level rings
                Prim(PrimitiveType.Cylinder, "Band" + i, root.transform, new Vector3(0, 0.62f + 0.14f * i, 0), new Vector3(1.3f - 0.12f * i, 0.04f, 1.3f - 0.12f * i), glow);

            var pivot = new GameObject("Pivot").transform;
            pivot.SetParent(root.transform, false);
            pivot.localPosition = new Vector3(0, 1.2f, 0);
            // The head grows with level: the factor is 1.0 at level 1 and 1.2 at level 3.
            Prim(PrimitiveType.Cube, "Head", pivot, Vector3.zero, new Vector3(0.8f, 0.55f, 0.8f) * (0.9f + 0.1f * level), dark);

            var barrel = new GameObject("Barrel").transform;
            barrel.SetParent(pivot, false);
            barrel.localPosition = new Vector3(0, 0.1f, 0.2f);
            // Only shatter and frost get a glowing orb; every other id, including one not in the
            // table, gets a tube.
            bool isProjectile = towerId != "shatter" && towerId != "frost";
            if (isProjectile)
            {
                // A Unity cylinder is two units tall, so a Y scale of half the length gives the
                // full length, and centring it at len/2 puts one end at the barrel origin. The 90°
                // turn about X then points it along +Z. For example, marksman is 1.4 long and
                // mortar is 0.6.
                float len = towerId == "marksman" ? 1.4f : towerId == "mortar" ? 0.6f : 0.9f;
                float width = towerId == "mortar" ? 0.36f : 0.14f;
                var tube = Prim(PrimitiveType.Cylinder, "Tube", barrel, new Vector3(0, 0, len * 0.5f), new Vector3(width, len * 0.5f, width), metal);
                tube.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
            else
            {
                Prim(PrimitiveType.Sphere, "Orb", barrel, new Vector3(0, 0.45f, -0.2f), Vector3.one * (0.45f + 0.08f * level), glow);
            }

            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(barrel, false);
            // Projectile muzzles sit along +Z, at 1.45 for marksman and 0.95 for the others. Orb
            // towers put the muzzle at the orb's centre.
            muzzle.localPosition = isProjectile
                ? new Vector3(0, 0, towerId == "marksman" ? 1.45f : 0.95f)
                : new Vector3(0, 0.45f, -0.2f);

            // A single box covers the whole tower: it is 1.8 tall and centred at 0.9, so it spans
            // from the ground up to 1.8.
            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0, 0.9f, 0);
            col.size = new Vector3(1.6f, 1.8f, 1.6f);
            return root;
        }

        public GameObject BuildBase(Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("Base");
            root.transform.SetParent(parent, false);
            Prim(PrimitiveType.Cube, "Plinth", root.transform, new Vector3(0, 0.5f, 0), new Vector3(3.2f, 1.0f, 3.2f), materials.Get(new Color(0.3f, 0.32f, 0.36f), 0.3f, 0.3f));
            // The 1.4-wide core centred at 1.9 has its bottom at 1.2, above the top of the
            // 1.0-tall plinth.
            Prim(PrimitiveType.Sphere, "Core", root.transform, new Vector3(0, 1.9f, 0), Vector3.one * 1.4f, materials.CreateUnique(new Color(0.3f, 0.9f, 1f), 0.08f, 0f));
            return root;
        }

        public GameObject BuildHelmet(float headDiameter, int tier, Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("Helmet");
            root.transform.SetParent(parent, false);
            // Tier 0 gives the first color and tier 3 the second. Color.Lerp clamps its factor, so
            // tiers above 3 or below 0 stay at the end colors.
            var color = Color.Lerp(new Color(0.42f, 0.46f, 0.36f), new Color(0.75f, 0.72f, 0.7f), tier / 3f);
            var mat = materials.Get(color, 0.35f, 0.5f);
            float d = headDiameter;
            // Each size is a multiple of headDiameter, so the dome (1.14 to 1.16 times the head)
            // is slightly larger than the head it covers.
            Prim(PrimitiveType.Sphere, "Dome", root.transform, new Vector3(0, d * 0.12f, -d * 0.02f), new Vector3(d * 1.14f, d * 0.95f, d * 1.16f), mat);
            Prim(PrimitiveType.Cylinder, "Brim", root.transform, new Vector3(0, d * 0.02f, 0), new Vector3(d * 1.34f, d * 0.03f, d * 1.36f), mat);
            return root;
        }

        public GameObject BuildPad(float radius, Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("Pad");
            root.transform.SetParent(parent, false);
            // The ring is radius*2 across and the inner disc radius*1.7, which leaves a visible
            // outer band. The inner disc sits a little higher (0.01 against 0.005) so it is drawn
            // over the ring.
            Prim(PrimitiveType.Cylinder, "Ring", root.transform, new Vector3(0, 0.005f, 0), new Vector3(radius * 2f, 0.004f, radius * 2f),
                materials.GetEmissive(new Color(0.3f, 0.8f, 1f), 0.8f, 0.08f));
            Prim(PrimitiveType.Cylinder, "Inner", root.transform, new Vector3(0, 0.01f, 0), new Vector3(radius * 1.7f, 0.004f, radius * 1.7f),
                materials.Get(new Color(0.12f, 0.14f, 0.17f), 0.2f, 0f));
            return root;
        }

        public AudioClip Sound(string id) => null;
    }
}
