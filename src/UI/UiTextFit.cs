/*
 * Shrinks a Text's font size one point at a time from MaxSize until it fits its rect, down to no
 * less than MinSize. Line mode checks width, letter spacing included; Block mode checks wrapped
 * height. On attaches and configures the fitter and fits once, and LateUpdate refits only when the
 * text, the rect size or an outside font size change calls for it.
 */
using UnityEngine;
using UnityEngine.UI;
using Font = UnityEngine.Font;

namespace HeadPoper.UI
{
    [RequireComponent(typeof(Text))]
    [DisallowMultipleComponent]
    public sealed class UiTextFit : MonoBehaviour
    {
        public enum FitMode { Line, Block }

        public FitMode Mode;
        public int MinSize = 12;
        /// <summary>
        /// A value of 0 or less is replaced by the text's current font size on the next Refit.
        /// </summary>
        public int MaxSize;

        private Text _text;
        private string _lastText;
        private Vector2 _lastRect;
        private int _lastApplied;
        private bool _hasLast;

        public static UiTextFit On(Text text, FitMode mode, int minSize)
        {
            UiTextFit fit = text.GetComponent<UiTextFit>();
            if (fit == null) { fit = text.gameObject.AddComponent<UiTextFit>(); }
            fit.Mode = mode;
            // MinSize is never below 6. MaxSize is taken from the font size set before fitting, so
            // later refits start from it.
            fit.MinSize = Mathf.Max(6, minSize);
            fit.MaxSize = text.fontSize;
            if (mode == FitMode.Block)
            {
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Wrapping with free vertical overflow lets preferredHeight measure the whole
                // wrapped block.
                text.verticalOverflow = VerticalWrapMode.Overflow;
            }
            else
            {
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
            fit._text = text;
            fit.Refit();
            return fit;
        }

        /// <summary>
        /// Clearing the cache forces a refit on the first LateUpdate after enabling.
        /// </summary>
        private void OnEnable() { _hasLast = false; }

        private void LateUpdate()
        {
            if (_text == null) { _text = GetComponent<Text>(); }
            Rect r = ((RectTransform)transform).rect;
            // If other code set a font size since the last fit, that size becomes the new ceiling:
            // a fit that applied 18 followed by an outside set to 24 makes MaxSize 24 and refits.
            bool externalChange = _hasLast && _text.fontSize != _lastApplied;
            if (externalChange) { MaxSize = _text.fontSize; }
            if (_hasLast && !externalChange && _text.text == _lastText
                && Mathf.Approximately(r.width, _lastRect.x) && Mathf.Approximately(r.height, _lastRect.y))
            {
                return;
            }
            Refit();
        }

        public void Refit()
        {
            if (_text == null) { _text = GetComponent<Text>(); }
            if (MaxSize <= 0) { MaxSize = _text.fontSize; }
            Rect r = ((RectTransform)transform).rect;
            int size = MaxSize;
            // The size resets to MaxSize before shrinking, so text that got shorter can grow back.
            _text.fontSize = size;
            // The search is linear: with MaxSize 24 and a fit at 20, Overflows runs five times. At
            // MinSize it stops even if the text still overflows.
            while (size > MinSize && Overflows(_text, r, Mode))
            {
                size--;
                _text.fontSize = size;
            }
            _lastApplied = size;
            _lastText = _text.text;
            _lastRect = new Vector2(r.width, r.height);
            _hasLast = true;
        }

        public static float TrackingWidth(Text t)
        {
            LetterSpacing ls = t.GetComponent<LetterSpacing>();
            if (ls == null || t.text == null) { return 0f; }
            // Adds Spacing * 0.01 * fontSize per character: spacing 10 at size 20 over 5
            // characters adds 10 units.
            return ls.Spacing * 0.01f * t.fontSize * t.text.Length;
        }

        /// <summary>
        /// Half a unit of tolerance keeps rounding from shrinking text that already fits.
        /// </summary>
        public static bool Overflows(Text t, Rect r, FitMode mode)
        {
            if (mode == FitMode.Line)
            {
                return t.preferredWidth + TrackingWidth(t) > r.width + 0.5f;
            }
            return t.preferredHeight > r.height + 0.5f;
        }
    }
}
