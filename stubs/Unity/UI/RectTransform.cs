// Stand-in for Unity's RectTransform (UnityEngine): real layout maths. anchoredPosition, sizeDelta, anchors
// and pivot are kept; rect follows the parent's rect, and localPosition stays consistent with them.
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private bool _init, _syncing;
        private Transform _lastParent;
        private Vector3 _lastLocal;

        internal RectTransform() { }

        public Vector2 anchorMin
        {
            get => _anchorMin;
            set { Init(); if (_anchorMin != value) { _anchorMin = value; Resized(); } }
        }

        public Vector2 anchorMax
        {
            get => _anchorMax;
            set { Init(); if (_anchorMax != value) { _anchorMax = value; Resized(); } }
        }

        public Vector2 anchoredPosition
        {
            get { Init(); return _anchoredPosition; }
            set { Init(); if (_anchoredPosition != value) { _anchoredPosition = value; Sync(); } }
        }

        public Vector3 anchoredPosition3D
        {
            get { Init(); return new Vector3(_anchoredPosition.x, _anchoredPosition.y, localPosition.z); }
            set
            {
                Init();
                _anchoredPosition = new Vector2(value.x, value.y);
                var p = localPosition;
                _syncing = true;
                localPosition = new Vector3(p.x, p.y, value.z);
                _syncing = false;
                Sync();
            }
        }

        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set { Init(); if (_sizeDelta != value) { _sizeDelta = value; Resized(); } }
        }

        public Vector2 pivot
        {
            get => _pivot;
            set { Init(); if (_pivot != value) { _pivot = value; Resized(); } }
        }

        public Vector2 offsetMin
        {
            get { Init(); return _anchoredPosition - _sizeDelta * _pivot; }
            set
            {
                Init();
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += d * (Vector2.one - _pivot);
                Resized();
            }
        }

        public Vector2 offsetMax
        {
            get { Init(); return _anchoredPosition + _sizeDelta * (Vector2.one - _pivot); }
            set
            {
                Init();
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += d * _pivot;
                Resized();
            }
        }

        /// <summary>The rect in this transform's own space: the pivot sits at the origin.</summary>
        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                var parentSize = ParentRect.size;
                return parentSize * (_anchorMax - _anchorMin) + _sizeDelta;
            }
        }

        /// <summary>A parent that is not a RectTransform counts as a zero rect at its origin.</summary>
        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        /// <summary>Where anchoredPosition is measured from, in the parent's space.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                var a = new Vector2(Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
                return pr.min + pr.size * a;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Init();
            int i = (int)axis;
            var s = _sizeDelta;
            s[i] = size - ParentRect.size[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = s;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            Init();
            int i = edge == Edge.Left || edge == Edge.Right ? 0 : 1;
            bool end = edge == Edge.Right || edge == Edge.Top;
            float a = end ? 1f : 0f;
            _anchorMin[i] = a;
            _anchorMax[i] = a;
            _sizeDelta[i] = size;
            _anchoredPosition[i] = end ? -inset - size * (1f - _pivot[i]) : inset + size * _pivot[i];
            Resized();
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>
        /// For a null or short array, the error logged here comes from GetLocalCorners and names
        /// that method; Unity's GetWorldCorners logs its own message naming GetWorldCorners.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void ForceUpdateRectTransforms() => Sync();

        // ---- keeping localPosition consistent ----

        /// <summary>A Transform turned into a RectTransform keeps its localPosition; the anchored values follow from it.</summary>
        internal void Init()
        {
            if (_init) return;
            _init = true;
            _lastParent = parent;
            Derive();
        }

        private void Derive()
        {
            var lp = localPosition;
            _anchoredPosition = new Vector2(lp.x, lp.y) - AnchorReference;
            _lastLocal = lp;
        }

        /// <summary>localPosition from the anchored values, then the children, whose rects may follow this one.</summary>
        private void Sync()
        {
            var r = AnchorReference + _anchoredPosition;
            var lp = localPosition;
            if (lp.x != r.x || lp.y != r.y)
            {
                _syncing = true;
                localPosition = new Vector3(r.x, r.y, lp.z);
                _syncing = false;
            }
            _lastLocal = localPosition;
        }

        private void Resized()
        {
            Sync();
            ChildrenFollow();
            LayoutRebuilder.MarkLayoutForRebuild(this);
        }

        internal void ChildrenFollow()
        {
            for (int i = 0; i < childCount; i++)
            {
                if (GetChild(i) is RectTransform c)
                {
                    c.Init();
                    c.Sync();
                    c.ChildrenFollow();
                }
            }
        }

        internal override void Changed()
        {
            base.Changed();
            if (_syncing) return;
            // Untouched so far: a fresh RectTransform, its anchored values are the defaults.
            _init = true;
            if (parent != _lastParent)
            {
                // SetParent: a kept localPosition (worldPositionStays false) keeps the anchored values,
                // a moved one (the world position stays) gives new anchored values.
                _lastParent = parent;
                if (localPosition == _lastLocal) { Sync(); return; }
            }
            Derive();
        }

        internal override void ParentChanged()
        {
            base.ParentChanged();
            Init();
            ChildrenFollow();
            LayoutRebuilder.MarkLayoutForRebuild(this);
        }
    }
}
