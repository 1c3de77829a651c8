/*
 * Builds a first-person gun model in code from scaled cube and cylinder meshes placed under a new
 * root object. Build picks a layout from the viewmodel id, and any id it does not list gets the
 * default layout. Every part goes through Box or Barrel into Piece, which creates one child object
 * with a shared mesh and a material fetched from the MaterialLibrary. The two meshes are copied
 * once from Unity's built-in primitives and cached in static fields, so every model built reuses
 * them.
 */
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// Procedural stand-in gun models built from primitive block and cylinder parts. Distinct silhouettes per weapon
    /// archetype, built entirely in code.
    /// </summary>
    public static class PlaceholderGunModel
    {
        /// <summary>
        /// Filled on first use by CubeMesh and shared by every box part of every model, so editing
        /// this mesh would change all of them.
        /// </summary>
        private static Mesh _cube;
        private static Mesh _cylinder;

        /// <summary>
        /// Body colors shared by all layouts; each layout adds its own accent color on top.
        /// </summary>
        private static readonly Color Metal = new Color(0.16f, 0.17f, 0.19f);
        private static readonly Color Polymer = new Color(0.27f, 0.28f, 0.30f);

        /// <summary>
        /// Returns a root named "Model_" plus the id, attached with SetParent(parent, false) so it
        /// keeps its zero local pose under the parent. Part positions and sizes are local to that
        /// root: barrels reach toward +z and stocks toward -z. A null id also falls to the default
        /// case.
        /// </summary>
        public static GameObject Build(string viewmodelId, Transform parent, MaterialLibrary materials)
        {
            var root = new GameObject("Model_" + viewmodelId);
            root.transform.SetParent(parent, false);
            var t = root.transform;
            switch (viewmodelId)
            {
                case "pistol":
                {
                    // Each case gets its own accentMat; the braces around each case keep these
                    // same-named variables in separate scopes.
                    Accent(materials, new Color(1f, 0.55f, 0.15f), out var accentMat);
                    Box(t, materials, Metal, new Vector3(0f, 0.030f, 0.04f), new Vector3(0.034f, 0.04f, 0.19f)); // slide
                    Box(t, materials, Polymer, new Vector3(0f, -0.005f, 0.035f), new Vector3(0.03f, 0.03f, 0.16f)); // frame
                    // The 14 degree tilt about x angles the grip; the other layouts reuse this
                    // angle except the revolver's 20.
                    Box(t, materials, Polymer, new Vector3(0f, -0.06f, -0.025f), new Vector3(0.03f, 0.1f, 0.045f), new Vector3(14f, 0f, 0f)); // grip
                    Box(t, accentMat, new Vector3(0f, 0.052f, 0.12f), new Vector3(0.012f, 0.008f, 0.02f)); // accent sight
                    break;
                }
                case "smg":
                {
                    Accent(materials, new Color(1f, 0.85f, 0.15f), out var accentMat);
                    Box(t, materials, Polymer, new Vector3(0f, 0.02f, 0.06f), new Vector3(0.05f, 0.07f, 0.24f));
                    Barrel(t, materials, Metal, new Vector3(0f, 0.035f, 0.18f), 0.013f, 0.12f);
                    Box(t, materials, Metal, new Vector3(0f, -0.09f, 0.11f), new Vector3(0.028f, 0.16f, 0.04f), new Vector3(8f, 0f, 0f)); // mag
                    Box(t, materials, Polymer, new Vector3(0f, -0.06f, -0.01f), new Vector3(0.032f, 0.1f, 0.045f), new Vector3(14f, 0f, 0f));
                    Box(t, materials, Metal, new Vector3(0f, 0.02f, -0.13f), new Vector3(0.012f, 0.05f, 0.14f)); // folded stock
                    Box(t, accentMat, new Vector3(0f, 0.06f, 0.06f), new Vector3(0.052f, 0.012f, 0.2f));
                    break;
                }
                case "burst":
                {
                    Accent(materials, new Color(0.65f, 0.35f, 1f), out var accentMat);
                    Box(t, materials, Polymer, new Vector3(0f, 0.025f, 0.06f), new Vector3(0.06f, 0.085f, 0.32f));
                    Barrel(t, materials, Metal, new Vector3(0f, 0.04f, 0.3f), 0.014f, 0.2f);
                    Box(t, materials, Metal, new Vector3(0f, 0.08f, 0.06f), new Vector3(0.03f, 0.015f, 0.26f));
                    Box(t, materials, Metal, new Vector3(0f, -0.07f, 0.1f), new Vector3(0.03f, 0.11f, 0.05f));
                    Box(t, materials, Polymer, new Vector3(0f, -0.06f, -0.03f), new Vector3(0.032f, 0.1f, 0.045f), new Vector3(14f, 0f, 0f));
                    Box(t, materials, Polymer, new Vector3(0f, 0.01f, -0.2f), new Vector3(0.045f, 0.085f, 0.18f)); // stock
                    // Three thin accent strips on the +x side at z = 0, 0.05 and 0.10. The x of
                    // 0.031 sits just past half the 0.06 body width (0.03), so the strips show on
                    // the surface instead of being buried in it.
                    for (int i = 0; i < 3; i++)
                        Box(t, accentMat, new Vector3(0.031f, 0.03f, 0f + i * 0.05f), new Vector3(0.004f, 0.05f, 0.02f));
                    break;
                }
                case "sniper":
                {
                    Accent(materials, new Color(0.35f, 0.9f, 0.4f), out var accentMat);
                    Box(t, materials, Metal, new Vector3(0f, 0.02f, 0.08f), new Vector3(0.05f, 0.065f, 0.38f));
                    Barrel(t, materials, Metal, new Vector3(0f, 0.03f, 0.5f), 0.012f, 0.5f);
                    Barrel(t, materials, Metal, new Vector3(0f, 0.095f, 0.08f), 0.025f, 0.24f); // scope
                    // The lens is a slightly wider cylinder (radius 0.029 against the scope's
                    // 0.025) spanning z 0.19 to 0.22. The scope body ends at 0.08 + 0.24 / 2 =
                    // 0.2, so the lens overlaps and caps its front end.
                    Barrel(t, accentMat, new Vector3(0f, 0.095f, 0.205f), 0.029f, 0.03f); // scope lens
                    Box(t, materials, Metal, new Vector3(0.045f, 0.03f, -0.02f), new Vector3(0.05f, 0.012f, 0.012f)); // side knob
                    Box(t, materials, Polymer, new Vector3(0f, -0.06f, -0.02f), new Vector3(0.032f, 0.1f, 0.045f), new Vector3(14f, 0f, 0f));
                    Box(t, materials, Polymer, new Vector3(0f, 0f, -0.24f), new Vector3(0.045f, 0.1f, 0.24f));
                    break;
                }
                case "shotgun":
                {
                    Accent(materials, new Color(0.95f, 0.25f, 0.2f), out var accentMat);
                    Box(t, materials, Metal, new Vector3(0f, 0.025f, 0.05f), new Vector3(0.06f, 0.075f, 0.26f));
                    Barrel(t, materials, Metal, new Vector3(0f, 0.045f, 0.38f), 0.019f, 0.44f);
                    Barrel(t, materials, Metal, new Vector3(0f, 0.005f, 0.34f), 0.015f, 0.36f); // mag tube
                    Box(t, accentMat, new Vector3(0f, 0.005f, 0.3f), new Vector3(0.05f, 0.05f, 0.13f));
                    Box(t, materials, Polymer, new Vector3(0f, -0.06f, -0.04f), new Vector3(0.034f, 0.1f, 0.05f), new Vector3(14f, 0f, 0f));
                    Box(t, materials, Polymer, new Vector3(0f, 0f, -0.2f), new Vector3(0.05f, 0.09f, 0.2f));
                    break;
                }
                case "revolver":
                {
                    Accent(materials, new Color(0.95f, 0.75f, 0.3f), out var accentMat);
                    Box(t, materials, Metal, new Vector3(0f, 0.020f, 0.02f), new Vector3(0.036f, 0.06f, 0.1f));
                    Barrel(t, materials, Metal, new Vector3(0f, 0.035f, 0.14f), 0.014f, 0.16f);
                    Barrel(t, accentMat, new Vector3(0f, 0.02f, 0.03f), 0.032f, 0.06f); // cylinder
                    Box(t, materials, Polymer, new Vector3(0f, -0.055f, -0.035f), new Vector3(0.032f, 0.1f, 0.045f), new Vector3(20f, 0f, 0f));
                    Box(t, materials, Metal, new Vector3(0f, 0.065f, 0.2f), new Vector3(0.008f, 0.014f, 0.012f));
                    break;
                }
                default:
                {
                    Accent(materials, new Color(0.1f, 0.75f, 0.8f), out var accentMat);
                    Box(t, materials, Polymer, new Vector3(0f, 0.02f, 0.06f), new Vector3(0.05f, 0.07f, 0.32f));
                    Barrel(t, materials, Metal, new Vector3(0f, 0.035f, 0.35f), 0.012f, 0.28f);
                    Box(t, materials, Metal, new Vector3(0f, -0.075f, 0.1f), new Vector3(0.028f, 0.12f, 0.05f), new Vector3(10f, 0f, 0f));
                    Box(t, materials, Polymer, new Vector3(0f, -0.06f, -0.03f), new Vector3(0.032f, 0.1f, 0.045f), new Vector3(14f, 0f, 0f));
                    Box(t, materials, Polymer, new Vector3(0f, 0.005f, -0.21f), new Vector3(0.04f, 0.08f, 0.2f));
                    Box(t, accentMat, new Vector3(0f, 0.065f, 0.02f), new Vector3(0.02f, 0.02f, 0.06f));
                    break;
                }
            }

            return root;
        }

        /// <summary>
        /// Passes 0.3 as the second argument to Get, while boxes pass 0.25 and barrels pass 0.35
        /// plus 0.3, so accents, boxes and barrels each get their own material variant for a given
        /// color.
        /// </summary>
        private static void Accent(MaterialLibrary materials, Color color, out Material material)
        {
            material = materials.Get(color, 0.3f);
        }

        private static void Box(Transform parent, MaterialLibrary materials, Color color, Vector3 position, Vector3 size, Vector3 euler = default)
        {
            // When euler is left at its default of zero, Quaternion.Euler gives the identity
            // rotation, so the box stays axis-aligned.
            Piece(parent, CubeMesh, materials.Get(color, 0.25f), position, size, Quaternion.Euler(euler));
        }

        private static void Box(Transform parent, Material material, Vector3 position, Vector3 size, Vector3 euler = default)
        {
            Piece(parent, CubeMesh, material, position, size, Quaternion.Euler(euler));
        }

        private static void Barrel(Transform parent, MaterialLibrary materials, Color color, Vector3 position, float radius, float length)
        {
            Barrel(parent, materials.Get(color, 0.35f, 0.3f), position, radius, length);
        }

        private static void Barrel(Transform parent, Material material, Vector3 position, float radius, float length)
        {
            // Unity's built-in cylinder is 2 units tall along y with a diameter of 1. A y scale of
            // length * 0.5 therefore gives the full length, and an x/z scale of radius * 2 gives
            // the radius. The 90 degree x rotation lays the axis along local z. For example, the
            // sniper barrel with length 0.5 centred at z 0.5 spans z 0.25 to 0.75.
            Piece(parent, CylinderMesh, material, position, new Vector3(radius * 2f, length * 0.5f, radius * 2f),
                Quaternion.Euler(90f, 0f, 0f));
        }

        private static void Piece(Transform parent, Mesh mesh, Material material, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            // Built from an empty object, so parts get only a mesh filter and a renderer and no
            // collider.
            var go = new GameObject("Part");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // Shadows and light and reflection probes are all turned off for each part, so the
            // model's look does not depend on the scene's shadowing or probes.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private static Mesh CubeMesh
        {
            // Uses Unity's overloaded null check, so a mesh that has been destroyed also counts as
            // null and is built again.
            get { return _cube != null ? _cube : _cube = PrimitiveMesh(PrimitiveType.Cube); }
        }

        private static Mesh CylinderMesh
        {
            get { return _cylinder != null ? _cylinder : _cylinder = PrimitiveMesh(PrimitiveType.Cylinder); }
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            // CreatePrimitive also adds a collider and a renderer. The temporary object is
            // destroyed at once and only its shared built-in mesh is kept.
            var go = GameObject.CreatePrimitive(type);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(go);
            return mesh;
        }
    }
}
