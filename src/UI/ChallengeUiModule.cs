/*
 * Builds the challenge UI on top of the HUD canvas. StarSprite draws a five-pointed star into a
 * texture once and caches the sprite for every star image. ChallengeUiModule runs at install and
 * finds the canvas and a ChallengeMode; it then creates the HUD and the results view, which share
 * one HudSettings. ChallengeHud polls the mode every LateUpdate and shows or hides its root. Each
 * Refresh method compares a fresh reading against a cached last value and only writes UI when the
 * two differ. ForceRefresh resets those caches so that a restart or a reopened HUD repaints
 * everything on the next frame.
 */
using System.Text;
using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using HeadPoper.Modes.Waves;
using HeadPoper.Player;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    // ===================================================================
    // StarSprite
    // ===================================================================
    //
    /// <summary>
    /// A five-pointed star sprite for the HUD's goal stars.
    /// Built from a procedural texture — no art asset
    /// to fail to assign. Anti-aliased by supersampling, so it stays crisp
    /// at any size.
    /// </summary>
    public static class StarSprite
    {
        /// <summary>
        /// Static cache, so the texture is rasterized only on the first Get and every later call
        /// returns this same sprite.
        /// </summary>
        private static Sprite _sprite;

        public static Sprite Get()
        {
            if (_sprite != null) return _sprite;

            // Size is also passed as pixels-per-unit to Sprite.Create, so the sprite is one unit
            // across at full resolution.
            const int Size = 128;
            // Outer tips on even vertices, inner notches on odd ones,
            // first tip straight up.
            var points = new Vector2[10];
            for (var i = 0; i < 10; i++)
            {
                // Vertex i sits at 90° plus i times 36°, so the tips land at 90°, 162°, 234°, 306°
                // and 18°, with the notches between them. Coordinates are normalized to 0..1
                // around the point (0.5, 0.53).
                var r = i % 2 == 0 ? 0.49f : 0.20f;
                var angle = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                points[i] = new Vector2(0.5f + Mathf.Cos(angle) * r,
                                        0.53f + Mathf.Sin(angle) * r);
            }

            // Pixels stay white and only alpha varies, so an Image's color tints the star
            // directly.
            var pixels = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                var hits = 0;
                // Each pixel is sampled 3x3 at 1/6, 1/2 and 5/6 of its width and height, and alpha
                // is 255*hits/9 in integer math. For example, 4 hits gives 1020/9 = 113.
                for (var sy = 0; sy < 3; sy++)
                for (var sx = 0; sx < 3; sx++)
                {
                    // Dividing by Size maps the sample into the same 0..1 space as the star
                    // points.
                    var p = new Vector2((x + (sx + 0.5f) / 3f) / Size,
                                        (y + (sy + 0.5f) / 3f) / Size);
                    if (Contains(points, p)) hits++;
                }
                pixels[y * Size + x] = new Color32(255, 255, 255,
                    (byte)(255 * hits / 9));
            }

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "Star",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels32(pixels);
            // There are no mipmaps, and the CPU-side copy is dropped after upload, so the texture
            // can't be read back or edited later.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            _sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size),
                new Vector2(0.5f, 0.5f), Size);
            _sprite.name = "Star";
            return _sprite;
        }

        /// <summary>
        /// Even-odd ray casting: this counts how many polygon edges cross a horizontal ray running
        /// right from p. The index j trails i, so the closing edge from the last vertex to the
        /// first is included.
        /// </summary>
        private static bool Contains(Vector2[] polygon, Vector2 p)
        {
            var inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                // The straddle test runs first and && short-circuits, so the division only happens
                // when the edge's y values differ and never divides by zero.
                if (pi.y > p.y != pj.y > p.y &&
                    p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Wraps a UiFactory panel in the cached white star sprite, so the color argument becomes
        /// the star's color and later color changes recolor it.
        /// </summary>
        public static Image Create(string name, Transform parent, float size, Color color)
        {
            var image = UiFactory.Panel(name, parent, color);
            image.sprite = Get();
            image.rectTransform.sizeDelta = new Vector2(size, size);
            return image;
        }
    }


    // ===================================================================
    // ChallengeUiModule: assembles the challenge UI over the HUD canvas.
    // ===================================================================
    //
    /// <summary>
    /// Adds the challenge HUD and results view to the HUD canvas.
    /// </summary>
    [GameModule(Order = 520)]
    public sealed class ChallengeUiModule : IGameModule
    {
        /// <summary>
        /// Returns silently and builds nothing if there is no ModeManager, no HudCanvas child under
        /// the systems root, or no ChallengeMode.
        /// </summary>
        public void Install(GameContext context)
        {
            var modes = ModeManager.Current;
            Transform canvasTransform = context.SystemsRoot.Find("HudCanvas");
            if (modes == null || canvasTransform == null) return;

            ChallengeMode mode = null;
            for (var i = 0; i < modes.ModeCount; i++)
                if (modes.GetMode(i) is ChallengeMode cm) mode = cm;
            if (mode == null) return;

            // A single settings instance is handed to both views, so they read the same colors.
            var settings = new HudSettings();
            // The cast assumes the HudCanvas object carries a RectTransform; otherwise it throws.
            var canvasRect = (RectTransform)canvasTransform;
            ChallengeHud.Create(canvasRect, modes, mode, settings);
            ChallengeResultsView.Create(canvasRect, modes, mode, context, settings);
        }
    }


    // ===================================================================
    // ChallengeHud: the always-on HUD for a challenge session.
    // ===================================================================
    //
    /// <summary>
    /// Title, objective, rules line, a progress line, a timer, a
    /// countdown, the goal stars, and the Wave mode's health bar.
    /// Poll-based.
    ///
    /// Everything here works off cached values and typed getters:
    /// progress text only rebuilds when progress moves, the timer only
    /// when its tenth-of-a-second changes, health only when the ship's
    /// health does.
    /// </summary>
    public sealed class ChallengeHud : MonoBehaviour
    {
        /// <summary>
        /// The star colors swap per star as the live star count changes, and the health colors are
        /// the two ends of the fill's lerp.
        /// </summary>
        private static readonly Color StarOn = new Color(1f, 0.82f, 0.2f, 1f);
        private static readonly Color StarOff = new Color(0.30f, 0.33f, 0.40f, 0.85f);
        private static readonly Color HealthHigh = new Color(0.45f, 0.85f, 0.35f, 1f);
        private static readonly Color HealthLow = new Color(0.95f, 0.2f, 0.15f, 1f);

        private ModeManager _modes;
        private ChallengeMode _mode;
        private HudSettings _s;
        private GameObject _root;
        private Text _title, _objective, _rules, _progress, _timer;
        private Text _countdown, _hint;
        private readonly Image[] _stars = new Image[3];
        private GameObject _healthBar;
        private Image _healthFill;
        private Text _healthText;

        /// <summary>
        /// Each field holds the last value painted. ForceRefresh restores exactly these starting
        /// values, so the next LateUpdate compares fresh readings against them instead of against
        /// stale state.
        /// </summary>
        private ChallengeDefinition _lastDefinition;
        private string _lastProgress;
        private int _lastTimerTenths = -2;
        private int _lastCountdown = -1;
        private int _lastStars = -2;
        private int _lastHealthVersion = -1;
        private ChallengePhase _lastPhase = (ChallengePhase)(-1);

        /// <summary>
        /// One builder is shared by RefreshStatic, RefreshTimer and RefreshHealth. Each clears it
        /// before use, so they must not be nested.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(96);

        /// <summary>
        /// Use this rather than AddComponent, because Build fills in the mode, settings and text
        /// references that LateUpdate reads.
        /// </summary>
        public static ChallengeHud Create(RectTransform parent, ModeManager modes,
                                          ChallengeMode mode, HudSettings settings)
        {
            var rect = UiFactory.Rect("ChallengeHud", parent);
            UiFactory.Stretch(rect);
            var hud = rect.gameObject.AddComponent<ChallengeHud>();
            hud.Build(modes, mode, settings);
            return hud;
        }

        private void Build(ModeManager modes, ChallengeMode mode, HudSettings s)
        {
            _modes = modes;
            _mode = mode;
            _s = s;

            var rootRect = UiFactory.Rect("Root", transform);
            UiFactory.Stretch(rootRect);
            _root = rootRect.gameObject;

            var topCenter = new Vector2(0.5f, 1f);
            // The top block stacks downward from the screen's top edge at offsets of -22 (title),
            // -52 (objective), -92 (rules), -120 (progress), -200 (timer) and -248 (stars).
            _title = UiKit.Text(rootRect, string.Empty, 14, UiFont.Black, s.accent,
                TextAnchor.UpperCenter, 30f, "Title");
            UiFactory.Place(_title.rectTransform, topCenter, topCenter,
                new Vector2(0, -22f), new Vector2(900f, 30f));
            UiKit.FitLine(_title, 10);

            _objective = UiKit.Text(rootRect, string.Empty, 28, UiFont.Black, s.textColor,
                TextAnchor.UpperCenter, 2f, "Objective");
            UiFactory.Place(_objective.rectTransform, topCenter, topCenter,
                new Vector2(0, -52f), new Vector2(1100f, 40f));
            UiKit.FitLine(_objective, 16);
            _objective.gameObject.AddComponent<Shadow>().effectColor =
                new Color(0f, 0f, 0f, 0.6f);

            _rules = UiKit.Text(rootRect, string.Empty, 13, UiFont.Black, s.dimTextColor,
                TextAnchor.UpperCenter, 20f, "Rules");
            UiFactory.Place(_rules.rectTransform, topCenter, topCenter,
                new Vector2(0, -92f), new Vector2(1100f, 28f));
            UiKit.FitLine(_rules, 9);

            _progress = UiKit.Text(rootRect, string.Empty, 64, UiFont.Black, s.textColor,
                TextAnchor.UpperCenter, 0f, "Progress");
            UiFactory.Place(_progress.rectTransform, topCenter, topCenter,
                new Vector2(0, -120f), new Vector2(900f, 80f));
            _progress.gameObject.AddComponent<Shadow>().effectColor =
                new Color(0f, 0f, 0f, 0.6f);

            _timer = UiKit.Text(rootRect, string.Empty, 30, UiFont.Black, s.textColor,
                TextAnchor.UpperCenter, 4f, "Timer");
            UiFactory.Place(_timer.rectTransform, topCenter, topCenter,
                new Vector2(0, -200f), new Vector2(500f, 44f));

            for (var i = 0; i < 3; i++)
            {
                _stars[i] = StarSprite.Create("Star" + i, rootRect, 38f, StarOff);
                // Horizontal offsets of (i-1)*46 give -46, 0 and +46. With 38-wide stars, that
                // leaves an 8-unit gap between neighbours.
                UiFactory.Place(_stars[i].rectTransform, topCenter, topCenter,
                    new Vector2((i - 1) * 46f, -248f), new Vector2(38f, 38f));
            }

            var center = new Vector2(0.5f, 0.5f);
            // The countdown and the hint share the same spot. RefreshPhase only fills the
            // countdown in the Countdown phase and the hint in the Waiting phase, so they do not
            // overlap.
            _countdown = UiKit.Text(rootRect, string.Empty, 150, UiFont.BlackItalic,
                s.accent, TextAnchor.MiddleCenter, 0f, "Countdown");
            UiFactory.Place(_countdown.rectTransform, center, center,
                new Vector2(0f, 120f), new Vector2(500f, 180f));
            _countdown.gameObject.AddComponent<Shadow>().effectColor =
                new Color(0f, 0f, 0f, 0.5f);

            _hint = UiFactory.Label("Hint", rootRect, string.Empty, 26,
                s.dimTextColor, TextAnchor.MiddleCenter);
            UiFactory.Place(_hint.rectTransform, center, center,
                new Vector2(0f, 120f), new Vector2(900f, 40f));
            UiKit.FitLine(_hint, 14);

            // Wave mode's health bar.
            var barPanel = UiKit.Panel(rootRect,
                UiTheme.WithAlpha(UiTheme.Panel, 0.78f), 10f, "HealthBar");
            UiFactory.Place(barPanel.rectTransform, new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f), new Vector2(0f, 48f), new Vector2(420f, 34f));
            _healthBar = barPanel.gameObject;
            _healthFill = UiKit.Panel(barPanel.transform, HealthHigh, 7f, "Fill");
            // The fill stretches to the bar with a 4-unit inset. RefreshHealth later moves only
            // anchorMax.x, so the inset is kept at both ends at any width.
            var fillRect = _healthFill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(4f, 4f);
            fillRect.offsetMax = new Vector2(-4f, -4f);
            _healthText = UiFactory.Label("Value", barPanel.transform, string.Empty, 22,
                s.textColor, TextAnchor.MiddleCenter, FontStyle.Bold);
            UiFactory.Stretch(_healthText.rectTransform);
            _healthText.gameObject.AddComponent<Shadow>().effectColor =
                new Color(0f, 0f, 0f, 0.6f);

            // An in-session restart repaints everything immediately
            // instead of on the next natural change.
            modes.Restarted += ForceRefresh;

            // The HUD starts hidden, and the first LateUpdate that finds the challenge active
            // shows it and forces a full repaint.
            _root.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_modes != null) _modes.Restarted -= ForceRefresh;
        }

        private void ForceRefresh()
        {
            _lastDefinition = null;
            _lastProgress = null;
            _lastTimerTenths = -2;
            _lastCountdown = -1;
            _lastStars = -2;
            _lastHealthVersion = -1;
            _lastPhase = (ChallengePhase)(-1);
        }

        private void LateUpdate()
        {
            // The HUD stays up through the end beat after the session ends.
            var active = _modes.HasMode && ReferenceEquals(_modes.CurrentMode, _mode)
                         && _mode.Definition != null
                         && (!_modes.SessionEnded || _modes.InEndBeat);
            // Caches are reset on every show or hide, because values may have moved while the root
            // was inactive and the Refresh methods skipped painting.
            if (_root.activeSelf != active)
            {
                _root.SetActive(active);
                ForceRefresh(); // repaint from current state when reopened
            }
            if (!active) return;

            RefreshStatic();
            RefreshPhase();
            RefreshProgress();
            RefreshTimer();
            RefreshStars();
            RefreshHealth();
        }

        /// <summary>Title / objective / constraint line / health bar — once
        /// per challenge (per reference, so a restart re-reads it).</summary>
        private void RefreshStatic()
        {
            ChallengeDefinition d = _mode.Definition;
            // This is a reference check, so any new definition object rebuilds the static lines
            // even if its contents match the old one.
            if (ReferenceEquals(d, _lastDefinition)) return;
            _lastDefinition = d;

            // For example, order 3 with the title "Gauntlet" reads "CHALLENGE 3  -  GAUNTLET".
            _title.text = ("CHALLENGE " + d.order + "  -  " + d.title).ToUpperInvariant();

            ChallengeSpec spec = _mode.Spec;
            _sb.Clear();
            var first = true;
            // The objective line joins the non-constraint objectives with "  +  ". If none
            // qualify, first stays true and the definition's description is shown instead.
            for (var i = 0; i < spec.Objectives.Count; i++)
            {
                ChallengeObjective o = spec.Objectives[i];
                // Time-limit objectives are skipped in both this pass and the rules pass, so they
                // appear on neither line.
                if (o.IsConstraint || o is TimeLimitObjective) continue;
                if (!first) _sb.Append("  +  ");
                _sb.Append(o.Describe());
                first = false;
            }
            _objective.text = first ? d.description : _sb.ToString();

            _sb.Clear();
            for (var i = 0; i < spec.Objectives.Count; i++)
            {
                ChallengeObjective o = spec.Objectives[i];
                if (!o.IsConstraint || o is TimeLimitObjective) continue;
                // A separator is added only after something has already been appended, so a single
                // constraint has none and no constraints leaves the rules line empty.
                if (_sb.Length > 0) _sb.Append("   |   ");
                _sb.Append(o.Describe().ToUpperInvariant());
            }
            _rules.text = _sb.ToString();

            // The health bar is shown only when the spec has waves; RefreshHealth skips its work
            // under the same condition.
            _healthBar.SetActive(spec.Waves != null);
        }

        private void RefreshPhase()
        {
            ChallengePhase phase = _mode.Phase;

            // The countdown shows the ceiling of the remaining time, floored at 1. For example,
            // 2.3 shows 3, and 0.2 or 0 shows 1, so "0" never appears. Outside Countdown the value
            // is -1 and the text is empty.
            int cd = phase == ChallengePhase.Countdown
                ? Mathf.Max(1, Mathf.CeilToInt(_mode.CountdownRemaining))
                : -1;
            if (cd != _lastCountdown)
            {
                _lastCountdown = cd;
                _countdown.text = cd > 0 ? cd.ToString() : string.Empty;
            }

            // The hint text is rewritten only when the phase changes, not every frame.
            if (phase == _lastPhase) return;
            _lastPhase = phase;
            _hint.text = phase == ChallengePhase.Waiting
                ? (_mode.Spec.Waves != null ? "GET READY" : "CLICK TO BEGIN")
                : string.Empty;
        }

        private void RefreshProgress()
        {
            ChallengeSpec spec = _mode.Spec;
            string text = null;

            ChallengePhase phase = _mode.Phase;
            // While running or ended in wave mode, the goal text is used (or "WAVE n" with n at
            // least 1) and " k left" is added during fighting. For example, wave 2 with no goal
            // text and 5 enemies remaining reads "WAVE 2   5 left".
            if (phase == ChallengePhase.Running || phase == ChallengePhase.Ended)
            {
                ChallengeObjective goal = spec.PrimaryGoal;
                text = goal != null ? goal.ProgressText(_mode.Run) : null;
                if (_mode.Waves is { } waves)
                {
                    var remaining = waves.RemainingInWave;
                    text = (text ?? "WAVE " + Mathf.Max(1, waves.Wave)) +
                           (waves.Phase == WavePhase.Fighting
                               ? "   " + remaining + " left"
                               : string.Empty);
                }
                else if (text == null)
                {
                    // With no goal text and no waves, the display falls back to the live value
                    // formatted against the definition.
                    text = ChallengeStars.Format(spec.Definition, _mode.LiveValue);
                }
            }
            else
            {
                // Before the run starts, only the primary goal's text is shown, or nothing if
                // there is no goal.
                ChallengeObjective goal = spec.PrimaryGoal;
                text = goal != null ? goal.ProgressText(_mode.Run) : string.Empty;
            }

            // String equality compares contents, so an identical rebuilt string does not trigger a
            // repaint.
            if (text == _lastProgress) return;
            _lastProgress = text;
            _progress.text = text ?? string.Empty;
        }

        private void RefreshTimer()
        {
            float limit = _mode.TimerSeconds;
            // A limit is shown as is; otherwise the run's elapsed time
            // counts up, and reads zero before the run starts.
            var running = _mode.Phase == ChallengePhase.Running;
            // A non-negative TimerSeconds is shown directly. Otherwise the elapsed time is shown
            // while running or ended, and 0 in every other phase.
            var seconds = limit >= 0f
                ? limit
                : running || _mode.Phase == ChallengePhase.Ended
                    ? _mode.Run.Elapsed
                    : 0f;

            // Repaints happen only when the tenth-of-a-second bucket changes, at most ten times a
            // second. For example, 12.37s falls in bucket 123.
            var tenths = Mathf.FloorToInt(seconds * 10f);
            if (tenths == _lastTimerTenths) return;
            _lastTimerTenths = tenths;

            _sb.Clear();
            // The "0.0" format rounds to one decimal, so 12.37 displays as "12.4s".
            _sb.Append(seconds.ToString("0.0")).Append('s');
            _timer.text = _sb.ToString();
            // The timer turns red only while running with a limit under five seconds; otherwise it
            // uses the theme's text color.
            _timer.color = limit >= 0f && limit < 5f && running
                ? new Color(1f, 0.35f, 0.30f, 1f)
                : _s.textColor;
        }

        private void RefreshStars()
        {
            // The first `stars` images light up. For example, 2 lights stars 0 and 1 and leaves
            // star 2 dim. Values of 3 or more light all three, and 0 or less light none.
            var stars = _mode.LiveStars;
            if (stars == _lastStars) return;
            _lastStars = stars;
            for (var i = 0; i < 3; i++)
                _stars[i].color = i < stars ? StarOn : StarOff;
        }

        private void RefreshHealth()
        {
            if (_mode.Spec.Waves == null) return;
            var health = _mode.Health;
            // The health object's Version number is compared instead of its fields, so the bar
            // repaints only when that number changes.
            if (health.Version == _lastHealthVersion) return;
            _lastHealthVersion = health.Version;

            var fraction = health.Fraction;
            _healthFill.rectTransform.anchorMax = new Vector2(fraction, 1f);
            // InverseLerp clamps, so a fraction of 0.25 or less is fully red, 0.7 or more is fully
            // green, and 0.475 sits halfway between.
            _healthFill.color = Color.Lerp(HealthLow, HealthHigh,
                Mathf.InverseLerp(0.25f, 0.7f, fraction));
            _sb.Clear();
            // Rounding up means any positive remainder, for example 0.3, shows as "HP 1"; only 0
            // or less reads 0.
            _sb.Append("HP ").Append(Mathf.CeilToInt(health.Current));
            _healthText.text = _sb.ToString();
        }
    }
}
