/*
 * Builds a full-screen results slate once, hidden, and listens to the mode manager's
 * SessionFinished and Restarted events. OnFinished drops empty results, realtime matches and
 * challenges that carry an outcome, and Show handles everything else. Show fills the card from the
 * SessionResult: tag, gradient title, subtitle, score, best line and four tiles. It also passes
 * the stats service's last session to a RunDetailsPanel beside the card, frees the cursor and
 * blocks click-to-lock. Hide, on restart, undoes the cursor change only if Show ran. The
 * _challenge flag set in Show decides the button layout and which menu page OnMenu routes to.
 */
using System.Text;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using HeadPoper.Stats;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The result slate of a finished run (timed, one shot, waves, defense): the verdict, the score
    /// against the best, the headline numbers and the full report beside them, then retry, change
    /// loadout or back to the menu. Challenges with an outcome and net matches have their own views.
    /// </summary>
    public sealed class ResultsScreen : MonoBehaviour
    {
        /// <summary>
        /// Width of the report panel. The 458 centre used in Build is tied to it, so its left edge
        /// sits 16 units right of the card's right edge at 207.
        /// </summary>
        private const float DetailsW = 470f;
        /// <summary>
        /// Four tiles of 190 with three gaps of 14 span 4·190 + 3·14 = 802, inside the card's
        /// 840-wide content column.
        /// </summary>
        private const float TileW = 190f;
        private const float TileGap = 14f;

        /// <summary>
        /// Index order matches _tiles and the order in which Show writes them: kills, headshot
        /// kills, accuracy, time.
        /// </summary>
        private static readonly string[] TileCaptions = { "KILLS", "HEADSHOT KILLS", "ACCURACY", "TIME" };

        /// <summary>
        /// Shared builder for the tag and best lines; it is cleared before each use.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(96);
        private readonly Text[] _tiles = new Text[4];

        private GameContext _context;
        private ModeManager _modes;
        private HudSettings _s;

        private RectTransform _root;
        private UiReveal _reveal;
        private RectTransform _card;
        private RunDetailsPanel _details;
        private Text _tag, _title, _subtitle, _scoreLabel, _score, _best;
        private UiGradient _gradient;
        private Button _retry, _loadout, _menu;
        private Text _menuLabel;
        /// <summary>
        /// Set on every Show and read later by OnMenu, so the Menu button routes by the run that
        /// was last shown.
        /// </summary>
        private bool _challenge;
        /// <summary>
        /// True only between Show and Hide, so a Restarted event with no slate up changes nothing.
        /// </summary>
        private bool _showing;

        public static ResultsScreen Create(RectTransform parent, GameContext context, ModeManager modes,
                                           HudSettings settings)
        {
            var rect = UiFactory.Rect("Results", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var view = rect.gameObject.AddComponent<ResultsScreen>();
            view.Build(context, modes, settings);
            return view;
        }

        private void Build(GameContext context, ModeManager modes, HudSettings s)
        {
            _context = context;
            _modes = modes;
            _s = s;

            _root = UiKit.Rect("Root", transform);
            UiFactory.Stretch(_root, 0, 0, 0, 0);

            // A raycast target on the full-screen dim stops clicks from reaching the HUD behind.
            var dim = UiKit.Fill(_root, new Color(0.03f, 0.035f, 0.05f, 0.96f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0, 0, 0, 0);
            dim.raycastTarget = true;
            var vig = UiKit.Sprite(_root, UiTheme.Vignette, UiTheme.WithAlpha(Color.black, 0.7f), "Vignette");
            UiFactory.Stretch(vig.rectTransform, -200, -200, -200, -200);
            var glow = UiKit.Sprite(_root, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.12f), "Glow");
            UiFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 200f), new Vector2(1500f, 700f));
            // The reveal is created before the card so it wraps the whole root; Show resets it and
            // then plays it in.
            _reveal = UiReveal.On(_root, Vector2.zero, 1f);

            // Same pairing as the challenge results: the card -693..207 and the report 223..693,
            // centred together; the card moves back to the middle when there is no report.
            var card = UiKit.Panel(_root, UiTheme.Panel, 18, "Card");
            UiKit.Stroke(card.rectTransform, UiTheme.Stroke, 18, "Stroke");
            _card = card.rectTransform;
            UiFactory.Place(_card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-243f, 0f), new Vector2(900f, 780f));

            _details = new RunDetailsPanel(_root, new Vector2(DetailsW, 780f));
            UiFactory.Place(_details.Root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(458f, 0f), new Vector2(DetailsW, 780f));

            var t = _card;
            var top = new Vector2(0.5f, 1f);
            _tag = UiKit.Text(t, string.Empty, 16, UiFont.Black, s.accent, TextAnchor.MiddleCenter, 36f, "Tag");
            UiFactory.Place(_tag.rectTransform, top, top, new Vector2(0f, -48f), new Vector2(840f, 24f));
            UiKit.FitLine(_tag, 10);

            _title = UiKit.Text(t, string.Empty, 80, UiFont.BlackItalic, Color.white, TextAnchor.MiddleCenter, 2f, "Title");
            UiFactory.Place(_title.rectTransform, top, top, new Vector2(0f, -80f), new Vector2(840f, 96f));
            UiKit.FitLine(_title, 36);
            _gradient = _title.gameObject.AddComponent<UiGradient>();

            _subtitle = UiKit.Text(t, string.Empty, 20, UiFont.Bold, s.dimTextColor, TextAnchor.MiddleCenter, 10f, "Subtitle");
            UiFactory.Place(_subtitle.rectTransform, top, top, new Vector2(0f, -180f), new Vector2(840f, 30f));
            UiKit.FitLine(_subtitle, 12);

            _scoreLabel = UiKit.Text(t, string.Empty, 16, UiFont.Black, s.dimTextColor, TextAnchor.MiddleCenter, 30f, "ScoreLabel");
            UiFactory.Place(_scoreLabel.rectTransform, top, top, new Vector2(0f, -240f), new Vector2(840f, 24f));
            UiKit.FitLine(_scoreLabel, 10);

            _score = UiKit.Text(t, string.Empty, 132, UiFont.Black, s.textColor, TextAnchor.MiddleCenter, 0f, "Score");
            UiFactory.Place(_score.rectTransform, top, top, new Vector2(0f, -266f), new Vector2(840f, 150f));
            UiKit.FitLine(_score, 48);
            _score.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.5f);

            _best = UiKit.Text(t, string.Empty, 24, UiFont.Black, s.dimTextColor, TextAnchor.MiddleCenter, 12f, "Best");
            UiFactory.Place(_best.rectTransform, top, top, new Vector2(0f, -420f), new Vector2(840f, 34f));
            UiKit.FitLine(_best, 13);

            // Four headline numbers; the report beside the card carries the rest.
            float x0 = -1.5f * (TileW + TileGap);
            for (int i = 0; i < _tiles.Length; i++)
            {
                var tile = UiKit.Panel(t, UiTheme.PanelRaised, 12f, "Stat" + i);
                UiFactory.Place(tile.rectTransform, top, top, new Vector2(x0 + i * (TileW + TileGap), -480f),
                    new Vector2(TileW, 108f));
                _tiles[i] = UiKit.Text(tile.rectTransform, string.Empty, 40, UiFont.Black, s.textColor,
                    TextAnchor.MiddleCenter, 0f, "Value");
                // Inside the 108-high tile the value takes 16..66 from the top and the caption
                // takes 70..88.
                UiKit.TopLeft(_tiles[i].rectTransform, 10f, 16f, TileW - 20f, 50f);
                UiKit.FitLine(_tiles[i], 20);
                var caption = UiKit.Text(tile.rectTransform, TileCaptions[i], 11, UiFont.Black, s.dimTextColor,
                    TextAnchor.MiddleCenter, 16f, "Caption");
                UiKit.TopLeft(caption.rectTransform, 10f, 70f, TileW - 20f, 18f);
                UiKit.FitLine(caption, 8);
            }

            // Buttons are anchored to the card's bottom centre and sit 56 up. This default layout
            // places Retry, Loadout and Menu at -260, 0 and 260, so 240, 260 and 240 wide they
            // leave 10 units between each.
            var actions = new Vector2(0.5f, 0f);
            _retry = UiKit.Button(t, "Retry", ButtonStyle.Primary, new Vector2(240f, 56f),
                () => GameFlow.Retry(), 19, "Retry");
            UiFactory.Place((RectTransform)_retry.transform, actions, actions, new Vector2(-260f, 56f), new Vector2(240f, 56f));

            _loadout = UiKit.Button(t, "Change Loadout", ButtonStyle.Secondary, new Vector2(260f, 56f),
                OnLoadout, 17, "Loadout");
            UiFactory.Place((RectTransform)_loadout.transform, actions, actions, new Vector2(0f, 56f), new Vector2(260f, 56f));

            _menu = UiKit.Button(t, "Main Menu", ButtonStyle.Secondary, new Vector2(240f, 56f),
                OnMenu, 17, "Menu");
            UiFactory.Place((RectTransform)_menu.transform, actions, actions, new Vector2(260f, 56f), new Vector2(240f, 56f));
            // Kept so Show can relabel the button CHALLENGES or MAIN MENU without looking it up
            // again.
            _menuLabel = _menu.GetComponent<UiButtonFx>().label;

            // Hidden until a run of one of these modes finishes; both handlers come off in
            // OnDestroy.
            _root.gameObject.SetActive(false);
            // Subscribed last, after every element the handlers touch has been built.
            _modes.SessionFinished += OnFinished;
            _modes.Restarted += Hide;
        }

        private void OnDestroy()
        {
            // A component destroyed before Build ran has no manager and nothing to unsubscribe.
            if (_modes == null) return;
            _modes.SessionFinished -= OnFinished;
            _modes.Restarted -= Hide;
        }

        private void Hide()
        {
            // Restarted fires whether or not the slate is up; only an open slate hands
            // click-to-lock back.
            if (!_showing) return;
            _showing = false;
            _root.gameObject.SetActive(false);
            // The player or its input may already be gone, so each link is checked before
            // click-to-lock is restored.
            if (_context.Player != null && _context.Player.Input != null)
                _context.Player.Input.AllowClickToLock = true;
        }

        private void OnFinished(SessionResult result)
        {
            // A result without a mode has nothing to title or score, so no slate is shown.
            if (result == null || result.Mode == null) return;
            // A net match has its standings card, and a challenge with an outcome its own results.
            if (result.Mode is IRealtimeMode) return;
            // A challenge with no outcome falls through and is shown here, with _challenge then
            // set in Show.
            if (result.Mode is ChallengeMode cm && cm.Outcome != null) return;
            Show(result);
        }

        private void Show(SessionResult r)
        {
            var mode = r.Mode;
            var stats = r.Stats;
            _challenge = mode is ChallengeMode;

            // Reads like "MODE  ·  ARENA", or the mode name alone when the context has no arena.
            _sb.Clear().Append(mode.DisplayName.ToUpperInvariant());
            if (_context.ArenaDefinition != null)
                _sb.Append("  ·  ").Append(_context.ArenaDefinition.displayName.ToUpperInvariant());
            _tag.text = _sb.ToString();

            _title.text = mode.ResultsTitle;
            // A new best turns the headline gold.
            Color tone = r.NewBest ? UiTheme.Gold : UiTheme.AccentBright;
            // The first colour is the tone moved 60% of the way to white, so the gradient runs
            // from a pale tint into gold or the bright accent.
            _gradient.Set(Color.Lerp(tone, Color.white, 0.6f), tone, false);

            // The end beat's line where it says more than the title: defense's wave and cores.
            string line = mode is GameModeBase gm ? gm.DescribeEnd().Subtitle : null;
            // Left blank when the end beat has no line or only repeats the title.
            _subtitle.text = line != null && line != mode.ResultsTitle ? line : string.Empty;

            _scoreLabel.text = mode.ScoreLabel;
            // Each mode formats its own score, and the best line below uses the same formatter so
            // both read alike.
            _score.text = mode.FormatScore(r.Score);
            _score.color = r.NewBest ? UiTheme.Gold : _s.textColor;

            _sb.Clear();
            // Four outcomes: a new best over an earlier one gives "NEW BEST!   PREVIOUS x", a
            // first best gives "NEW BEST!", an older best gives "BEST x", and no best at all
            // leaves the line empty.
            if (r.NewBest)
            {
                _sb.Append("NEW BEST!");
                if (r.PreviousBest > 0) _sb.Append("   PREVIOUS ").Append(mode.FormatScore(r.PreviousBest));
            }
            else if (r.PreviousBest > 0) _sb.Append("BEST ").Append(mode.FormatScore(r.PreviousBest));
            _best.text = _sb.ToString();
            _best.color = r.NewBest ? UiTheme.Good : _s.dimTextColor;

            // Whole seconds, floored: 125.9 becomes 125 and the tile reads "2:05".
            int seconds = Mathf.FloorToInt(r.Elapsed);
            _tiles[0].text = UiKit.Thousands(stats.Kills);
            _tiles[1].text = stats.HeadshotKills + "  ·  " + Mathf.RoundToInt(stats.HeadshotPercent) + "%";
            _tiles[2].text = Mathf.RoundToInt(stats.AccuracyPercent) + "%";
            _tiles[3].text = (seconds / 60) + ":" + (seconds % 60).ToString("00");

            // The full report sits beside the card; without one the card takes the middle.
            var d = StatsService.Current;
            // Show hides the panel and returns false when there is no stats service or no last
            // session.
            bool report = _details.Show(d != null ? d.LastSession : null);
            // The card sits at -243 only while the report is up; otherwise it moves back to the
            // centre.
            _card.anchoredPosition = new Vector2(report ? -243f : 0f, 0f);

            // A challenge's loadout is its own, and its way back is the challenge list.
            _loadout.gameObject.SetActive(!_challenge);
            ((RectTransform)_retry.transform).anchoredPosition = new Vector2(_challenge ? -140f : -260f, 56f);
            ((RectTransform)_menu.transform).anchoredPosition = new Vector2(_challenge ? 140f : 260f, 56f);
            // The label follows the route OnMenu will take.
            _menuLabel.text = _challenge ? "CHALLENGES" : "MAIN MENU";

            // Set before the cursor changes so that a later Restarted goes through Hide and gives
            // click-to-lock back.
            _showing = true;
            _root.gameObject.SetActive(true);
            _reveal.SetInstant(false);
            _reveal.Show(0f, 0.3f);
            // The cursor is freed and click-to-lock turned off so that clicking a button does not
            // capture the cursor again.
            CursorLock.Unlock();
            if (_context.Player != null && _context.Player.Input != null)
                _context.Player.Input.AllowClickToLock = false;
            FrontEnd.Focus(_retry);
        }

        private void OnLoadout()
        {
            // The menu opens on the loadout of the run just played, ready to change and go again.
            FrontEnd.RouteNextMenu(MenuRoute.Loadout);
            // The route is set first, so it is already recorded when ReturnToMenu starts the way
            // back.
            GameFlow.ReturnToMenu();
        }

        private void OnMenu()
        {
            // A run that is not a challenge sets no route and goes back to the main menu as usual.
            if (_challenge) FrontEnd.RouteNextMenu(MenuRoute.Challenges);
            GameFlow.ReturnToMenu();
        }
    }
}
