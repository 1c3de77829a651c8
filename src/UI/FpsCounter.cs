using System;
using HeadPoper.Core;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>Toggled from settings: average FPS over the last half second, frame time and the 1% low.
    /// Built standalone so it rides above the loading screen as well as the game HUD:
    /// it is a system surface, and nothing about it knows what is on screen.</summary>
    [GameModule(Order = 900)]
    public sealed class FpsModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            app.CreateSystemObject("FpsCounter").AddComponent<FpsCounter>().Build();
        }
    }

    public sealed class FpsCounter : MonoBehaviour
    {
        private const float Window = 0.5f;
        /// <summary>
        /// A short first window gets a number on screen quickly after the readout is shown.
        /// </summary>
        private const float FirstWindow = 0.15f;
        private const int History = 600; // 10 s at 60 fps, the ceiling a 1% low is taken over
        private const float GreenFps = 55f;
        private const float YellowFps = 30f;
        private const float BoxHeight = 20f;
        private static readonly Color Green = new Color(0.36f, 0.9f, 0.52f, 1f);
        private static readonly Color Yellow = new Color(1f, 0.82f, 0.25f, 1f);
        private static readonly Color Red = new Color(1f, 0.32f, 0.28f, 1f);

        private readonly float[] _frames = new float[History];
        private readonly float[] _scratch = new float[History];
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(48);

        private GameObject _canvas;
        private RectTransform _box;
        private Text _text;
        private int _count;
        private int _head;
        private float _accum;
        private int _accumFrames;
        private float _timer;
        private int _shownFps = -1;
        private int _shownMs = -1;
        private int _shownLow = -1;
        private int _shownColor = -1;
        private bool _hasValue;
        private bool _visible;
        private bool _shownFull;

        public void Build()
        {
            // A canvas of its own, so the readout rides above the loading screen as well as the game HUD:
            // this is a system surface, and nothing about it knows what is on screen.
            _canvas = new GameObject("FpsCanvas");
            _canvas.transform.SetParent(transform, false);
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High enough to sort above the other overlay canvases, the loading screen among them.
            canvas.sortingOrder = 5000;
            var scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scales evenly between width and height from a 1080p reference.
            scaler.matchWidthOrHeight = 0.5f;

            _box = UiKit.Rect("FpsBox", _canvas.transform);

            _text = UiKit.Text(_box, "0 FPS", 16, UiFont.Black, Green, TextAnchor.MiddleRight, 4f, "FpsText");
            UiFactory.Stretch(_text.rectTransform, 0, 0, 0, 0);
            _text.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            UiKit.FitLine(_text, 10);

            _canvas.SetActive(false);
            GameSettings.Changed += OnSettings;
            // Applies the current settings once. _visible starts false, so ShowFps on activates
            // the canvas here.
            OnSettings();
        }

        private void OnDestroy() => GameSettings.Changed -= OnSettings;

        private void OnSettings()
        {
            var visible = GameSettings.ShowFps;
            if (visible != _visible)
            {
                _visible = visible;
                _canvas.SetActive(visible);
                if (visible) ResetSamples(); // a stale average from a pause is worse than none
            }

            if (!visible) return;
            ApplyPosition(GameSettings.FpsPosition);
            // Forces a redraw when the detail level flips, even if the numbers are unchanged.
            if (_shownFull != (GameSettings.FpsDetail == FpsDetail.Full)) _shownFps = -1;
        }

        private void ResetSamples()
        {
            _count = _head = _accumFrames = 0;
            _accum = 0f;
            _timer = 0f;
            _hasValue = false;
            _shownFps = -1;
        }

        private void ApplyPosition(FpsPosition pos)
        {
            Vector2 anchor;
            Vector2 offset;
            TextAnchor alignment;
            switch (pos)
            {
                case FpsPosition.TopLeft:
                    anchor = new Vector2(0f, 1f); offset = new Vector2(28f, -3f); alignment = TextAnchor.MiddleLeft; break;
                case FpsPosition.BottomLeft:
                    anchor = new Vector2(0f, 0f); offset = new Vector2(22f, 0f); alignment = TextAnchor.MiddleLeft; break;
                case FpsPosition.BottomRight:
                    anchor = new Vector2(1f, 0f); offset = new Vector2(-28f, 3f); alignment = TextAnchor.MiddleRight; break;
                case FpsPosition.TopCentre:
                    anchor = new Vector2(0.5f, 1f); offset = new Vector2(0f, -3f); alignment = TextAnchor.MiddleCenter; break;
                // Any other position lands top-right.
                default:
                    anchor = new Vector2(1f, 1f); offset = new Vector2(-28f, -3f); alignment = TextAnchor.MiddleRight; break;
            }

            UiFactory.Place(_box, anchor, anchor, offset, new Vector2(420f, BoxHeight));
            _text.alignment = alignment;
        }

        private void Update()
        {
            if (!_visible) return;
            var dt = Time.unscaledDeltaTime;
            // Zero-length frames are skipped, which keeps every stored sample positive and the
            // averages free of division by zero.
            if (dt <= 0f) return;

            _frames[_head] = dt;
            _head = (_head + 1) % History;
            if (_count < History) _count++;

            _accum += dt;
            _accumFrames++;
            _timer += dt;
            var needed = _hasValue ? Window : FirstWindow;
            if (_timer < needed) return;

            // Mean frame time over the window, so fps = frames / elapsed. For example, 30 frames
            // in 0.5 s gives 60 FPS, avgDt 0.01667 and shownMs 167, displayed as "16.7 ms".
            var avgDt = _accum / _accumFrames;
            var fps = 1f / avgDt;
            _timer = 0f;
            _accum = 0f;
            _accumFrames = 0;
            _hasValue = true;
            var full = GameSettings.FpsDetail == FpsDetail.Full;
            var shownFps = Mathf.Min(9999, Mathf.RoundToInt(fps));
            var shownMs = Mathf.RoundToInt(avgDt * 10000f);
            var shownLow = full ? OnePercentLow() : 0;
            var colorIndex = fps >= GreenFps ? 0 : (fps >= YellowFps ? 1 : 2);
            // Nothing visible changed, so the string allocation and text mesh rebuild are skipped.
            if (shownFps == _shownFps && shownMs == _shownMs && shownLow == _shownLow && colorIndex == _shownColor && full == _shownFull)
                return;

            _shownFps = shownFps;
            _shownMs = shownMs;
            _shownLow = shownLow;
            _shownColor = colorIndex;
            _shownFull = full;

            _sb.Length = 0;
            _sb.Append(shownFps).Append(" FPS");
            if (full)
            {
                // Tenths of a millisecond out of an integer, to keep the append allocation-free.
                _sb.Append("   ").Append(shownMs / 10).Append('.').Append(shownMs % 10).Append(" ms   1% low ").Append(shownLow);
            }

            _text.text = _sb.ToString();
            _text.color = colorIndex == 0 ? Green : colorIndex == 1 ? Yellow : Red;
        }

        /// <summary>FPS from the mean of the worst 1% of the last few seconds of frames: how fast the stutter is,
        /// rather than how fast the average is. Only sorted when the panel shows it, only every window.</summary>
        private int OnePercentLow()
        {
            var count = _count;
            if (count == 0) return 0;
            // Sorts a copy, so the ring buffer keeps its order.
            Array.Copy(_frames, _scratch, count);
            Array.Sort(_scratch, 0, count);
            // At least one frame: under 100 samples the low is just the single worst frame. With a
            // full 600, the worst 6 count, and if they sum to 0.3 s that gives 20.
            var samples = Mathf.Max(1, count / 100);
            var sum = 0f;
            // After the sort the longest frames are the tail, i.e. the top indices.
            for (var i = count - samples; i < count; i++) sum += _scratch[i];
            // samples / sum is the inverse of the mean of those frames. The sum is never zero
            // because only positive frame times are stored.
            return Mathf.Min(9999, Mathf.RoundToInt(samples / sum));
        }
    }
}
