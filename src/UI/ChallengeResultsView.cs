/*
 * Builds a full-screen challenge result overlay once, hidden, and listens to the mode manager: a
 * finished session from its own ChallengeMode that carries an outcome opens it, and a restart
 * closes it. Show fills every text line from the outcome, places the run details panel beside the
 * card and resolves the next challenge. It also unlocks the cursor and turns off click-to-lock.
 * Update then animates the stars from the earned and previous counts and the time Show ran. Hide
 * reverses the input change. Retry and Menu go straight to GameFlow, while Next checks the unlock
 * state again before starting a session.
 */
using System;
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
    /// The story-challenge result screen. Newly earned stars land one at a time
    /// with a pop; stars earned in earlier runs light up without it, and unearned
    /// ones stay dark. The target value and a line naming a fresh best are shown.
    /// Next progresses to the following challenge.
    /// </summary>
    public sealed class ChallengeResultsView : MonoBehaviour
    {
        /// <summary>
        /// Index 1 is the larger center star; Update reads and writes these by index alongside the
        /// earned and previous counts.
        /// </summary>
        private readonly Image[] _stars = new Image[3];
        /// <summary>
        /// Reused for every composed line in Show and cleared before each one, so showing results
        /// builds no new builders.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(160);

        private static readonly Color StarOn = new Color(1f, 0.82f, 0.2f, 1f);
        private static readonly Color StarOff = new Color(0.25f, 0.28f, 0.34f, 1f);
        private static readonly Color Fail = new Color(1f, 0.38f, 0.32f, 1f);
        private static readonly Color Good = new Color(0.55f, 0.9f, 0.45f, 1f);
        /// <summary>
        /// Seconds between the start times of successive newly earned stars.
        /// </summary>
        private const float StarDelay = 0.45f;
        /// <summary>
        /// Shared by the details panel's construction size and its placement, so the two stay the
        /// same width.
        /// </summary>
        private const float DetailsW = 470f;
        /// <summary>
        /// Seconds each newly earned star takes to grow from zero to full size.
        /// </summary>
        private const float StarPop = 0.35f;

        // -- state ------------------------------------------------------------
        private ModeManager _modes;
        private ChallengeMode _mode;
        private GameContext _context;
        private HudSettings _s;

        private GameObject _root;
        private Text _title, _name, _reason, _value, _best, _targets, _stats, _rewards, _nextLabel, _nextNote;
        private Button _next;
        private RunDetailsPanel _details;
        private RectTransform _card;

        /// <summary>
        /// Set by Show and RefreshNext, then read by Update and OnNext while the overlay is open.
        /// </summary>
        private ChallengeDefinition _nextDefinition;
        private int _earned;
        private int _previous;
        private float _shownAt;
        private bool _showing;

        public static ChallengeResultsView Create(RectTransform parent, ModeManager modes, ChallengeMode mode,
            GameContext context, HudSettings settings)
        {
            // Build subscribes to the mode manager's events, so a view only reacts to sessions if
            // it was made through this method.
            var root = UiFactory.Rect("ChallengeResults", parent);
            UiFactory.Stretch(root, 0, 0, 0, 0);
            var view = root.gameObject.AddComponent<ChallengeResultsView>();
            view.Build(modes, mode, context, settings);
            return view;
        }

        private void Build(ModeManager modes, ChallengeMode mode, GameContext context, HudSettings s)
        {
            _modes = modes;
            _mode = mode;
            _context = context;
            _s = s;

            var dim = UiFactory.Panel("Dim", transform, new Color(0.03f, 0.035f, 0.05f, 0.96f));
            dim.raycastTarget = true;
            UiFactory.Stretch(dim.rectTransform, 0, 0, 0, 0);
            _root = dim.gameObject;

            var vig = UiKit.Sprite(dim.transform, UiTheme.Vignette, UiTheme.WithAlpha(Color.black, 0.7f), "Vignette");
            UiFactory.Stretch(vig.rectTransform, -200, -200, -200, -200);

            var glow = UiKit.Sprite(dim.transform, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.12f), "Glow");
            UiFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 200f), new Vector2(1500f, 700f));

            // The headline card shifts left when a details panel appears beside it
            // (full reports), so the pair stays centered as a whole.
            var card = UiKit.Panel(dim.transform, UiTheme.Panel, 18, "Card");
            UiKit.Stroke(card.rectTransform, UiTheme.Stroke, 18, "Stroke");
            _card = card.rectTransform;
            // With the card 900 wide at -243 it spans -693..207, and the 470-wide details panel at
            // +458 spans 223..693, which leaves a 16-unit gap and centers the pair.
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-243f, 0f), new Vector2(900f, 780f));

            // Parented to the dim layer, not the card, so moving the card in Show does not drag
            // the panel along.
            _details = new RunDetailsPanel((RectTransform)dim.transform, new Vector2(DetailsW, 780f));
            UiFactory.Place(_details.Root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(458f, 0f), new Vector2(DetailsW, 780f));

            var t = card.transform;
            var top = new Vector2(0.5f, 1);
            _title = UiKit.Text(t, string.Empty, 52, UiFont.BlackItalic, s.accent, TextAnchor.MiddleCenter, 3f, "Title");
            UiFactory.Place(_title.rectTransform, top, top, new Vector2(0f, -48f), new Vector2(840f, 60f));
            UiKit.FitLine(_title, 28);

            _name = UiKit.Text(t, string.Empty, 18, UiFont.Black, s.dimTextColor, TextAnchor.MiddleCenter, 16f, "Name");
            UiFactory.Place(_name.rectTransform, top, top, new Vector2(0f, -108f), new Vector2(840f, 30f));
            UiKit.FitLine(_name, 11);

            // Side stars are 120 units at x = -160 and +160, and the center star is 150 units and
            // sits 10 units higher.
            for (int i = 0; i < 3; i++)
            {
                float size = i == 1 ? 150f : 120f;
                _stars[i] = StarSprite.Create("Star" + i, t, size, StarOff);
                UiFactory.Place(_stars[i].rectTransform, top, top,
                    new Vector2((i - 1) * 160f, -(i == 1 ? 215f : 225f)), new Vector2(size, size));
            }

            _reason = UiFactory.Label("Reason", t, string.Empty, 26, Fail, TextAnchor.MiddleCenter, FontStyle.Bold);
            UiFactory.Place(_reason.rectTransform, top, top, new Vector2(0f, -334f), new Vector2(840f, 34f));
            UiKit.FitLine(_reason, 14);

            _value = UiKit.Text(t, string.Empty, 76, UiFont.Black, s.textColor, TextAnchor.MiddleCenter, 0f, "Value");
            UiFactory.Place(_value.rectTransform, top, top, new Vector2(0f, -378f), new Vector2(840f, 92f));
            UiKit.FitLine(_value, 40);

            _best = UiFactory.Label("Best", t, string.Empty, 26, s.dimTextColor, TextAnchor.MiddleCenter, FontStyle.Normal);
            UiFactory.Place(_best.rectTransform, top, top, new Vector2(0f, -468f), new Vector2(840f, 34f));
            UiKit.FitLine(_best, 14);

            _targets = UiFactory.Label("Targets", t, string.Empty, 22, s.dimTextColor, TextAnchor.MiddleCenter, FontStyle.Normal);
            UiFactory.Place(_targets.rectTransform, top, top, new Vector2(0f, -504f), new Vector2(840f, 30f));
            UiKit.FitLine(_targets, 12);

            _stats = UiFactory.Label("Stats", t, string.Empty, 24, s.textColor, TextAnchor.MiddleCenter, FontStyle.Normal);
            UiFactory.Place(_stats.rectTransform, top, top, new Vector2(0f, -540f), new Vector2(840f, 32f));
            UiKit.FitLine(_stats, 13);

            _rewards = UiFactory.Label("Rewards", t, string.Empty, 26, s.accent, TextAnchor.UpperCenter, FontStyle.Bold);
            UiFactory.Place(_rewards.rectTransform, top, top, new Vector2(0f, -580f), new Vector2(840f, 84f));
            UiKit.FitBlock(_rewards, 14);
            _rewards.lineSpacing = 1.1f;

            var actions = new Vector2(0.5f, 0);
            var retry = UiKit.Button(t, "Retry", ButtonStyle.Primary, new Vector2(240f, 56f),
                () => GameFlow.Retry(), 19, "Retry");
            UiFactory.Place((RectTransform)retry.transform, actions, actions, new Vector2(-260f, 56f), new Vector2(240f, 56f));

            // Routed through OnNext rather than a direct call, so the unlock check runs again at
            // click time.
            _next = UiKit.Button(t, "Next Challenge", ButtonStyle.Secondary, new Vector2(260f, 56f),
                OnNext, 17, "Next");
            UiFactory.Place((RectTransform)_next.transform, actions, actions, new Vector2(0f, 56f), new Vector2(260f, 56f));
            // RefreshNext rewrites this label's text each time results are shown.
            _nextLabel = _next.GetComponent<UiButtonFx>().label;

            var menu = UiKit.Button(t, "Menu", ButtonStyle.Secondary, new Vector2(240f, 56f),
                () => GameFlow.ReturnToMenu(), 17, "Menu");
            UiFactory.Place((RectTransform)menu.transform, actions, actions, new Vector2(260f, 56f), new Vector2(240f, 56f));

            _nextNote = UiFactory.Label("NextNote", t, string.Empty, 20, s.dimTextColor, TextAnchor.MiddleCenter, FontStyle.Normal);
            UiFactory.Place(_nextNote.rectTransform, actions, actions, new Vector2(0f, 20f), new Vector2(840f, 26f));
            UiKit.FitLine(_nextNote, 12);

            // Starts hidden, and Show is the only thing that activates it.
            _root.SetActive(false);
            _modes.SessionFinished += OnFinished;
            _modes.Restarted += Hide;
        }

        private void OnDestroy()
        {
            // _modes is only set by Build, so a view that never went through Build has nothing to
            // unsubscribe.
            if (_modes == null) return;
            _modes.SessionFinished -= OnFinished;
            _modes.Restarted -= Hide;
        }

        private void Hide()
        {
            // Restarted can fire while the overlay is already closed, so this guard makes Hide do
            // nothing then.
            if (!_showing) return;
            _showing = false;
            _root.SetActive(false);
            // Undoes the click-to-lock block that Show set.
            if (_context.Player != null && _context.Player.Input != null)
                _context.Player.Input.AllowClickToLock = true;
        }

        private void OnFinished(SessionResult result)
        {
            // Finished sessions of other modes are ignored, with the mode compared by reference,
            // and nothing shows when the mode recorded no outcome.
            if (result == null || (object)result.Mode != _mode || _mode.Outcome == null) return;
            Show(_mode.Outcome);
        }

        private void Show(ChallengeOutcome o)
        {
            var def = o.Definition;
            var spec = _mode.Spec;
            _showing = true;
            // These three values drive the star animation in Update, and unscaled time keeps it
            // running even when the time scale is zero.
            _earned = o.Stars;
            _previous = o.PreviousStars;
            _shownAt = Time.unscaledTime;

            _title.text = o.Succeeded ? "CHALLENGE COMPLETE" : "CHALLENGE FAILED";
            _title.color = o.Succeeded ? _s.accent : Fail;
            // For example, chapter "Basics", order 3 and title "Flick" give "BASICS  -  3. FLICK";
            // with no chapter it is just "3. FLICK".
            _name.text = (def.chapter != null ? def.chapter.ToUpperInvariant() + "  -  " : string.Empty)
                         + def.order + ". " + def.title.ToUpperInvariant();

            _reason.text = o.FailReason ?? string.Empty;
            _value.text = ChallengeStars.Format(def, o.Value);
            _value.color = o.Succeeded ? _s.textColor : Fail;

            _sb.Clear();
            // A new best replaces the stored best figure; with neither, the line is only the
            // metric label.
            _sb.Append(MetricLabel(spec.Metric));
            if (o.NewBest) _sb.Append("   -   NEW BEST!");
            else if (o.HasBest) _sb.Append("   -   BEST ").Append(ChallengeStars.Format(def, o.BestValue));
            _best.text = _sb.ToString();
            _best.color = o.NewBest ? Good : _s.dimTextColor;

            _sb.Clear();
            _sb.Append("STAR TARGETS   ");
            // Reads thresholds 0 to 2, so starThresholds needs at least three entries.
            for (int i = 0; i < 3; i++)
            {
                if (i > 0) _sb.Append("   /   ");
                _sb.Append(ChallengeStars.Format(def, def.starThresholds[i]));
            }
            _sb.Append(def.scoring == ChallengeScoring.LowerIsBetter ? "   (or less)" : "   (or more)");
            _targets.text = _sb.ToString();

            _sb.Clear();
            _sb.Append("KILLS ").Append(o.Kills)
               .Append("   ACCURACY ").Append(Mathf.RoundToInt(o.AccuracyPercent)).Append('%');
            // The average time to kill is left out when there were no kills.
            if (o.Kills > 0) _sb.Append("   AVG TTK ").Append(o.AverageTimeToKill.ToString("0.00")).Append('s');
            _sb.Append("   TIME ").Append(o.Elapsed.ToString("0.0")).Append('s');
            _stats.text = _sb.ToString();

            _sb.Clear();
            // The XP line comes first, then each unlock on its own line; the definition's
            // rewardText is used only when nothing else was listed, at least one star was earned,
            // and none had been earned before.
            if (o.StarXp > 0) _sb.Append("+").Append(o.StarXp).Append(" XP for new stars");
            for (int i = 0; i < o.Unlocks.Count; i++)
            {
                if (_sb.Length > 0) _sb.Append('\n');
                _sb.Append(o.Unlocks[i]);
            }
            if (_sb.Length == 0 && o.Stars > 0 && def.rewardText != null && o.PreviousStars == 0)
                _sb.Append(def.rewardText);
            _rewards.text = _sb.ToString();

            // Full report beside the headline card.
            var d = StatsService.Current;
            // The panel reports whether there was a session report to show, and without one the
            // card moves back to the center.
            var hasReport = _details.Show(d != null ? d.LastSession : null);
            _card.anchoredPosition = new Vector2(hasReport ? -243f : 0f, 0f);

            RefreshNext(def);

            // Every star is reset to dark at normal scale; Update then takes over the earned ones,
            // so stars left over from an earlier showing never carry across.
            for (int i = 0; i < 3; i++)
            {
                _stars[i].color = StarOff;
                _stars[i].rectTransform.localScale = Vector3.one;
            }

            _root.SetActive(true);
            // The cursor is freed so the buttons can be clicked, and click-to-lock is off so
            // clicking the overlay doesn't capture it again.
            CursorLock.Unlock();
            if (_context.Player != null && _context.Player.Input != null)
                _context.Player.Input.AllowClickToLock = false;
        }

        /// <summary>
        /// Picks the first catalog entry, in catalog order, whose order is greater than the current
        /// challenge's.
        /// </summary>
        private void RefreshNext(ChallengeDefinition def)
        {
            _nextDefinition = null;
            var all = ChallengeCatalog.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].order > def.order) { _nextDefinition = all[i]; break; }

            bool has = _nextDefinition != null;
            // With no later challenge the Next button is hidden and the note stays empty.
            _next.gameObject.SetActive(has);
            _nextNote.text = string.Empty;
            if (!has) return;

            bool unlocked = ChallengeCatalog.IsUnlocked(_nextDefinition);
            // A locked next challenge keeps the button visible but disabled, with a hint
            // underneath.
            _next.interactable = unlocked;
            _nextLabel.text = "NEXT CHALLENGE";
            if (!unlocked) _nextNote.text = "Earn a star to unlock the next challenge";
            else _nextNote.text = "Next: " + _nextDefinition.title;
        }

        private void OnNext()
        {
            var def = _nextDefinition;
            // Checks the unlock state again because the button could be pressed after the state
            // changed.
            if (def == null || !ChallengeCatalog.IsUnlocked(def)) return;
            GameFlow.StartSession(new SessionRequest("challenge", def.arenaId, null, def.id));
        }

        /// <summary>
        /// Metrics not listed fall back to the label RESULT.
        /// </summary>
        private static string MetricLabel(ScoreMetric metric)
        {
            switch (metric)
            {
                case ScoreMetric.CompletionTime: return "TIME";
                case ScoreMetric.Kills: return "KILLS";
                case ScoreMetric.HeadshotKills: return "HEADSHOT KILLS";
                case ScoreMetric.BestStreak: return "BEST STREAK";
                case ScoreMetric.WavesCleared: return "WAVES CLEARED";
                case ScoreMetric.AverageTimeToKill: return "AVERAGE TIME TO KILL";
                case ScoreMetric.AccuracyPercent: return "ACCURACY";
                case ScoreMetric.HealthPercent: return "HEALTH LEFT";
                default: return "RESULT";
            }
        }

        // -- stars land in sequence -------------------------------------------
        private void Update()
        {
            if (!_showing) return;
            float t = Time.unscaledTime - _shownAt;
            for (int i = 0; i < 3; i++)
            {
                // Stars earned in earlier runs light at once at full scale, while fresh ones start
                // at 0.3 + (index - previous) × 0.45 s; with previous 1 and earned 3, star 1
                // starts at 0.30 s and star 2 at 0.75 s.
                if (i >= _earned) continue; // not earned: stays dark
                bool fresh = i >= _previous;
                float start = fresh ? 0.3f + (i - _previous) * StarDelay : 0f;
                float a = Mathf.Clamp01((t - start) / StarPop);
                _stars[i].color = a > 0f ? StarOn : StarOff;
                // Over the 0.35 s pop, a runs from 0 to 1 and scale = 1 + 2.2(a-1)³ + 1.2(a-1)²,
                // which gives 0 at a=0, about 1.05 near a=0.64 (a small overshoot) and exactly 1
                // at a=1; before its start a fresh star stays dark at scale 0.
                float s = fresh ? (a <= 0f ? 0f : 1f + 2.2f * Mathf.Pow(a - 1f, 3f) + 1.2f * Mathf.Pow(a - 1f, 2f)) : 1f;
                _stars[i].rectTransform.localScale = Vector3.one * Mathf.Max(0f, s);
            }
        }
    }
}
