/*
 * Draws a crosshair from four arm bars and a center dot, with black outline bars behind them, all
 * laid out around a zero-size centered rect from GameSettings.Crosshair. Each frame in dynamic
 * mode, Update takes the weapon's next-shot cone tangent, or a looping demo sweep when there is no
 * weapon. It turns that into canvas units using the live vertical field of view and the canvas
 * height, then smooths it, widening faster than it narrows. It only re-runs Layout when the value
 * has moved noticeably. Settings changes call Refresh, which snaps to the target, and BindAds adds
 * a CanvasGroup whose alpha follows the ADS component.
 */
using HeadPoper.Core;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Crosshair HUD. Four arms move out from the center as the next shot's spread
    /// cone widens, with an optional center dot and outlines.
    /// </summary>
    public sealed class CrosshairView : MonoBehaviour
    {
        private readonly Image[] _arms = new Image[4];
        private readonly Image[] _armOutlines = new Image[4];
        private Image _dot;
        private Image _dotOutline;
        private HitscanWeapon _weapon;
        private WeaponAds _ads;
        private CanvasGroup _group;
        private Camera _camera;
        private RectTransform _canvasRoot;
        /// <summary>
        /// _cone is the smoothed cone in canvas units, and _lastCone is the value last passed to
        /// Layout, -1 until the first layout.
        /// </summary>
        private float _cone;
        private float _lastCone = -1f;
        private bool _coneInit;
        private bool _built;

        /// <summary>Smoothing rate while the displayed cone widens.</summary>
        public const float WidenRate = 60f;

        /// <summary>Smoothing rate while the displayed cone narrows.</summary>
        public const float NarrowRate = 25f;

        /// <summary>The demo (no weapon) sweeps the cone between 0 and this, so the animation is visible.</summary>
        public const float DemoPeakDegrees = 2.5f;

        /// <summary>
        /// Seconds for one full demo sweep, from 0 up to the peak and back.
        /// </summary>
        public const float DemoPeriod = 3.5f;

        public static CrosshairView Create(RectTransform parent, HitscanWeapon weapon)
        {
            var root = UiFactory.Rect("Crosshair", parent);
            UiFactory.Place(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            var view = root.gameObject.AddComponent<CrosshairView>();
            view.Build(weapon);
            return view;
        }

        private void Build(HitscanWeapon weapon)
        {
            _weapon = weapon;
            var canvas = GetComponentInParent<Canvas>();
            // The root canvas rect supplies the height for the tangent-to-units and pixel
            // conversions; without it those use fallbacks.
            if (canvas != null) _canvasRoot = (RectTransform)canvas.rootCanvas.transform;

            // Outlines first, so every glyph is drawn on top of its own halo.
            for (int i = 0; i < 4; i++)
                _armOutlines[i] = NewBar("ArmOutline" + i, Color.black);
            _dotOutline = NewBar("DotOutline", Color.black);
            for (int i = 0; i < 4; i++)
                _arms[i] = NewBar("Arm" + i, Color.white);
            _dot = NewBar("Dot", Color.white);

            _built = true;
            GameSettings.Changed += Refresh;
            Refresh();
        }

        private Image NewBar(string barName, Color color)
        {
            var image = UiFactory.Panel(barName, transform, color);
            var rt = image.rectTransform;
            // Each bar is anchored and pivoted at the center, so its anchoredPosition is an offset
            // from the crosshair center.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            return image;
        }

        private void OnDestroy()
        {
            GameSettings.Changed -= Refresh;
        }

        public void BindAds(WeaponAds ads)
        {
            _ads = ads;
            if (_group == null)
            {
                // Created only once, even across repeated binds, and it neither blocks raycasts
                // nor is interactable, so the crosshair never catches clicks.
                _group = gameObject.AddComponent<CanvasGroup>();
                _group.blocksRaycasts = false;
                _group.interactable = false;
            }
        }

        public void BindCamera(Camera camera)
        {
            _camera = camera;
        }

        /// <summary>Current rendered inner radius in canvas units.</summary>
        public float InnerRadius => _lastCone >= 0f ? InnerFor(_cone) : GameSettings.Crosshair.Gap;

        /// <summary>Target inner radius in canvas units.</summary>
        public float TargetInnerRadius => InnerFor(TargetCone());

        /// <summary>Screen pixels per canvas unit.</summary>
        public float CanvasToPixels
        {
            get
            {
                // Returns 1 when there is no canvas or its height is not yet laid out.
                if (_canvasRoot == null || _canvasRoot.rect.height <= 1f) return 1f;
                return Screen.height / _canvasRoot.rect.height;
            }
        }

        /// <summary>
        /// In dynamic mode the cone can push the arms out past the gap but never pull them closer;
        /// with gap 4, a cone of 10 gives 10 and a cone of 2 gives 4.
        /// </summary>
        private float InnerFor(float cone) => GameSettings.Crosshair.Dynamic ? Mathf.Max(GameSettings.Crosshair.Gap, cone) : GameSettings.Crosshair.Gap;

        private void Update()
        {
            if (!_built) return;

            // Without BindAds there is no group, and the alpha is left alone.
            if (_group != null) _group.alpha = _ads != null ? _ads.CrosshairAlpha : 1f;

            if (!GameSettings.Crosshair.Dynamic)
            {
                // Static mode lays out once at cone 0 and then skips per-frame work; clearing
                // _coneInit makes a later switch to dynamic snap instead of easing.
                _coneInit = false;
                if (_lastCone != 0f) Layout(0f);
                return;
            }

            float target = TargetCone();
            if (!_coneInit)
            {
                _cone = target;
                _coneInit = true;
            }
            else
            {
                float rate = target > _cone ? WidenRate : NarrowRate;
                // Frame-rate-independent easing: at 60 fps, widening keeps exp(-1) ≈ 0.37 of the
                // remaining gap each frame, and narrowing at rate 25 keeps about 0.66, so the
                // bloom is fast and the recovery slower.
                _cone = Mathf.Lerp(target, _cone, Mathf.Exp(-rate * Time.unscaledDeltaTime));
                if (Mathf.Abs(_cone - target) < 0.01f) _cone = target;
            }
            // Small changes below 0.02 units skip the relayout.
            if (Mathf.Abs(_cone - _lastCone) > 0.02f)
                Layout(_cone);
        }

        private float TargetCone()
        {
            float coneTan;
            if (_weapon != null)
                coneTan = _weapon.NextShotConeTan;
            else
            {
                // Demo: sweep 0 -> peak -> 0 and back, like pulling the trigger on a loop.
                float demoDegrees = DemoPeakDegrees * 0.5f * (1f - Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f / DemoPeriod));
                coneTan = SpreadModel.ConeRadiusTan(demoDegrees, 0f);
            }
            return TanToCanvasUnits(coneTan, LiveVerticalFov());
        }

        /// <summary>Live camera FOV wins over GameSettings so ADS zoom scales the reticle.</summary>
        private float LiveVerticalFov()
        {
            if (_weapon == null) return GameSettings.VerticalFieldOfView;
            // Falls back to Camera.main lazily when no camera was bound.
            if (_camera == null) _camera = Camera.main;
            return _camera != null ? _camera.fieldOfView : GameSettings.VerticalFieldOfView;
        }

        private float TanToCanvasUnits(float coneTan, float verticalFovDegrees)
        {
            float halfTan = Mathf.Tan(verticalFovDegrees * 0.5f * Mathf.Deg2Rad);
            float canvasHeight = _canvasRoot != null && _canvasRoot.rect.height > 1f ? _canvasRoot.rect.height : 1080f;
            // The cone tangent over the half-FOV tangent gives the fraction of the half screen
            // height; for example, a tangent of 0.02 at a 60° FOV on a 1080 canvas gives 0.02 /
            // 0.577 × 540 ≈ 18.7 units.
            return (coneTan / Mathf.Max(0.0001f, halfTan)) * canvasHeight * 0.5f;
        }

        /// <summary>Called after settings apply so a slider drag is reflected immediately.</summary>
        private void Refresh()
        {
            if (!_built) return;
            // Resetting _coneInit makes the next Update jump straight to the target rather than
            // easing from the old value.
            _coneInit = false;
            Layout(GameSettings.Crosshair.Dynamic ? TargetCone() : 0f);
        }

        private void Layout(float cone)
        {
            _lastCone = cone;
            _cone = cone;
            var cfg = GameSettings.Crosshair;
            bool arms = cfg.Style != CrosshairStyle.Dot;
            // Dot style hides the arms and Cross hides the dot; any other style shows both.
            bool dot = cfg.Style != CrosshairStyle.Cross;
            float outline = cfg.Outline ? cfg.OutlineThickness : 0f;
            float inner = cfg.Dynamic ? Mathf.Max(cfg.Gap, cone) : cfg.Gap;
            float length = cfg.Size;
            float thickness = cfg.Thickness;
            var color = cfg.Color;

            // Each arm is centered at inner + half its length, so its inner end sits exactly on
            // the inner radius; with gap 4 and size 10, an arm spans 4 to 14.
            float offset = inner + length * 0.5f;
            for (int i = 0; i < 4; i++)
            {
                // Arms 0 and 1 are right and left, and arms 2 and 3 are up and down.
                bool horizontal = i < 2;
                float side = (i & 1) == 0 ? 1f : -1f;
                var position = horizontal ? new Vector2(side * offset, 0f) : new Vector2(0f, side * offset);
                var size = horizontal ? new Vector2(length, thickness) : new Vector2(thickness, length);

                var arm = _arms[i];
                arm.gameObject.SetActive(arms);
                arm.color = color;
                arm.rectTransform.anchoredPosition = position;
                arm.rectTransform.sizeDelta = size;

                var halo = _armOutlines[i];
                halo.gameObject.SetActive(arms && outline > 0f);
                halo.rectTransform.anchoredPosition = position;
                // The halo shares the arm's center and is larger by the outline thickness on every
                // side.
                halo.rectTransform.sizeDelta = size + new Vector2(2f * outline, 2f * outline);
            }

            // For example, thickness 2 gives a dot of 3 units; the dot never drops below 2.
            float dotSize = Mathf.Max(2f, Mathf.Round(thickness * 1.5f));
            _dot.gameObject.SetActive(dot);
            _dot.color = color;
            _dot.rectTransform.sizeDelta = new Vector2(dotSize, dotSize);
            _dotOutline.gameObject.SetActive(dot && outline > 0f);
            _dotOutline.rectTransform.sizeDelta = new Vector2(dotSize + 2f * outline, dotSize + 2f * outline);
        }
    }
}
