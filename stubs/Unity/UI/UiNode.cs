// Stand-in helper, not Unity API: one walk over the active screen-space canvases in draw order, giving each UI
// object its canvas order, canvas-group state, clipping and screen rect (for raycasts and the UI probe).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal sealed class UiNode
    {
        public Transform Transform;
        public Canvas Canvas;
        public int SortingOrder;
        public int Depth;
        public float Alpha;
        public bool Interactable;
        public bool Blocks;
        public bool Raycastable;
        public bool HasClip;
        public Rect Clip;
        public Graphic Graphic;

        /// <summary>The axis-aligned screen rect of the node's RectTransform (world xy is screen pixels for screen-space canvases).</summary>
        public Rect ScreenRect
        {
            get
            {
                if (!(Transform is RectTransform rt)) return new Rect(Transform.position.x, Transform.position.y, 0f, 0f);
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                float xMin = Mathf.Min(Mathf.Min(c[0].x, c[1].x), Mathf.Min(c[2].x, c[3].x));
                float xMax = Mathf.Max(Mathf.Max(c[0].x, c[1].x), Mathf.Max(c[2].x, c[3].x));
                float yMin = Mathf.Min(Mathf.Min(c[0].y, c[1].y), Mathf.Min(c[2].y, c[3].y));
                float yMax = Mathf.Max(Mathf.Max(c[0].y, c[1].y), Mathf.Max(c[2].y, c[3].y));
                return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            }
        }

        /// <summary>A screen point inside the node's rect (exactly, through its own transform) and inside its clipping.</summary>
        public bool Contains(Vector2 screen)
        {
            if (HasClip && !Clip.Contains(screen)) return false;
            if (!(Transform is RectTransform rt)) return false;
            var local = rt.InverseTransformPoint(new Vector3(screen.x, screen.y, rt.position.z));
            var r = rt.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        /// <summary>Whether any of the node's rect shows on the screen and inside its clipping.</summary>
        public bool OnScreen
        {
            get
            {
                var r = ScreenRect;
                r = Rect.MinMaxRect(r.xMin - 0.5f, r.yMin - 0.5f, r.xMax + 0.5f, r.yMax + 0.5f);
                var screen = new Rect(0f, 0f, Screen.width, Screen.height);
                if (!r.Overlaps(screen)) return false;
                return !HasClip || r.Overlaps(Clip);
            }
        }

        /// <summary>Every active object under the active, enabled screen-space root canvases, back to front.</summary>
        public static List<UiNode> Walk()
        {
            var roots = new List<Canvas>();
            foreach (var c in Canvas.All)
            {
                if (!c._destroyed && c.isActiveAndEnabled && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace) roots.Add(c);
            }
            // Stable: equal orders keep their creation order.
            var sorted = new List<Canvas>(roots);
            sorted.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : roots.IndexOf(a).CompareTo(roots.IndexOf(b)));
            var nodes = new List<UiNode>();
            foreach (var c in sorted)
            {
                var state = new UiNode { Alpha = 1f, Interactable = true, Blocks = true };
                Visit(c.transform, state, nodes);
            }
            return nodes;
        }

        private static void Visit(Transform t, UiNode parent, List<UiNode> nodes)
        {
            var go = t.gameObject;
            if (!go.ActiveFlag || go._destroyed) return;
            var n = new UiNode
            {
                Transform = t, Canvas = parent.Canvas, SortingOrder = parent.SortingOrder, Depth = nodes.Count,
                Alpha = parent.Alpha, Interactable = parent.Interactable, Blocks = parent.Blocks,
                Raycastable = parent.Raycastable, HasClip = parent.HasClip, Clip = parent.Clip,
            };
            bool groupSeen = false;
            foreach (var comp in go._components)
            {
                if (comp._destroyed) continue;
                switch (comp)
                {
                    case Canvas canvas:
                        if (!canvas.enabled) return;
                        n.Canvas = canvas;
                        if (canvas.isRootCanvas || canvas.overrideSorting) n.SortingOrder = canvas.sortingOrder;
                        n.Raycastable = go.GetComponent<GraphicRaycaster>() is GraphicRaycaster gr && gr.enabled;
                        break;
                    case CanvasGroup group when group.enabled:
                        if (group.ignoreParentGroups && !groupSeen) { n.Alpha = 1f; n.Interactable = true; n.Blocks = true; }
                        groupSeen = true;
                        n.Alpha *= group.alpha;
                        n.Interactable &= group.interactable;
                        n.Blocks &= group.blocksRaycasts;
                        break;
                    case Graphic g:
                        n.Graphic = g;
                        break;
                }
            }
            nodes.Add(n);
            var clipper = go.GetComponent<RectMask2D>() is RectMask2D rm && rm.enabled ? (Behaviour)rm : go.GetComponent<Mask>() is Mask m && m.enabled ? m : null;
            if (clipper != null)
            {
                var r = n.ScreenRect;
                if (n.HasClip) r = Rect.MinMaxRect(Mathf.Max(r.xMin, n.Clip.xMin), Mathf.Max(r.yMin, n.Clip.yMin), Mathf.Min(r.xMax, n.Clip.xMax), Mathf.Min(r.yMax, n.Clip.yMax));
                n = Clone(n);
                n.HasClip = true;
                n.Clip = r;
            }
            foreach (var child in t._children.ToArray()) Visit(child, n, nodes);
        }

        /// <summary>The state the children inherit: the clip applies to them, not to the masking object itself.</summary>
        private static UiNode Clone(UiNode n) => (UiNode)n.MemberwiseClone();
    }
}
