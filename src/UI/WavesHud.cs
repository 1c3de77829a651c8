/*
 * Shows the Waves HUD by polling a wave view: the local WavesMode, or a static Remote view that
 * takes priority when set. Build creates every widget once and starts the HUD hidden; LateUpdate
 * then shows it only while the local mode is current or a Remote exists. Each Refresh method
 * compares what it reads with cached copies and rewrites text only on a change. The caches start
 * at -1 and are reset on a mode restart or a visibility change, forcing a full redraw on the next
 * frame. Health comes from the local PlayerHealth, and the health bar is hidden when a Remote view
 * drives the HUD.
 */
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Modes;
using HeadPoper.Modes.Waves;
using HeadPoper.Player;
using HeadPoper.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Waves mode HUD: health, wave number, husks remaining and a "WAVE n CLEARED" banner.
    /// </summary>
    public sealed class WavesHud : MonoBehaviour
    {
        /// <summary>
        /// One builder shared by every refresh; each use starts with Clear.
        /// </summary>
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(48);

        private ModeManager          _modes;
        private WavesMode            _waves;
        private PlayerHealth         _health;
        private HudSettings          _s;
        private GameObject           _root;
        private static readonly Color HealthHigh = new Color(0.45f, 0.85f, 0.35f, 1f);
        private static readonly Color HealthLow  = new Color(0.95f, 0.2f, 0.15f, 1f);

        /// <summary>
        /// When set, drives this HUD instead of the local <see cref="WavesMode"/>;
        /// <c>null</c> when the local mode drives it.
        /// </summary>
        public static IWaveView Remote { get; set; }

        /// <summary>
        /// Remote wins over the local mode whenever it is set.
        /// </summary>
        private IWaveView V => Remote ?? _waves;

        private Image _healthFill;
        private Text  _healthText;
        private GameObject _hpCaption;
        private Text  _waveText;
        private Text  _subText;
        private Text  _countdown;
        private Text  _banner;

        /// <summary>
        /// -1 is used as a value no real count or version is expected to hold, so the first
        /// comparison after a reset always differs and redraws.
        /// </summary>
        private int          _lastHealthVersion = -1;
        private int          _lastWave = -1, _lastRemaining = -1, _lastCountdown = -1;
        /// <summary>
        /// The phase gets the same -1 treatment through a cast, so the first RefreshWave after a
        /// reset doesn't return early on the phase.
        /// </summary>
        private WavePhase    _lastPhase = (WavePhase)(-1);
        private int          _lastBannerWave = -1;
        private bool         _bannerShown;

        public static WavesHud Create(RectTransform parent, ModeManager modes, WavesMode waves,
                                     HudSettings settings)
        {
            var root = UiFactory.Rect("WavesHud", parent);
            UiFactory.Stretch(root, 0f, 0f, 0f, 0f);

            var hud = root.gameObject.AddComponent<WavesHud>();
            hud.Build(modes, waves, settings);
            return hud;
        }

        private void Build(ModeManager modes, WavesMode waves, HudSettings s)
        {
            _modes  = modes;
            _waves  = waves;
            // Health is captured once from the local mode at build time; a Remote view never
            // replaces it.
            _health = waves.Health;
            _s      = s;

            var root = UiFactory.Rect("Root", transform);
            UiFactory.Stretch(root, 0f, 0f, 0f, 0f);
            _root = root.gameObject;

            // Health, bottom centre, filling up from the left:
            //   HP  82 ███████░░░
            var bar = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.78f), 10f, "HealthBar");
            UiFactory.Place(bar.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, 40f), new Vector2(440f, 30f));
            UiKit.Stroke(bar.rectTransform, UiTheme.Stroke, 10f, "Stroke");
            var hpCaption = UiKit.Text(root, "HEALTH", 11, UiFont.Black, UiTheme.TextDim, TextAnchor.LowerLeft,
                                      24f, "HealthCaption");
            _hpCaption = hpCaption.gameObject;
            UiFactory.Place(hpCaption.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                            new Vector2(0f, 76f), new Vector2(440f, 16f));

            // The fill spans the bar minus a 3-pixel inset; RefreshHealth later shrinks
            // anchorMax.x to the health fraction so it grows from the left edge.
            _healthFill = UiKit.Panel(bar.transform, HealthHigh, 7f, "Fill");
            var fillRt = _healthFill.rectTransform;
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(3f, 3f);
            fillRt.offsetMax = new Vector2(-3f, -3f);

            _healthText = UiKit.Text(bar.transform, string.Empty, 16, UiFont.Black, UiTheme.Text,
                                     TextAnchor.MiddleCenter, 12f, "Value");
            UiFactory.Stretch(_healthText.rectTransform, 0f, 0f, 0f, 0f);
            _healthText.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.6f);

            // Wave plate, top centre.
            var plate = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 14f, "WavePlate");
            UiFactory.Place(plate.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -26f), new Vector2(300f, 96f));
            UiKit.Stroke(plate.rectTransform, UiTheme.Stroke, 14f, "Stroke");

            _waveText = UiKit.Text(root, string.Empty, 44, UiFont.Black, UiTheme.Text, TextAnchor.UpperCenter,
                                   6f, "Wave");
            UiFactory.Place(_waveText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -34f), new Vector2(500f, 56f));
            UiKit.FitLine(_waveText, min: 24);

            _subText = UiKit.Text(root, string.Empty, 13, UiFont.Black, UiTheme.Accent, TextAnchor.UpperCenter,
                                  24f, "Remaining");
            UiFactory.Place(_subText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -94f), new Vector2(500f, 20f));
            UiKit.FitLine(_subText, min: 9);

            _countdown = UiKit.Text(root, string.Empty, 30, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter,
                                    16f, "Countdown");
            UiFactory.Place(_countdown.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0f, 190f), new Vector2(700f, 50f));

            // Banner: big italic accent, above the aim point.
            _banner = UiKit.Text(root, string.Empty, 72, UiFont.BlackItalic, s.accent, TextAnchor.MiddleCenter,
                                 6f, "Banner");
            UiFactory.Place(_banner.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0f, 230f), new Vector2(900f, 80f));
            UiKit.FitLine(_banner, min: 36);
            _banner.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.5f);
            // Stays hidden until RefreshBanner has something to show.
            _banner.gameObject.SetActive(false);

            // Unhooked in OnDestroy; a restart clears every cache so values that look unchanged
            // after a restart still redraw.
            _modes.Restarted += ForceRefresh;
            // Starts hidden; the first LateUpdate shows it if a waves view is active.
            _root.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_modes != null) _modes.Restarted -= ForceRefresh;
        }

        private void ForceRefresh()
        {
            _lastHealthVersion = _lastWave = _lastRemaining = _lastCountdown = _lastBannerWave = -1;
            _lastPhase = (WavePhase)(-1);
        }

        private void LateUpdate()
        {
            bool active = _modes.CurrentMode == _waves || Remote != null;
            if (_root.activeSelf != active)
            {
                _root.SetActive(active);
                // Widgets may hold stale text from when they were hidden, so caches are cleared to
                // redraw on reappearing.
                ForceRefresh();
            }
            if (!active) return;

            // The activeSelf check makes the hiding below run once instead of every frame.
            if (Remote == null) RefreshHealth();
            else if (_hpCaption.activeSelf)
            {
                // A remote view has no local health to show; hide the health bar.
                _hpCaption.SetActive(false);
                // The value text is a child of the health bar panel, so its parent is the bar
                // itself.
                _healthText.transform.parent.gameObject.SetActive(false);
            }
            RefreshWave();
            RefreshCountdown();
            RefreshBanner();
        }

        private void RefreshHealth()
        {
            // Version lets a single integer comparison stand in for checking each health field.
            if (_health.Version == _lastHealthVersion) return;
            _lastHealthVersion = _health.Version;

            float f = _health.Fraction;
            _healthFill.rectTransform.anchorMax = new Vector2(f, 1f);
            // InverseLerp(0.25, 0.7, f) makes the colour fully red at or below 25% and fully green
            // at or above 70%; at f = 0.475 it is halfway between.
            _healthFill.color = Color.Lerp(HealthLow, HealthHigh, Mathf.InverseLerp(0.25f, 0.7f, f));

            // Rounds up so a sliver of health such as 0.2 reads HP 1, not HP 0.
            _sb.Clear(); _sb.Append("HP ").Append(Mathf.CeilToInt(_health.Current));
            _healthText.text = _sb.ToString();
        }

        private void RefreshWave()
        {
            WavePhase phase     = V.Phase;
            int       wave      = V.Wave;
            int       remaining = V.RemainingInWave;
            int       bosses    = V.BossesRemaining;
            // Fold the boss count into the key too (encoded above the husk count), so the
            // subline updates when one boss of several falls.
            remaining += bosses * 1000;
            if (phase == _lastPhase && wave == _lastWave && remaining == _lastRemaining) return;
            _lastPhase = phase; _lastWave = wave; _lastRemaining = remaining;

            // Before the first spawn the arena reads "WAVE 1", not "Wave 0".
            _sb.Clear();
            // Any value of zero or below shows as wave 1.
            if (wave <= 0) _sb.Append("WAVE 1");
            else _sb.Append("WAVE ").Append(wave);
            _waveText.text = _sb.ToString();

            _sb.Clear();
            // Phases not listed leave the subline empty.
            switch (phase)
            {
                case WavePhase.Fighting:
                    int husks = remaining % 1000;
                    if (V.IsBossWave)
                    {
                        _sb.Append("BOSS WAVE");
                        // Two bosses with five husks read "BOSS WAVE  ·  2 BOSSES + 5 HUSKS"; a
                        // count of zero drops that part.
                        if (bosses > 0) _sb.Append("  ·  ").Append(bosses == 1 ? "1 BOSS" : bosses + " BOSSES");
                        if (husks > 0) _sb.Append(" + ").Append(husks).Append(husks == 1 ? " HUSK" : " HUSKS");
                    }
                    else
                    {
                        _sb.Append(husks).Append(husks == 1 ? " HUSK LEFT" : " HUSKS LEFT");
                    }
                    break;
                case WavePhase.Intermission:
                    _sb.Append("CLEARED ").Append(V.WavesCleared);
                    break;
                case WavePhase.Waiting:
                    _sb.Append("GET READY");
                    break;
            }
            _subText.text = _sb.ToString();
        }

        private void RefreshCountdown()
        {
            // -1 outside intermission, so leaving it clears the text once and then stops
            // redrawing.
            int current = V.Phase == WavePhase.Intermission
                ? Mathf.CeilToInt(V.IntermissionRemaining) : -1;
            if (current == _lastCountdown) return;
            _lastCountdown = current;

            if (current < 0) { _countdown.text = string.Empty; return; }
            _sb.Clear();
            bool boss = V.NextWaveIsBoss;
            // Shows the wave after the current one. Max keeps the shown number at 1 or more: 2.3
            // seconds left on wave 3 reads "WAVE 4 IN 3", and a ceiling of 0 still reads 1.
            _sb.Append(boss ? "BOSS WAVE " : "WAVE ").Append(V.Wave + 1).Append(" IN ")
               .Append(Mathf.Max(1, current));
            _countdown.text = _sb.ToString();
        }

        private void RefreshBanner()
        {
            // Nothing shows before the first wave is cleared, even if the view reports the banner
            // as visible.
            bool show = V.BannerVisible && V.WavesCleared > 0;
            if (show != _bannerShown) { _bannerShown = show; _banner.gameObject.SetActive(show); }
            if (!show) return;

            // Text is rebuilt once per cleared count; scale and alpha below update every frame
            // while shown.
            if (V.WavesCleared != _lastBannerWave)
            {
                _lastBannerWave = V.WavesCleared;
                _sb.Clear();
                _sb.Append(V.IsBossWave ? "BOSS WAVE " : "WAVE ")
                   .Append(Mathf.Max(1, V.Wave)).Append(" CLEARED");
                _banner.text = _sb.ToString();
            }

            float age  = V.BannerProgress;
            // Progress is treated as running from 0 to 1: the banner pops from 135% to full size
            // over the first 0.08, holds full opacity until 0.75, then fades linearly to 0 at 1;
            // at 0.875 alpha is 0.5.
            float pop  = age < 0.08f ? Mathf.Lerp(1.35f, 1f, age / 0.08f) : 1f;
            _banner.rectTransform.localScale = new Vector3(pop, pop, 1f);
            Color c = _s.accent;
            c.a = age < 0.75f ? 1f : 1f - (age - 0.75f) / 0.25f;
            _banner.color = c;
        }
    }
}
