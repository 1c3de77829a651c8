using HeadPoper.Weapons;
using HeadPoper.Weapons.Pickups;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The line under the aim point naming what E would do with the pickup in focus. A prompt
    /// that starts with the "[E]" key tag gets a key cap instead; one that cannot be taken
    /// (ammo full, locked) reads dimmed and without the key.
    /// </summary>
    public sealed class PickupPromptView : MonoBehaviour
    {
        private const string KeyTag = "[E]";
        private const float Height = 46f;
        private const float Pad = 18f;
        private const float MaxWidth = 900f;

        private PickupInteractor _interactor;
        private HudSettings _s;
        private RectTransform _box;
        private RectTransform _key;
        private Text _label;
        private string _lastPrompt;
        private bool _lastReady;

        public static PickupPromptView Create(RectTransform parent, PickupInteractor interactor, HudSettings settings)
        {
            var rect = UiFactory.Rect("PickupPrompt", parent);
            UiFactory.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -210f),
                new Vector2(MaxWidth, Height));
            var view = rect.gameObject.AddComponent<PickupPromptView>();
            view.Build(interactor, settings);
            return view;
        }

        private void Build(PickupInteractor interactor, HudSettings s)
        {
            _interactor = interactor;
            _s = s;

            var box = UiKit.Panel(transform, UiTheme.WithAlpha(UiTheme.Panel, 0.78f), 10f, "Box");
            _box = box.rectTransform;
            UiFactory.Place(_box, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, Height));
            UiKit.Stroke(_box, UiTheme.Stroke, 10f, "Stroke");

            _key = UiKit.KeyCap(_box, "E", 26f);
            _label = UiKit.Text(_box, string.Empty, 16, UiFont.Black, s.textColor, TextAnchor.MiddleLeft, 10f, "Label");
            _label.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.5f);

            // Nothing in focus yet.
            _box.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            var focused = _interactor != null ? _interactor.Focused : null;
            string prompt = focused != null ? focused.GetPrompt(_interactor) : null;
            bool ready = focused != null && focused.CanInteract(_interactor);
            if (prompt == _lastPrompt && ready == _lastReady) return;
            _lastPrompt = prompt;
            _lastReady = ready;

            bool show = !string.IsNullOrEmpty(prompt);
            _box.gameObject.SetActive(show);
            if (!show) return;

            // "[E]  TAKE RIFLE" becomes a key cap and "TAKE RIFLE".
            bool keyed = ready && prompt.StartsWith(KeyTag);
            _label.text = keyed ? prompt.Substring(KeyTag.Length).TrimStart() : prompt;
            _label.color = ready ? _s.textColor : _s.dimTextColor;
            _key.gameObject.SetActive(keyed);

            // The box hugs the line: pad, key cap and gap, text, pad.
            float keyW = keyed ? _key.sizeDelta.x + 12f : 0f;
            float textW = Mathf.Min(_label.preferredWidth, MaxWidth - Pad * 2f - keyW);
            UiFactory.Place(_key, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(Pad, 0f), _key.sizeDelta);
            UiFactory.Place(_label.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(Pad + keyW, 0f), new Vector2(textW, Height));
            _box.sizeDelta = new Vector2(Pad * 2f + keyW + textW, Height);
        }
    }
}
