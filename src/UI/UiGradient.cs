using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Two-colour gradient multiplied into a graphic's vertex colours. Vertical runs from the
    /// bottom (from) to the top (to); horizontal runs from left to right. The span is the mesh's
    /// own extent, so on a Text it covers the glyphs rather than the whole rect.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiGradient : BaseMeshEffect
    {
        [SerializeField] private Color from = Color.white;
        [SerializeField] private Color to = Color.white;
        [SerializeField] private bool horizontal;

        public void Set(Color from, Color to, bool horizontal = false)
        {
            this.from = from;
            this.to = to;
            this.horizontal = horizontal;
            if (graphic != null) graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            int count = vh.currentVertCount;
            if (!isActiveAndEnabled || count == 0) return;

            var v = new UIVertex();
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                float p = horizontal ? v.position.x : v.position.y;
                if (p < min) min = p;
                if (p > max) max = p;
            }

            // A flat mesh (zero span) takes the from colour throughout.
            float span = max - min;
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                float p = horizontal ? v.position.x : v.position.y;
                float k = span > 0f ? (p - min) / span : 0f;
                v.color = (Color)v.color * Color.Lerp(from, to, k);
                vh.SetUIVertex(v, i);
            }
        }
    }
}
