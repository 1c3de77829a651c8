/*
 * Builds uGUI widgets entirely in code from a few primitives. Rect creates a named RectTransform
 * child, Panel and Label add an Image or Text to it, and the button, slider and input-field makers
 * stack those pieces and wire the interactive component to them. Colors come from the HudSettings
 * passed in or from UiTheme. Panel and Label turn raycasting off, so pointer input lands only on
 * graphics added directly or switched back on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Widget construction helpers for HUD and menus. Every piece is built in code so
    /// the whole UI is one reviewable diff, and so screens can be composed from small
    /// parts instead of one monolithic prefab.
    /// </summary>
    public static class UiFactory
    {
        /// <summary>Regular body text.</summary>
        public static Font Font => UiTheme.GetFont(UiFont.Regular);

        /// <summary>Bold cut for headings and emphasis.</summary>
        public static Font BoldFont => UiTheme.GetFont(UiFont.Bold);

        /// <summary>Display cut, heaviest available.</summary>
        public static Font DisplayFont => UiTheme.GetFont(UiFont.Black);

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // Passing false keeps the new rect's zero local position and unit scale relative to
            // the parent instead of preserving a world position.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Places a rect by fixed anchor + pivot + position + size.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            // Equal min and max anchors stop the rect from stretching, so sizeDelta is its
            // absolute size. For example, anchor and pivot (0.5, 0.5), pos (0, -40) and size (200,
            // 50) centre a 200x50 rect 40 units below the parent's middle.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>Stretches a rect to fill its parent with optional padding.</summary>
        public static void Stretch(RectTransform rt, float l = 0f, float b = 0f, float r = 0f, float t = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(l, b);
            // offsetMax is measured from the top-right corner, so right and top padding are
            // negated to inset the rect. With l = r = 8, a 200-wide parent leaves a width of 184.
            rt.offsetMax = new Vector2(-r, -t);
        }

        public static Image Panel(string name, Transform parent, Color color)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            // Panels take no pointer hits by default; MakeSlider switches this back on for its
            // handle.
            img.raycastTarget = false;
            return img;
        }

        public static Text Label(string name, Transform parent, string text, int size,
            Color color, TextAnchor anchor = TextAnchor.MiddleLeft, FontStyle style = FontStyle.Normal)
        {
            var t = Rect(name, parent).gameObject.AddComponent<Text>();
            bool heavy = style == FontStyle.Bold || style == FontStyle.BoldAndItalic;
            // The bold cut draws the weight itself, so no synthetic bold is applied on top.
            t.font = heavy ? BoldFont : Font;
            t.text = text;
            t.fontSize = size;
            // Styles map as follows: Bold gives the bold font with Normal style, BoldAndItalic
            // gives the bold font with Italic, and Normal or Italic keep the regular font and the
            // style unchanged.
            t.fontStyle = style == FontStyle.BoldAndItalic ? FontStyle.Italic
                        : heavy ? FontStyle.Normal
                        : style;
            t.color = color;
            t.alignment = anchor;
            // With Overflow on both axes, text never wraps or clips to its rect.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        public static Button MakeButton(string name, Transform parent, string label,
            Vector2 size, UnityEngine.Events.UnityAction onClick, HudSettings theme)
        {
            var rt = Rect(name, parent);
            rt.sizeDelta = size;

            var img = rt.gameObject.AddComponent<Image>();
            // The button's state tint multiplies this color, so keeping it white lets the colors
            // from SetButtonColor show exactly as given.
            img.color = Color.white;
            img.sprite = UiTheme.Rounded;
            img.type = Image.Type.Sliced;
            // Cap the cut so a short button does not go ellipse-round at its ends.
            UiKit.SetRadius(img, Mathf.Min(10f, size.y * 0.5f));

            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            SetButtonColor(button, theme.panelLight);
            // A null callback is accepted and leaves onClick with no listener.
            if (onClick != null) button.onClick.AddListener(onClick);

            var text = Label("Text", rt, label, 20, theme.textColor, TextAnchor.MiddleCenter, FontStyle.Bold);
            Stretch(text.rectTransform, 8f, 0f, 8f, 0f);
            UiKit.FitLine(text, 11);

            // Shared hover/press feedback, in one place so every button in the game
            // behaves identically with no per-screen wiring.
            var fx = rt.gameObject.AddComponent<UiButtonFx>();
            fx.selectable = button;
            fx.hoverScale = 1.03f;
            return button;
        }

        /// <summary>Baked tints for the button states: hover lightens, press darkens, disabled
        /// halves the base color.</summary>
        public static void SetButtonColor(Button button, Color baseColor)
        {
            var colors = button.colors;
            colors.normalColor = baseColor;
            // Multiplying a Color by a float scales alpha too, so disabled buttons also turn half
            // transparent. For a base of (0.2, 0.2, 0.2, 1): highlighted is about 0.344, pressed
            // 0.15, and disabled (0.1, 0.1, 0.1, 0.5).
            colors.highlightedColor = Color.Lerp(baseColor, Color.white, 0.18f);
            colors.pressedColor = Color.Lerp(baseColor, Color.black, 0.25f);
            colors.selectedColor = baseColor;
            colors.disabledColor = baseColor * 0.5f;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
        }

        /// <summary>Horizontal slider from a background track and a fill, wired together.</summary>
        public static Slider MakeSlider(string name, Transform parent, Vector2 size,
            float min, float max, HudSettings theme)
        {
            var rt = Rect(name, parent);
            rt.sizeDelta = size;

            var track = Panel("Background", rt, UiTheme.Track);
            track.sprite = UiTheme.Pill;
            track.type = Image.Type.Sliced;
            // The track covers only the middle fifth of the slider's height, from 40% to 60%.
            track.rectTransform.anchorMin = new Vector2(0f, 0.4f);
            track.rectTransform.anchorMax = new Vector2(1f, 0.6f);
            track.rectTransform.offsetMin = track.rectTransform.offsetMax = Vector2.zero;

            var fillArea = Rect("Fill Area", rt);
            fillArea.anchorMin = new Vector2(0f, 0.4f);
            fillArea.anchorMax = new Vector2(1f, 0.6f);
            // The fill area is inset by 8 on each side, the same padding as the handle area, so
            // the end of the fill lines up with the handle's position.
            fillArea.offsetMin = new Vector2(8f, 0f);
            fillArea.offsetMax = new Vector2(-8f, 0f);

            var fill = Panel("Fill", fillArea, theme.accent);
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            // The Slider rewrites the fill's anchors from its value. The 8-unit width keeps a stub
            // of fill visible even at the minimum, when the anchors collapse to one edge.
            fill.rectTransform.sizeDelta = new Vector2(8f, 0f);

            var handleArea = Rect("Handle Slide Area", rt);
            Stretch(handleArea, 8f, 0f, 8f, 0f);

            var handle = Panel("Handle", handleArea, theme.textColor);
            handle.sprite = UiTheme.Disc;
            handle.preserveAspect = true;
            // The handle is the slider's only raycast-enabled graphic, so presses and drags
            // register on the handle rather than on the track.
            handle.raycastTarget = true;
            handle.rectTransform.anchorMin = Vector2.zero;
            handle.rectTransform.anchorMax = new Vector2(0f, 1f);
            // The handle is 16 wide and full height, and preserveAspect keeps the disc sprite
            // round. The Slider moves it by setting its anchors to the normalized value.
            handle.rectTransform.sizeDelta = new Vector2(16f, 0f);

            var slider = rt.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            var nav = slider.navigation;
            // With navigation off, move input from keys or a gamepad never selects or steps this
            // slider.
            nav.mode = Navigation.Mode.None;
            slider.navigation = nav;
            return slider;
        }

        public static InputField MakeInputField(string name, Transform parent, Vector2 size,
            InputField.ContentType type, HudSettings theme)
        {
            var rt = Rect(name, parent);
            rt.sizeDelta = size;

            var img = rt.gameObject.AddComponent<Image>();
            img.color = theme.panelLight;
            img.sprite = UiTheme.Rounded;
            img.type = Image.Type.Sliced;
            UiKit.SetRadius(img, 8f);

            var text = Label("Text", rt, string.Empty, 22, theme.textColor);
            Stretch(text.rectTransform, 8f, 2f, 8f, 2f);
            // Rich text is off, so typed markup such as <b> appears literally instead of styling
            // the field.
            text.supportRichText = false;

            var placeholder = Label("Placeholder", rt, "...", 22, theme.dimTextColor, TextAnchor.MiddleLeft, FontStyle.Italic);
            Stretch(placeholder.rectTransform, 8f, 2f, 8f, 2f);

            var field = rt.gameObject.AddComponent<InputField>();
            field.targetGraphic = img;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.contentType = type;
            field.lineType = InputField.LineType.SingleLine;
            var nav = field.navigation;
            nav.mode = Navigation.Mode.None;
            field.navigation = nav;
            return field;
        }

        /// <summary>Routes to <see cref="InputField.onEndEdit"/>: only a committed edit
        /// (Enter, Tab, or focus loss) counts, never each keystroke.</summary>
        public static void OnCommit(InputField field, System.Action<string> handler)
        {
            // The lambda adapts a System.Action<string> to the UnityAction<string> that onEndEdit
            // takes. Because of this, passing handler to RemoveListener will not remove the
            // listener.
            field.onEndEdit.AddListener(value => handler(value));
        }
    }
}
