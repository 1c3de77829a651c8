// Stand-in for uGUI's UIBehaviour, Graphic, MaskableGraphic, Image, RawImage, Mask and RectMask2D (UnityEngine.UI):
// they keep their values and take part in raycasts and clipping; no mesh is built or drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }

        /// <summary>A UI component sits on a RectTransform whose anchored values are known from now on.</summary>
        internal override void OnAttached() => (transform as RectTransform)?.Init();
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private Color _tint = Color.white;

        protected Graphic() { }

        public virtual Color color
        {
            get => _color;
            set { if (_color != value) { _color = value; SetVerticesDirty(); } }
        }

        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest Canvas at or above this graphic.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
        }

        /// <summary>Nothing is drawn, so there is no mesh to rebuild.</summary>
        public virtual void SetVerticesDirty() { }

        public virtual void SetLayoutDirty() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);

        /// <summary>The mesh a graphic would draw; the stand-in never asks for it.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), _color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), _color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), _color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), _color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>The state tint a Selectable puts over the colour; it applies at once.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            _tint = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, _tint.a);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            _tint.a = alpha;
        }

        /// <summary>The alpha the graphic would show with, before canvas groups.</summary>
        internal float ShownAlpha => _color.a * _tint.a;
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }

        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private float _fillAmount = 1f;

        protected Image() { }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = Mathf.Clamp01(value);
        }

        /// <summary>A simple or filled image prefers its sprite's size (at 100 pixels per unit); a sliced or tiled one has no size of its own.</summary>
        private float Native(int axis)
        {
            if (sprite == null || type == Type.Sliced || type == Type.Tiled) return 0f;
            return (axis == 0 ? sprite.rect.width : sprite.rect.height) / Mathf.Max(0.01f, pixelsPerUnitMultiplier);
        }

        public virtual float minWidth => 0f;
        public virtual float preferredWidth => Native(0);
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => Native(1);
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        protected RawImage() { }

        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>Clips its children to its rect (for raycasts and what counts as on screen).</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Mask : UIBehaviour
    {
        protected Mask() { }

        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class RectMask2D : UIBehaviour
    {
        protected RectMask2D() { }

        public RectTransform rectTransform => transform as RectTransform;
    }
}
