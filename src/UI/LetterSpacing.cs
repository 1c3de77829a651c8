using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Tracking for a Text. Spacing is in hundredths of the font size per character, so 10 at
    /// size 20 adds 2 units after every character. Each line is shifted back by its alignment, so
    /// centred and right-aligned text stays anchored where the Text puts it.
    /// </summary>
    [RequireComponent(typeof(Text))]
    [DisallowMultipleComponent]
    public sealed class LetterSpacing : BaseMeshEffect
    {
        private static readonly Regex Tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        [SerializeField] private float spacing;

        public float Spacing
        {
            get => spacing;
            set
            {
                if (Mathf.Approximately(spacing, value)) return;
                spacing = value;
                if (graphic != null) graphic.SetVerticesDirty();
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            var text = graphic as Text;
            if (!isActiveAndEnabled || text == null || Mathf.Approximately(spacing, 0f)) return;

            string shown = text.supportRichText ? Tags.Replace(text.text, string.Empty) : text.text;
            float step = spacing * 0.01f * text.fontSize;
            // 0 for left, 0.5 for centre, 1 for right alignment.
            float align = (int)text.alignment % 3 * 0.5f;

            // Whitespace draws no quad, but it still takes a column, so the quad index and the
            // column are counted separately. Wrapped lines are not known here and count as one.
            var v = new UIVertex();
            int quad = 0;
            int count = vh.currentVertCount;
            string[] lines = shown.Split('\n');
            for (int l = 0; l < lines.Length; l++)
            {
                string line = lines[l];
                float back = (line.Length - 1) * step * align;
                for (int c = 0; c < line.Length; c++)
                {
                    if (char.IsWhiteSpace(line[c])) continue;
                    float dx = c * step - back;
                    for (int k = 0; k < 4 && quad * 4 + k < count; k++)
                    {
                        vh.PopulateUIVertex(ref v, quad * 4 + k);
                        v.position.x += dx;
                        vh.SetUIVertex(v, quad * 4 + k);
                    }
                    quad++;
                }
            }
        }
    }
}
