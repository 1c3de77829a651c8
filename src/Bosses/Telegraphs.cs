using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// The shared telegraph library. Every attack's windup reads through this
    /// one set of shapes, timings and feel.
    ///
    /// Each decal is a readable OUTLINE that throbs in the attack colour and,
    /// for discs, wedges and lanes, a soft FILL that fills out over the windup.
    /// The animation is driven from TelegraphDecal.Update.
    /// </summary>
    public sealed class Telegraphs : MonoBehaviour
    {
        // Small floor lift so a flat decal never z-fights the arena.
        public const float GroundOffset = 0.035f;

        /// <summary>
        /// Optional. Without a library, materials fall back to a plain Sprites/Default shader
        /// instead of the alpha-blended library material.
        /// </summary>
        MaterialLibrary _library;

        public void Configure(MaterialLibrary library) => _library = library;

        // ------------------------------------------------------------ authoring

        /// <summary>Filled disc — area denial: where the shockwave lands.</summary>
        public TelegraphDecal Circle(Vector3 center, float radius, Color color, float duration)
            => Create(TelegraphShape.Circle, center, Quaternion.identity,
                new Vector3(radius * 2f, 1f, radius * 2f), color, duration, false);

        /// <summary>Expanding ring — the loudest ground read: shockwave edges.</summary>
        public TelegraphDecal Ring(Vector3 center, float radius, Color color, float duration)
            => Create(TelegraphShape.Ring, center, Quaternion.identity,
                new Vector3(radius * 2f, 1f, radius * 2f), color, duration, false);

        /// <summary>Irregular persistent pool, for the fissure's danger zone.</summary>
        public TelegraphDecal Splat(Vector3 center, float radius, Color color, float seed)
            => Create(TelegraphShape.Splat, center, Quaternion.Euler(0f, seed * 360f, 0f),
                new Vector3(radius * 2.2f, 1f, radius * 2.2f), color, 1f, true);

        /// <summary>Forward arc from center, aligned with forward — the frontal
        /// cone that motivates dodging.</summary>
        public TelegraphDecal Wedge(Vector3 center, Vector3 forward, float radius,
            Color color, float duration)
            => Create(TelegraphShape.Wedge, center, Flat(forward),
                new Vector3(radius * 2f, 1f, radius * 2f), color, duration, false);

        /// <summary>Lane strip: where the aimed blast line is going to be.
        /// width is across the lane. From/to are flattened on x/z.</summary>
        public TelegraphDecal Lane(Vector3 from, Vector3 to, float width, Color color,
            float duration)
        {
            // Only the horizontal span counts, so a lane between points at different heights is
            // not lengthened by the height gap.
            Vector3 diff = to - from; diff.y = 0f;
            // Floored at 0.5 so a lane with from == to still has a visible length.
            float length = Mathf.Max(0.5f, diff.magnitude);
            Vector3 center = from + diff * 0.5f;
            center.y = Mathf.Max(from.y, to.y);
            return Create(TelegraphShape.Lane, center, Flat(diff),
                new Vector3(width, 1f, length), color, duration, false);
        }

        static Quaternion Flat(Vector3 forward)
        {
            forward.y = 0f;
            // LookRotation is invalid for a zero vector, so a purely vertical or zero heading
            // falls back to identity, i.e. pointing along +z.
            return forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward.normalized, Vector3.up) : Quaternion.identity;
        }

        // ------------------------------------------------------------ machinery

        TelegraphDecal Create(TelegraphShape shape, Vector3 center, Quaternion rotation, Vector3 scale,
            Color color, float duration, bool persistent)
        {
            var root = new GameObject("Telegraph_" + shape);
            root.transform.SetParent(transform, false);

            // Every shape except Splat is lifted 0.004 higher, so a persistent pool always draws
            // beneath attack telegraphs that overlap it.
            center.y = BossWorld.GroundY(center)
                       + GroundOffset + (shape == TelegraphShape.Splat ? 0f : 0.004f);
            root.transform.SetPositionAndRotation(center, rotation);
            // The quad is one unit wide, so localScale is the world size: radius 3 gives scale 6.
            // A splat's pool edge averages 0.78 of the card's half-width, so the 2.2 factor puts
            // it at about 0.86 × radius.
            root.transform.localScale = scale;

            // Fill sits just above the outline.
            var outline = Layer(root.transform, "Outline", OutlineTexture(shape), 0f);
            MeshRenderer fill = null;
            // Rings and splats get no fill, so TelegraphDecal must cope with a null fill renderer.
            if (shape == TelegraphShape.Circle || shape == TelegraphShape.Lane || shape == TelegraphShape.Wedge)
                fill = Layer(root.transform, "Fill", FillTexture(shape), 0.002f);

            var decal = root.AddComponent<TelegraphDecal>();
            decal.Init(shape, outline, fill, color, duration, persistent);
            return decal;
        }

        MeshRenderer Layer(Transform parent, string name, string texture, float lift)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, lift, 0f);

            go.AddComponent<MeshFilter>().sharedMesh = Quad;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = MaterialFor(texture);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        readonly Dictionary<string, Material> _materials = new(8);

        Material MaterialFor(string texture)
        {
            // One material per texture name, shared by every decal. Per-decal colour goes through
            // a MaterialPropertyBlock, so sharing is fine. A destroyed entry is rebuilt.
            if (_materials.TryGetValue(texture, out var material) && material != null) return material;
            // White base + the shared texture: MaterialPropertyBlock writes _BaseColor,
            // so the shader multiplies this tint.
            material = _library != null
                ? _library.CreateAlphaBlended(Texture(texture), Color.white)
                : new Material(Shader.Find("Sprites/Default")) { mainTexture = Texture(texture) };
            // Draws after the default Transparent queue (3000), so decals sort over other
            // transparent geometry.
            material.renderQueue = 3010;
            _materials[texture] = material;
            return material;
        }

        void OnDestroy()
        {
            // Materials belong to this component and die with it. Textures are static and outlive
            // it.
            foreach (var m in _materials.Values) if (m != null) Destroy(m);
            _materials.Clear();
        }

        // ------------------------------------------------------------- meshes

        static Mesh _quad;
        /// <summary>
        /// One mesh shared by all decals, built on first use. It lies flat in XZ and faces +y. UV
        /// (0,0) sits at the -x,-z corner, so v runs along local +z, the heading from Flat.
        /// </summary>
        static Mesh Quad
        {
            get
            {
                if (_quad != null) return _quad;
                _quad = new Mesh { name = "TelegraphQuad" };
                _quad.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f),
                };
                _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                _quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                // The winding makes the front face point up, matching the normals. From below, the
                // quad is back-face culled.
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.bounds = new Bounds(Vector3.zero, new Vector3(1f, 0.1f, 1f));
                return _quad;
            }
        }

        /// <summary>
        /// The default covers Circle. FillTexture's default "disc" likewise serves Circle.
        /// </summary>
        static string OutlineTexture(TelegraphShape s) => s switch
        {
            TelegraphShape.Lane => "lane",
            TelegraphShape.Wedge => "wedge_rim",
            TelegraphShape.Splat => "splat",
            TelegraphShape.Ring => "thin_ring",
            _ => "ring",
        };

        static string FillTexture(TelegraphShape s) => s switch
        {
            TelegraphShape.Lane => "lane_fill",
            TelegraphShape.Wedge => "wedge_fill",
            _ => "disc",
        };

        // ---------------------------------------------------------- textures

        /// <summary>
        /// Shared readable textures, keyed by name. White RGB, alpha carries the
        /// shape — clamp-wrapped, bilinear, so ring edges stay clean at any
        /// size. Generated once and cached statically.
        /// </summary>
        public static Texture2D Texture(string id)
        {
            // Cached statically for the whole session and shared across all Telegraphs instances.
            // An entry that has been destroyed is rebuilt.
            if (Textures.TryGetValue(id, out var cached) && cached != null) return cached;
            cached = Build(id);
            Textures[id] = cached;
            return cached;
        }

        static readonly Dictionary<string, Texture2D> Textures = new(8);

        static Texture2D Build(string id)
        {
            // Also matches "lane_fill". Lane textures are 64×256 because the strip is long and
            // thin.
            bool lane = id.StartsWith("lane");
            int w = lane ? 64 : 128, h = lane ? 256 : 128;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Samples pixel centres, so the shape stays symmetric about the card's middle.
                float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                float a = Alpha(id, u, v, h);
                pixels[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "Telegraph_" + id };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(pixels);
            // Builds mipmaps, then drops the CPU copy. The texture can't be written again
            // afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // UV space: (0,0) bottom-left. Shapes are built centered, u,v in 0..1.
        static float Band(float r, float inner, float outer, float soft)
            => Mathf.Clamp01((r - inner) / soft) * Mathf.Clamp01((outer - r) / soft);

        /// <summary>
        /// Band ramps alpha up over `soft` above inner and down over `soft` below outer. With outer
        /// - inner &lt; 2 × soft it never reaches 1. Example: Band(0.9, 0.86, 0.99, 0.03) = 1.
        /// </summary>
        static float Alpha(string id, float u, float v, int h)
        {
            // r = 1 at the middle of each card edge. Corners reach √2, so shapes kept inside r < 1
            // never clip at the card border.
            float x = u * 2f - 1f, z = v * 2f - 1f; // -1..1 across the card
            float r = Mathf.Sqrt(x * x + z * z);
            switch (id)
            {
                case "ring":
                {
                    // Solid band + an inner ring of notches: enough structure to
                    // read as a ring without looking like a dotted line.
                    float band = Band(r, 0.86f, 0.99f, 0.03f);
                    float ang = Mathf.Atan2(z, x);
                    // The positive half of sin(18·ang) gives 18 notches around the circle, at 60%
                    // strength.
                    float notches = Band(r, 0.74f, 0.79f, 0.015f) * (Mathf.Sin(ang * 18f) > 0f ? 1f : 0f) * 0.6f;
                    // A faint 0.16 wash tints the whole enclosed area.
                    float faint = r < 0.98f ? 0.16f : 0f;
                    return Mathf.Max(band, Mathf.Max(notches, faint));
                }
                case "thin_ring": return Band(r, 0.90f, 0.995f, 0.025f);
                case "disc":
                    if (r >= 0.985f) return 0f;
                    // faint inside wash + a rim strong enough to read on
                    // outer, so a bare ground disc still has shape.
                    return Mathf.Lerp(0.45f, 0.8f, r) * Mathf.Clamp01((0.985f - r) / 0.03f);
                case "wedge_rim":
                case "wedge_fill":
                {
                    // Local +z is the heading the slice points along.
                    const float half = 62f * Mathf.Deg2Rad;
                    // Angle away from +z. Atan2(x, z) rather than (z, x) measures it from the
                    // heading.
                    float ang = Mathf.Abs(Mathf.Atan2(x, z));
                    if (ang > half + 0.03f || r > 0.99f) return 0f;
                    // Feathers the straight sides over 0.03 rad past the half-angle.
                    float edge = Mathf.Clamp01((half + 0.03f - ang) / 0.03f);
                    if (id == "wedge_fill") return r < 0.98f ? 0.7f * edge : 0f;
                    float outer = Band(r, 0.88f, 0.99f, 0.03f);
                    // (half - ang) · r approximates distance from a straight side, so the side
                    // lines stay 0.06 wide at any radius. Below r = 0.06 they are masked to avoid
                    // a blob at the apex.
                    float sides = Mathf.Clamp01(1f - (half - ang) * r / 0.06f) * (r > 0.06f ? 1f : 0f);
                    return Mathf.Max(Mathf.Max(outer, sides) * edge, 0.16f * edge);
                }
                case "lane":
                {
                    // UV: u across (0..1 = sides), v along (0..1 = aim end).
                    float sides = Mathf.Max(Band(u, 0f, 0.09f, 0.02f), Band(u, 0.91f, 1f, 0.02f));
                    float ends = Mathf.Max(Band(v, 0f, 0.02f, 0.006f), Band(v, 0.98f, 1f, 0.006f));
                    // chevrons pointing toward the aim end
                    float chev = Mathf.Repeat(v * h / 40f - Mathf.Abs(u - 0.5f) * 1.2f, 1f);
                    float chevron = chev > 0.55f && chev < 0.8f && u > 0.14f && u < 0.86f ? 0.55f : 0f;
                    return Mathf.Max(Mathf.Max(Mathf.Max(sides, ends), chevron), 0.16f);
                }
                case "lane_fill":
                    // The 6% clear margins keep the fill inside the outline's side bars (u 0..0.09
                    // and 0.91..1).
                    if (u <= 0.06f || u >= 0.94f) return 0f;
                    return 0.7f;
                case "splat":
                {
                    // Irregular pool edge: radius modulated by angular noise,
                    // a brighter band hugging the edge, dark pools broken in
                    // the interior.
                    float ang = Mathf.Atan2(z, x);
                    // Edge radius stays between 0.61 and 0.95, always inside the card.
                    float edgeR = 0.78f + 0.08f * Mathf.Sin(ang * 5f + 1.3f)
                                        + 0.05f * Mathf.Sin(ang * 11f + 0.4f)
                                        + 0.04f * Mathf.Sin(ang * 23f);
                    float fill = Mathf.Clamp01((edgeR - r) / 0.06f);
                    float pools = 0.55f + 0.2f * Mathf.Sin(x * 17f + z * 9f) * Mathf.Sin(z * 13f - x * 5f);
                    float rim = Band(r, edgeR - 0.08f, edgeR, 0.03f) * 0.4f;
                    // six small hot spots spaced around the edge
                    float cracks = 0f;
                    for (int i = 0; i < 6; i++)
                    {
                        // About 60° apart, so six spots circle the edge. Their radii cycle through
                        // 0.86, 0.91 and 0.96.
                        float a = i * 1.047f + 0.4f;
                        float rr = 0.86f + 0.05f * (i % 3);
                        float cx = x - Mathf.Cos(a) * rr, cz = z - Mathf.Sin(a) * rr;
                        cracks = Mathf.Max(cracks, Mathf.Clamp01((0.06f - Mathf.Sqrt(cx * cx + cz * cz)) / 0.02f));
                    }
                    return Mathf.Max(fill * pools + rim, cracks * 0.7f);
                }
            }
            // An unknown id yields a fully opaque square.
            return 1f;
        }
    }
}
