using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The in-run menu behind Esc: resume, restart, settings and the way out. It pauses the run
    /// while open; a realtime mode keeps running underneath and is left through the mode itself.
    /// </summary>
    public sealed class PauseMenu : MonoBehaviour
    {
        private const float ButtonW = 464f;
        private const float ButtonH = 60f;
        private const float ButtonGap = 14f;
        private const float ButtonsTop = 196f;

        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(96);

        private GameContext _context;
        private ModeManager _modes;
        private HudSettings _s;
        private RectTransform _root;
        private RectTransform _card;
        private UiReveal _reveal;
        private Text _tag, _title, _stats;
        private Button _resume, _restart, _settings, _leave;
        private Text _leaveLabel;
        private RectTransform _hint;
        private bool _open;
        private bool _inSettings;

        public static PauseMenu Current { get; private set; }

        public bool IsOpen => _open;

        public static PauseMenu Create(RectTransform parent, GameContext context, ModeManager modes,
                                       HudSettings settings)
        {
            var rect = UiFactory.Rect("PauseMenu", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var menu = rect.gameObject.AddComponent<PauseMenu>();
            menu.Build(context, modes, settings);
            return menu;
        }

        private void Build(GameContext context, ModeManager modes, HudSettings s)
        {
            Current = this;
            _context = context;
            _modes = modes;
            _s = s;

            _root = UiKit.Rect("Root", transform);
            UiFactory.Stretch(_root, 0, 0, 0, 0);

            // Raycasts on, so nothing of the HUD or the world takes a click while paused.
            var dim = UiKit.Fill(_root, new Color(0.010f, 0.012f, 0.020f, 0.80f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0, 0, 0, 0);
            dim.raycastTarget = true;
            var vig = UiKit.Sprite(_root, UiTheme.Vignette, UiTheme.WithAlpha(Color.black, 0.6f), "Vignette");
            UiFactory.Stretch(vig.rectTransform, -200, -200, -200, -200);

            var card = UiKit.Panel(_root, UiTheme.PanelSolid, 18f, "Card");
            _card = card.rectTransform;
            UiFactory.Place(_card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(560f, 620f));
            UiKit.Stroke(_card, UiTheme.StrokeStrong, 18f, "Stroke");

            UiKit.TopLeft(UiKit.Fill(_card, s.accent, "Bar").rectTransform, 48, 44, 36, 4);
            _tag = UiKit.Text(_card, string.Empty, 14, UiFont.Black, s.accent, TextAnchor.MiddleLeft, 30f, "Tag");
            UiKit.TopLeft(_tag.rectTransform, 96, 35, 420, 22);
            UiKit.FitLine(_tag, 9);

            _title = UiKit.Text(_card, "PAUSED", 64, UiFont.BlackItalic, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Title");
            UiKit.TopLeft(_title.rectTransform, 46, 66, 468, 76);
            UiKit.FitLine(_title, 32);

            _stats = UiKit.Text(_card, string.Empty, 14, UiFont.Bold, s.dimTextColor, TextAnchor.UpperLeft, 8f, "Stats");
            UiKit.TopLeft(_stats.rectTransform, 48, 148, 464, 22);
            UiKit.FitLine(_stats, 9);

            _resume = UiKit.Button(_card, "RESUME", ButtonStyle.Primary, new Vector2(ButtonW, ButtonH), Close, 20, "Resume");
            _restart = UiKit.Button(_card, "RESTART", ButtonStyle.Secondary, new Vector2(ButtonW, ButtonH), Restart, 18, "Restart");
            _settings = UiKit.Button(_card, "SETTINGS", ButtonStyle.Secondary, new Vector2(ButtonW, ButtonH), OpenSettings, 18, "Settings");
            _leave = UiKit.Button(_card, "MAIN MENU", ButtonStyle.Ghost, new Vector2(ButtonW, ButtonH), Leave, 18, "Leave");
            // The visible label belongs to UiButtonFx, not the Button.
            _leaveLabel = _leave.GetComponent<UiButtonFx>().label;

            // ESC closes the page as well: the same key that opened it.
            _hint = UiKit.Rect("Hint", _card);
            var cap = UiKit.KeyCap(_hint, "ESC", 24f);
            UiFactory.Place(cap, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, cap.sizeDelta);
            var hintLabel = UiKit.Text(_hint, "RESUME", 13, UiFont.Bold, UiTheme.TextMute, TextAnchor.MiddleLeft, 14f, "Label");
            UiFactory.Place(hintLabel.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(cap.sizeDelta.x + 10f, 0f), new Vector2(200f, 24f));

            _reveal = UiReveal.On(_root, Vector2.zero, 0.98f);
            _reveal.SetInstant(false);
            // Hidden until Esc asks for it.
            _root.gameObject.SetActive(false);

            // Static event: removed again in OnDestroy so it never reaches a destroyed menu.
            GameEvents.PauseRequested += OnPauseRequested;
            _modes.Restarted += OnRestarted;
        }

        private void OnDestroy()
        {
            GameEvents.PauseRequested -= OnPauseRequested;
            if (_modes != null) _modes.Restarted -= OnRestarted;
            if (Current == this) Current = null;
        }

        private void OnPauseRequested()
        {
            // With the settings overlay up, Esc means Back there; closing it brings this page back.
            if (_inSettings)
            {
                if (FrontEnd.OverlayOpen && FrontEnd.Current != null) FrontEnd.Current.Back();
                return;
            }
            // Nothing changes under a fade, such as the one out to the menu.
            if (GameFlow.IsTransitioning) return;
            if (_open)
            {
                Close();
                return;
            }
            // Only a live run pauses: not during the end beat or the results.
            if (GameFlow.State != FlowState.InGame || !_modes.HasMode || _modes.InEndBeat) return;
            Open();
        }

        private void OnRestarted()
        {
            // A restart from anywhere leaves the run playing, so the page goes with it.
            if (_open) Close();
        }

        private void Open()
        {
            _open = true;
            _modes.SetPaused(true);
            Refresh();

            transform.SetAsLastSibling();
            _root.gameObject.SetActive(true);
            _reveal.SetInstant(false);
            _reveal.Show(0f, 0.18f);
            // The cursor is freed for the buttons, and a click must not grab it back.
            CursorLock.Unlock();
            SetClickToLock(false);
            UiAudio.Play(UiSound.Whoosh);
            FrontEnd.Focus(_resume);
        }

        /// <summary>Resumes the run: the page goes, the clock runs and the cursor is captured again.</summary>
        public void Close()
        {
            if (!_open) return;
            _open = false;
            _inSettings = false;
            _reveal.SetInstant(false);
            _root.gameObject.SetActive(false);
            _modes.SetPaused(false);
            SetClickToLock(true);
            CursorLock.Lock();
            UiAudio.Play(UiSound.Back);
        }

        private void Restart()
        {
            Close();
            GameFlow.Retry();
        }

        private void OpenSettings()
        {
            if (!_open || !FrontEnd.OpenSettingsOverlay(OnSettingsClosed)) return;
            // The overlay draws on the app canvas; this page steps aside until it closes.
            _inSettings = true;
            _reveal.SetInstant(false);
            _root.gameObject.SetActive(false);
        }

        private void OnSettingsClosed()
        {
            _inSettings = false;
            if (!_open) return;
            // Back on the page the overlay was opened from; the run is still paused.
            _root.gameObject.SetActive(true);
            _reveal.Show(0f, 0.18f);
            CursorLock.Unlock();
            FrontEnd.Focus(_resume);
        }

        private void Leave()
        {
            var realtime = _modes.HasMode ? _modes.CurrentMode as IRealtimeMode : null;
            if (realtime != null)
            {
                // A match runs on without this player; the mode takes the session down itself.
                _open = false;
                _root.gameObject.SetActive(false);
                _modes.SetPaused(false);
                realtime.Leave();
                return;
            }
            // The run stays paused under the fade; the world's teardown restores the clock.
            if (GameFlow.ReturnToMenu()) _reveal.Hide(0.2f);
        }

        private void Refresh()
        {
            var mode = _modes.HasMode ? _modes.CurrentMode : null;
            bool realtime = mode is IRealtimeMode;

            _sb.Clear();
            if (mode != null) _sb.Append(mode.DisplayName.ToUpperInvariant());
            if (_context != null && _context.ArenaDefinition != null)
            {
                if (_sb.Length > 0) _sb.Append("  ·  ");
                _sb.Append(_context.ArenaDefinition.displayName.ToUpperInvariant());
            }
            _tag.text = _sb.ToString();
            // A match is not stopped by this page, so it does not claim to be a pause.
            _title.text = realtime ? "MATCH MENU" : "PAUSED";

            var stats = _modes.Stats;
            _sb.Clear();
            if (realtime) _sb.Append("THE MATCH KEEPS RUNNING");
            else
            {
                int seconds = Mathf.FloorToInt(stats.Elapsed(_modes.Now));
                _sb.Append("KILLS ").Append(stats.Kills)
                   .Append("   HEADSHOTS ").Append(Mathf.RoundToInt(stats.HeadshotPercent)).Append('%')
                   .Append("   ACCURACY ").Append(Mathf.RoundToInt(stats.AccuracyPercent)).Append('%')
                   .Append("   TIME ").Append(seconds / 60).Append(':').Append((seconds % 60).ToString("00"));
            }
            _stats.text = _sb.ToString();

            // A match has no restart, and its way out is the mode's own (leave or close the lobby).
            _restart.gameObject.SetActive(!realtime);
            _leaveLabel.text = realtime ? ((IRealtimeMode)mode).LeaveLabel : "MAIN MENU";

            float y = ButtonsTop;
            y = PlaceButton(_resume, y);
            y = PlaceButton(_restart, y);
            y = PlaceButton(_settings, y);
            y = PlaceButton(_leave, y);
            UiKit.TopLeft(_hint, 48f, y + 12f, 300f, 24f);
            _card.sizeDelta = new Vector2(560f, y + 72f);
        }

        private static float PlaceButton(Button button, float y)
        {
            // Hidden buttons take no row, so the stack closes up.
            if (!button.gameObject.activeSelf) return y;
            UiKit.TopLeft((RectTransform)button.transform, 48f, y, ButtonW, ButtonH);
            return y + ButtonH + ButtonGap;
        }

        private void SetClickToLock(bool allow)
        {
            if (_context != null && _context.Player != null && _context.Player.Input != null)
                _context.Player.Input.AllowClickToLock = allow;
        }
    }
}
