using System;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// ‹ VALUE ›: a value between two arrow buttons. The stepper keeps no value of its own; an
    /// arrow calls step with -1 or +1 and the screen writes Value.text. Root carries the given
    /// name, the arrows are its first and last buttons, and the value is its one direct Text
    /// child (what MenuScreen.ClickStepper and StepperValue look for).
    /// </summary>
    public sealed class UiStepper
    {
        private const float ArrowW = 44f;

        public RectTransform Root { get; }
        public Button Prev { get; }
        public Button Next { get; }
        public Text Value { get; }

        /// <summary>Built width x 44; the caller places Root and may give it another height.</summary>
        public UiStepper(RectTransform parent, float width, Action<int> step, string name)
        {
            Root = UiKit.Rect(name, parent);
            Root.sizeDelta = new Vector2(width, 44f);

            Image track = UiKit.Panel(Root, UiTheme.PanelRaised, 10f, "Track");
            UiFactory.Stretch(track.rectTransform);

            Prev = Arrow("‹", 0f, () => step(-1), "Prev");

            Value = UiKit.Text(Root, string.Empty, 16, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, 2f, "Value");
            UiFactory.Stretch(Value.rectTransform, ArrowW, 0f, ArrowW, 0f);
            UiKit.FitLine(Value, 10);

            Next = Arrow("›", 1f, () => step(1), "Next");
        }

        /// <summary>An arrow at one end (side 0 left, 1 right), ArrowW wide and the full height.</summary>
        private Button Arrow(string glyph, float side, UnityEngine.Events.UnityAction onClick, string name)
        {
            Button b = UiKit.Button(Root, glyph, ButtonStyle.Ghost, new Vector2(ArrowW, 44f), onClick, 22, name);
            var rt = (RectTransform)b.transform;
            rt.anchorMin = new Vector2(side, 0f);
            rt.anchorMax = new Vector2(side, 1f);
            rt.pivot = new Vector2(side, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(ArrowW, 0f);
            return b;
        }
    }
}
