/*
 * Draws the animated main-menu backdrop on a UI canvas and slowly orbits the menu camera. Create
 * adds the component to a stretched rect and calls Build once, which lays out the layers from back
 * to front: tint, accent glow, reticle, slashes, motes, then the edge shades and vignette. Build
 * fills parallel arrays with per-mote and per-slash speeds, alphas and phases, and Update reads
 * them every frame to move and fade each element. Preview is a static helper that only forwards an
 * arena's theme to rendering and does not touch any background instance.
 */
using System;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public sealed class MenuBackground : MonoBehaviour
    {
        const int MoteCount = 42;
        const int SlashCount = 7;
        const float OrbitDegreesPerSecond = 2.2f;

        AppServices _app;
        RectTransform _rt;
        RectTransform[] _motes;
        Image[] _moteImages;
        float[] _moteSpeed;
        float[] _moteAlpha;
        float[] _motePhase;
        RectTransform[] _slashes;
        float[] _slashSpeed;
        RectTransform _glow;
        Image _glowImage;
        RectTransform _reticle;
        float _yaw;

        public static MenuBackground Create(RectTransform parent, AppServices app)
        {
            var root = UiFactory.Rect("MenuBackground", parent);
            UiFactory.Stretch(root);
            var back = root.gameObject.AddComponent<MenuBackground>();
            back.Build(app);
            return back;
        }

        void Build(AppServices app)
        {
            _app = app;
            _rt = (RectTransform)transform;
            // A fixed seed makes the slash and mote layout identical on every launch.
            var rng = new System.Random(1234);

            UiFactory.Stretch(UiKit.Fill(_rt, UiTheme.WithAlpha(UiTheme.Backdrop, 0.42f), "Tint").rectTransform);

            _glowImage = UiKit.Sprite(_rt, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.16f), "AccentGlow");
            _glow = _glowImage.rectTransform;
            UiFactory.Place(_glow, new Vector2(0.72f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1500f, 1500f));

            BuildReticle();

            _slashes = new RectTransform[SlashCount];
            _slashSpeed = new float[SlashCount];
            for (int i = 0; i < SlashCount; i++)
            {
                // Slash alpha falls in 0.035 to 0.105, so the streaks stay faint.
                float alpha = 0.035f + (float)rng.NextDouble() * 0.07f;
                // Indices 0, 3 and 6 come out white and the other four use the accent colour.
                var slash = UiKit.Fill(_rt, UiTheme.WithAlpha(i % 3 == 0 ? Color.white : UiTheme.Accent, alpha), "Slash" + i).rectTransform;
                slash.anchorMin = slash.anchorMax = new Vector2(0f, 0.5f);
                slash.pivot = new Vector2(0.5f, 0.5f);
                // Even-indexed slashes are 2 to 5 units wide and odd ones 2 to 36, mixing
                // hairlines with broader bands.
                slash.sizeDelta = new Vector2(2f + (float)rng.NextDouble() * (i % 2 == 0 ? 3f : 34f), 2600f);
                slash.localRotation = Quaternion.Euler(0f, 0f, -28f);
                // Slashes are spaced 330 apart from x=200 with up to 120 of jitter, so slash 6
                // starts between 2180 and 2300.
                slash.anchoredPosition = new Vector2(200f + i * 330f + (float)rng.NextDouble() * 120f, 0f);
                _slashes[i] = slash;
                // Drift speed is 6 to 22 units per second to the right, applied in Update.
                _slashSpeed[i] = 6f + (float)rng.NextDouble() * 16f;
            }

            _motes = new RectTransform[MoteCount];
            _moteImages = new Image[MoteCount];
            _moteSpeed = new float[MoteCount];
            _moteAlpha = new float[MoteCount];
            _motePhase = new float[MoteCount];
            for (int i = 0; i < MoteCount; i++)
            {
                // One depth value in [0,1) drives size, rise speed and alpha together, so bigger
                // motes also rise faster and show brighter.
                float depth = (float)rng.NextDouble();
                var image = UiKit.Sprite(_rt, UiTheme.Disc, Color.white, "Mote" + i);
                var mote = image.rectTransform;
                // Bottom-left anchoring makes anchoredPosition measure from the bottom-left
                // corner, which the wrap test in Update depends on.
                mote.anchorMin = mote.anchorMax = Vector2.zero;
                // Squaring depth skews sizes toward small: depth 0.5 gives Lerp(2,7,0.25) = 3.25.
                float size = Mathf.Lerp(2f, 7f, depth * depth);
                mote.sizeDelta = new Vector2(size, size);
                // Initial spread covers a fixed 2200 by 1200 area regardless of the rect's real
                // size.
                mote.anchoredPosition = new Vector2((float)rng.NextDouble() * 2200f, (float)rng.NextDouble() * 1200f);
                _motes[i] = mote;
                _moteImages[i] = image;
                _moteSpeed[i] = Mathf.Lerp(8f, 46f, depth);
                _moteAlpha[i] = Mathf.Lerp(0.05f, 0.32f, depth);
                _motePhase[i] = (float)rng.NextDouble() * 10f;
                // Motes 0, 5, 10 up to 40 (nine of them) take the accent colour; Update changes
                // only alpha, so the tint persists.
                if (i % 5 == 0) image.color = UiTheme.Accent;
            }

            var leftShade = UiKit.Sprite(_rt, UiTheme.FadeRight, UiTheme.WithAlpha(UiTheme.Backdrop, 0.94f), "LeftShade").rectTransform;
            leftShade.anchorMin = Vector2.zero;
            // The left shade covers the left 72% of the width.
            leftShade.anchorMax = new Vector2(0.72f, 1f);
            leftShade.offsetMax = leftShade.offsetMin = Vector2.zero;
            var bottomShade = UiKit.Sprite(_rt, UiTheme.FadeUp, UiTheme.WithAlpha(UiTheme.Backdrop, 0.8f), "BottomShade").rectTransform;
            bottomShade.anchorMin = Vector2.zero;
            bottomShade.anchorMax = new Vector2(1f, 0f);
            bottomShade.pivot = new Vector2(0.5f, 0f);
            bottomShade.offsetMin = Vector2.zero;
            // The bottom shade rises 380 units from the bottom edge.
            bottomShade.offsetMax = new Vector2(0f, 380f);
            UiFactory.Stretch(UiKit.Sprite(_rt, UiTheme.Vignette, UiTheme.WithAlpha(Color.black, 0.7f), "Vignette").rectTransform,
                -200f, -200f, -200f, -200f);
        }

        void BuildReticle()
        {
            _reticle = UiKit.Rect("Reticle", _rt);
            // The reticle sits at 74% of the width and 10 units below centre; Update reuses the
            // -10 as its wobble base.
            UiFactory.Place(_reticle, new Vector2(0.74f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -10f), new Vector2(900f, 900f));

            var outer = UiKit.Shape(_reticle, ShapeKind.Ring, UiTheme.WithAlpha(Color.white, 0.06f), 860f, "Outer");
            outer.Thickness = 2f;
            outer.Segments = 160;

            var arcHolder = UiKit.Rect("SpinA", _reticle);
            arcHolder.sizeDelta = new Vector2(700f, 700f);
            // SpinA turns at 4 degrees per second, carrying three 70-degree arcs spaced 120
            // degrees apart.
            arcHolder.gameObject.AddComponent<UiSpin>().degreesPerSecond = 4f;
            for (int i = 0; i < 3; i++)
            {
                var arcRect = UiKit.Rect("Arc" + i, arcHolder);
                arcRect.sizeDelta = new Vector2(700f, 700f);
                arcRect.localRotation = Quaternion.Euler(0f, 0f, i * 120f);
                var arc = UiKit.Shape(arcRect, ShapeKind.Ring, UiTheme.WithAlpha(UiTheme.Accent, 0.22f), 700f, "Arc");
                arc.Thickness = 3f;
                arc.ArcDegrees = 70f;
                arc.Segments = 120;
            }

            var innerHolder = UiKit.Rect("SpinB", _reticle);
            innerHolder.sizeDelta = new Vector2(520f, 520f);
            // A negative rate turns SpinB the opposite way from SpinA; its 320-degree arc leaves a
            // 40-degree gap that makes the rotation visible.
            innerHolder.gameObject.AddComponent<UiSpin>().degreesPerSecond = -7f;
            var inner = UiKit.Shape(innerHolder, ShapeKind.Ring, UiTheme.WithAlpha(Color.white, 0.08f), 520f, "Inner");
            inner.Thickness = 1.5f;
            inner.ArcDegrees = 320f;
            inner.Segments = 120;

            for (int i = 0; i < 4; i++)
            {
                var tick = UiKit.Fill(_reticle, UiTheme.WithAlpha(Color.white, 0.12f), "Tick" + i);
                // Ticks 0 and 1 are horizontal at x=+470 and -470; ticks 2 and 3 are vertical at
                // y=+470 and -470.
                bool horizontal = i < 2;
                float side = (i & 1) == 0 ? 1f : -1f;
                tick.rectTransform.sizeDelta = horizontal ? new Vector2(120f, 2f) : new Vector2(2f, 120f);
                tick.rectTransform.anchoredPosition = horizontal ? new Vector2(side * 470f, 0f) : new Vector2(0f, side * 470f);
            }

            var dot = UiKit.Shape(_reticle, ShapeKind.Disc, UiTheme.WithAlpha(UiTheme.Accent, 0.5f), 10f, "Dot");
            dot.rectTransform.anchoredPosition = Vector2.zero;
        }

        public void SetActive(bool active)
        {
            // Calls SetActive only when the state actually differs.
            if (gameObject.activeSelf != active) gameObject.SetActive(active);
        }

        public static void Preview(AppServices app, ArenaDefinition arena)
        {
            // Does nothing unless the app, the arena and its theme are all present.
            if (app == null || arena == null || arena.theme == null) return;
            app.Rendering.ApplyTheme(arena.theme, null);
        }

        void Update()
        {
            // Unscaled time keeps the animation running while timeScale is zero, and the 0.1 cap
            // stops a long frame hitch from jumping elements.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            float t = Time.unscaledTime;
            var bounds = _rt.rect;

            for (int i = 0; i < _motes.Length; i++)
            {
                var pos = _motes[i].anchoredPosition;
                pos.y += _moteSpeed[i] * dt;
                // Sideways sway is at most 6 units per second, phased per mote so motes do not
                // move in lockstep.
                pos.x += Mathf.Sin(t * 0.4f + _motePhase[i]) * 6f * dt;
                if (pos.y > bounds.height + 200f)
                {
                    pos.y = -20f;
                    // Past the top, a mote restarts just below the bottom with x shifted by 733:
                    // at width 1920, x 1800 becomes 2533 % 2320 = 213.
                    pos.x = (pos.x + 733f) % (bounds.width + 400f);
                }
                _motes[i].anchoredPosition = pos;
                var color = _moteImages[i].color;
                // Alpha flickers between 60% and 100% of the mote's base alpha.
                color.a = _moteAlpha[i] * (0.6f + 0.4f * Mathf.Sin(t * 0.9f + _motePhase[i]));
                _moteImages[i].color = color;
            }

            for (int i = 0; i < _slashes.Length; i++)
            {
                var pos = _slashes[i].anchoredPosition;
                pos.x += _slashSpeed[i] * dt;
                // Subtracting width+800 re-enters the slash well left of the screen: at width
                // 1920, x 2321 becomes -399.
                if (pos.x > bounds.width + 400f) pos.x -= bounds.width + 400f + 400f;
                _slashes[i].anchoredPosition = pos;
            }

            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 0.5f);
            // Glow alpha pulses between 0.11 and 0.18.
            _glowImage.color = UiTheme.WithAlpha(UiTheme.Accent, 0.11f + 0.07f * pulse);
            _glow.anchoredPosition = new Vector2(Mathf.Sin(t * 0.13f) * 60f, Mathf.Cos(t * 0.11f) * 40f);

            _reticle.anchoredPosition = new Vector2(Mathf.Sin(t * 0.21f) * 12f, -10f + Mathf.Sin(t * 0.17f) * 10f);

            var camera = _app != null && _app.Rendering != null ? _app.Rendering.MenuCamera : null;
            if (camera != null && camera.isActiveAndEnabled)
            {
                // Taking the value modulo 360 keeps _yaw bounded; a full orbit takes about 164
                // seconds at 2.2 degrees per second.
                _yaw = (_yaw + OrbitDegreesPerSecond * dt) % 360f;
                // Pitch sways around -8 degrees by up to 3 either way.
                camera.transform.localRotation = Quaternion.Euler(-8f + Mathf.Sin(t * 0.07f) * 3f, _yaw, 0f);
            }
        }
    }
}
