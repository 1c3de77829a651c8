/*
 * Draws two kinds of damage feedback on a full-screen UI rect. The first is a vignette whose alpha
 * combines a fading flash from the latest hit with a pulse while health is low. The second is a
 * fixed pool of bars placed on a ring around the screen centre, each pointing toward where a hit
 * came from. Create builds the hierarchy and subscribes to GameEvents.PlayerDamaged, and each
 * damage event restarts the flash and claims or refreshes a pool slot. LateUpdate then recomputes
 * the vignette alpha and moves, rotates and fades every active bar, using unscaled time so this
 * continues while the time scale is zero.
 */
using HeadPoper.Core;
using HeadPoper.Player;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>Player-side feedback: red edge vignette + pulse, and a directional ring arc per hit, during play.</summary>
    public sealed class DamageIndicatorView : MonoBehaviour
    {
        /// <summary>
        /// One pool slot: its bar image, the world position the hit came from, when it last
        /// (re)started in unscaled seconds, and whether LateUpdate should update it.
        /// </summary>
        private struct Indicator
        {
            public Image Image;
            public Vector3 From;
            public float StartTime;
            public bool Active;
        }

        private const int TextureSize = 64;

        private DamageHudSettings _s;
        private Transform _player;
        private PlayerHealth _health;
        private Image _vignette;
        private Texture2D _vignetteTexture;
        private Sprite _vignetteSprite;
        private Indicator[] _indicators;
        private int _nextIndicator;
        /// <summary>
        /// Starts far in the past, so the first frames compute a fully faded flash whenever
        /// flashDuration is under ten seconds.
        /// </summary>
        private float _flashStart = -10f;
        /// <summary>
        /// Overwritten by SetVignetteAlpha(0) in Build; afterwards it caches the applied alpha so
        /// LateUpdate only touches the image when the value changes.
        /// </summary>
        private float _lastAlpha = -1f;

        /// <summary>
        /// Build must run before the first LateUpdate, which reads _s and _indicators without null
        /// checks.
        /// </summary>
        public static DamageIndicatorView Create(RectTransform parent, Transform player, PlayerHealth health, DamageHudSettings settings)
        {
            var rect = UiFactory.Rect("DamageIndicators", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var view = rect.gameObject.AddComponent<DamageIndicatorView>();
            view.Build(player, health, settings);
            return view;
        }

        private void Build(Transform player, PlayerHealth health, DamageHudSettings s)
        {
            _s = s;
            _player = player;
            _health = health;

            // The texture carries only alpha over white, so the Image colour set in
            // SetVignetteAlpha supplies tint and opacity while the texture supplies the radial
            // falloff.
            _vignetteTexture = CreateVignetteTexture(s.vignetteInner);
            _vignetteSprite = Sprite.Create(_vignetteTexture, new Rect(0, 0, TextureSize, TextureSize), new Vector2(0.5f, 0.5f));
            _vignette = UiFactory.Panel("Vignette", transform, s.vignetteColor);
            _vignette.sprite = _vignetteSprite;
            UiFactory.Stretch(_vignette.rectTransform, 0, 0, 0, 0);
            SetVignetteAlpha(0f);

            var ring = UiFactory.Rect("Ring", transform);
            UiFactory.Place(ring, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // At least one slot even when maxIndicators is zero or negative, which also keeps the
            // modulo in OnPlayerDamaged from dividing by zero.
            _indicators = new Indicator[Mathf.Max(1, s.maxIndicators)];
            for (var i = 0; i < _indicators.Length; i++)
            {
                var bar = UiFactory.Panel("Indicator" + i, ring, s.indicatorColor);
                bar.sprite = UiTheme.Pill;
                bar.type = Image.Type.Sliced;
                // A radius of half the bar height makes both ends fully round.
                UiKit.SetRadius(bar, s.indicatorSize.y * 0.5f);
                var barRect = bar.rectTransform;
                barRect.pivot = new Vector2(0.5f, 0.5f);
                barRect.anchorMax = barRect.anchorMin = new Vector2(0.5f, 0.5f);
                barRect.sizeDelta = s.indicatorSize;
                bar.gameObject.SetActive(false);
                _indicators[i] = new Indicator { Image = bar };
            }

            GameEvents.PlayerDamaged += OnPlayerDamaged;
        }

        private void OnDestroy()
        {
            GameEvents.PlayerDamaged -= OnPlayerDamaged;
            if (_vignetteSprite != null) Destroy(_vignetteSprite);
            if (_vignetteTexture != null) Destroy(_vignetteTexture);
        }

        private void OnPlayerDamaged(float amount, Vector3 fromPosition)
        {
            var now = Time.unscaledTime;
            _flashStart = now;
            // Coalesce: an existing indicator near this direction is refreshed instead of stacking.
            var slot = -1;
            for (var i = 0; i < _indicators.Length; i++)
            {
                // Sources closer than about 0.71 world units (squared distance under 0.5) share a
                // slot: hits from (0,0,5) and (0.5,0,5.4) differ by 0.41 squared. The loop does
                // not break, so if several slots match, the highest index wins.
                if (_indicators[i].Active && (_indicators[i].From - fromPosition).sqrMagnitude < 0.5f)
                {
                    slot = i;
                }
            }

            // No match, so slots are handed out round-robin: with four slots, new sources take 0,
            // 1, 2, 3, 0… and overwrite the oldest-claimed slot even if it is still active.
            if (slot < 0)
            {
                slot = _nextIndicator;
                _nextIndicator = (_nextIndicator + 1) % _indicators.Length;
            }

            _indicators[slot].From = fromPosition;
            // Resetting the start time gives the slot its full lifetime and opacity again.
            _indicators[slot].StartTime = now;
            _indicators[slot].Active = true;
            _indicators[slot].Image.gameObject.SetActive(true);
        }

        private void LateUpdate()
        {
            var now = Time.unscaledTime;
            // flashAge runs from 1 at the hit to 0 after flashDuration, and squaring it eases the
            // fade out. With flashDuration 0.4, at 0.2 s the alpha is flashAlpha × 0.25.
            var flashAge = 1f - Mathf.Clamp01((now - _flashStart) / Mathf.Max(0.01f, _s.flashDuration));
            var alpha = _s.flashAlpha * flashAge * flashAge;

            if (_health != null && !_health.Invulnerable && !_health.IsDead && _health.Fraction < _s.lowHealthFraction)
            {
                // pulse swings between 0 and 1 at lowHealthPulseHz cycles per second, so the
                // low-health alpha moves between 0.6 and 1.0 of lowHealthAlpha. Max keeps
                // whichever of flash and pulse is stronger.
                var pulse = 0.5f + 0.5f * Mathf.Sin(now * _s.lowHealthPulseHz * Mathf.PI * 2f);
                alpha = Mathf.Max(alpha, _s.lowHealthAlpha * (0.6f + 0.4f * pulse));
            }

            if (!Mathf.Approximately(alpha, _lastAlpha)) SetVignetteAlpha(alpha);

            for (var i = 0; i < _indicators.Length; i++)
            {
                if (!_indicators[i].Active) continue;
                // Passed by ref because Indicator is a struct: with a copy, clearing Active on
                // expiry would not reach the array and the slot would stay active.
                UpdateIndicator(ref _indicators[i], now);
            }
        }

        private void UpdateIndicator(ref Indicator indicator, float now)
        {
            var progress = (now - indicator.StartTime) / Mathf.Max(0.01f, _s.indicatorDuration);
            // Without a player there is no reference to measure direction from, so the slot is
            // retired.
            if (progress >= 1f || _player == null)
            {
                indicator.Active = false;
                indicator.Image.gameObject.SetActive(false);
                return;
            }

            // Direction relative to where the player is looking.
            var local = _player.InverseTransformPoint(indicator.From);
            // InverseTransformPoint puts the source in the player's local space, and Atan2(x, z)
            // gives the yaw from forward with height ignored. A source to the right, local
            // (1,0,0), gives π/2, placing the bar right of centre. One behind gives π, placing it
            // at the bottom.
            var angle = Mathf.Atan2(local.x, local.z); // 0 = dead ahead, +right
            var rect = indicator.Image.rectTransform;
            rect.anchoredPosition = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * _s.indicatorRadius;
            // Rotating by the negative angle keeps the bar tangent to the ring: horizontal at the
            // top, vertical at the sides.
            rect.localRotation = Quaternion.Euler(0f, 0f, -angle * Mathf.Rad2Deg);

            var color = _s.indicatorColor;
            // Full opacity for the first half of the lifetime, then a linear fade: at progress
            // 0.75 alpha is 0.5.
            color.a = progress < 0.5f ? 1f : 1f - (progress - 0.5f) * 2f;
            indicator.Image.color = color;
        }

        private void SetVignetteAlpha(float alpha)
        {
            _lastAlpha = alpha;
            var color = _s.vignetteColor;
            color.a = alpha;
            _vignette.color = color;
            // A nearly transparent vignette is disabled so it stops drawing, and enabled is only
            // written when it changes.
            var visible = alpha > 0.001f;
            if (_vignette.enabled != visible) _vignette.enabled = visible;
        }

        /// <summary>Radial gradient, transparent at the centre, darkening towards the edge: a texture costs nothing per frame.</summary>
        private static Texture2D CreateVignetteTexture(float inner)
        {
            // There are no mipmaps, and clamping stops the edge pixels from wrapping around when
            // sampled.
            var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                name = "DamageVignette", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[TextureSize * TextureSize];
            var centre = (TextureSize - 1) * 0.5f;
            for (var y = 0; y < TextureSize; y++)
            for (var x = 0; x < TextureSize; x++)
            {
                // dx and dy span −1 to 1 across the texture.
                var dx = (x - centre) / centre;
                var dy = (y - centre) / centre;
                // Radial distance from the centre, normalised to the corner and eased in past the inner radius.
                var distance = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) / Mathf.Sqrt(2f) * 1.25f - inner) / Mathf.Max(0.01f, 1f - inner));
                // Smoothstep, so the falloff starts and ends gently.
                var smoothed = distance * distance * (3f - 2f * distance);
                pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(smoothed * 255f));
            }

            texture.SetPixels32(pixels);
            // Uploads without generating mipmaps and drops the CPU-side copy, after which the
            // pixels can no longer be read back.
            texture.Apply(false, true);
            return texture;
        }
    }
}
