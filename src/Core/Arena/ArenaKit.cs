/*
 * Holds the per-build state that arena and prop code share: one material and UV scale per KitSlot,
 * a single MeshBuilder whose submesh index is the slot number, and the transform that parents
 * colliders. The constructor fills the slots from the theme's palette and art settings. Callers
 * then mix Use(slot).Box calls for visuals with AddBox or AddCapsule for colliders, and end with
 * Finish. Use retargets the one shared builder, so a builder returned by Use draws into that slot
 * only until the next Use call.
 */
using UnityEngine;
using UnityEngine.Rendering;
using HeadPoper.Core.Rendering;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Collider authoring plus a submesh-indexed mesh for an arena build: each
    /// material slot has its own submesh, material and UV scale.
    /// </summary>
    public sealed class ArenaKit
    {
        public const float SurfaceOffset = 0.005f;

        /// <summary>
        /// Indexed by (int)KitSlot, so every slot value must stay below KitSlot.Count. Slots that
        /// are never set keep a null material and a UV scale of 0.
        /// </summary>
        private readonly Material[] _materials = new Material[(int)KitSlot.Count];
        private readonly float[] _uvScales = new float[(int)KitSlot.Count];
        /// <summary>
        /// Incremented for every collider across the whole kit, so names stay unique even when
        /// callers reuse one, for example "Wall_N_0" and "Pilaster_7".
        /// </summary>
        private int _colliderSerial;

        public ArenaKit(MaterialLibrary library, ArenaTheme theme, Transform colliderRoot)
        {
            // theme must be non-null. A null art section falls back to default ArenaArt, but the
            // palette is used as given.
            Theme = theme;
            Palette = theme.palette;
            Art = theme.art ?? new ArenaArt();
            ColliderRoot = colliderRoot;
            Mesh = new MeshBuilder();

            var palette = Palette;
            var glossy = palette.smoothness;
            // World-space UV scales for floor tiles, wall panels and plates.
            var surfaceScale = 1f / (Mathf.Max(0.1f, Art.floorTileSize) * 4f);
            var panelScale = 1f / (Mathf.Max(0.1f, Art.wallPanelWidth) * 4f);
            // Plates use a 0.25 minimum texture size, capping this scale at 4.
            var plateScale = 1f / Mathf.Max(0.25f, Art.blockTextureSize);

            Set(KitSlot.Floor, library.GetTextured(palette.floor,
                ProceduralTextures.Floor(Art.floorPattern), glossy, 0f), surfaceScale);
            Set(KitSlot.FloorBorder, library.GetTextured(Color.Lerp(palette.floor, palette.trim, 0.55f),
                ProceduralTextures.Plates(), glossy, 0f), plateScale);
            Set(KitSlot.Wall, library.GetTextured(palette.wall, ProceduralTextures.WallPanels(), glossy, 0f), panelScale);
            // Trim smoothness is raised to at least 0.2 even on matte palettes.
            Set(KitSlot.Trim, library.Get(palette.trim, Mathf.Max(glossy, 0.2f)), 1f);
            Set(KitSlot.Cover, library.GetTextured(palette.cover, ProceduralTextures.Plates(), glossy, 0f), plateScale);
            Set(KitSlot.Platform, library.GetTextured(palette.platform, ProceduralTextures.Plates(), glossy, 0f), plateScale);
            // The accent material is emissive only when the theme asks for positive emission;
            // otherwise it is a plain lit material.
            Set(KitSlot.Accent, theme.accentEmission > 0f
                ? library.GetEmissive(palette.accent, theme.accentEmission)
                : library.Get(palette.accent, glossy), 1f);
            Set(KitSlot.Metal, library.Get(palette.metal, 0.38f, 0.25f), 1f);
            Set(KitSlot.Lamp, library.GetEmissive(palette.lamp, Art.lampEmission), 1f);
            Set(KitSlot.Sign, library.GetEmissiveTextured(palette.trim * 0.6f, null,
                ProceduralTextures.SignFace(), palette.accent, Art.signEmission, 0.08f), 1f);
            Set(KitSlot.Foliage, library.Get(palette.foliage, 0.05f, 0f), 1f);
            Set(KitSlot.Dark, library.Get(palette.trim * 0.35f, 0.1f), 1f);
            // Fills Prop0 through Prop0 + 3, which relies on the four prop slots being consecutive
            // enum values, the same range PropSlot clamps to.
            for (var i = 0; i < 4; i++)
            {
                Set(KitSlot.Prop0 + i, library.GetTextured(palette.Prop(i),
                    ProceduralTextures.Plates(), Mathf.Max(glossy, 0.15f), 0f), plateScale);
            }
        }

        public ArenaTheme Theme { get; }
        public Palette Palette { get; }
        public ArenaArt Art { get; }
        public MeshBuilder Mesh { get; }
        public Transform ColliderRoot { get; }
        public System.Collections.Generic.IReadOnlyList<Material> Materials => _materials;

        public float Bevel => Art.bevel;

        /// <summary>
        /// Retarget the shared mesh to the slot's submesh and UV scale and return the builder.
        /// </summary>
        public MeshBuilder Use(KitSlot slot)
        {
            Mesh.Submesh((int)slot);
            Mesh.UvScale = _uvScales[(int)slot];
            return Mesh;
        }

        /// <summary>One of the four prop palette slots; a negative index uses the fallback.</summary>
        public static KitSlot PropSlot(int colorIndex, int fallback = 0)
        {
            // For example, colorIndex -1 with fallback 2 gives Prop2, and colorIndex 7 is clamped
            // to Prop3.
            return KitSlot.Prop0 + Mathf.Clamp(colorIndex < 0 ? fallback : colorIndex, 0, 3);
        }

        public BoxCollider AddBox(string name, Vector3 center, Vector3 size, Quaternion rotation,
            PropCollision collision = PropCollision.Solid)
        {
            // Any collision kind other than Solid or Blocker creates no object and returns null,
            // so callers must accept a null collider.
            if (collision != PropCollision.Solid && collision != PropCollision.Blocker) return null;
            var go = CreateColliderObject(name, center, rotation, collision);
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        public CapsuleCollider AddCapsule(string name, Vector3 feet, float radius, float height,
            PropCollision collision = PropCollision.Solid)
        {
            if (collision != PropCollision.Solid && collision != PropCollision.Blocker) return null;
            // The centre is placed from the requested height before the clamp below. A clamped
            // capsule therefore reaches below the feet; for example, radius 0.4 and height 0.5 at
            // feet y 0 give a 0.8-tall capsule centred at 0.25.
            var go = CreateColliderObject(name, feet + Vector3.up * (height * 0.5f), Quaternion.identity, collision);
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = Mathf.Max(height, radius * 2f);
            // Direction 1 is Unity's Y axis, so the capsule stands upright.
            capsule.direction = 1;
            return capsule;
        }

        /// <summary>Upload the shared mesh to the arena's static geometry object.</summary>
        public MeshRenderer Finish(GameObject go)
        {
            // The mesh takes the target object's name, and the full slot material array is passed
            // with it.
            var renderer = Mesh.ToRenderer(go, _materials, go.name);
            go.isStatic = true;
            return renderer;
        }

        private void Set(KitSlot slot, Material material, float uvScale)
        {
            _materials[(int)slot] = material;
            _uvScales[(int)slot] = uvScale;
        }

        private GameObject CreateColliderObject(string name, Vector3 center, Quaternion rotation,
            PropCollision collision)
        {
            var go = new GameObject($"{name}_{_colliderSerial++}");
            go.transform.SetParent(ColliderRoot, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            // Blockers go on the Blocker layer and every other collider stays on layer 0.
            go.layer = collision == PropCollision.Blocker ? Layers.Blocker : 0;
            go.isStatic = true;
            return go;
        }
    }
}
