using System;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The one tooltip card of the UI. It opens beside a hovered target after a short wait, on the
    /// target's root canvas and above everything there, and closes when the pointer leaves. The
    /// card never takes pointer input, so it cannot steal the hover from its own target.
    /// </summary>
    public sealed class UiTooltip : MonoBehaviour
    {
        private const float Delay = 0.35f;
        private const float MaxWidth = 380f;
        private const float Pad = 14f;
        private const float Gap = 8f;
        private const float Margin = 12f;

        private static UiTooltip _instance;
        private static readonly Vector3[] Corners = new Vector3[4];

        private RectTransform _rt;
        private Text _text;
        private UiReveal _reveal;
        private UiTooltipTarget _hover;
        private float _hoverAt;
        private RectTransform _openFor;
        private bool _pinned;

        /// <summary>Gives rt a fixed tip. Calling again replaces the text.</summary>
        public static void Attach(RectTransform rt, string text)
        {
            Target(rt).Set(text, null);
        }

        /// <summary>Gives rt a tip whose text is built when it opens; null there shows nothing.</summary>
        public static void Attach(RectTransform rt, Func<string> source)
        {
            Target(rt).Set(null, source);
        }

        /// <summary>Opens the tip beside rt at once and keeps it open without a pointer, for captures.</summary>
        public static void Pin(RectTransform rt, string text)
        {
            UiTooltip view = rt != null ? ViewFor(rt) : null;
            if (view != null) view.Open(rt, text, true);
        }

        internal static void Enter(UiTooltipTarget target)
        {
            UiTooltip view = ViewFor(target.transform);
            if (view == null) return;
            view._hover = target;
            view._hoverAt = Time.unscaledTime;
        }

        internal static void Exit(UiTooltipTarget target)
        {
            if (_instance == null) return;
            if (_instance._hover == target) _instance._hover = null;
            if (!_instance._pinned && _instance._openFor == target.transform) _instance.Close();
        }

        private static UiTooltipTarget Target(RectTransform rt)
        {
            var target = rt.GetComponent<UiTooltipTarget>();
            if (target != null) return target;
            target = rt.gameObject.AddComponent<UiTooltipTarget>();
            // Pointer events only reach a rect through a raycast target, so a bare hit area gets
            // an invisible one.
            var graphic = rt.GetComponent<Graphic>();
            if (graphic == null)
            {
                var hit = rt.gameObject.AddComponent<Image>();
                hit.color = new Color(1f, 1f, 1f, 0f);
                graphic = hit;
            }
            graphic.raycastTarget = true;
            return target;
        }

        /// <summary>The card, built on first use and moved to the root canvas of t.</summary>
        private static UiTooltip ViewFor(Transform t)
        {
            var canvas = t.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            Transform root = canvas.rootCanvas.transform;
            if (_instance == null) _instance = Build(root);
            else if (_instance.transform.parent != root) _instance.transform.SetParent(root, false);
            return _instance;
        }

        private static UiTooltip Build(Transform root)
        {
            RectTransform rt = UiKit.Rect("Tooltip", root);
            // Positioned from the canvas centre by its top-left corner.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);

            Image card = UiKit.Panel(rt, UiTheme.PanelSolid, 10f, "Card");
            UiFactory.Stretch(card.rectTransform);
            UiKit.Stroke(rt, UiTheme.StrokeStrong, 10f, "Stroke");
            Text text = UiKit.Text(rt, string.Empty, 15, UiFont.Regular, UiTheme.Text, TextAnchor.UpperLeft, 0f, "Text");
            UiFactory.Stretch(text.rectTransform, Pad, Pad, Pad, Pad);
            foreach (Graphic g in rt.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

            var view = rt.gameObject.AddComponent<UiTooltip>();
            view._rt = rt;
            view._text = text;
            view._reveal = UiReveal.On(rt, Vector2.zero);
            view._reveal.SetInstant(false);
            return view;
        }

        private void Update()
        {
            if (_hover != null && Time.unscaledTime - _hoverAt >= Delay)
            {
                // Asked once per hover, so a target with nothing to say is not asked every frame.
                UiTooltipTarget hover = _hover;
                _hover = null;
                Open((RectTransform)hover.transform, hover.Source(), false);
            }
            // The target was destroyed or hidden with the tip open.
            if (_reveal.Shown && !_pinned && (_openFor == null || !_openFor.gameObject.activeInHierarchy))
                Close();
        }

        private void Open(RectTransform target, string text, bool pinned)
        {
            if (string.IsNullOrEmpty(text))
            {
                Close();
                return;
            }
            _openFor = target;
            _pinned = pinned;
            transform.SetAsLastSibling();

            // Measured on one line first; past MaxWidth it wraps at that width.
            _text.text = text;
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            float w = Mathf.Min(Mathf.CeilToInt(_text.preferredWidth) + 1f, MaxWidth);
            _rt.sizeDelta = new Vector2(w + Pad * 2f, Pad * 2f);
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _rt.sizeDelta = new Vector2(w + Pad * 2f, Mathf.CeilToInt(_text.preferredHeight) + Pad * 2f);

            Place(target);
            _reveal.Show(0f, 0.12f);
        }

        private void Close()
        {
            _openFor = null;
            _pinned = false;
            if (_reveal.Shown) _reveal.Hide(0.08f);
        }

        /// <summary>Below the target, left edges aligned; above it when there is no room below; always on screen.</summary>
        private void Place(RectTransform target)
        {
            var canvas = (RectTransform)_rt.parent;
            target.GetWorldCorners(Corners);
            Vector2 min = canvas.InverseTransformPoint(Corners[0]);
            Vector2 max = canvas.InverseTransformPoint(Corners[2]);
            Rect area = canvas.rect;
            Vector2 size = _rt.sizeDelta;

            float y = min.y - Gap;
            if (y - size.y < area.yMin + Margin) y = max.y + Gap + size.y;
            y = Mathf.Clamp(y, area.yMin + Margin + size.y, area.yMax - Margin);
            float x = Mathf.Clamp(min.x, area.xMin + Margin, area.xMax - Margin - size.x);
            _rt.anchoredPosition = new Vector2(x, y);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
