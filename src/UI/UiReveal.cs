using System;
using UnityEngine;

namespace HeadPoper.UI
{
    /// <summary>
    /// Fades a rect in and out through its CanvasGroup, sliding it in from an offset and
    /// optionally growing it from a smaller scale. Hidden means alpha 0 and no input; shown means
    /// alpha 1 with input. The component is enabled only while it animates, so a disabled reveal
    /// has finished (FrontEnd's audit waits on that).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiReveal : MonoBehaviour
    {
        private RectTransform _rt;
        private CanvasGroup _group;
        private Vector2 _offset;
        private float _scaleFrom = 1f;

        // How far the rect is shown, 0 hidden to 1 shown, and the offset currently added to its
        // position. The offset is applied as a delta, so positions set by the screen stay its own.
        private float _amount = 1f;
        private Vector2 _applied;

        private bool _shown = true;
        private float _start;
        private float _target;
        private float _delay;
        private float _duration;
        private float _elapsed;
        private bool _hideObject;
        private Action _done;

        public CanvasGroup Group => _group;

        /// <summary>The state last asked for, true from the moment Show starts.</summary>
        public bool Shown => _shown;

        /// <summary>
        /// The reveal on rt, added on first use. A new one starts shown and idle. Asking again
        /// returns the same component with the new offset and scale.
        /// </summary>
        public static UiReveal On(RectTransform rt, Vector2 offset, float scaleFrom = 1f)
        {
            var reveal = rt.GetComponent<UiReveal>();
            if (reveal == null)
            {
                reveal = rt.gameObject.AddComponent<UiReveal>();
                reveal._rt = rt;
                reveal._group = rt.GetComponent<CanvasGroup>();
                if (reveal._group == null) reveal._group = rt.gameObject.AddComponent<CanvasGroup>();
                reveal.enabled = false;
            }
            reveal._offset = offset;
            reveal._scaleFrom = scaleFrom;
            return reveal;
        }

        /// <summary>
        /// Jumps to shown or hidden, stopping any animation. Showing activates an inactive object;
        /// hiding leaves it active, as alpha 0 without input.
        /// </summary>
        public void SetInstant(bool shown)
        {
            if (shown && !gameObject.activeSelf) gameObject.SetActive(true);
            _shown = shown;
            _done = null;
            _hideObject = false;
            _amount = shown ? 1f : 0f;
            SetInput(shown);
            Apply();
            enabled = false;
        }

        /// <summary>Where the rect sits when hidden, relative to its place. Applies at once to the current state.</summary>
        public void SetOffset(Vector2 offset)
        {
            _offset = offset;
            Apply();
        }

        /// <summary>Animates in from the current state; an inactive object is activated first.</summary>
        public void Show(float delay, float duration)
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            _shown = true;
            _hideObject = false;
            _done = null;
            SetInput(true);
            Begin(1f, delay, duration);
        }

        /// <summary>
        /// Animates out from the current state. hideObject deactivates the object at the end, and
        /// done runs then.
        /// </summary>
        public void Hide(float duration, bool hideObject = false, Action done = null)
        {
            _shown = false;
            _hideObject = hideObject;
            _done = done;
            // Input goes off at once, so a screen on its way out can no longer be clicked.
            SetInput(false);
            Begin(0f, 0f, duration);
        }

        private void Begin(float target, float delay, float duration)
        {
            _start = _amount;
            _target = target;
            _delay = delay;
            _duration = duration;
            _elapsed = 0f;
            enabled = true;
            // A zero-length animation with no delay finishes now rather than a frame late.
            if (delay <= 0f && duration <= 0f) Step(0f);
        }

        private void Update()
        {
            Step(Time.unscaledDeltaTime);
        }

        private void Step(float dt)
        {
            _elapsed += dt;
            float t = _duration > 0f ? (_elapsed - _delay) / _duration : (_elapsed >= _delay ? 1f : 0f);
            if (t <= 0f) return;

            // Showing lands softly; hiding speeds up as it leaves.
            float k = _target > _start ? Ease.OutCubic(t) : Ease.InCubic(t);
            _amount = Mathf.Lerp(_start, _target, k);
            Apply();
            if (t < 1f) return;

            _amount = _target;
            Apply();
            enabled = false;
            if (!_shown && _hideObject) gameObject.SetActive(false);
            var done = _done;
            _done = null;
            done?.Invoke();
        }

        private void SetInput(bool on)
        {
            _group.interactable = on;
            _group.blocksRaycasts = on;
        }

        private void Apply()
        {
            _group.alpha = _amount;
            Vector2 offset = _offset * (1f - _amount);
            _rt.anchoredPosition += offset - _applied;
            _applied = offset;
            // A scale of 1 leaves the rect's scale alone, so other effects on it (button
            // hover scale) are not overwritten.
            if (!Mathf.Approximately(_scaleFrom, 1f))
                _rt.localScale = Vector3.one * Mathf.LerpUnclamped(_scaleFrom, 1f, _amount);
        }
    }
}
