// Stand-in for Unity's BaseInputModule (UnityEngine.EventSystems) and the Input System's UI input module
// (UnityEngine.InputSystem.UI): real. Each frame it reads Mouse.current and Keyboard.current: pointer
// enter/exit, down/up/click, drag and scroll on the UI raycast's target, selection on press; and for the
// selected object update-selected, arrow/WASD navigation with key repeat, Enter to submit, Escape to cancel.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        private readonly List<RaycastResult> _hits = new List<RaycastResult>();
        private PointerEventData _pointer;
        private float _lastClickTime = -1f;
        private GameObject _lastClickObject;

        protected BaseInputModule() { }

        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();

        internal PointerEventData Pointer => _pointer ??= new PointerEventData(eventSystem) { pointerId = -1 };

        /// <summary>
        /// The pointerId argument is ignored, so every id asks about the single mouse pointer. The
        /// Input System's module looks the id up among the pointers it tracks.
        /// </summary>
        internal virtual bool IsPointerOverGameObject(int pointerId) => _pointer != null && _pointer.pointerEnter != null;

        /// <summary>The topmost raycast target under a screen point, or null.</summary>
        internal RaycastResult RaycastAt(Vector2 position)
        {
            var probe = new PointerEventData(eventSystem) { position = position };
            eventSystem.RaycastAll(probe, _hits);
            return _hits.Count > 0 ? _hits[0] : default;
        }

        /// <summary>Exit for the objects the pointer left, enter for those it came into, below their common parent.</summary>
        protected void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnterTarget == null)
                {
                    data.pointerEnter = null;
                    return;
                }
            }
            if (data.pointerEnter == newEnterTarget && newEnterTarget != null) return;

            Transform common = null;
            if (data.pointerEnter != null)
            {
                for (var t = newEnterTarget.transform; t != null && common == null; t = t.parent)
                {
                    if (data.pointerEnter.transform.IsChildOf(t)) common = t;
                }
                for (var t = data.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnterTarget;
            for (var t = newEnterTarget.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                if (!data.hovered.Contains(t.gameObject)) data.hovered.Add(t.gameObject);
            }
        }

        /// <summary>Pointer down: a press elsewhere than the selection deselects it; the handler that takes the press is remembered.</summary>
        internal void Press(PointerEventData data, GameObject target, RaycastResult hit)
        {
            data.button = PointerEventData.InputButton.Left;
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = hit;
            data.pointerCurrentRaycast = hit;

            var es = eventSystem;
            var selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
            if (es != null && selectHandler != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);

            var pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            float now = Time.unscaledTime;
            if (pressed != null && pressed == _lastClickObject && now - _lastClickTime < 0.3f) data.clickCount++;
            else data.clickCount = 1;
            data.clickTime = now;
            _lastClickTime = now;
            _lastClickObject = pressed;

            data.pointerPress = pressed;
            data.rawPointerPress = target;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
        }

        /// <summary>Pointer up: up to the pressed object, a click if released over the same handler, end of any drag.</summary>
        internal void Release(PointerEventData data, GameObject target)
        {
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
            {
                data.pointerClick = clickHandler;
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
            }
            if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerDrag = null;
            data.dragging = false;
        }

        /// <summary>While held: a drag starts past the threshold (cancelling a press on another object), then follows the pointer.</summary>
        internal void Drag(PointerEventData data)
        {
            if (data.pointerDrag == null) return;
            if (!data.dragging)
            {
                float threshold = eventSystem != null ? eventSystem.pixelDragThreshold : 10;
                if (data.useDragThreshold && (data.position - data.pressPosition).sqrMagnitude < threshold * threshold) return;
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (data.delta == Vector2.zero) return;
            if (data.pointerPress != null && data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        private const float RepeatDelay = 0.5f, RepeatRate = 0.1f;

        private Vector2 _lastPosition = new Vector2(float.NaN, float.NaN);
        private MoveDirection _heldDir = MoveDirection.None;
        private float _nextRepeat;
        private bool _simulatedHover;

        protected InputSystemUIInputModule() { }

        /// <summary>The module reads the player's Mouse and Keyboard directly; Unity's default UI actions bind the same controls.</summary>
        public void AssignDefaultActions() { }

        public override void Process()
        {
            var es = eventSystem;
            if (es == null) return;
            bool used = SendUpdateSelected(es);
            ProcessPointer();
            if (!used && es.sendNavigationEvents) ProcessNavigation(es);
        }

        private static bool SendUpdateSelected(EventSystem es)
        {
            var selected = es.currentSelectedGameObject;
            if (selected == null) return false;
            var data = new BaseEventData(es);
            ExecuteEvents.Execute(selected, data, ExecuteEvents.updateSelectedHandler);
            return data.used;
        }

        private void ProcessPointer()
        {
            // Only the mouse is read here; the Input System's module also drives pointer events
            // from touch, pen and tracked devices.
            var mouse = Mouse.current;
            if (mouse == null) return;
            var data = Pointer;
            var pos = mouse.position.ReadValue();
            var scroll = mouse.scroll.ReadValue();
            var left = mouse.leftButton;
            bool moved = pos != _lastPosition;
            // Only the left button is handled, so right and middle presses send nothing here. The
            // Input System's module also sends down, up and click for those buttons.
            bool pressed = left.wasPressedThisFrame, released = left.wasReleasedThisFrame;
            // Hover is only looked up when something happened, or a click by the probe left it elsewhere.
            if (!moved && !pressed && !released && scroll == Vector2.zero && !left.isPressed && !_simulatedHover
                && (data.pointerEnter == null || data.pointerEnter.activeInHierarchy)) return;
            _simulatedHover = false;

            data.delta = float.IsNaN(_lastPosition.x) ? Vector2.zero : pos - _lastPosition;
            data.position = pos;
            _lastPosition = pos;
            data.button = PointerEventData.InputButton.Left;
            var hit = RaycastAt(pos);
            data.pointerCurrentRaycast = hit;
            var target = hit.gameObject;

            if (pressed) Press(data, target, hit);
            if (released) Release(data, target);
            HandlePointerExitAndEnter(data, target);
            if (!released && left.isPressed) Drag(data);
            if (scroll != Vector2.zero && target != null)
            {
                data.scrollDelta = scroll;
                ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.scrollHandler);
                data.scrollDelta = Vector2.zero;
            }
        }

        /// <summary>Arrows or WASD send a move to the selected object (repeating while held); Enter submits; Escape cancels.</summary>
        private void ProcessNavigation(EventSystem es)
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            var selected = es.currentSelectedGameObject;

            // Only the arrows and WASD steer. The gamepad stick and d-pad, which Unity's default
            // UI actions also bind to navigation, are not read.
            var dir = MoveDirection.None;
            if (kb.upArrowKey.isPressed || kb[Key.W].isPressed) dir = MoveDirection.Up;
            else if (kb.downArrowKey.isPressed || kb[Key.S].isPressed) dir = MoveDirection.Down;
            else if (kb.leftArrowKey.isPressed || kb[Key.A].isPressed) dir = MoveDirection.Left;
            else if (kb.rightArrowKey.isPressed || kb[Key.D].isPressed) dir = MoveDirection.Right;
            float now = Time.unscaledTime;
            bool send = false;
            if (dir != _heldDir)
            {
                _heldDir = dir;
                send = dir != MoveDirection.None;
                _nextRepeat = now + RepeatDelay;
            }
            else if (dir != MoveDirection.None && now >= _nextRepeat)
            {
                send = true;
                _nextRepeat = now + RepeatRate;
            }
            if (send && selected != null)
            {
                var axis = new AxisEventData(es) { moveDir = dir, moveVector = Vector(dir) };
                ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
            }

            selected = es.currentSelectedGameObject;
            if (selected == null) return;
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                ExecuteEvents.Execute(selected, new BaseEventData(es), ExecuteEvents.submitHandler);
            if (kb.escapeKey.wasPressedThisFrame && es.currentSelectedGameObject != null)
                ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.cancelHandler);
        }

        private static Vector2 Vector(MoveDirection d) =>
            d == MoveDirection.Up ? Vector2.up : d == MoveDirection.Down ? Vector2.down : d == MoveDirection.Left ? Vector2.left : d == MoveDirection.Right ? Vector2.right : Vector2.zero;

        /// <summary>A user's click on an object at a screen point: enter, down, up, click (for UiProbe).</summary>
        internal void ClickAt(GameObject target, Vector2 position)
        {
            var data = Pointer;
            data.delta = Vector2.zero;
            data.position = position;
            var hit = new RaycastResult { gameObject = target, screenPosition = position, worldPosition = new Vector3(position.x, position.y, 0f) };
            data.pointerCurrentRaycast = hit;
            HandlePointerExitAndEnter(data, target);
            Press(data, target, hit);
            Release(data, target);
            _simulatedHover = true;
        }
    }
}
