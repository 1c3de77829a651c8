// Stand-in for uGUI's Selectable, ColorBlock, Navigation, Button, Toggle and ToggleGroup (UnityEngine.UI): real
// selection, pointer states, navigation between selectables (explicit or by geometry), clicks and submit.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        private static readonly List<Selectable> _all = new List<Selectable>();
        private bool _interactable = true;
        private Graphic _targetGraphic;
        private ColorBlock _colors = ColorBlock.defaultColorBlock;
        private bool _pointerInside, _pointerDown, _hasSelection;

        protected Selectable() { }

        public static Selectable[] allSelectablesArray => _all.ToArray();

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors
        {
            get => _colors;
            set { _colors = value; ApplyState(true); }
        }

        public Graphic targetGraphic
        {
            get => _targetGraphic;
            set { _targetGraphic = value; ApplyState(true); }
        }

        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value) return;
                _interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                ApplyState(true);
            }
        }

        public Image image
        {
            get => _targetGraphic as Image;
            set => targetGraphic = value;
        }

        /// <summary>Interactable, and no enclosing CanvasGroup turns interaction off.</summary>
        public virtual bool IsInteractable()
        {
            if (!_interactable) return false;
            CanvasGroup.Combine(transform, out _, out bool groups, out _);
            return groups;
        }

        protected virtual void Awake()
        {
            if (_targetGraphic == null) _targetGraphic = GetComponent<Graphic>();
        }

        protected virtual void OnEnable()
        {
            if (!_all.Contains(this)) _all.Add(this);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) _hasSelection = true;
            ApplyState(true);
        }

        protected virtual void OnDisable()
        {
            _all.Remove(this);
            _pointerInside = _pointerDown = _hasSelection = false;
            ApplyState(true);
        }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled
            : _pointerDown ? SelectionState.Pressed
            : _hasSelection ? SelectionState.Selected
            : _pointerInside ? SelectionState.Highlighted
            : SelectionState.Normal;

        protected bool IsPressed() => isActiveAndEnabled && IsInteractable() && _pointerInside && _pointerDown;

        /// <summary>The state's colour tint on the target graphic (the Graphic's CanvasRenderer colour in Unity).</summary>
        private void ApplyState(bool instant)
        {
            // Only ColorTint is acted on: SpriteSwap and Animation leave the target unchanged
            // here, while Unity swaps the sprite or sets the animator trigger for the state.
            if (_targetGraphic == null || transition != Transition.ColorTint) return;
            Color c;
            switch (currentSelectionState)
            {
                case SelectionState.Disabled: c = _colors.disabledColor; break;
                case SelectionState.Pressed: c = _colors.pressedColor; break;
                case SelectionState.Selected: c = _colors.selectedColor; break;
                case SelectionState.Highlighted: c = _colors.highlightedColor; break;
                default: c = _colors.normalColor; break;
            }
            _targetGraphic.CrossFadeColor(c * _colors.colorMultiplier, instant ? 0f : _colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        // ---- navigation ----

        public virtual Selectable FindSelectableOnLeft() =>
            navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft
            : (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.left) : null;

        public virtual Selectable FindSelectableOnRight() =>
            navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight
            : (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.right) : null;

        public virtual Selectable FindSelectableOnUp() =>
            navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp
            : (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.up) : null;

        public virtual Selectable FindSelectableOnDown() =>
            navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown
            : (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.down) : null;

        /// <summary>The best other selectable in a world direction: ahead of this one's edge, near and in line scoring highest.</summary>
        public Selectable FindSelectable(Vector3 dir)
        {
            // navigation.wrapAround is never read, so with no selectable ahead this returns null;
            // Unity, in Horizontal or Vertical mode with wrapAround on, wraps to the farthest
            // selectable on the opposite side.
            dir = dir.normalized;
            var rt = transform as RectTransform;
            var localDir = Quaternion.Inverse(transform.rotation) * dir;
            var from = transform.TransformPoint(rt != null ? EdgePoint(rt.rect, localDir) : Vector3.zero);
            Selectable best = null;
            float bestScore = 0f;
            foreach (var s in _all)
            {
                if (s == this || s == null || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None || !s.isActiveAndEnabled) continue;
                var srt = s.transform as RectTransform;
                var centre = s.transform.TransformPoint(srt != null ? (Vector3)srt.rect.center : Vector3.zero);
                var v = centre - from;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        private static Vector3 EdgePoint(Rect r, Vector2 dir)
        {
            if (dir == Vector2.zero) return r.center;
            dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            return new Vector3(r.center.x + r.width * 0.5f * dir.x, r.center.y + r.height * 0.5f * dir.y, 0f);
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: next = FindSelectableOnLeft(); break;
                case MoveDirection.Right: next = FindSelectableOnRight(); break;
                case MoveDirection.Up: next = FindSelectableOnUp(); break;
                case MoveDirection.Down: next = FindSelectableOnDown(); break;
            }
            if (next != null && next.isActiveAndEnabled)
            {
                eventData.selectedObject = next.gameObject;
                eventData.Use();
            }
        }

        // ---- pointer and selection ----

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            _pointerDown = true;
            ApplyState(false);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _pointerDown = false;
            ApplyState(false);
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            _pointerInside = true;
            ApplyState(false);
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            _pointerInside = false;
            ApplyState(false);
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            _hasSelection = true;
            ApplyState(false);
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            _hasSelection = false;
            ApplyState(false);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        protected Button() { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        /// <summary>
        /// Submit only invokes onClick; Unity's Button also shows the pressed colour after a submit
        /// and fades back over fadeDuration.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        private ToggleGroup _group;

        protected Toggle() { }

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get => _group;
            set
            {
                _group?.Unregister(this);
                _group = value;
                if (_group != null && isActiveAndEnabled) _group.Register(this);
                if (_group != null && _isOn && isActiveAndEnabled) _group.NotifyToggleOn(this);
            }
        }

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (_group != null && isActiveAndEnabled)
            {
                if (_isOn) _group.NotifyToggleOn(this, notify);
                else if (!_group.allowSwitchOff && !_group.AnyTogglesOn()) { _isOn = true; return; }
            }
            ShowGraphic();
            if (notify) onValueChanged.Invoke(_isOn);
        }

        private void ShowGraphic()
        {
            // The graphic is shown or hidden at once; Unity's Toggle fades it over a short time
            // when its toggleTransition is Fade.
            if (graphic != null) graphic.CrossFadeAlpha(_isOn ? 1f : 0f, 0f, true);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _group?.Register(this);
            ShowGraphic();
        }

        protected override void OnDisable()
        {
            _group?.Unregister(this);
            base.OnDisable();
        }

        private void Flip()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !_isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    [DisallowMultipleComponent]
    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> _toggles = new List<Toggle>();

        protected ToggleGroup() { }

        public bool allowSwitchOff { get; set; }

        internal void Register(Toggle t)
        {
            if (!_toggles.Contains(t)) _toggles.Add(t);
        }

        internal void Unregister(Toggle t) => _toggles.Remove(t);

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // No check is made that the toggle belongs to this group; Unity's NotifyToggleOn
            // throws an ArgumentException for a null toggle or one that is not in the group.
            foreach (var t in _toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => _toggles.Exists(t => t.isOn);

        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool old = allowSwitchOff;
            allowSwitchOff = true;
            foreach (var t in _toggles.ToArray())
            {
                if (sendCallback) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
            allowSwitchOff = old;
        }
    }
}
