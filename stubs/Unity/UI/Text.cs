// Stand-in for uGUI's Text (UnityEngine.UI) and its enums: keeps its values; preferred sizes are estimated from
// the font size and the characters (no glyphs are rasterised), with wrapping inside the rect when asked.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        private static readonly Regex Tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private string _text = string.Empty;
        private Font _font;
        private int _fontSize = 14;
        private FontStyle _fontStyle;
        private float _lineSpacing = 1f;
        private HorizontalWrapMode _horizontalOverflow;
        private VerticalWrapMode _verticalOverflow;
        private bool _supportRichText = true;

        protected Text() { }

        public virtual string text
        {
            get => _text;
            set
            {
                value ??= string.Empty;
                if (_text == value) return;
                _text = value;
                SetLayoutDirty();
            }
        }

        public Font font { get => _font; set { _font = value; SetLayoutDirty(); } }
        public int fontSize { get => _fontSize; set { if (_fontSize != value) { _fontSize = value; SetLayoutDirty(); } } }
        public FontStyle fontStyle { get => _fontStyle; set { _fontStyle = value; SetLayoutDirty(); } }
        public float lineSpacing { get => _lineSpacing; set { _lineSpacing = value; SetLayoutDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => _horizontalOverflow; set { _horizontalOverflow = value; SetLayoutDirty(); } }
        public VerticalWrapMode verticalOverflow { get => _verticalOverflow; set { _verticalOverflow = value; SetLayoutDirty(); } }
        public bool supportRichText { get => _supportRichText; set { _supportRichText = value; SetLayoutDirty(); } }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool alignByGeometry { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>Width of the longest line, unwrapped.</summary>
        public virtual float preferredWidth
        {
            get
            {
                float w = 0f;
                foreach (var line in Shown.Split('\n')) w = Mathf.Max(w, LineWidth(line, _fontSize));
                return w;
            }
        }

        /// <summary>Lines times the line height; lines wrap within the rect's width when horizontalOverflow is Wrap.</summary>
        public virtual float preferredHeight
        {
            get
            {
                float width = _horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : float.PositiveInfinity;
                // Unlike Unity, the result is not divided by pixelsPerUnit, and preferredWidth is
                // not either.
                return Lines(Shown, _fontSize, width).Count * LineHeight(_fontSize);
            }
        }

        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        /// <summary>The text as shown: rich-text tags are not drawn.</summary>
        internal string Shown => _supportRichText ? StripTags(_text) : _text;

        internal static string StripTags(string s) => s.IndexOf('<') < 0 ? s : Tags.Replace(s, string.Empty);

        /// <summary>
        /// The line height is a fixed multiple of the font size; Unity takes it from the font's own
        /// line height.
        /// </summary>
        private float LineHeight(int size) => size * 1.15f * _lineSpacing;

        /// <summary>Glyph advance as a share of the font size: narrow, lower case, upper case, wide.</summary>
        private static float Advance(char c)
        {
            if (c == ' ') return 0.28f;
            if ("il.,:;'!|`·".IndexOf(c) >= 0) return 0.26f;
            if ("fjrtI()[]{}\"‹›°".IndexOf(c) >= 0) return 0.36f;
            if (c == 'm' || c == 'w') return 0.8f;
            if (c == 'M' || c == 'W' || c == '@' || c == '%') return 0.88f;
            if (c >= 'A' && c <= 'Z') return 0.66f;
            if (c >= '0' && c <= '9') return 0.56f;
            if (c >= 'a' && c <= 'z') return 0.52f;
            if (c < 128) return 0.5f;
            if (char.IsSurrogate(c)) return 0.5f;
            return c >= 0x2E80 ? 1f : 0.7f;
        }

        /// <summary>Bold styles and heavy cuts (by the font's name) set wider.</summary>
        private float Weight
        {
            get
            {
                float w = _fontStyle == FontStyle.Bold || _fontStyle == FontStyle.BoldAndItalic ? 1.07f : 1f;
                string n = _font != null ? _font.name : null;
                if (!string.IsNullOrEmpty(n))
                {
                    if (n.IndexOf("Black", System.StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Heavy", System.StringComparison.OrdinalIgnoreCase) >= 0) w *= 1.12f;
                    else if (n.IndexOf("Bold", System.StringComparison.OrdinalIgnoreCase) >= 0) w *= 1.07f;
                }
                return w;
            }
        }

        internal float LineWidth(string line, int size)
        {
            // Widths come from a share of the font size for each character, scaled by the style
            // and the font's name, rather than from the font's glyphs as Unity's TextGenerator
            // measures them, so the sizes are approximate.
            float w = 0f;
            foreach (char c in line) w += Advance(c);
            return w * size * Weight;
        }

        /// <summary>Breaks at newlines, and at spaces when a line would pass maxWidth (a long word breaks where it must).</summary>
        internal List<string> Lines(string s, int size, float maxWidth)
        {
            var lines = new List<string>();
            foreach (var para in s.Split('\n'))
            {
                if (float.IsInfinity(maxWidth) || LineWidth(para, size) <= maxWidth) { lines.Add(para); continue; }
                string line = string.Empty;
                foreach (var word in para.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (LineWidth(candidate, size) <= maxWidth || line.Length == 0 && LineWidth(word, size) <= maxWidth)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0) lines.Add(line);
                    line = word;
                    while (line.Length > 1 && LineWidth(line, size) > maxWidth)
                    {
                        int cut = line.Length - 1;
                        while (cut > 1 && LineWidth(line.Substring(0, cut), size) > maxWidth) cut--;
                        lines.Add(line.Substring(0, cut));
                        line = line.Substring(cut);
                    }
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
