using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The run's live numbers: a top-left panel with the mode, the score and HS%, accuracy, KPM
    /// and TTK (those four switched by <see cref="UiPrefs.ShowStatsPanel"/>), and the countdown of a mode that has
    /// one at top centre. Challenges and net matches draw their own HUD instead.
    /// </summary>
    public sealed class StatsHud : MonoBehaviour
    {
        private static readonly string[] Captions = { "HS%", "ACC", "KPM", "TTK" };
        private static readonly Color TimerLow = new Color(1f, 0.35f, 0.30f, 1f);

        /// <summary>KPM drifts with the clock, so the cells also repaint this often without a new event.</summary>
        private const float Tick = 0.5f;
        private const float CellW = 75f;

        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(32);
        private readonly Text[] _cells = new Text[4];

        private ModeManager _modes;
        private HudSettings _s;
        private GameObject _root;
        private GameObject _cellsRoot;
        private Text _mode;
        private Text _score;
        private Text _timer;

        /// <summary>
        /// Last-drawn values; -1 (and null) never match a real reading, so the next refresh
        /// repaints.
        /// </summary>
        private int _lastVersion = -1;
        private int _lastTimerTenths = -1;
        private IGameMode _lastMode;
        private float _nextTick;

        public static StatsHud Create(RectTransform parent, ModeManager modes, HudSettings settings)
        {
            var rect = UiFactory.Rect("StatsHud", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var hud = rect.gameObject.AddComponent<StatsHud>();
            hud.Build(modes, settings);
            return hud;
        }

        private void Build(ModeManager modes, HudSettings s)
        {
            _modes = modes;
            _s = s;

            var root = UiKit.Rect("Root", transform);
            UiFactory.Stretch(root, 0, 0, 0, 0);
            _root = root.gameObject;

            // Below the top-left slot of the FPS counter.
            var panel = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 14f, "Panel");
            UiFactory.Place(panel.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(28f, -44f), new Vector2(336f, 136f));
            UiKit.Stroke(panel.rectTransform, UiTheme.Stroke, 14f, "Stroke");
            var p = panel.rectTransform;

            _mode = UiKit.Text(p, string.Empty, 11, UiFont.Black, s.dimTextColor, TextAnchor.MiddleLeft, 24f, "Mode");
            UiKit.TopLeft(_mode.rectTransform, 18f, 10f, 300f, 18f);
            UiKit.FitLine(_mode, 8);

            _score = UiKit.Text(p, string.Empty, 16, UiFont.Black, s.accent, TextAnchor.MiddleLeft, 8f, "Score");
            UiKit.TopLeft(_score.rectTransform, 18f, 30f, 300f, 22f);
            UiKit.FitLine(_score, 10);

            // The divider and the four cells are what the stats panel setting switches.
            var cells = UiKit.Rect("Cells", p);
            UiFactory.Stretch(cells, 0, 0, 0, 0);
            _cellsRoot = cells.gameObject;
            UiKit.TopLeft(UiKit.Divider(cells, 300f, UiTheme.Stroke).rectTransform, 18f, 60f, 300f, 1f);

            for (int i = 0; i < _cells.Length; i++)
            {
                float x = 18f + i * CellW;
                _cells[i] = UiKit.Text(cells, string.Empty, 24, UiFont.Black, s.textColor, TextAnchor.MiddleLeft, 0f, "Value" + i);
                UiKit.TopLeft(_cells[i].rectTransform, x, 68f, CellW - 6f, 32f);
                UiKit.FitLine(_cells[i], 12);
                var caption = UiKit.Text(cells, Captions[i], 10, UiFont.Black, s.dimTextColor, TextAnchor.MiddleLeft, 22f, "Caption" + i);
                UiKit.TopLeft(caption.rectTransform, x, 104f, CellW - 6f, 16f);
            }

            _timer = UiKit.Text(root, string.Empty, 40, UiFont.Black, s.textColor, TextAnchor.MiddleCenter, 4f, "Timer");
            UiFactory.Place(_timer.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -28f), new Vector2(300f, 52f));
            _timer.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.6f);

            // A restart invalidates every cache. Unsubscribed in OnDestroy.
            _modes.Restarted += ForceRefresh;
            // Stays hidden until LateUpdate finds a mode this HUD serves.
            _root.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_modes != null) _modes.Restarted -= ForceRefresh;
        }

        private void ForceRefresh()
        {
            _lastVersion = _lastTimerTenths = -1;
            _lastMode = null;
        }

        private void LateUpdate()
        {
            var mode = _modes.HasMode ? _modes.CurrentMode : null;
            // Up through the end beat, gone once the results take over.
            bool active = mode != null && !(mode is ChallengeMode) && !(mode is IRealtimeMode)
                          && (!_modes.SessionEnded || _modes.InEndBeat);
            if (_root.activeSelf != active)
            {
                _root.SetActive(active);
                ForceRefresh();
            }
            if (!active) return;

            bool panel = UiPrefs.ShowStatsPanel;
            if (_cellsRoot.activeSelf != panel)
            {
                _cellsRoot.SetActive(panel);
                ForceRefresh();
            }
            RefreshPanel(mode);
            RefreshTimer(mode);
        }

        private void RefreshPanel(IGameMode mode)
        {
            var stats = _modes.Stats;
            float now = Time.unscaledTime;
            if (stats.Version == _lastVersion && mode == _lastMode && now < _nextTick) return;
            _lastVersion = stats.Version;
            _nextTick = now + Tick;

            if (mode != _lastMode)
            {
                _lastMode = mode;
                _mode.text = mode.DisplayName.ToUpperInvariant();
            }

            // An unscored mode (free practice) counts kills; the others show their own score.
            _sb.Clear();
            if (mode.IsScored) _sb.Append(mode.ScoreLabel).Append("  ").Append(mode.FormatScore(mode.ComputeScore(stats)));
            else _sb.Append("KILLS  ").Append(stats.Kills);
            _score.text = _sb.ToString();

            // Rates read as a dash until there is something to divide.
            _cells[0].text = stats.Kills > 0 ? Mathf.RoundToInt(stats.HeadshotPercent) + "%" : "—";
            _cells[1].text = stats.Shots > 0 ? Mathf.RoundToInt(stats.AccuracyPercent) + "%" : "—";
            float kpm = stats.KillsPerMinute(_modes.Now);
            _cells[2].text = kpm > 0f ? kpm.ToString("0.0") : "—";
            _cells[3].text = stats.Kills > 0 ? stats.AverageTimeToKill.ToString("0.00") + "s" : "—";
        }

        private void RefreshTimer(IGameMode mode)
        {
            float seconds = mode.TimerSeconds;
            // A negative limit means the mode has no countdown: -1 clears the text once.
            int tenths = seconds >= 0f ? Mathf.FloorToInt(seconds * 10f) : -1;
            if (tenths == _lastTimerTenths) return;
            _lastTimerTenths = tenths;

            if (tenths < 0) { _timer.text = string.Empty; return; }
            _sb.Clear();
            _sb.Append(seconds.ToString("0.0")).Append('s');
            _timer.text = _sb.ToString();
            // Red for the last five seconds of a running clock.
            _timer.color = seconds < 5f && _modes.Stats.ClockRunning ? TimerLow : _s.textColor;
        }
    }
}
