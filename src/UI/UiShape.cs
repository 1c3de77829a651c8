/*
 * Draws one of several filled vector shapes sized to its RectTransform, softening every edge with
 * a Feather-wide band that fades to the same color at alpha 0. OnPopulateMesh picks a builder by
 * kind. Disc and Ring share Ring, Triangle and Diamond are fans from the center, and Chevron is
 * two Strokes. Each property setter marks the vertices dirty so the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;
using Font = UnityEngine.Font;

namespace HeadPoper.UI
{
    public sealed class UiShape : MaskableGraphic
    {
        /// <summary>
        /// Width, in local units, of the band across which each edge fades out.
        /// </summary>
        private const float Feather = 1.1f;
        [SerializeField] private ShapeKind kind;
        [SerializeField] private float thickness = 4f;
        [SerializeField] private float arcDegrees = 360f;
        [SerializeField] private float innerRatio = 0.45f;
        [SerializeField] private int segments = 48;

        public ShapeKind Kind { get => kind; set { kind = value; SetVerticesDirty(); } }
        /// <summary>
        /// Thickness and ArcDegrees skip the rebuild when the value is approximately unchanged,
        /// while Kind and InnerRatio always rebuild.
        /// </summary>
        public float Thickness { get => thickness; set { if (!Mathf.Approximately(thickness, value)) { thickness = value; SetVerticesDirty(); } } }
        public float ArcDegrees { get => arcDegrees; set { if (!Mathf.Approximately(arcDegrees, value)) { arcDegrees = value; SetVerticesDirty(); } } }
        public float InnerRatio { get => innerRatio; set { innerRatio = value; SetVerticesDirty(); } }
        /// <summary>
        /// The setter keeps Segments at 3 or more; a serialized value is not clamped here, but Ring
        /// enforces at least 3 steps anyway.
        /// </summary>
        public int Segments { get => segments; set { segments = Mathf.Max(3, value); SetVerticesDirty(); } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            Vector2 c = r.center;
            // Half of the shorter side, e.g. a 100x60 rect gives 30. A zero-sized rect draws
            // nothing for every kind, even those that use the full rect.
            float radius = Mathf.Min(r.width, r.height) * 0.5f;
            if (radius <= 0f) { return; }

            switch (kind)
            {
                case ShapeKind.Disc:
                    Ring(vh, c, 0f, radius, 360f, segments);
                    break;
                case ShapeKind.Ring:
                    // The inner radius is clamped at 0, so a thickness at or above the radius
                    // draws a filled disc or sector.
                    Ring(vh, c, Mathf.Max(0f, radius - thickness), radius, arcDegrees, segments);
                    break;
                case ShapeKind.Star:
                    Star(vh, c, radius);
                    break;
                case ShapeKind.Triangle:
                    Polygon(vh, c, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(c.x, r.yMax));
                    break;
                case ShapeKind.Diamond:
                    Diamond(vh, c, r);
                    break;
                case ShapeKind.Chevron:
                    Chevron(vh, r);
                    break;
            }
        }

        /// <summary>
        /// Each angle step adds four vertices from the outside in: transparent outer fringe, opaque
        /// outer edge, opaque inner edge, and an inner fringe that is transparent, or opaque at the
        /// center when inner is 0. Consecutive steps are joined by quads.
        /// </summary>
        private void Ring(VertexHelper vh, Vector2 c, float inner, float outer, float arc, int segs)
        {
            Color32 col = color;
            Color32 clear = color; clear.a = 0;
            arc = Mathf.Clamp(arc, 0f, 360f);
            if (arc <= 0f) { return; }
            // Steps scale with the arc: 48 segments over 90 degrees give 12 steps, and 10 degrees
            // gives ceil(1.33) = 2, raised to 3.
            int steps = Mathf.Max(3, Mathf.CeilToInt(segs * arc / 360f));
            // Starting at 90 + arc/2 and stepping down centers the arc on the top: a 90-degree arc
            // runs from 135 to 45 degrees.
            float start = 90f + arc * 0.5f;
            int baseIndex = vh.currentVertCount;
            for (int i = 0; i <= steps; i++)
            {
                float a = (start - arc * i / steps) * Mathf.Deg2Rad;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                vh.AddVert(c + d * (outer + Feather * 0.5f), clear, new Vector2(0f, 0f));
                vh.AddVert(c + d * Mathf.Max(inner, outer - Feather * 0.5f), col, Vector2.zero);
                vh.AddVert(c + d * (inner > 0f ? inner + Feather * 0.5f : 0f), col, Vector2.zero);
                // With inner 0 the last two vertices collapse onto the center and stay opaque, so
                // the disc is solid to the middle.
                vh.AddVert(c + d * (inner > 0f ? Mathf.Max(0f, inner - Feather * 0.5f) : 0f), inner > 0f ? clear : col, Vector2.zero);
            }
            for (int i = 0; i < steps; i++)
            {
                int o = baseIndex + i * 4;
                int n = o + 4;
                // The three bands are the outer fade, the solid body and the inner fade.
                for (int v = 0; v < 3; v++)
                {
                    vh.AddTriangle(o + v, n + v, n + v + 1);
                    vh.AddTriangle(o + v, n + v + 1, o + v + 1);
                }
            }
        }

        /// <summary>
        /// A five-pointed star: 11 rim positions 36 degrees apart, starting at the top, alternate
        /// between the full radius and radius * innerRatio. The 11th position repeats the first to
        /// close the outline, and each position has an opaque inner and a transparent outer vertex.
        /// </summary>
        private void Star(VertexHelper vh, Vector2 c, float radius)
        {
            Color32 col = color;
            Color32 clear = color; clear.a = 0;
            int ci = vh.currentVertCount;
            vh.AddVert(c, col, Vector2.zero);
            for (int i = 0; i <= 10; i++)
            {
                float rr = (i & 1) == 0 ? radius : radius * innerRatio;
                float a = (90f - 36f * i) * Mathf.Deg2Rad;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                vh.AddVert(c + d * (rr - Feather * 0.5f), col, Vector2.zero);
                vh.AddVert(c + d * (rr + Feather * 0.5f), clear, Vector2.zero);
            }
            for (int i = 0; i < 10; i++)
            {
                // Vertex ci is the center, o is the opaque vertex at position i and o + 1 its
                // fringe. Each step adds one fan triangle and one fringe quad.
                int o = ci + 1 + i * 2;
                int n = o + 2;
                vh.AddTriangle(ci, o, n);
                vh.AddTriangle(o, o + 1, n + 1);
                vh.AddTriangle(o, n + 1, n);
            }
        }

        /// <summary>
        /// Fans out from c to the three corners. The fade is pushed along the direction from the
        /// center to each corner, not along the edge normals.
        /// </summary>
        private void Polygon(VertexHelper vh, Vector2 c, Vector2 p0, Vector2 p1, Vector2 p2)
        {
            Color32 col = color;
            Color32 clear = color; clear.a = 0;
            int ci = vh.currentVertCount;
            vh.AddVert(c, col, Vector2.zero);
            // p0 is repeated so the three edges form a closed loop.
            Vector2[] pts = { p0, p1, p2, p0 };
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 d = (pts[i] - c).normalized;
                vh.AddVert(pts[i] - d * Feather * 0.5f, col, Vector2.zero);
                vh.AddVert(pts[i] + d * Feather * 0.5f, clear, Vector2.zero);
            }
            for (int i = 0; i < 3; i++)
            {
                int o = ci + 1 + i * 2;
                int n = o + 2;
                vh.AddTriangle(ci, o, n);
                vh.AddTriangle(o, o + 1, n + 1);
                vh.AddTriangle(o, n + 1, n);
            }
        }

        /// <summary>
        /// Uses the same fan-and-fringe scheme over the midpoints of the rect's four edges, with
        /// the top repeated to close.
        /// </summary>
        private void Diamond(VertexHelper vh, Vector2 c, Rect r)
        {
            Color32 col = color;
            Color32 clear = color; clear.a = 0;
            Vector2[] pts = { new Vector2(c.x, r.yMax), new Vector2(r.xMax, c.y),
                              new Vector2(c.x, r.yMin), new Vector2(r.xMin, c.y), new Vector2(c.x, r.yMax) };
            int ci = vh.currentVertCount;
            vh.AddVert(c, col, Vector2.zero);
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 d = (pts[i] - c).normalized;
                vh.AddVert(pts[i] - d * Feather * 0.5f, col, Vector2.zero);
                vh.AddVert(pts[i] + d * Feather * 0.5f, clear, Vector2.zero);
            }
            for (int i = 0; i < 4; i++)
            {
                int o = ci + 1 + i * 2;
                int n = o + 2;
                vh.AddTriangle(ci, o, n);
                vh.AddTriangle(o, o + 1, n + 1);
                vh.AddTriangle(o, n + 1, n);
            }
        }

        /// <summary>
        /// An upward caret whose three points sit half a thickness inside the rect so the stroke is
        /// not clipped. It is drawn as bottom-left to apex, then apex to bottom-right.
        /// </summary>
        private void Chevron(VertexHelper vh, Rect r)
        {
            Vector2 a = new Vector2(r.center.x, r.yMax - thickness * 0.5f);
            Vector2 b = new Vector2(r.xMin + thickness * 0.5f, r.yMin + thickness * 0.5f);
            Vector2 c = new Vector2(r.xMax - thickness * 0.5f, r.yMin + thickness * 0.5f);
            Stroke(vh, b, a, thickness);
            Stroke(vh, a, c, thickness);
        }

        private void Stroke(VertexHelper vh, Vector2 a, Vector2 b, float width)
        {
            Color32 col = color;
            Color32 clear = color; clear.a = 0;
            Vector2 d = (b - a).normalized;
            Vector2 n = new Vector2(-d.y, d.x);
            float h = width * 0.5f;
            // Both ends are extended by a quarter of the width (h * 0.5), so the two strokes
            // overlap at the apex. With thickness 4, h is 2 and each end grows by 1.
            a -= d * h * 0.5f;
            b += d * h * 0.5f;
            int ci = vh.currentVertCount;
            // Vertices ci..ci+3 cross the stroke at a as transparent, opaque, opaque, transparent,
            // and ci+4..ci+7 repeat that pattern at b.
            vh.AddVert(a + n * (h + Feather * 0.5f), clear, Vector2.zero);
            vh.AddVert(a + n * (h - Feather * 0.5f), col, Vector2.zero);
            vh.AddVert(a - n * (h - Feather * 0.5f), col, Vector2.zero);
            vh.AddVert(a - n * (h + Feather * 0.5f), clear, Vector2.zero);
            vh.AddVert(b + n * (h + Feather * 0.5f), clear, Vector2.zero);
            vh.AddVert(b + n * (h - Feather * 0.5f), col, Vector2.zero);
            vh.AddVert(b - n * (h - Feather * 0.5f), col, Vector2.zero);
            vh.AddVert(b - n * (h + Feather * 0.5f), clear, Vector2.zero);
            // Each i joins one band between a and b: outer fade, solid core, then the other fade.
            for (int i = 0; i < 3; i++)
            {
                vh.AddTriangle(ci + i, ci + 4 + i, ci + 5 + i);
                vh.AddTriangle(ci + i, ci + 5 + i, ci + i + 1);
            }
        }
    }
}
