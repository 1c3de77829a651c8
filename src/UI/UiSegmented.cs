using System;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// A row of equal options on one track, the picked one filled with the accent: tab bars and
    /// multiple-choice settings. A click picks its option and raises Picked; SetIndex shows an
    /// option without raising anything.
    /// </summary>
    public sealed class UiSegmented
    {
        private const float Pad = 2f;

        private readonly UiButtonFx[] _fx;
        private readonly CanvasGroup _group;

        public RectTransform Root { get; }
        public Button[] Buttons { get; }

        public event Action<int> Picked;

        /// <summary>Built width x height with nothing picked; the caller places Root.</summary>
        public UiSegmented(RectTransform parent, string[] labels, float width, float height, string name)
        {
            Root = UiKit.Rect(name, parent);
            Root.sizeDelta = new Vector2(width, height);

            Image track = UiKit.Panel(Root, UiTheme.PanelRaised, 10f, "Track");
            UiFactory.Stretch(track.rectTransform);

            // The options sit on their own rect, whose group dims them when disabled. Root's own
            // group, if any, belongs to the screen's reveal.
            RectTransform row = UiKit.Rect("Options", Root);
            UiFactory.Stretch(row, Pad, Pad, Pad, Pad);
            _group = row.gameObject.AddComponent<CanvasGroup>();

            int count = labels.Length;
            int fontSize = Mathf.RoundToInt(Mathf.Clamp(height * 0.36f, 13f, 18f));
            Buttons = new Button[count];
            _fx = new UiButtonFx[count];
            for (int i = 0; i < count; i++)
            {
                RectTransform rt = UiKit.Rect("Seg_" + labels[i], row);
                rt.anchorMin = new Vector2((float)i / count, 0f);
                rt.anchorMax = new Vector2((float)(i + 1) / count, 1f);
                rt.offsetMin = new Vector2(Pad, Pad);
                rt.offsetMax = new Vector2(-Pad, -Pad);

                Image fill = UiKit.Panel(rt, Color.clear, 8f, "Fill");
                UiFactory.Stretch(fill.rectTransform);
                // The fill is the option's hit area.
                fill.raycastTarget = true;

                Text label = UiKit.Text(rt, labels[i], fontSize, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleCenter, 2f, "Label");
                UiFactory.Stretch(label.rectTransform, 6f, 0f, 6f, 0f);
                UiKit.FitLine(label, 9);

                var button = rt.gameObject.AddComponent<Button>();
                button.targetGraphic = fill;
                button.transition = Selectable.Transition.None;
                // Each click delegate needs its own copy of the index.
                int index = i;
                button.onClick.AddListener(() => Pick(index));

                var fx = rt.gameObject.AddComponent<UiButtonFx>();
                fx.selectable = button;
                fx.background = fill;
                fx.label = label;
                fx.normalColor = Color.clear;
                fx.hoverColor = UiTheme.WithAlpha(Color.white, 0.06f);
                fx.activeColor = UiTheme.Accent;
                fx.hoverScale = 1f;
                fx.clickSound = UiSound.Tab;

                Buttons[i] = button;
                _fx[i] = fx;
            }
            SetIndex(-1);
        }

        /// <summary>Shows option index as picked, -1 for none, without raising Picked.</summary>
        public void SetIndex(int index)
        {
            for (int i = 0; i < _fx.Length; i++)
            {
                bool picked = i == index;
                UiButtonFx fx = _fx[i];
                fx.Active = picked;
                fx.labelColor = picked ? UiTheme.OnAccent : UiTheme.TextDim;
                fx.labelHoverColor = picked ? UiTheme.OnAccent : UiTheme.Text;
            }
        }

        public void SetInteractable(bool on)
        {
            for (int i = 0; i < Buttons.Length; i++) Buttons[i].interactable = on;
            _group.alpha = on ? 1f : 0.45f;
        }

        private void Pick(int index)
        {
            SetIndex(index);
            Picked?.Invoke(index);
        }
    }
}
