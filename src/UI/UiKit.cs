using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The building blocks of the menus and HUDs, in the UiTheme look: rects placed by their
    /// top-left corner, text in the theme's cuts, rounded panels, strokes, bars and the standard
    /// controls. Layout positions are in canvas units with y growing downward from the parent's
    /// top edge, the way the screens are drawn up.
    /// </summary>
    public static class UiKit
    {
        /// <summary>The three stars of a tower level or a challenge grade.</summary>
        private const int StarCount = 3;

        /// <summary>The theme as HudSettings, for the UiFactory controls.</summary>
        private static readonly HudSettings Theme = new HudSettings();

        // -------------------------------------------------------------------- layout

        /// <summary>Empty rect with centred anchors; its parent's layout is the caller's.</summary>
        public static RectTransform Rect(string name, Transform parent) => UiFactory.Rect(name, parent);

        /// <summary>
        /// Places a rect by its top-left corner, x right and y down from the parent's top-left, at
        /// a fixed size.
        /// </summary>
        public static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            UiFactory.Place(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
        }

        /// <summary>Places a rect by its top edge's midpoint, x from the parent's centre line.</summary>
        public static void TopCenter(RectTransform rt, float x, float y, float w, float h)
        {
            UiFactory.Place(rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, -y), new Vector2(w, h));
        }

        /// <summary>
        /// Preferred height and width for a layout group such as ScrollList's. A negative value
        /// leaves that axis to the group.
        /// </summary>
        public static void Layout(RectTransform rt, float height, float width)
        {
            LayoutElement le = rt.GetComponent<LayoutElement>();
            if (le == null) { le = rt.gameObject.AddComponent<LayoutElement>(); }
            le.preferredHeight = height;
            le.preferredWidth = width;
        }

        // -------------------------------------------------------------------- text

        /// <summary>
        /// One unwrapped line in a theme cut. letter is the tracking in hundredths of the font size
        /// per character (LetterSpacing); 0 adds none.
        /// </summary>
        public static Text Text(Transform parent, string text, int size, UiFont font, Color color,
            TextAnchor anchor, float letter, string name)
        {
            Text t = UiFactory.Label(name, parent, text, size, color, anchor);
            t.font = UiTheme.GetFont(font);
            if (!Mathf.Approximately(letter, 0f))
            {
                t.gameObject.AddComponent<LetterSpacing>().Spacing = letter;
            }
            return t;
        }

        /// <summary>Body copy: the regular cut, wrapped at the rect's width.</summary>
        public static Text Paragraph(Transform parent, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.UpperLeft)
        {
            Text t = Text(parent, text, size, UiFont.Regular, color, anchor, 0f, "Paragraph");
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            return t;
        }

        /// <summary>Small tracked capitals that head a card or column.</summary>
        public static Text SectionLabel(Transform parent, string text, string name = "Section")
        {
            return Text(parent, text.ToUpperInvariant(), 13, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft, 24f, name);
        }

        /// <summary>Keeps the text on one line inside its rect, shrinking it to no less than min.</summary>
        public static void FitLine(Text text, int min)
        {
            UiTextFit.On(text, UiTextFit.FitMode.Line, min);
        }

        /// <summary>Wraps the text and shrinks it, to no less than min, until its lines fit the rect's height.</summary>
        public static void FitBlock(Text text, int min)
        {
            UiTextFit.On(text, UiTextFit.FitMode.Block, min);
        }

        /// <summary>12345 as "12,345", the same on every system locale.</summary>
        public static string Thousands(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

        // -------------------------------------------------------------------- graphics

        /// <summary>Rounded rectangle with the given corner radius. It takes no pointer input.</summary>
        public static Image Panel(Transform parent, Color color, float radius, string name)
        {
            Image img = UiFactory.Panel(name, parent, color);
            img.sprite = UiTheme.Rounded;
            img.type = Image.Type.Sliced;
            SetRadius(img, radius);
            return img;
        }

        /// <summary>Plain square-cornered rectangle. It takes no pointer input.</summary>
        public static Image Fill(Transform parent, Color color, string name) => UiFactory.Panel(name, parent, color);

        /// <summary>One of the theme's sprites (glow, fades, disc...) stretched over its rect.</summary>
        public static Image Sprite(Transform parent, Sprite sprite, Color color, string name)
        {
            Image img = UiFactory.Panel(name, parent, color);
            img.sprite = sprite;
            return img;
        }

        /// <summary>Rounded outline laid over the whole of rt, drawn above what rt already holds.</summary>
        public static Image Stroke(RectTransform rt, Color color, float radius, string name = "Stroke")
        {
            Image img = UiFactory.Panel(name, rt, color);
            img.sprite = UiTheme.RoundedStroke;
            img.type = Image.Type.Sliced;
            SetRadius(img, radius);
            UiFactory.Stretch(img.rectTransform);
            return img;
        }

        /// <summary>Hairline of the given width; the caller places it.</summary>
        public static Image Divider(Transform parent, float width, Color color)
        {
            Image img = Fill(parent, color, "Divider");
            img.rectTransform.sizeDelta = new Vector2(width, 1f);
            return img;
        }

        /// <summary>Vector shape size across, centred in its parent.</summary>
        public static UiShape Shape(Transform parent, ShapeKind kind, Color color, float size, string name)
        {
            RectTransform rt = Rect(name, parent);
            rt.sizeDelta = new Vector2(size, size);
            UiShape shape = rt.gameObject.AddComponent<UiShape>();
            shape.Kind = kind;
            shape.color = color;
            shape.raycastTarget = false;
            return shape;
        }

        /// <summary>
        /// Corner radius of a sliced rounded Image, in canvas units: the sprite's corners are
        /// scaled through pixelsPerUnitMultiplier.
        /// </summary>
        public static void SetRadius(Image img, float radius)
        {
            img.pixelsPerUnitMultiplier = UiTheme.CornerTexels / Mathf.Max(0.01f, radius);
        }

        /// <summary>
        /// Progress bar of the given size: a rounded track with a fill inside. Returns the fill;
        /// the track is its parent and is what the caller places.
        /// </summary>
        public static RectTransform Bar(Transform parent, Vector2 size, Color fill, Color track, string name)
        {
            float radius = size.y * 0.5f;
            Image back = Panel(parent, track, radius, name);
            back.rectTransform.sizeDelta = size;
            Image front = Panel(back.rectTransform, fill, radius, "Fill");
            RectTransform rt = front.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(0f, 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>Fills a Bar's fill (or any rect anchored on its parent's left edge) to t of the width.</summary>
        public static void SetFill(RectTransform fill, float t)
        {
            fill.anchorMax = new Vector2(Mathf.Clamp01(t), fill.anchorMax.y);
        }

        /// <summary>
        /// A row of three stars, each size across and gap apart, in a rect named name that the
        /// caller places (the stars' parent). All start unlit.
        /// </summary>
        public static UiShape[] Stars(Transform parent, float size, float gap, string name)
        {
            RectTransform row = Rect(name, parent);
            row.sizeDelta = new Vector2(StarCount * size + (StarCount - 1) * gap, size);
            var stars = new UiShape[StarCount];
            for (int i = 0; i < StarCount; i++)
            {
                stars[i] = Shape(row, ShapeKind.Star, UiTheme.Track, size, "Star" + i);
                // Centred on the row: the middle star sits on the row's centre.
                stars[i].rectTransform.anchoredPosition = new Vector2((i - (StarCount - 1) * 0.5f) * (size + gap), 0f);
            }
            return stars;
        }

        /// <summary>Lights the first count stars gold and dims the rest.</summary>
        public static void SetStars(UiShape[] stars, int count)
        {
            for (int i = 0; i < stars.Length; i++)
            {
                stars[i].color = i < count ? UiTheme.Gold : UiTheme.Track;
            }
        }

        // -------------------------------------------------------------------- controls

        /// <summary>
        /// Labelled button of the given size in one of the three styles. The label is upper-cased and
        /// fitted to one line; it is the UiButtonFx's label, and its colour belongs to the screen.
        /// </summary>
        public static Button Button(Transform parent, string label, ButtonStyle style, Vector2 size,
            UnityAction onClick, int fontSize, string name)
        {
            Button button = UiFactory.MakeButton(name ?? "Button", parent, label.ToUpperInvariant(), size, onClick, Theme);
            // UiButtonFx draws every state, so the Button's own colour tint stays out of its way.
            button.transition = Selectable.Transition.None;
            RectTransform rt = (RectTransform)button.transform;
            Image background = (Image)button.targetGraphic;
            UiButtonFx fx = button.GetComponent<UiButtonFx>();

            Text text = fx.label = button.GetComponentInChildren<Text>();
            // Callers find the label by this name (DefenseHud).
            text.name = "Label";
            text.font = UiTheme.GetFont(UiFont.Black);
            text.fontSize = fontSize;
            text.gameObject.AddComponent<LetterSpacing>().Spacing = 4f;
            // Refitted from the new size, so a long label shrinks at once rather than next frame.
            FitLine(text, Mathf.Min(fontSize, 11));

            float radius = Mathf.Min(10f, size.y * 0.5f);
            switch (style)
            {
                case ButtonStyle.Primary:
                    fx.normalColor = UiTheme.Accent;
                    fx.hoverColor = UiTheme.AccentBright;
                    fx.activeColor = Color.Lerp(UiTheme.Accent, Color.black, 0.15f);
                    text.color = UiTheme.OnAccent;
                    break;
                case ButtonStyle.Secondary:
                    fx.normalColor = UiTheme.PanelRaised;
                    fx.hoverColor = Color.Lerp(UiTheme.PanelRaised, UiTheme.Accent, 0.16f);
                    fx.activeColor = Color.Lerp(UiTheme.PanelRaised, UiTheme.Accent, 0.28f);
                    text.color = UiTheme.Text;
                    Stroke(rt, UiTheme.StrokeStrong, radius);
                    // The accent outline lights on hover and focus only.
                    fx.glow = Stroke(rt, UiTheme.Accent, radius, "Glow");
                    fx.glowIdleAlpha = 0f;
                    break;
                default:
                    fx.normalColor = UiTheme.WithAlpha(Color.white, 0f);
                    fx.hoverColor = UiTheme.WithAlpha(Color.white, 0.07f);
                    fx.activeColor = UiTheme.WithAlpha(Color.white, 0.12f);
                    text.color = UiTheme.TextDim;
                    break;
            }
            // The label draws above the outlines.
            text.transform.SetAsLastSibling();
            fx.background = background;
            fx.Snap();
            return button;
        }

        /// <summary>
        /// A clickable card of the given size: a rounded panel that lights on hover and shows an
        /// accent outline when hovered or Active. The caller fills it and places it.
        /// </summary>
        public static Button Card(Transform parent, Vector2 size, UnityAction onClick, out UiButtonFx fx, string name)
        {
            const float radius = 14f;
            RectTransform rt = Rect(name, parent);
            rt.sizeDelta = size;

            Image background = rt.gameObject.AddComponent<Image>();
            background.sprite = UiTheme.Rounded;
            background.type = Image.Type.Sliced;
            SetRadius(background, radius);
            Stroke(rt, UiTheme.Stroke, radius);
            Image glow = Stroke(rt, UiTheme.Accent, radius, "Glow");

            Button button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.transition = Selectable.Transition.None;
            if (onClick != null) { button.onClick.AddListener(onClick); }

            fx = rt.gameObject.AddComponent<UiButtonFx>();
            fx.selectable = button;
            fx.background = background;
            fx.normalColor = UiTheme.Panel;
            fx.hoverColor = UiTheme.PanelRaised;
            fx.activeColor = Color.Lerp(UiTheme.PanelRaised, UiTheme.Accent, 0.14f);
            fx.glow = glow;
            fx.glowIdleAlpha = 0f;
            fx.hoverScale = 1.015f;
            fx.pressScale = 0.985f;
            fx.Snap();
            return button;
        }

        /// <summary>
        /// Pill-shaped tag sized to its text at font size size; the caller places it by its
        /// sizeDelta.
        /// </summary>
        public static Image Chip(Transform parent, string text, Color background, Color color, out Text label, int size)
        {
            float h = size + 12f;
            Image chip = Panel(parent, background, h * 0.5f, "Chip");
            label = Text(chip.rectTransform, text, size, UiFont.Black, color, TextAnchor.MiddleCenter, 12f, "Label");
            UiFactory.Stretch(label.rectTransform);
            // Half the height of padding on each side.
            float w = Mathf.CeilToInt(label.preferredWidth + UiTextFit.TrackingWidth(label) + h);
            chip.rectTransform.sizeDelta = new Vector2(w, h);
            return chip;
        }

        /// <summary>Keyboard key cap, h high and at least as wide, sized to its legend.</summary>
        public static RectTransform KeyCap(Transform parent, string key, float h)
        {
            Image cap = Panel(parent, UiTheme.WithAlpha(Color.white, 0.06f), h * 0.22f, "Key_" + key);
            RectTransform rt = cap.rectTransform;
            Stroke(rt, UiTheme.StrokeStrong, h * 0.22f);
            Text legend = Text(rt, key, Mathf.RoundToInt(h * 0.5f), UiFont.Bold, UiTheme.Text, TextAnchor.MiddleCenter, 0f, "Legend");
            UiFactory.Stretch(legend.rectTransform);
            // A padding of 0.3 h each side: "ESC" on a 24-high cap comes out 40 wide.
            rt.sizeDelta = new Vector2(Mathf.Max(h, Mathf.Round(legend.preferredWidth + h * 0.6f)), h);
            return rt;
        }

        /// <summary>Single-line text field of the given size.</summary>
        public static InputField Input(Transform parent, Vector2 size, InputField.ContentType type, string name)
        {
            return UiFactory.MakeInputField(name, parent, size, type, Theme);
        }

        /// <summary>Horizontal slider w wide and 32 high, the height of a settings row's control.</summary>
        public static Slider Slider(Transform parent, float width, float min, float max, string name)
        {
            return UiFactory.MakeSlider(name, parent, new Vector2(width, 32f), min, max, Theme);
        }

        /// <summary>
        /// Vertical scroll view filling parent. Returns the content rect: its children stack top to
        /// bottom, spacing apart, at the full width and their preferred height (see Layout), and
        /// the content grows to hold them.
        /// </summary>
        public static RectTransform ScrollList(Transform parent, out ScrollRect scroll, float spacing, string name)
        {
            RectTransform root = Rect(name, parent);
            UiFactory.Stretch(root);

            RectTransform viewport = Rect("Viewport", root);
            UiFactory.Stretch(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            // A clear hit area, so the wheel and drags scroll between rows too.
            Image hit = Fill(viewport, new Color(1f, 1f, 1f, 0f), "Hit");
            UiFactory.Stretch(hit.rectTransform);
            hit.raycastTarget = true;

            RectTransform content = Rect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup stack = content.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.spacing = spacing;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            return content;
        }
    }
}
