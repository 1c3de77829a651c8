using System;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// An on/off pill with a sliding knob: accent track when on, plain track when off. A click
    /// flips it and raises Toggled; SetOn changes it without raising anything.
    /// </summary>
    public sealed class UiSwitch : MonoBehaviour
    {
        /// <summary>Knob travel per second, so a full flip takes about 0.12 s.</summary>
        private const float Speed = 8f;
        private const float Inset = 4f;

        private Image _track;
        private RectTransform _knob;
        private bool _on;
        private float _shown;

        public event Action<bool> Toggled;

        /// <summary>A 58 x 32 switch, off; the caller places it.</summary>
        public static UiSwitch Create(RectTransform parent, string name)
        {
            RectTransform rt = UiKit.Rect(name, parent);
            rt.sizeDelta = new Vector2(58f, 32f);

            Image track = UiKit.Panel(rt, UiTheme.Track, 16f, "Track");
            UiFactory.Stretch(track.rectTransform);
            // The track is the switch's hit area.
            track.raycastTarget = true;

            Image knob = UiKit.Sprite(rt, UiTheme.Disc, Color.white, "Knob");
            knob.preserveAspect = true;
            knob.raycastTarget = false;
            RectTransform k = knob.rectTransform;
            // Apply sets the anchors to span the height, so the -8 keeps the knob inset 4 top
            // and bottom.
            k.sizeDelta = new Vector2(32f - Inset * 2f, -Inset * 2f);

            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = track;
            button.transition = Selectable.Transition.None;

            var fx = rt.gameObject.AddComponent<UiButtonFx>();
            fx.selectable = button;
            fx.clickSound = UiSound.Tab;
            fx.hoverScale = 1.04f;

            var sw = rt.gameObject.AddComponent<UiSwitch>();
            sw._track = track;
            sw._knob = k;
            button.onClick.AddListener(sw.Flip);
            sw.Apply();
            return sw;
        }

        /// <summary>Sets the state without raising Toggled; instant skips the slide.</summary>
        public void SetOn(bool on, bool instant)
        {
            _on = on;
            if (!instant) return;
            _shown = on ? 1f : 0f;
            Apply();
        }

        private void Flip()
        {
            _on = !_on;
            Toggled?.Invoke(_on);
        }

        private void Update()
        {
            float target = _on ? 1f : 0f;
            if (_shown == target) return;
            _shown = Mathf.MoveTowards(_shown, target, Speed * Time.unscaledDeltaTime);
            Apply();
        }

        private void Apply()
        {
            float t = Ease.OutCubic(_shown);
            _track.color = Color.Lerp(UiTheme.Track, UiTheme.Accent, t);
            // Anchor and pivot move together from the left edge to the right, so the knob rides
            // the track's height with the same inset at either end.
            _knob.anchorMin = new Vector2(t, 0f);
            _knob.anchorMax = new Vector2(t, 1f);
            _knob.pivot = new Vector2(t, 0.5f);
            _knob.anchoredPosition = new Vector2(Mathf.Lerp(Inset, -Inset, t), 0f);
        }
    }
}
