// Stand-in for Unity's EventSystem and its event data and handler interfaces (UnityEngine.EventSystems): real.
// Selection, ExecuteEvents and a UI raycast (topmost raycast target by canvas order and hierarchy order, with
// canvas groups and masks) work as in Unity; the input module does its work in the EventSystem's Update.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Routes UI events through handler lookup. ExecuteEvents gathers the enabled components on an
    /// active object that implement a handler interface, runs each one and logs its exceptions; the
    /// hierarchy variants walk up the parents to the first object that has such a handler. The
    /// EventSystem keeps a static list whose first entry is current, and only that system runs its
    /// input module in Update. It sends deselect then select when the selection changes, and
    /// raycasts by sorting every UI node that was hit.
    /// </summary>
    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        private readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem) { _eventSystem = eventSystem; }

        public virtual bool used { get; private set; }
        public virtual void Use() => used = true;
        public virtual void Reset() => used = false;

        public BaseInputModule currentInputModule => _eventSystem != null ? _eventSystem.currentInputModule : null;

        public GameObject selectedObject
        {
            get => _eventSystem != null ? _eventSystem.currentSelectedGameObject : null;
            set => _eventSystem?.SetSelectedGameObject(value, this);
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }

        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;

        public bool isValid => gameObject != null;

        public void Clear() => this = default;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, e) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, e) => h.OnScroll(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, e) => h.OnUpdateSelected(e);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, e) => h.OnMove(ValidateEventData<AxisEventData>(e));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);
        public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, e) => h.OnCancel(e);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T t) return t;
            throw new ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");
        }

        /// <summary>Handlers on the target itself: enabled, active components that implement T.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        /// <summary>Sends to the first object, from root up its parents, that handles T; returns it.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (var t = root.transform; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            }
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && Handlers<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (var t = root.transform; t != null; t = t.parent)
            {
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            }
            return null;
        }

        private static List<T> Handlers<T>(GameObject go)
        {
            var list = new List<T>();
            if (!Object.IsAlive(go) || !go.activeInHierarchy) return list;
            foreach (var c in go._components.ToArray())
            {
                if (c._destroyed || !(c is T h)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                list.Add(h);
            }
            return list;
        }
    }

    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> _systems = new List<EventSystem>();
        private GameObject _selected;
        private BaseEventData _dummyData;

        protected EventSystem() { }

        /// <summary>The first enabled EventSystem.</summary>
        public static EventSystem current
        {
            get => _systems.Count > 0 ? _systems[0] : null;
            // A system not in the list, even a disabled one, is inserted and becomes current,
            // unlike Unity, which only moves a system that is already registered.
            set
            {
                if (value == null) return;
                _systems.Remove(value);
                _systems.Insert(0, value);
            }
        }

        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public bool alreadySelecting { get; private set; }
        public GameObject currentSelectedGameObject => _selected;
        /// <summary>
        /// The first input module on the object, with no support or activation checks and no
        /// switching between modules, all of which Unity's EventSystem does each Update before it
        /// processes the current module.
        /// </summary>
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        private BaseEventData DummyData => _dummyData ??= new BaseEventData(this);

        protected virtual void OnEnable()
        {
            if (!_systems.Contains(this)) _systems.Add(this);
        }

        protected virtual void OnDisable() => _systems.Remove(this);

        protected virtual void Start()
        {
            if (firstSelectedGameObject != null && _selected == null) SetSelectedGameObject(firstSelectedGameObject);
        }

        protected virtual void Update()
        {
            if (current != this) return;
            var module = currentInputModule;
            if (module != null && module.isActiveAndEnabled) module.Process();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, DummyData);

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (ReferenceEquals(selected, _selected) || selected == null && _selected == null)
            {
                _selected = selected;
                return;
            }
            alreadySelecting = true;
            try
            {
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                alreadySelecting = false;
            }
        }

        /// <summary>Whether the mouse pointer is over a raycast target of the UI.</summary>
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        public bool IsPointerOverGameObject(int pointerId)
        {
            var module = currentInputModule;
            return module != null && module.IsPointerOverGameObject(pointerId);
        }

        /// <summary>Every raycast target under the pointer's position, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(UiNode node, Graphic g)>();
            foreach (var node in UiNode.Walk())
            {
                if (!node.Raycastable || !node.Blocks) continue;
                var g = node.Graphic;
                if (g == null || !g.raycastTarget || !g.isActiveAndEnabled) continue;
                if (!node.Contains(eventData.position)) continue;
                hits.Add((node, g));
            }
            // Ordered by canvas sorting order, then by hierarchy depth, both descending. Sorting
            // layers, cameras and distance, which Unity's raycast comparer also weighs, play no
            // part, and each result keeps distance 0 and sortingLayer 0.
            hits.Sort((a, b) => a.node.SortingOrder != b.node.SortingOrder ? b.node.SortingOrder.CompareTo(a.node.SortingOrder) : b.node.Depth.CompareTo(a.node.Depth));
            for (int i = 0; i < hits.Count; i++)
            {
                var n = hits[i].node;
                raycastResults.Add(new RaycastResult
                {
                    gameObject = n.Transform.gameObject,
                    depth = n.Depth,
                    sortingOrder = n.SortingOrder,
                    index = i,
                    screenPosition = eventData.position,
                    worldPosition = new Vector3(eventData.position.x, eventData.position.y, n.Transform.position.z),
                    worldNormal = Vector3.back,
                });
            }
        }
    }
}
