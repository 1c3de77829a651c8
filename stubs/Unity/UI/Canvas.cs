// Stand-in for Unity's Canvas, CanvasScaler, GraphicRaycaster and CanvasGroup: real, a root canvas spans the
// screen divided by its scale factor; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// A root canvas is laid out from the screen. An enabled scaler supplies the scale, and
    /// DriveRoot sizes the canvas rect to the screen size divided by that scale and centres it.
    /// UiLoop, hooked once by the first canvas attached, repeats this early in each frame and
    /// rebuilds pending layouts after LateUpdate. Canvas groups combine from a transform upward.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> All = new List<Canvas>();
        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private float _scaleFactor = 1f;
        private int _sortingOrder;

        private Canvas() { }

        public RenderMode renderMode
        {
            get => _renderMode;
            set { _renderMode = value; DriveRoot(); }
        }

        public int sortingOrder
        {
            get => isRootCanvas || overrideSorting ? _sortingOrder : rootCanvas._sortingOrder;
            set => _sortingOrder = value;
        }

        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get => _scaleFactor;
            set { _scaleFactor = Mathf.Max(0.0001f, value); DriveRoot(); }
        }

        public bool isRootCanvas => ParentCanvas == null;

        public Canvas rootCanvas
        {
            get
            {
                var c = this;
                for (var p = c.ParentCanvas; p != null; p = p.ParentCanvas) c = p;
                return c;
            }
        }

        private Canvas ParentCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) return c;
                }
                return null;
            }
        }

        /// <summary>Runs the pending layout rebuilds now, as Unity does before it draws.</summary>
        public static void ForceUpdateCanvases() => UiLoop.Update();

        internal override void OnAttached()
        {
            UiLoop.Hook();
            All.Add(this);
            DriveRoot();
        }

        internal override void OnRemoved() => All.Remove(this);

        /// <summary>A root screen-space canvas covers the screen: its size is the screen's over the scale factor.</summary>
        internal void DriveRoot()
        {
            // Every root that is not world space, screen-space-camera included, is centred in
            // screen pixels whatever worldCamera is; Unity places a screen-space-camera canvas
            // that has a camera in front of that camera at its plane distance.
            if (_destroyed || !isRootCanvas || _renderMode == RenderMode.WorldSpace) return;
            var rt = transform as RectTransform;
            if (rt == null) return;
            var scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) _scaleFactor = scaler.ComputeScale();
            float s = _scaleFactor;
            var size = new Vector2(Screen.width / s, Screen.height / s);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (rt.position != centre) rt.position = centre;
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            var parentScale = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            var scale = new Vector3(s / NonZero(parentScale.x), s / NonZero(parentScale.y), s / NonZero(parentScale.z));
            if (rt.localScale != scale) rt.localScale = scale;
        }

        private static float NonZero(float f) => f == 0f ? 1f : f;
    }

    /// <summary>Alpha, interactable and raycast blocking for a part of the UI, combined down the hierarchy.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        private CanvasGroup() { }

        public float alpha
        {
            get => _alpha;
            set => _alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>The groups over a transform, nearest first, up to and including one that ignores its parents.</summary>
        internal static void Combine(Transform t, out float alpha, out bool interactable, out bool blocksRaycasts)
        {
            alpha = 1f;
            interactable = true;
            blocksRaycasts = true;
            bool stop = false;
            for (; t != null && !stop; t = t.parent)
            {
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    alpha *= g._alpha;
                    interactable &= g.interactable;
                    blocksRaycasts &= g.blocksRaycasts;
                    stop |= g.ignoreParentGroups;
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        private ScaleMode _uiScaleMode;
        private Vector2 _referenceResolution = new Vector2(800f, 600f);
        private ScreenMatchMode _screenMatchMode;
        private float _matchWidthOrHeight;
        private float _scaleFactor = 1f;

        protected CanvasScaler() { }

        public ScaleMode uiScaleMode { get => _uiScaleMode; set { _uiScaleMode = value; Apply(); } }
        public Vector2 referenceResolution { get => _referenceResolution; set { _referenceResolution = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => _screenMatchMode; set { _screenMatchMode = value; Apply(); } }
        public float matchWidthOrHeight { get => _matchWidthOrHeight; set { _matchWidthOrHeight = Mathf.Clamp01(value); Apply(); } }
        public float scaleFactor { get => _scaleFactor; set { _scaleFactor = Mathf.Max(0.01f, value); Apply(); } }

        protected virtual void OnEnable() => Apply();

        protected virtual void OnDisable()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null) canvas.scaleFactor = 1f;
        }

        private void Apply() => GetComponent<Canvas>()?.DriveRoot();

        /// <summary>Screen size against the reference resolution; width and height are blended in log2 space.</summary>
        internal float ComputeScale()
        {
            // Constant physical size also returns the set scale factor and makes no use of screen
            // DPI, unlike Unity, which scales by the screen's dots per inch.
            if (_uiScaleMode != ScaleMode.ScaleWithScreenSize) return _scaleFactor;
            float w = Screen.width / Mathf.Max(1f, _referenceResolution.x);
            float h = Screen.height / Mathf.Max(1f, _referenceResolution.y);
            switch (_screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                default:
                    float log = Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), _matchWidthOrHeight);
                    return Mathf.Pow(2f, log);
            }
        }
    }

    /// <summary>Lets the pointer reach the graphics of its canvas (see EventSystem.RaycastAll).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
        /// <summary>
        /// Holds no raycast method or settings here; in Unity the raycaster does the graphic
        /// raycast that EventSystem.RaycastAll gathers.
        /// </summary>
        protected GraphicRaycaster() { }
    }

    /// <summary>The UI's part of each frame: root canvases follow the screen, then layouts are rebuilt after LateUpdate.</summary>
    internal static class UiLoop
    {
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Engine.EarlyUpdate += DriveRoots;
            Engine.PostLateUpdate += Update;
        }

        private static void DriveRoots()
        {
            foreach (var c in Canvas.All.ToArray()) c.DriveRoot();
        }

        internal static void Update()
        {
            DriveRoots();
            LayoutRebuilder.RebuildPending();
        }
    }
}
