// Stand-in for uGUI's ScrollRect (UnityEngine.UI): real scrolling of the content inside the viewport by the
// wheel, by dragging and by the normalized positions, kept within bounds (Elastic settles at once), with inertia.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 _dragStartPointer, _dragStartContent, _lastPosition;
        private bool _dragging;

        protected ScrollRect() { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        public void StopMovement() => velocity = Vector2.zero;

        // ---- bounds ----

        /// <summary>The content's rect in the viewport's space.</summary>
        private Rect ContentBounds()
        {
            var c = new Vector3[4];
            content.GetWorldCorners(c);
            var view = View;
            var min = view.InverseTransformPoint(c[0]);
            var max = min;
            for (int i = 1; i < 4; i++)
            {
                var p = view.InverseTransformPoint(c[i]);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>Along one axis: 0 at the content's start (left or bottom) showing, 1 at its end.</summary>
        private float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            var b = ContentBounds();
            var v = View.rect;
            float hidden = b.size[axis] - v.size[axis];
            if (hidden <= 0f) return v.min[axis] > b.min[axis] ? 1f : 0f;
            return (v.min[axis] - b.min[axis]) / hidden;
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            var b = ContentBounds();
            var v = View.rect;
            float hidden = b.size[axis] - v.size[axis];
            if (hidden <= 0f) return;
            float wantedMin = v.min[axis] - value * hidden;
            float offset = wantedMin - b.min[axis];
            if (Mathf.Abs(offset) < 0.001f) return;
            var p = content.anchoredPosition;
            p[axis] += offset / Scale(axis);
            SetContentPosition(p);
        }

        /// <summary>Viewport units per content-parent unit along an axis (1 when both share a scale).</summary>
        private float Scale(int axis)
        {
            var parent = content.parent;
            if (parent == null) return 1f;
            float s = View.InverseTransformVector(parent.TransformVector(axis == 0 ? Vector3.right : Vector3.up))[axis];
            return Mathf.Abs(s) < 1e-6f ? 1f : s;
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        /// <summary>Moves the content, kept inside the viewport unless Unrestricted; onValueChanged on a change.</summary>
        private void SetContentPosition(Vector2 position)
        {
            if (content == null) return;
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            content.anchoredPosition = position;
            // Elastic is clamped here just as Clamped is, so the content never passes its bounds
            // and springs back; in Unity, Elastic lets the content go past its bounds while
            // dragged and eases it back over elasticity seconds.
            if (movementType != MovementType.Unrestricted) Clamp();
            var now = content.anchoredPosition;
            if (now != _lastPosition)
            {
                _lastPosition = now;
                // The event fires here, at once on each change of position; Unity's ScrollRect
                // raises onValueChanged from LateUpdate, when the bounds or the position differ
                // from the previous frame's.
                onValueChanged.Invoke(normalizedPosition);
            }
        }

        private void Clamp()
        {
            var b = ContentBounds();
            var v = View.rect;
            var p = content.anchoredPosition;
            for (int axis = 0; axis < 2; axis++)
            {
                float offset = 0f;
                if (b.size[axis] <= v.size[axis])
                {
                    // Smaller than the view: the content stays where its pivot puts it.
                    continue;
                }
                if (b.min[axis] > v.min[axis]) offset = v.min[axis] - b.min[axis];
                else if (b.max[axis] < v.max[axis]) offset = v.max[axis] - b.max[axis];
                if (offset != 0f) p[axis] += offset / Scale(axis);
            }
            content.anchoredPosition = p;
        }

        // ---- input ----

        public virtual void OnScroll(PointerEventData data)
        {
            if (!isActiveAndEnabled || content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            // Wheel up (positive) shows more of the top: the content moves down.
            StopMovement();
            SetContentPosition(content.anchoredPosition + delta * scrollSensitivity);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity = Vector2.zero;

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || content == null) return;
            _dragStartPointer = ToView(eventData.position);
            _dragStartContent = content.anchoredPosition;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left || content == null) return;
            var delta = ToView(eventData.position) - _dragStartPointer;
            var before = content.anchoredPosition;
            SetContentPosition(_dragStartContent + new Vector2(delta.x / Scale(0), delta.y / Scale(1)));
            float dt = Time.unscaledDeltaTime;
            // Velocity is the raw displacement of this drag step over the frame time; Unity
            // computes it in LateUpdate and eases toward it with a Lerp.
            if (dt > 0f) velocity = (content.anchoredPosition - before) / dt;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) _dragging = false;
            if (!inertia) StopMovement();
        }

        private Vector2 ToView(Vector2 screen)
        {
            // The screen point is taken as a world position with no camera, which fits only an
            // overlay canvas; Unity converts it through the event's press camera.
            var p = View.InverseTransformPoint(new Vector3(screen.x, screen.y, View.position.z));
            return new Vector2(p.x, p.y);
        }

        /// <summary>Inertia after a drag: the velocity decays by decelerationRate per second.</summary>
        protected virtual void LateUpdate()
        {
            if (content == null || _dragging) return;
            float dt = Time.unscaledDeltaTime;
            if (!inertia || dt <= 0f || velocity == Vector2.zero) { velocity = Vector2.zero; return; }
            velocity *= Mathf.Pow(decelerationRate, dt);
            if (velocity.sqrMagnitude < 1f) velocity = Vector2.zero;
            SetContentPosition(content.anchoredPosition + velocity * dt);
        }
    }
}
