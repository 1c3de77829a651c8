using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The shared hover, press and selected look of every button, and its click sound. Each part
    /// is optional: a null graphic or target is left alone.
    /// - background takes normalColor at rest, hoverColor under the pointer or keyboard focus, and
    ///   activeColor while pressed or while Active (the chosen card, the equipped gun).
    /// - glow keeps its own colour; its alpha is scaled to glowIdleAlpha at rest and to full when
    ///   hovered, pressed or Active.
    /// - label moves from labelColor to labelHoverColor, but only when labelHoverColor is given
    ///   (alpha above 0); otherwise its colour belongs to the screen.
    /// - slideTarget moves right by slide; the button itself scales to hoverScale and pressScale.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiButtonFx : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, ISubmitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>Blend speed per second; about 0.1 s to settle.</summary>
        private const float Speed = 22f;

        public Selectable selectable;
        public Graphic background;
        public Graphic glow;
        public float glowIdleAlpha;
        public Text label;
        public Color labelColor = Color.white;
        public Color labelHoverColor = Color.clear;
        public Color normalColor = Color.white;
        public Color hoverColor = Color.white;
        public Color activeColor = Color.white;
        public RectTransform slideTarget;
        public float slide;
        public float hoverScale = 1.02f;
        public float pressScale = 0.97f;
        public UiSound clickSound = UiSound.Click;
        public bool playClickSound = true;
        /// <summary>Runs when the button is selected: keyboard or pad navigation lands on it, or it is clicked.</summary>
        public Action onFocus;

        private bool _pointer;
        private bool _pressed;
        private bool _selected;
        private bool _forced;

        // Shown blend of each state, eased toward its target.
        private float _hot;
        private float _press;
        private float _lit;
        private float _scale = 1f;
        private Vector2 _slid;
        private RectTransform _slidOn;

        /// <summary>The selected look (the chosen option). Call Snap to show it without easing.</summary>
        public bool Active { get; set; }

        private bool Interactable => selectable == null || selectable.IsInteractable();

        /// <summary>Jumps to the current state's look.</summary>
        public void Snap()
        {
            Blend(1f);
        }

        /// <summary>Shows (or drops) the hover look without a pointer, for captures.</summary>
        public void ForceHover(bool on)
        {
            _forced = on;
            Snap();
        }

        private void Start()
        {
            // The creator fills the fields after AddComponent; the first look is shown once they
            // are set.
            Snap();
        }

        private void Update()
        {
            Blend(1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime));
        }

        private void OnDisable()
        {
            // No exit or pointer-up arrives while disabled, so the transient states are dropped
            // and the rest look is shown when the button comes back.
            _pointer = false;
            _pressed = false;
            _selected = false;
            Snap();
        }

        /// <summary>Moves the shown states a share k toward their targets; 1 lands on them.</summary>
        private void Blend(float k)
        {
            bool live = Interactable;
            float hot = live && (_pointer || _selected || _forced) ? 1f : 0f;
            float press = live && _pressed ? 1f : 0f;
            float lit = Active ? 1f : 0f;
            float scale = press > 0f ? pressScale : hot > 0f ? hoverScale : 1f;

            // A settled button writes nothing, so idle buttons cost only this check.
            float gap = Mathf.Abs(_hot - hot) + Mathf.Abs(_press - press) + Mathf.Abs(_lit - lit) + Mathf.Abs(_scale - scale);
            if (k < 1f && gap == 0f) return;

            if (k >= 1f || gap < 0.002f)
            {
                _hot = hot;
                _press = press;
                _lit = lit;
                _scale = scale;
            }
            else
            {
                _hot = Mathf.Lerp(_hot, hot, k);
                _press = Mathf.Lerp(_press, press, k);
                _lit = Mathf.Lerp(_lit, lit, k);
                _scale = Mathf.Lerp(_scale, scale, k);
            }
            Apply();
        }

        private void Apply()
        {
            float chosen = Mathf.Max(_press, _lit);
            if (background != null)
                background.color = Color.Lerp(Color.Lerp(normalColor, hoverColor, _hot), activeColor, chosen);
            if (glow != null)
                glow.CrossFadeAlpha(Mathf.Lerp(glowIdleAlpha, 1f, Mathf.Max(_hot, chosen)), 0f, true);
            if (label != null && labelHoverColor.a > 0f)
                label.color = Color.Lerp(labelColor, labelHoverColor, Mathf.Max(_hot, _lit));

            Vector3 scale = new Vector3(_scale, _scale, 1f);
            if (transform.localScale != scale) transform.localScale = scale;

            // The slide is added as a delta, so the target keeps any position the screen gives it.
            if (slideTarget != _slidOn)
            {
                _slidOn = slideTarget;
                _slid = Vector2.zero;
            }
            if (slideTarget != null)
            {
                Vector2 slid = new Vector2(slide * Mathf.Max(_hot, _lit), 0f);
                if (slid != _slid)
                {
                    slideTarget.anchoredPosition += slid - _slid;
                    _slid = slid;
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _pointer = true;
            if (Interactable) UiAudio.Play(UiSound.Hover);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _pointer = false;
            _pressed = false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) _pressed = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) _pressed = false;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Click();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            Click();
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            onFocus?.Invoke();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
        }

        private void Click()
        {
            if (playClickSound && Interactable) UiAudio.Play(clickSound);
        }
    }
}
