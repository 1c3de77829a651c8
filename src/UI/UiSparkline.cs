/*
 * Draws a line chart inside its rect. SetData copies the values and the range, PointAt maps a
 * value index to local coordinates, and OnPopulateMesh builds an optional fading fill under the
 * line, a thick segment between each pair of points with round joints, and an optional end dot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public sealed class UiSparkline : MaskableGraphic
    {
        /// <summary>
        /// Values are copied in SetData, so later changes to the caller's list do not change the
        /// chart until SetData is called again.
        /// </summary>
        private readonly List<float> _values = new List<float>(64);
        private float _min;
        private float _max = 1f;
        private float _thickness = 3f;
        private float _fillAlpha = 0.16f;
        private bool _lastDot = true;

        public float Min => _min;
        public float Max => _max;
        public float Thickness { get => _thickness; set { _thickness = value; SetVerticesDirty(); } }
        public float FillAlpha { get => _fillAlpha; set { _fillAlpha = value; SetVerticesDirty(); } }
        public bool LastDot { get => _lastDot; set { _lastDot = value; SetVerticesDirty(); } }

        /// <summary>
        /// Adds the component to the RectTransform returned by UiKit.Rect. With raycastTarget off,
        /// the chart does not catch pointer input.
        /// </summary>
        public static UiSparkline Create(Transform parent, Color color, string name = "Sparkline")
        {
            RectTransform rt = UiKit.Rect(name, parent);
            UiSparkline s = rt.gameObject.AddComponent<UiSparkline>();
            s.color = color;
            s.raycastTarget = false;
            return s;
        }

        public void SetData(IReadOnlyList<float> values, float min, float max)
        {
            _values.Clear();
            if (values != null)
            {
                for (int i = 0; i < values.Count; i++) { _values.Add(values[i]); }
            }
            _min = min;
            // An empty range would divide by zero in PointAt, so it is widened by 1: min = max = 5
            // maps over 5..6.
            _max = Mathf.Approximately(max, min) ? min + 1f : max;
            SetVerticesDirty();
        }

        public Vector2 PointAt(int i)
        {
            Rect r = rectTransform.rect;
            // Points are spread evenly across the full width: 5 values over xMin 0 and width 100
            // sit at 0, 25, 50, 75 and 100. A single value sits at the center.
            float x = _values.Count <= 1 ? r.center.x : r.xMin + r.width * i / (_values.Count - 1);
            // Values outside min..max are clamped to the bottom or top edge.
            float y = Mathf.Clamp01((_values[i] - _min) / (_max - _min));
            // The line is inset by the thickness at the top and bottom so it and its dots stay
            // inside the rect: height 40 with thickness 3 maps to yMin+3 through yMin+37.
            return new Vector2(x, r.yMin + _thickness + (r.height - _thickness * 2f) * y);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            int n = _values.Count;
            if (n == 0) { return; }
            Rect r = rectTransform.rect;
            Color32 col = color;

            if (n == 1)
            {
                // A single value has no segment, so it is shown only as a dot 1.6 times the
                // thickness.
                Dot(vh, PointAt(0), _thickness * 1.6f, col);
                return;
            }

            if (_fillAlpha > 0f)
            {
                // The fill is the line color with its alpha scaled by FillAlpha, fading to alpha 0
                // at the bottom edge.
                Color32 fill = color * new Color(1f, 1f, 1f, _fillAlpha);
                Color32 faint = color; faint.a = 0;
                for (int i = 0; i < n - 1; i++)
                {
                    Vector2 a = PointAt(i);
                    Vector2 b = PointAt(i + 1);
                    int ci = vh.currentVertCount;
                    vh.AddVert(new Vector3(a.x, r.yMin), faint, Vector4.zero);
                    vh.AddVert(new Vector3(a.x, a.y), fill, Vector4.zero);
                    vh.AddVert(new Vector3(b.x, b.y), fill, Vector4.zero);
                    vh.AddVert(new Vector3(b.x, r.yMin), faint, Vector4.zero);
                    vh.AddTriangle(ci, ci + 1, ci + 2);
                    vh.AddTriangle(ci, ci + 2, ci + 3);
                }
            }

            float half = _thickness * 0.5f;
            for (int i = 0; i < n - 1; i++)
            {
                Vector2 a = PointAt(i);
                Vector2 b = PointAt(i + 1);
                Vector2 d = (b - a).normalized;
                Vector2 nrm = new Vector2(-d.y, d.x) * half;
                int ci = vh.currentVertCount;
                vh.AddVert(a - nrm, col, Vector4.zero);
                vh.AddVert(a + nrm, col, Vector4.zero);
                vh.AddVert(b + nrm, col, Vector4.zero);
                vh.AddVert(b - nrm, col, Vector4.zero);
                vh.AddTriangle(ci, ci + 1, ci + 2);
                vh.AddTriangle(ci, ci + 2, ci + 3);
                // Interior points get a small 10-segment dot of half-thickness radius that fills
                // the notch where two segments meet at an angle.
                if (i > 0) { Dot(vh, a, half, col, 10); }
            }
            if (_lastDot) { Dot(vh, PointAt(n - 1), _thickness * 1.5f, col); }
        }

        /// <summary>
        /// A triangle fan. The loop runs to segments inclusive so the last rim vertex lands on the
        /// first and closes the circle.
        /// </summary>
        private static void Dot(VertexHelper vh, Vector2 c, float radius, Color32 col, int segments = 18)
        {
            int ci = vh.currentVertCount;
            vh.AddVert(c, col, Vector4.zero);
            for (int i = 0; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                vh.AddVert(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, col, Vector4.zero);
                if (i > 0) { vh.AddTriangle(ci, ci + i, ci + i + 1); }
            }
        }
    }
}
