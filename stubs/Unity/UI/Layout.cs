// Stand-in for uGUI's auto layout (UnityEngine.UI): LayoutElement, Horizontal/Vertical/GridLayoutGroup,
// ContentSizeFitter and LayoutRebuilder really size and place their children. Changes mark the layout root,
// which is rebuilt after LateUpdate (or at once by ForceRebuildLayoutImmediate): widths first, then heights.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    /// <summary>What a component tells the layout about its size; -1 means no opinion.</summary>
    internal interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        private bool _ignoreLayout;
        private float _minWidth = -1f, _minHeight = -1f, _preferredWidth = -1f, _preferredHeight = -1f, _flexibleWidth = -1f, _flexibleHeight = -1f;
        private int _layoutPriority = 1;

        protected LayoutElement() { }

        public bool ignoreLayout { get => _ignoreLayout; set { _ignoreLayout = value; Dirty(); } }
        public float minWidth { get => _minWidth; set { _minWidth = value; Dirty(); } }
        public float minHeight { get => _minHeight; set { _minHeight = value; Dirty(); } }
        public float preferredWidth { get => _preferredWidth; set { _preferredWidth = value; Dirty(); } }
        public float preferredHeight { get => _preferredHeight; set { _preferredHeight = value; Dirty(); } }
        public float flexibleWidth { get => _flexibleWidth; set { _flexibleWidth = value; Dirty(); } }
        public float flexibleHeight { get => _flexibleHeight; set { _flexibleHeight = value; Dirty(); } }
        public int layoutPriority { get => _layoutPriority; set { _layoutPriority = value; Dirty(); } }

        private void Dirty() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        protected virtual void OnEnable() => Dirty();
        protected virtual void OnDisable() => Dirty();
    }

    /// <summary>The sizes the layout reads from a RectTransform's layout elements (Unity's LayoutUtility rules).</summary>
    internal static class LayoutSizes
    {
        /// <summary>Among enabled elements with an opinion, the highest priority wins, then the largest value.</summary>
        private static float Get(RectTransform rt, System.Func<ILayoutElement, float> pick, float fallback)
        {
            if (rt == null) return 0f;
            float result = fallback;
            int priority = int.MinValue;
            foreach (var c in rt.gameObject._components)
            {
                if (c._destroyed || !(c is ILayoutElement e) || c is Behaviour b && !b.isActiveAndEnabled) continue;
                // A LayoutElement with ignoreLayout set is skipped when reading its own object's
                // sizes, which Unity's LayoutUtility does not do. There, ignoreLayout only takes
                // the object out of its parent group, so a ContentSizeFitter on the same object
                // still sees the element's values.
                if (c is LayoutElement le && le.ignoreLayout) continue;
                float v = pick(e);
                if (v < 0f) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; result = v; }
                else if (e.layoutPriority == priority && v > result) result = v;
            }
            return result;
        }

        public static float Min(RectTransform rt, int axis) => Get(rt, e => axis == 0 ? e.minWidth : e.minHeight, 0f);

        public static float Preferred(RectTransform rt, int axis) =>
            Mathf.Max(Min(rt, axis), Get(rt, e => axis == 0 ? e.preferredWidth : e.preferredHeight, 0f));

        public static float Flexible(RectTransform rt, int axis) => Get(rt, e => axis == 0 ? e.flexibleWidth : e.flexibleHeight, 0f);

        public static bool Ignored(RectTransform rt)
        {
            foreach (var c in rt.gameObject._components)
            {
                if (c is LayoutElement le && !le._destroyed && le.isActiveAndEnabled && le.ignoreLayout) return true;
            }
            return false;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        private RectOffset _padding = new RectOffset();
        private TextAnchor _childAlignment = TextAnchor.UpperLeft;
        private readonly float[] _min = new float[2], _preferred = new float[2], _flexible = new float[2];
        private readonly int[] _computedIn = { -1, -1 };

        protected LayoutGroup() { }

        public RectOffset padding { get => _padding; set { _padding = value ?? new RectOffset(); SetDirty(); } }
        public TextAnchor childAlignment { get => _childAlignment; set { _childAlignment = value; SetDirty(); } }

        protected RectTransform rectTransform => transform as RectTransform;

        /// <summary>Active children that take part (not ignoring layout).</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (transform.GetChild(i) is RectTransform c && c.gameObject.activeInHierarchy && !LayoutSizes.Ignored(c)) list.Add(c);
                }
                return list;
            }
        }

        public float minWidth => Totals(0, 0);
        public float preferredWidth => Totals(0, 1);
        public float flexibleWidth => Totals(0, 2);
        public float minHeight => Totals(1, 0);
        public float preferredHeight => Totals(1, 1);
        public float flexibleHeight => Totals(1, 2);
        public int layoutPriority => 0;

        /// <summary>Computed once per layout pass and axis.</summary>
        private float Totals(int axis, int which)
        {
            if (LayoutRebuilder.Pass < 0 || _computedIn[axis] != LayoutRebuilder.Pass)
            {
                CalculateAxis(axis, out _min[axis], out _preferred[axis], out _flexible[axis]);
                _computedIn[axis] = LayoutRebuilder.Pass;
            }
            return which == 0 ? _min[axis] : which == 1 ? _preferred[axis] : _flexible[axis];
        }

        internal abstract void CalculateAxis(int axis, out float min, out float preferred, out float flexible);
        internal abstract void SetChildrenAlongAxis(int axis);

        /// <summary>Where content of a given size starts along an axis, from the padding and the alignment.</summary>
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float surplus = rectTransform.rect.size[axis] - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        protected float GetAlignmentOnAxis(int axis) =>
            axis == 0 ? (int)_childAlignment % 3 * 0.5f : (int)_childAlignment / 3 * 0.5f;

        /// <summary>Places a child from the parent's left (axis 0) or top (axis 1) edge; a negative size keeps its own.</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size = -1f)
        {
            if (rect == null) return;
            if (size < 0f) size = rect.sizeDelta[axis];
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }

        protected void SetDirty() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);

        protected virtual void OnEnable()
        {
            if (!Enabled.Contains(this)) Enabled.Add(this);
            SetDirty();
        }

        protected virtual void OnDisable()
        {
            Enabled.Remove(this);
            SetDirty();
        }

        internal static readonly List<LayoutGroup> Enabled = new List<LayoutGroup>();
        private int _childrenSignature;

        /// <summary>Children added, removed, shown, hidden or reordered since the last look mark the layout dirty.</summary>
        internal void CheckChildren()
        {
            int sig = 17;
            for (int i = 0; i < transform.childCount; i++)
            {
                var c = transform.GetChild(i);
                if (c.gameObject.activeSelf) sig = sig * 31 + c.GetInstanceID();
            }
            if (sig == _childrenSignature) return;
            _childrenSignature = sig;
            SetDirty();
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        private float _spacing;
        private bool _childForceExpandWidth = true, _childForceExpandHeight = true;
        private bool _childControlWidth = true, _childControlHeight = true;
        private bool _reverseArrangement;

        protected HorizontalOrVerticalLayoutGroup() { }

        public float spacing { get => _spacing; set { _spacing = value; SetDirty(); } }
        public bool childForceExpandWidth { get => _childForceExpandWidth; set { _childForceExpandWidth = value; SetDirty(); } }
        public bool childForceExpandHeight { get => _childForceExpandHeight; set { _childForceExpandHeight = value; SetDirty(); } }
        public bool childControlWidth { get => _childControlWidth; set { _childControlWidth = value; SetDirty(); } }
        public bool childControlHeight { get => _childControlHeight; set { _childControlHeight = value; SetDirty(); } }
        public bool reverseArrangement { get => _reverseArrangement; set { _reverseArrangement = value; SetDirty(); } }

        internal abstract bool IsVertical { get; }

        private void ChildSizes(RectTransform child, int axis, bool control, bool expand, out float min, out float preferred, out float flexible)
        {
            if (!control)
            {
                min = preferred = child.sizeDelta[axis];
                flexible = 0f;
            }
            else
            {
                min = LayoutSizes.Min(child, axis);
                preferred = LayoutSizes.Preferred(child, axis);
                flexible = LayoutSizes.Flexible(child, axis);
            }
            if (expand) flexible = Mathf.Max(flexible, 1f);
        }

        private List<RectTransform> Ordered()
        {
            var list = rectChildren;
            if (_reverseArrangement) list.Reverse();
            return list;
        }

        /// <summary>Along the group's direction sizes add up with spacing; across it the largest child counts.</summary>
        internal override void CalculateAxis(int axis, out float totalMin, out float totalPreferred, out float totalFlexible)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? _childControlWidth : _childControlHeight;
            bool expand = axis == 0 ? _childForceExpandWidth : _childForceExpandHeight;
            bool across = IsVertical ^ (axis == 1);
            totalMin = totalPreferred = pad;
            totalFlexible = 0f;
            var children = Ordered();
            foreach (var child in children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                if (across)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + _spacing;
                    totalPreferred += preferred + _spacing;
                    totalFlexible += flexible;
                }
            }
            if (!across && children.Count > 0)
            {
                totalMin -= _spacing;
                totalPreferred -= _spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? _childControlWidth : _childControlHeight;
            bool expand = axis == 0 ? _childForceExpandWidth : _childForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool across = IsVertical ^ (axis == 1);
            var children = Ordered();
            if (across)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in children)
                {
                    ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                    float space = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, space);
                    if (control) SetChildAlongAxis(child, axis, start, space);
                    else SetChildAlongAxis(child, axis, start + (space - child.sizeDelta[axis]) * alignment);
                }
                return;
            }

            float pos = axis == 0 ? padding.left : padding.top;
            float totalMin = axis == 0 ? minWidth : minHeight;
            float totalPreferred = axis == 0 ? preferredWidth : preferredHeight;
            float totalFlexible = axis == 0 ? flexibleWidth : flexibleHeight;
            float flexMultiplier = 0f;
            float surplus = size - totalPreferred;
            if (surplus > 0f)
            {
                if (totalFlexible == 0f) pos = GetStartOffset(axis, totalPreferred - (axis == 0 ? padding.horizontal : padding.vertical));
                else flexMultiplier = surplus / totalFlexible;
            }
            float minMaxLerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0f;
            foreach (var child in children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment);
                pos += childSize + _spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }
        internal override bool IsVertical => true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        private Vector2 _cellSize = new Vector2(100f, 100f), _spacing;
        private Corner _startCorner;
        private Axis _startAxis;
        private Constraint _constraint;
        private int _constraintCount = 2;

        protected GridLayoutGroup() { }

        public Vector2 cellSize { get => _cellSize; set { _cellSize = value; SetDirty(); } }
        public Vector2 spacing { get => _spacing; set { _spacing = value; SetDirty(); } }
        public Corner startCorner { get => _startCorner; set { _startCorner = value; SetDirty(); } }
        public Axis startAxis { get => _startAxis; set { _startAxis = value; SetDirty(); } }
        public Constraint constraint { get => _constraint; set { _constraint = value; SetDirty(); } }
        public int constraintCount { get => _constraintCount; set { _constraintCount = Mathf.Max(1, value); SetDirty(); } }

        private int Fit(int axis)
        {
            float inner = rectTransform.rect.size[axis] - (axis == 0 ? padding.horizontal : padding.vertical);
            return Mathf.Max(1, Mathf.FloorToInt((inner + _spacing[axis] + 0.001f) / (_cellSize[axis] + _spacing[axis])));
        }

        /// <summary>Columns and rows for n cells, from the constraint or from what fits the rect.</summary>
        private void Shape(int n, out int cols, out int rows)
        {
            if (_constraint == Constraint.FixedColumnCount) { cols = _constraintCount; rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)cols)); return; }
            if (_constraint == Constraint.FixedRowCount) { rows = _constraintCount; cols = Mathf.Max(1, Mathf.CeilToInt(n / (float)rows)); return; }
            if (_startAxis == Axis.Horizontal) { cols = Mathf.Min(Fit(0), Mathf.Max(1, n)); rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)cols)); }
            else { rows = Mathf.Min(Fit(1), Mathf.Max(1, n)); cols = Mathf.Max(1, Mathf.CeilToInt(n / (float)rows)); }
        }

        internal override void CalculateAxis(int axis, out float min, out float preferred, out float flexible)
        {
            int n = rectChildren.Count;
            int count;
            if (axis == 0)
            {
                if (_constraint == Constraint.FixedColumnCount) count = _constraintCount;
                else if (_constraint == Constraint.FixedRowCount) count = Mathf.CeilToInt(n / (float)_constraintCount - 0.001f);
                else count = Mathf.CeilToInt(Mathf.Sqrt(n));
                min = _constraint == Constraint.Flexible ? padding.horizontal + _cellSize.x : Span(0, count);
                preferred = Span(0, count);
            }
            else
            {
                // This row count differs from Unity's grid in two cases. With no children one row
                // still counts, where Unity counts none. With a flexible constraint and a vertical
                // start axis, the rows come from how many cells fit the height, where Unity
                // divides the children by the columns that fit the width.
                Shape(n, out _, out int rows);
                count = _constraint == Constraint.FixedRowCount ? _constraintCount : rows;
                min = preferred = Span(1, count);
            }
            flexible = -1f;
        }

        private float Span(int axis, int count) =>
            (axis == 0 ? padding.horizontal : padding.vertical) + Mathf.Max(0, count) * _cellSize[axis] + Mathf.Max(0, count - 1) * _spacing[axis];

        internal override void SetChildrenAlongAxis(int axis)
        {
            var children = rectChildren;
            Shape(children.Count, out int cols, out int rows);
            int cells = axis == 0 ? Mathf.Min(cols, Mathf.Max(1, children.Count)) : Mathf.Min(rows, Mathf.Max(1, children.Count));
            float start = GetStartOffset(axis, cells * _cellSize[axis] + (cells - 1) * _spacing[axis]);
            bool flipX = _startCorner == Corner.UpperRight || _startCorner == Corner.LowerRight;
            bool flipY = _startCorner == Corner.LowerLeft || _startCorner == Corner.LowerRight;
            for (int i = 0; i < children.Count; i++)
            {
                int x = _startAxis == Axis.Horizontal ? i % cols : i / rows;
                int y = _startAxis == Axis.Horizontal ? i / cols : i % rows;
                if (flipX) x = cols - 1 - x;
                if (flipY) y = rows - 1 - y;
                int index = axis == 0 ? x : y;
                SetChildAlongAxis(children[i], axis, start + index * (_cellSize[axis] + _spacing[axis]), _cellSize[axis]);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        private FitMode _horizontalFit, _verticalFit;

        protected ContentSizeFitter() { }

        public FitMode horizontalFit { get => _horizontalFit; set { _horizontalFit = value; SetDirty(); } }
        public FitMode verticalFit { get => _verticalFit; set { _verticalFit = value; SetDirty(); } }

        private void SetDirty() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        /// <summary>
        /// Only enabling marks a rebuild here; Unity's ContentSizeFitter also marks its rect for
        /// rebuild when it is disabled.
        /// </summary>
        protected virtual void OnEnable() => SetDirty();

        internal void Fit(int axis)
        {
            var mode = axis == 0 ? _horizontalFit : _verticalFit;
            if (mode == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            float size = mode == FitMode.MinSize ? LayoutSizes.Min(rt, axis) : LayoutSizes.Preferred(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public static class LayoutRebuilder
    {
        private static readonly List<RectTransform> _pending = new List<RectTransform>();
        private static bool _rebuilding;
        private static int _passes;

        /// <summary>The current layout pass; group sizes are cached within one.</summary>
        internal static int Pass { get; private set; } = -1;

        /// <summary>Marks the layout root over rect (the top of its chain of layout groups) for the next rebuild.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (_rebuilding || rect == null) return;
            var root = rect;
            for (var p = rect.parent as RectTransform; p != null && Controls(p, true); p = p.parent as RectTransform) root = p;
            if (!Controls(root, false) || _pending.Contains(root)) return;
            UiLoop.Hook();
            _pending.Add(root);
        }

        private static bool Controls(RectTransform rt, bool groupOnly)
        {
            foreach (var c in rt.gameObject._components)
            {
                if (c._destroyed) continue;
                if (c is LayoutGroup || !groupOnly && c is ContentSizeFitter) return true;
            }
            return false;
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Rebuild(layoutRoot);
        }

        internal static void RebuildPending()
        {
            foreach (var g in LayoutGroup.Enabled.ToArray())
            {
                if (g != null && g.isActiveAndEnabled) g.CheckChildren();
            }
            if (_pending.Count == 0) return;
            var roots = _pending.ToArray();
            _pending.Clear();
            foreach (var root in roots)
            {
                if (root != null && root.gameObject.activeInHierarchy) Rebuild(root);
            }
        }

        private static void Rebuild(RectTransform root)
        {
            bool was = _rebuilding;
            int pass = Pass;
            _rebuilding = true;
            try
            {
                for (int axis = 0; axis < 2; axis++)
                {
                    Pass = ++_passes;
                    Apply(root, axis);
                }
            }
            finally
            {
                _rebuilding = was;
                Pass = pass;
            }
        }

        /// <summary>Top down: a fitter sizes its own rect, then a group sizes and places its children.</summary>
        private static void Apply(RectTransform rt, int axis)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            foreach (var c in rt.gameObject._components.ToArray())
            {
                if (c is ContentSizeFitter f && !f._destroyed && f.enabled) f.Fit(axis);
            }
            foreach (var c in rt.gameObject._components.ToArray())
            {
                if (c is LayoutGroup g && !g._destroyed && g.enabled) g.SetChildrenAlongAxis(axis);
            }
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is RectTransform child) Apply(child, axis);
            }
        }
    }
}
