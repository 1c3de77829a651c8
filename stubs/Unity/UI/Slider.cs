// Stand-in for uGUI's Slider (UnityEngine.UI): real value, clamping, whole numbers, events, the fill and handle
// anchors, and pointer, drag and arrow-key input.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        private float _minValue, _maxValue = 1f, _value;
        private bool _wholeNumbers;
        private RectTransform _fillRect, _handleRect;
        private Direction _direction;

        protected Slider() { }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get => _fillRect; set { _fillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public Direction direction { get => _direction; set { _direction = value; UpdateVisuals(); } }
        public float minValue { get => _minValue; set { _minValue = value; Set(_value, true); UpdateVisuals(); } }
        public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, true); UpdateVisuals(); } }

        public virtual float value
        {
            get => _wholeNumbers ? Mathf.Round(_value) : _value;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(_minValue, _maxValue) ? 0f : Mathf.InverseLerp(_minValue, _maxValue, value);
            set => this.value = Mathf.Lerp(_minValue, _maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) v = Mathf.Round(v);
            if (_value == v) return;
            _value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        private int Axis => _direction == Direction.LeftToRight || _direction == Direction.RightToLeft ? 0 : 1;
        private bool Reversed => _direction == Direction.RightToLeft || _direction == Direction.TopToBottom;

        /// <summary>The fill spans from its start to the value, the handle sits at the value.</summary>
        private void UpdateVisuals()
        {
            float n = normalizedValue;
            int axis = Axis;
            // The fill is set by anchors only; for an Image of type Filled, Unity sets its
            // fillAmount instead of moving the anchors.
            if (_fillRect != null && _fillRect != (RectTransform)transform)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reversed) min[axis] = 1f - n;
                else max[axis] = n;
                _fillRect.anchorMin = min;
                _fillRect.anchorMax = max;
            }
            if (_handleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = Reversed ? 1f - n : n;
                _handleRect.anchorMin = min;
                _handleRect.anchorMax = max;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(_value, false);
            UpdateVisuals();
        }

        /// <summary>The value from a screen point, within the handle's (or else the fill's) travel area.</summary>
        private void UpdateDrag(PointerEventData eventData)
        {
            var area = _handleRect != null && _handleRect.parent is RectTransform hp ? hp
                : _fillRect != null && _fillRect.parent is RectTransform fp ? fp : (RectTransform)transform;
            var local = area.InverseTransformPoint(new Vector3(eventData.position.x, eventData.position.y, area.position.z));
            var r = area.rect;
            int axis = Axis;
            float size = r.size[axis];
            if (size <= 0f) return;
            float n = Mathf.Clamp01((local[axis] - r.min[axis]) / size);
            normalizedValue = Reversed ? 1f - n : n;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            // Every press moves the value to the pointer; Unity keeps the grab offset when the
            // press lands on the handle, so the handle does not jump.
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) UpdateDrag(eventData);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        /// <summary>Arrows along the slider's axis step the value (a tenth, or one for whole numbers); others navigate.</summary>
        public override void OnMove(AxisEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) { base.OnMove(eventData); return; }
            int sign = 0;
            bool horizontal = Axis == 0;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: if (horizontal) sign = -1; break;
                case MoveDirection.Right: if (horizontal) sign = 1; break;
                case MoveDirection.Down: if (!horizontal) sign = -1; break;
                case MoveDirection.Up: if (!horizontal) sign = 1; break;
            }
            // The value steps even when another selectable lies in that direction; Unity steps
            // only when none is found that way, and otherwise navigates.
            if (sign == 0) { base.OnMove(eventData); return; }
            if (Reversed) sign = -sign;
            float step = _wholeNumbers ? 1f : (_maxValue - _minValue) * 0.1f;
            Set(value + sign * step, true);
        }
    }
}
