/*
 * Shows an X of four bars at screen centre for hits reported by GameEvents.TargetHit or
 * GameEvents.HitPredicted, ignoring hits whose Presented flag is set. Each hit recolours, rescales
 * and restarts the marker with a headshot or body hold time. Update keeps the marker opaque, fades
 * it linearly over the last fadeFraction of the hold, then hides it. A hit arriving mid-fade
 * restarts it at full opacity.
 */
using HeadPoper.Core;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>Centre-screen confirmation: an X tinted, sized and held by result, headshot or body hit.</summary>
    public sealed class HitmarkerView : MonoBehaviour
    {
        private readonly Image[] _bars = new Image[4];
        private HudSettings _s;
        private RectTransform _marker;
        private CanvasGroup _markerGroup;
        private float _markerHold;
        private float _markerStart = -10f;
        private bool _markerVisible;

        public static HitmarkerView Create(RectTransform parent, HudSettings settings)
        {
            var rect = UiFactory.Rect("Hitmarker", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var view = rect.gameObject.AddComponent<HitmarkerView>();
            view.Build(settings);
            return view;
        }

        private void Build(HudSettings settings)
        {
            _s = settings;

            _marker = UiFactory.Rect("X", transform);
            UiFactory.Place(_marker, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            _markerGroup = _marker.gameObject.AddComponent<CanvasGroup>();
            _markerGroup.blocksRaycasts = false;
            _markerGroup.interactable = false;

            for (var i = 0; i < 4; i++)
            {
                // Angles 45°, 135°, 225° and 315° put one bar on each diagonal, forming the X.
                var angle = 45f + 90f * i;
                var a = angle * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));

                var bar = UiFactory.Panel("Bar" + i, _marker, Color.white);
                var barRect = bar.rectTransform;
                barRect.pivot = new Vector2(.5f, .5f);
                barRect.anchorMax = barRect.anchorMin = new Vector2(.5f, .5f);
                barRect.sizeDelta = new Vector2(settings.hitmarkerLength, settings.hitmarkerThickness);
                // Each bar's centre is offset plus half its length from the middle, so its inner
                // end starts at hitmarkerOffset. With offset 6 and length 10, the bar spans 6 to
                // 16 along its diagonal.
                barRect.anchoredPosition = dir * (settings.hitmarkerOffset + settings.hitmarkerLength * 0.5f);
                barRect.localRotation = Quaternion.Euler(0f, 0f, angle);
                _bars[i] = bar;
            }

            _marker.gameObject.SetActive(false);

            // Both events share one handler and both are removed in OnDestroy.
            GameEvents.TargetHit += OnHit;
            // The locally predicted confirm, for weapons that decide the hit before the server does.
            GameEvents.HitPredicted += OnHit;
        }

        private void OnDestroy()
        {
            GameEvents.TargetHit -= OnHit;
            GameEvents.HitPredicted -= OnHit;
        }

        private void OnHit(HitInfo hit)
        {
            // A hit already marked as presented is skipped, so the X is not shown a second time.
            if (hit.Presented) return; // its presentation already played

            var headshot = hit.IsHeadshot;
            var color = headshot ? _s.headshotColor : _s.bodyHitColor;
            for (var i = 0; i < _bars.Length; i++) _bars[i].color = color;
            var scale = headshot ? _s.headshotScale : 1f;
            _marker.localScale = new Vector3(scale, scale, 1f);
            _markerHold = headshot ? _s.headshotHold : _s.bodyHitHold;
            _markerStart = Time.unscaledTime;
            _markerGroup.alpha = 1f;
            _marker.gameObject.SetActive(true);
            _markerVisible = true;
        }

        private void Update()
        {
            var now = Time.unscaledTime;
            if (_markerVisible)
            {
                var age = now - _markerStart;
                // The marker hides once the hold has elapsed, and Update does nothing more until
                // the next hit.
                if (age >= _markerHold)
                {
                    _markerVisible = false;
                    _marker.gameObject.SetActive(false);
                }
                else
                {
                    // With hold 0.3 and fadeFraction 0.5, fading starts at 0.15 s and alpha is 0.5
                    // at 0.225 s. With fadeFraction 0, fadeStart equals the hold, so this branch
                    // always yields 1 and the marker cuts off without a fade.
                    var fadeStart = _markerHold * (1f - _s.fadeFraction);
                    _markerGroup.alpha = age <= fadeStart
                        ? 1f
                        : 1f - (age - fadeStart) / (_markerHold - fadeStart);
                }
            }
        }
    }
}
