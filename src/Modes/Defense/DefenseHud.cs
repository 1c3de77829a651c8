/*
 * Builds and drives the heads-up display for defense mode. Create puts a full-screen rect under
 * the given parent, attaches the component and calls Build. Build lays out every widget once under
 * a private root, subscribes to the mode's Notice event and leaves the root hidden. Each
 * LateUpdate then decides visibility from the mode manager and repaints from the DefenseMode,
 * DefenseSettings and DefenseBuilder state, handing the wave preview and the tower panel to helper
 * methods. Text writes go through SetText, and a shared StringBuilder and scratch list are reused
 * across frames. OnDestroy removes the notice handler.
 */
using System.Collections.Generic;
using System.Text;
using HeadPoper.Core;
using HeadPoper.Player;
using HeadPoper.UI;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.Modes.Defense
{
    // Defense mode's HUD: build toolbar, tower panel, opening countdown, prompts, notices and
    // player health. Owns its own root.
    public sealed class DefenseHud : MonoBehaviour
    {
        /// <summary>
        /// Assigned once in Build and read every frame. LateUpdate dereferences all three without
        /// checks, so the component must be made through Create rather than added directly.
        /// </summary>
        private DefenseMode _mode;
        private DefenseBuilder _builder;
        private ModeManager _modes;

        /// <summary>
        /// _root parents every widget, so one SetActive in LateUpdate hides or shows the whole HUD.
        /// _preview and _panel are also toggled on their own inside it.
        /// </summary>
        private GameObject _root;
        private GameObject _preview;
        private GameObject _panel;
        private Text _wave;
        private Text _phase;
        private Text _baseText;
        private Text _scrap;
        private Text _combo;
        private Text _previewText;
        private Text _hint;
        private Text _ghost;
        private Text _prompt;
        private Text _panelTitle;
        private Text _panelBody;
        private Text _notice;
        private Text _attack;
        private Text _hp;
        private RectTransform _baseFill;
        private RectTransform _hpFill;
        private RectTransform _startWrap;
        /// <summary>
        /// The four stat-difference lines of the upgrade box. Delta fills them in order, using
        /// _rowN as the next free index, so at most four differences show and any further ones are
        /// dropped.
        /// </summary>
        private readonly Text[] _rows = new Text[4];
        private Text _repairRow;
        private Text _repairAll;
        private Image _repairBox;
        /// <summary>
        /// Records whether the tower panel currently has its repair layout. RefreshPanel moves
        /// widgets only when the tower's damaged state differs from this.
        /// </summary>
        private bool _repairShown;
        private Text _startLabel;
        private Text _upCaption, _upCost, _upNeed, _upMax;
        private Text _panelStats, _panelSell, _panelRun, _panelCtl;
        private Image _upBox;
        private int _rowN;
        /// <summary>
        /// Last whole second for which the countdown ping played. -1 means none, so the first
        /// urgent second always pings, and it is reset to -1 whenever the countdown leaves the
        /// urgent window.
        /// </summary>
        private int _lastTick = -1;
        private UiShape[] _pips;
        private RectTransform _cdFill, _cdWrap;
        private Text _cdDigits, _cdCaption;
        /// <summary>
        /// Colour used inside rich-text tags for the signed difference in Delta rows.
        /// </summary>
        private const string Up = "#5CE685";
        /// <summary>
        /// Wave number and helmet-hit count the preview text was last built for. RefreshPreview
        /// returns early while this matches.
        /// </summary>
        private string _lastKey;
        /// <summary>
        /// Time the last notice arrived. Starting at -10 keeps the 1.8 s notice window closed at
        /// launch, since Time.time begins near zero.
        /// </summary>
        private float _noticeAt = -10f;
        /// <summary>
        /// Looked up lazily by GameContextHealth and kept here once found.
        /// </summary>
        private PlayerHealth _health;
        /// <summary>
        /// One entry per toolbar slot. The size of five matches the fixed loop bounds in Build and
        /// LateUpdate, which read the first five tower definitions.
        /// </summary>
        private readonly Image[] _slotBack = new Image[5];
        private readonly Text[] _slotName = new Text[5];
        private readonly Text[] _slotCost = new Text[5];
        /// <summary>
        /// Reused buffers. _sb builds the wave title and the preview text, and _scratch receives
        /// the spawn list from DefenseMode.Preview.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(128);
        private readonly List<DefenseKind> _scratch = new List<DefenseKind>(96);

        /// <summary>
        /// Creates a full-screen rect under parent, attaches the HUD and builds its widgets
        /// immediately, so the returned component is ready for its first LateUpdate.
        /// </summary>
        public static DefenseHud Create(RectTransform parent, ModeManager modes, DefenseMode mode,
            DefenseBuilder builder)
        {
            RectTransform r = UiFactory.Rect("DefenseHud", parent);
            UiFactory.Stretch(r);
            DefenseHud hud = r.gameObject.AddComponent<DefenseHud>();
            hud.Build(modes, mode, builder);
            return hud;
        }

        /// <summary>
        /// Creates an empty single-line text and uses the same vector as both anchor and pivot for
        /// its offset and size. UiKit.FitLine then lets the font shrink down to min so the text
        /// stays on one line.
        /// </summary>
        private static Text Line(Transform parent, int size, UiFont font, Color color, TextAnchor anchor,
            Vector2 anchorPivot, Vector2 pos, Vector2 sizeDelta, int min, string name)
        {
            Text t = UiKit.Text(parent, string.Empty, size, font, color, anchor, 6f, name);
            UiFactory.Place(t.rectTransform, anchorPivot, anchorPivot, pos, sizeDelta);
            UiKit.FitLine(t, min);
            return t;
        }

        /// <summary>
        /// Runs once. Later frames only change the text, colour, scale and visibility of what is
        /// created here.
        /// </summary>
        private void Build(ModeManager modes, DefenseMode mode, DefenseBuilder builder)
        {
            _modes = modes;
            _mode = mode;
            _builder = builder;
            RectTransform root = UiFactory.Rect("Root", transform);
            UiFactory.Stretch(root);
            _root = root.gameObject;

            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bot = new Vector2(0.5f, 0f);
            Vector2 center = new Vector2(0.5f, 0.5f);
            Vector2 right = new Vector2(1f, 1f);

            // Wave plate: wave number and phase.
            Image plate = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 14f, "WavePlate");
            // Top-centre, 26 down and 96 tall, so the wave text (-34 to -86) and the phase text
            // (-92 to -112) both fall inside the plate.
            UiFactory.Place(plate.rectTransform, top, top, new Vector2(0, -26), new Vector2(380, 96));
            UiKit.Stroke(plate.rectTransform, UiTheme.Stroke, 14f, "Stroke");
            _wave = Line(root, 40, UiFont.Black, UiTheme.Text, TextAnchor.UpperCenter, top,
                new Vector2(0, -34), new Vector2(360, 52), 22, "Wave");
            _phase = Line(root, 13, UiFont.Black, UiTheme.Accent, TextAnchor.UpperCenter, top,
                new Vector2(0, -92), new Vector2(360, 20), 9, "Phase");

            // Base integrity and the opening countdown share the top column.
            Line(root, 11, UiFont.Black, UiTheme.TextDim, TextAnchor.LowerLeft, top,
                new Vector2(0, -128), new Vector2(380, 16), 8, "BaseCaption").text = "BASE";
            // Bar returns the fill rect. Its parent is the container that gets placed here and
            // that also hosts the centred value text.
            _baseFill = UiKit.Bar(root, new Vector2(380, 18f), UiTheme.Good, UiTheme.Track, "BaseBar");
            UiFactory.Place(_baseFill.parent as RectTransform, top, top, new Vector2(0, -146),
                new Vector2(380, 18));
            _baseText = Line(_baseFill.parent, 12, UiFont.Black, UiTheme.Text,
                TextAnchor.MiddleCenter, center, Vector2.zero, new Vector2(380, 18), 8, "BaseValue");

            // The caption stays fixed. LateUpdate only shows the text while the base was hit
            // recently and pulses its alpha.
            _attack = Line(root, 30, UiFont.BlackItalic, UiTheme.Headshot, TextAnchor.MiddleCenter, top,
                new Vector2(0, -340), new Vector2(700, 40), 16, "BaseAttack");
            _attack.text = "BASE UNDER ATTACK";

            // Countdown: digits big enough to read across the arena while you build; tints amber
            // at five seconds and red at two and a half so a glance while walking is enough.
            _cdWrap = UiFactory.Rect("Countdown", root);
            // Groups the countdown caption, digits and bar so LateUpdate can show or hide them
            // together with one call.
            UiFactory.Place(_cdWrap, top, top, Vector2.zero, new Vector2(380, 100));
            _cdCaption = Line(_cdWrap, 12, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleCenter, top,
                new Vector2(0, -172), new Vector2(380, 16), 8, "CdCaption");
            _cdCaption.text = "NEXT WAVE IN";
            _cdDigits = Line(_cdWrap, 60, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, top,
                new Vector2(0, -190), new Vector2(380, 64), 30, "CdDigits");
            _cdFill = UiKit.Bar(_cdWrap, new Vector2(380, 8), UiTheme.Accent, UiTheme.Track, "CdBar");
            UiFactory.Place(_cdFill.parent as RectTransform, top, top, new Vector2(0, -258),
                new Vector2(380, 8));

            // A visible action, not just a key, so the player can see that starting early is available.
            Button startBtn = UiKit.Button(root, "START WAVE NOW", ButtonStyle.Primary,
                new Vector2(380, 44), () => { if (_mode.Phase == DefensePhase.Build) _mode.Ready(); },
                18, "StartWave");
            // The click handler re-checks the phase, so a click after the build phase has ended
            // does nothing. The button's rect is kept for showing, hiding and pulsing it.
            _startWrap = startBtn.transform as RectTransform;
            UiFactory.Place(_startWrap, top, top, new Vector2(0, -274), new Vector2(380, 44));
            // The child named "Label" is fetched so LateUpdate can rewrite it with the live scrap
            // bonus.
            _startLabel = startBtn.transform.Find("Label").GetComponent<Text>();
            // The tooltip text comes from a callback, so it is produced when the tooltip is shown
            // rather than stored.
            UiTooltip.Attach(_startWrap, () =>
                "Skip the rest of the build timer and start the wave now. Unused build seconds pay "
                + "a scrap bonus. Key: G.");

            Image scrapPlate = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 14f, "ScrapPlate");
            UiFactory.Place(scrapPlate.rectTransform, right, right, new Vector2(-28, -84),
                new Vector2(300, 92));
            Line(scrapPlate.rectTransform, 11, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(18, -12), new Vector2(260, 16), 8, "ScrapCaption").text
                = "SCRAP";
            // Holds the scrap count as formatted by UiKit.Thousands. The combo label sits in the
            // same plate's top-right corner.
            _scrap = Line(scrapPlate.rectTransform, 36, UiFont.Black, UiTheme.Gold, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(16, -28), new Vector2(270, 44), 18, "Scrap");
            _combo = Line(scrapPlate.rectTransform, 13, UiFont.Black, UiTheme.Accent, TextAnchor.UpperRight,
                right, new Vector2(-16, -14), new Vector2(150, 18), 9, "Combo");

            // Next-wave preview: exact counts, because a guessed spawn list is not a preview.
            Image preview = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 14f, "Preview");
            UiFactory.Place(preview.rectTransform, right, right, new Vector2(-28, -190),
                new Vector2(300, 176));
            // Kept so LateUpdate can hide the whole preview outside the build and waiting phases.
            _preview = preview.gameObject;
            Line(preview.rectTransform, 11, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(18, -12), new Vector2(264, 16), 8,
                "PreviewCaption").text = "NEXT WAVE";
            _previewText = UiKit.Text(preview.rectTransform, string.Empty, 15, UiFont.Bold, UiTheme.Text,
                TextAnchor.UpperLeft, 2f, "PreviewText");
            UiFactory.Place(_previewText.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(18, -32), new Vector2(264, 136));
            // Unlike the Line helpers, this text wraps and is fitted as a block, since it holds
            // several lines of counts plus a lane list.
            _previewText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.FitBlock(_previewText, 10);

            // Toolbar: one slot per tower.
            float w = 150f, gap = 10f;
            // Five 150-wide slots with 10-unit gaps, centred on zero. start is -2 × 160 = -320, so
            // the slot centres fall at -320, -160, 0, 160 and 320.
            float start = -(2f * (w + gap));
            for (int i = 0; i < 5; i++)
            {
                Image slot = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 10f, "Slot" + (i + 1));
                UiFactory.Place(slot.rectTransform, bot, bot, new Vector2(start + i * (w + gap), 54),
                    new Vector2(w, 60));
                _slotBack[i] = slot;
                // Copies the loop index so each tooltip closure captures its own slot number
                // rather than the shared loop variable.
                int ii = i;
                UiTooltip.Attach(slot.rectTransform, () => TowerTip(ii));
                RectTransform key = UiKit.KeyCap(slot.rectTransform, (i + 1).ToString(), 22f);
                UiFactory.Place(key, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, 0),
                    new Vector2(22, 22));
                _slotName[i] = Line(slot.rectTransform, 14, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft,
                    new Vector2(0, 1), new Vector2(40, -10), new Vector2(102, 20), 9, "Name");
                _slotCost[i] = Line(slot.rectTransform, 12, UiFont.Bold, UiTheme.Gold, TextAnchor.UpperLeft,
                    new Vector2(0, 1), new Vector2(40, -32), new Vector2(102, 18), 8, "Cost");
            }
            // Control legend. LateUpdate swaps its text between the build-mode and normal verb
            // lists.
            _hint = Line(root, 12, UiFont.Bold, UiTheme.WithAlpha(UiTheme.Text, 0.85f), TextAnchor.MiddleCenter,
                bot, new Vector2(0, 122), new Vector2(820, 22), 9, "Hint");

            // Player health above the toolbar.
            _hpFill = UiKit.Bar(root, new Vector2(300, 12f), UiTheme.Good, UiTheme.Track, "PlayerHp");
            // Sits above the toolbar (54 to 114) and the hint (122 to 144), with its percentage
            // label just above the bar.
            UiFactory.Place(_hpFill.parent as RectTransform, bot, bot, new Vector2(0, 156),
                new Vector2(300, 12));
            _hp = Line(root, 10, UiFont.Black, UiTheme.TextDim, TextAnchor.LowerCenter, bot,
                new Vector2(0, 170), new Vector2(300, 14), 8, "PlayerHpText");

            // Shared prompt / ghost line: one read at a time, chosen in LateUpdate.
            _ghost = Line(root, 18, UiFont.Black, UiTheme.Good, TextAnchor.MiddleCenter, center,
                new Vector2(0, -86), new Vector2(600, 26), 11, "Ghost");
            // Same spot as _ghost. LateUpdate shows the ghost only in build mode and the prompt
            // only outside it, so the two never overlap.
            _prompt = Line(root, 15, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, center,
                new Vector2(0, -86), new Vector2(600, 22), 10, "Prompt");

            // Tower panel: build, tune, sell. One panel for all three so the colour vocabulary holds
            // (green improves, red spends).
            Image panel = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.PanelSolid, 0.92f), 12f, "TowerPanel");
            // Anchored at screen centre with a left-middle pivot, so the panel opens 70 units to
            // the right of centre instead of covering it.
            UiFactory.Place(panel.rectTransform, center, new Vector2(0f, 0.5f), new Vector2(70f, 0f),
                new Vector2(340f, 302f));
            UiKit.Stroke(panel.rectTransform, UiTheme.StrokeStrong, 12f, "Stroke");
            _panel = panel.gameObject;
            Vector2 tl = new Vector2(0, 1);
            Vector2 tr = new Vector2(1, 1);
            _panelTitle = Line(panel.rectTransform, 22, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft,
                tl, new Vector2(14, -10), new Vector2(200, 30), 12, "Title");
            // Stars returns the pip images. Their shared parent is the container positioned at the
            // top right.
            _pips = UiKit.Stars(panel.rectTransform, 20f, 4f, "Pips");
            UiFactory.Place(_pips[0].transform.parent as RectTransform, tr, tr, new Vector2(-14, -12),
                new Vector2(76, 20));
            _panelStats = Line(panel.rectTransform, 12, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperLeft,
                tl, new Vector2(14, -42), new Vector2(312, 18), 8, "Stats");
            // Placed at -66, the same slot as the top of the upgrade box. When the box is shown,
            // RefreshPanel pushes the upgrade box and the lines below it down by 40. It starts
            // hidden, matching _repairShown's initial false.
            _repairBox = UiKit.Panel(panel.rectTransform, UiTheme.WithAlpha(new Color(1f, 0.7f, 0.1f), 0.28f),
                10f, "RepairBox");
            UiFactory.Place(_repairBox.rectTransform, tl, tl, new Vector2(10, -66), new Vector2(320, 34));
            _repairRow = Line(_repairBox.rectTransform, 17, UiFont.Black, new Color(1f, 0.8f, 0.25f),
                TextAnchor.MiddleCenter, tl, new Vector2(6, -4), new Vector2(308, 26), 10, "RepairRow");
            _repairBox.gameObject.SetActive(false);
            // Lives on the root, not the panel, 34 below the shared prompt spot. This lets it show
            // in build mode while the panel is closed.
            _repairAll = Line(root, 15, UiFont.Black, new Color(1f, 0.8f, 0.25f),
                TextAnchor.MiddleCenter, center, new Vector2(0, -120), new Vector2(600, 22), 10,
                "RepairAll");

            // Holds the caption, cost, shortfall, difference rows and max badge, so they all move
            // together when the repair shift is applied.
            _upBox = UiKit.Panel(panel.rectTransform, UiTheme.WithAlpha(UiTheme.Good, 0.14f), 10f, "UpgradeBox");
            UiFactory.Place(_upBox.rectTransform, tl, tl, new Vector2(10, -66), new Vector2(320, 156));
            _upCaption = Line(_upBox.rectTransform, 11, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft,
                tl, new Vector2(10, -6), new Vector2(180, 14), 8, "UpCaption");
            _upCost = Line(_upBox.rectTransform, 34, UiFont.Black, UiTheme.Good, TextAnchor.UpperLeft,
                tl, new Vector2(10, -18), new Vector2(200, 40), 18, "UpCost");
            _upNeed = Line(_upBox.rectTransform, 12, UiFont.Black, UiTheme.Headshot, TextAnchor.MiddleRight,
                tr, new Vector2(-10, -34), new Vector2(110, 20), 8, "UpNeed");
            // Stacked 23 apart starting at -62, giving -62, -85, -108 and -131 inside the 156-tall
            // box.
            for (int i = 0; i < 4; i++)
            {
                _rows[i] = Line(_upBox.rectTransform, 17, UiFont.Bold, UiTheme.Text, TextAnchor.MiddleLeft,
                    tl, new Vector2(10, -62 - i * 23f), new Vector2(300, 22), 12, "Row" + i);
                // "damage  24.2 -> 28.8 (+4.6)" is meant to fit one 300px line.
                _rows[i].supportRichText = true;
            }
            // Overlays the row area. RefreshPanel shows it only when there is no next level,
            // hiding the cost and rows instead.
            _upMax = Line(_upBox.rectTransform, 30, UiFont.BlackItalic, UiTheme.Gold, TextAnchor.MiddleCenter,
                tl, new Vector2(10, -40), new Vector2(300, 44), 16, "UpMax");

            // Input legend: one place the cursor verbs live.
            _panelCtl = Line(panel.rectTransform, 13, UiFont.Black, UiTheme.Text, TextAnchor.MiddleLeft, tl,
                new Vector2(14, -232), new Vector2(312, 20), 9, "Ctl");
            // These y offsets (-232, -254, -276), the upgrade box's -66 and the panel's 302 height
            // are repeated in RefreshPanel's repair shift. Changing one place without the other
            // misplaces rows when the repair box toggles.
            _panelSell = Line(panel.rectTransform, 12, UiFont.Bold, UiTheme.TextDim, TextAnchor.MiddleLeft,
                tl, new Vector2(14, -254), new Vector2(312, 18), 8, "Sell");
            _panelRun = Line(panel.rectTransform, 11, UiFont.Bold, UiTheme.TextMute, TextAnchor.MiddleLeft,
                tl, new Vector2(14, -276), new Vector2(312, 18), 8, "Run");

            // Centre notice for the mode's callouts.
            _notice = Line(root, 34, UiFont.BlackItalic, UiTheme.Text, TextAnchor.MiddleCenter, center,
                new Vector2(0, 250), new Vector2(900, 50), 16, "Notice");
            // Adds a drop shadow in 55% black behind the notice text.
            _notice.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.55f);

            // Paired with the unsubscribe in OnDestroy. The root starts inactive, and LateUpdate
            // turns it on once this mode is current and available.
            mode.Notice += OnNotice;
            _root.SetActive(false);
        }

        private void OnDestroy()
        {
            // Detaches the handler added in Build so the mode stops calling into this destroyed
            // HUD.
            if (_mode != null) _mode.Notice -= OnNotice;
        }

        private void OnNotice(string text, Color color)
        {
            // The persistent base alert already carries this; do not also strobe it in the notice.
            if (text == "BASE UNDER ATTACK") return;
            // The notice keeps the colour it was sent with; LateUpdate later rewrites only the
            // alpha. Stamping _noticeAt restarts the 1.8 s display window.
            _notice.text = text;
            _notice.color = color;
            _noticeAt = Time.time;
        }

        private void LateUpdate()
        {
            // Visible only while this mode is current, reports Available and the session has not
            // ended. SetActive is skipped when visibility has not changed.
            bool show = _modes.CurrentMode == _mode && _mode.Available && !_modes.SessionEnded;
            if (_root.activeSelf != show) _root.SetActive(show);
            if (!show) return;

            float t = Time.time;
            DefenseSettings s = _mode.Settings;
            _sb.Clear();
            // During build the title names the upcoming wave, otherwise the current one, or
            // DEFENSE before any wave. For example, with Wave at 3 it reads WAVE 4 while building
            // and WAVE 3 in combat.
            _sb.Append(_mode.Phase == DefensePhase.Build ? "WAVE " + (_mode.Wave + 1)
                : _mode.Wave > 0 ? "WAVE " + _mode.Wave : "DEFENSE");
            SetText(_wave, _sb.ToString());
            switch (_mode.Phase)
            {
                case DefensePhase.Waiting: SetText(_phase, "CLICK TO START"); break;
                case DefensePhase.Build:
                    // The countdown plate shows the time; the phase line only names the state.
                    Mathf.CeilToInt(_mode.BuildRemaining);
                    SetText(_phase, "BUILD PHASE");
                    break;
                case DefensePhase.Combat:
                    // Shows enemies remaining and the build surcharge as a rounded percentage; for
                    // example, a surcharge of 0.25 prints BUILD +25%. The boss prefix is added
                    // only on boss waves.
                    SetText(_phase, (_mode.IsBossWave ? "BOSS WAVE  ·  " : "") + _mode.Remaining
                        + " LEFT  ·  BUILD +" + Mathf.RoundToInt(s.combatBuildSurcharge * 100f) + "%");
                    break;
                default: SetText(_phase, string.Empty); break;
            }

            // Opening countdown, visible wherever the player is.
            bool build = _mode.Phase == DefensePhase.Build;
            // The start button and the countdown exist only during the build phase.
            _startWrap.gameObject.SetActive(build);
            _cdWrap.gameObject.SetActive(build);
            if (build)
            {
                float rem = _mode.BuildRemaining;
                // Seconds are rounded up, so the display reaches 0:00 only when time has actually
                // run out. For example, 65.2 s rounds to 66 and prints 1:06.
                int secs = Mathf.CeilToInt(rem);
                SetText(_cdDigits, (secs / 60) + ":" + (secs % 60).ToString("00"));
                bool urgent = rem <= 5f;
                // Above 5 s the digits use the normal text colour, above 2.5 s amber, and at 2.5 s
                // or less red. The bar takes the same tint only while urgent, otherwise the accent
                // colour.
                Color tint = !urgent ? UiTheme.Text : rem <= 2.5f ? UiTheme.Headshot : new Color(1f, 0.6f, 0.15f);
                _cdDigits.color = tint;
                _cdFill.GetComponent<Image>().color = urgent ? tint : UiTheme.Accent;
                // Fill is remaining time over total time, with the total floored at 1 against
                // division by zero. For example, 15 of 30 s fills half the bar.
                UiKit.SetFill(_cdFill, Mathf.Clamp01(rem / Mathf.Max(1f, _mode.BuildTotal)));
                // While urgent, the digits pulse between scale 1 and 1.12. abs(sin(6t)) repeats
                // roughly every half second.
                float punch = urgent ? 1f + 0.12f * Mathf.Abs(Mathf.Sin(t * 6f)) : 1f;
                _cdDigits.rectTransform.localScale = new Vector3(punch, punch, 1f);
                // The ping plays once each time the whole second changes inside the urgent window.
                // Comparing against _lastTick stops it repeating on every frame of the same
                // second.
                if (urgent && secs != _lastTick) { _lastTick = secs; DefenseWorld.Play2D("helmet_ping", 0.3f); }
                if (!urgent) _lastTick = -1;
            }
            if (build)
            {
                // The bonus is floored seconds times readyBonusPerSecond. For example, 12.7 s left
                // at 5 per second offers +60 scrap.
                SetText(_startLabel, "START WAVE NOW [G]  +"
                    + (Mathf.FloorToInt(_mode.BuildRemaining) * s.readyBonusPerSecond) + " SCRAP");
                // A gentle 0.97 to 1.03 scale pulse on the start button while it is shown.
                float b = 1f + 0.03f * Mathf.Sin(t * 4f);
                _startWrap.localScale = new Vector3(b, b, 1f);
            }

            // Base health fraction, with max floored at 1. Above 0.66 the bar is green, above 0.33
            // gold, otherwise red; for example, 40 of 100 gives 0.4 and shows gold.
            float frac = _mode.BaseHealth / Mathf.Max(1f, _mode.BaseMax);
            UiKit.SetFill(_baseFill, frac);
            _baseFill.GetComponent<Image>().color = frac > 0.66f ? UiTheme.Good
                : frac > 0.33f ? UiTheme.Gold : UiTheme.Headshot;
            SetText(_baseText, Mathf.CeilToInt(_mode.BaseHealth) + " / " + Mathf.RoundToInt(_mode.BaseMax));
            // The alert stays up for 2.2 s after the last base hit, with its alpha blinking
            // between 0.55 and 1.
            bool under = t - _mode.BaseHitAt < 2.2f;
            _attack.gameObject.SetActive(under);
            if (under) _attack.color = UiTheme.WithAlpha(UiTheme.Headshot, 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * 8f)));

            SetText(_scrap, UiKit.Thousands(_mode.Scrap));
            // A combo of 0 hides the label. Otherwise it shows Combo + 1, so a combo value of 2
            // reads COMBO x3.
            SetText(_combo, _mode.Combo > 0 ? "COMBO x" + (_mode.Combo + 1) : string.Empty);

            bool showPreview = _mode.Phase == DefensePhase.Build || _mode.Phase == DefensePhase.Waiting;
            _preview.SetActive(showPreview);
            // Called every frame while shown, but RefreshPreview rebuilds its text only when its
            // wave/helmet key changes.
            if (showPreview) RefreshPreview(_mode.Wave + 1);

            for (int i = 0; i < 5; i++)
            {
                // Each slot shows a locked state, or the tower's name and current build cost. The
                // cost is red when scrap is short, and the selected slot in build mode gets the
                // accent background with a contrasting name colour.
                TowerDef def = s.towers[i];
                bool unlocked = s.IsTowerUnlocked(def);
                bool chosen = _builder.BuildMode && _builder.Selected == i;
                int cost = _mode.BuildCost(def);
                SetText(_slotName[i], unlocked ? def.name : "LOCKED");
                SetText(_slotCost[i], unlocked ? cost + " SCRAP" : "DEFENSE UPGRADES");
                _slotCost[i].color = !unlocked ? UiTheme.TextMute
                    : _mode.Scrap >= cost ? UiTheme.Gold : UiTheme.Headshot;
                _slotName[i].color = unlocked ? (chosen ? UiTheme.OnAccent : UiTheme.Text)
                    : UiTheme.TextMute;
                _slotBack[i].color = chosen ? UiTheme.Accent
                    : UiTheme.WithAlpha(UiTheme.Panel, _builder.BuildMode ? 0.85f : 0.55f);
            }

            // Repair-all: only in build mode with two or more damaged towers.
            int damaged = _mode.DamagedCount();
            bool showAll = _builder.BuildMode && damaged >= 2;
            _repairAll.gameObject.SetActive(showAll);
            if (showAll)
            {
                int full = _mode.RepairAllCost();
                // Full price of repairing all damaged towers. (partial) is appended when scrap is
                // below it, and ... while the hold-F repair has progress.
                SetText(_repairAll, "REPAIR ALL  [hold F]  " + full + " scrap"
                    + (_mode.Scrap < full ? "  (partial)" : "")
                    + (_builder.RepairAllProgress > 0f ? "  ..." : ""));
            }
            // Two legends depending on build mode. Each gains the G start suffix only during the
            // build phase.
            SetText(_hint, _builder.BuildMode
                ? "1-5 / WHEEL  PICK   ·   LMB  BUILD   ·   RMB / TAB  CANCEL   ·   HOLD F  REPAIR ALL"
                    + (_mode.Phase == DefensePhase.Build ? "   ·   G  START WAVE NOW" : "")
                : "TAB  BUILD MODE   ·   LOOK AT A TOWER: F  REPAIR   ·   HOLD E  UPGRADE / SELL"
                    + (_mode.Phase == DefensePhase.Build ? "   ·   G  START WAVE NOW" : ""));

            // Player health fraction, defaulting to full until player health is found. The label
            // rounds it up as a percentage, so 0.417 shows HEALTH 42.
            float hp = _modes != null && GameContextHealth() != null ? GameContextHealth().Fraction : 1f;
            UiKit.SetFill(_hpFill, hp);
            SetText(_hp, "HEALTH " + Mathf.CeilToInt(hp * 100f));

            // The ghost line appears only in build mode while a pad index of zero or more is
            // targeted.
            bool ghost = _builder.BuildMode && _builder.GhostPad >= 0;
            _ghost.gameObject.SetActive(ghost);
            if (ghost)
            {
                TowerDef d = _builder.SelectedDef;
                int cost = _mode.BuildCost(d);
                // An occupied pad takes priority over cost, then any scrap shortfall is shown. For
                // example, cost 120 with 90 scrap reads NEED 30 MORE. The colour comes from the
                // builder's GhostOk, separately from this text.
                string verdict = _mode.Towers[_builder.GhostPad] != null ? "PAD TAKEN"
                    : _mode.Scrap < cost ? "NEED " + (cost - _mode.Scrap) + " MORE" : "LMB  BUILD";
                SetText(_ghost, d.name + "  ·  " + cost + " SCRAP  ·  " + verdict);
                _ghost.color = _builder.GhostOk ? UiTheme.Good : UiTheme.Headshot;
            }

            DefenseTower look = _builder.LookTower;
            // The prompt appears only outside build mode with the panel closed. The same looked-at
            // tower drives the panel below.
            _prompt.gameObject.SetActive(look != null && !_builder.PanelOpen && !_builder.BuildMode);
            if (look != null) SetText(_prompt, "HOLD  E  ·  " + look.Def.name + "  L" + look.Level
                + (look.Boosted ? "  ·  BOOSTED" : "") + (look.Damaged ? "  ·  F  REPAIR" : ""));

            // The panel shows only while a tower is looked at and the builder reports the panel
            // open, and it is refreshed only then.
            _panel.SetActive(look != null && _builder.PanelOpen);
            if (look != null && _builder.PanelOpen) RefreshPanel(look, s);

            // A notice shows for 1.8 s. Alpha stays at 1 until age 0.8, then fades linearly over
            // the last second; for example, age 1.3 gives alpha 0.5.
            float age = t - _noticeAt;
            bool showNotice = age < 1.8f;
            _notice.gameObject.SetActive(showNotice);
            if (showNotice) _notice.color = UiTheme.WithAlpha(_notice.color,
                Mathf.Clamp01((1.8f - age) / 1f));
        }

        /// <summary>
        /// Reads the player's health from GameContext once both the context and the player exist,
        /// returning null until then. While the cached value is non-null it is returned without a
        /// new lookup.
        /// </summary>
        private PlayerHealth GameContextHealth()
        {
            if (_health == null && GameContext.Current != null && GameContext.Current.Player != null)
                _health = GameContext.Current.Player.Health;
            return _health;
        }

        private void RefreshPreview(int wave)
        {
            // The key combines the wave and its helmet-hit count, so the text rebuilds when either
            // changes.
            string key = wave + "|" + _mode.Settings.HelmetHits(wave);
            if (key == _lastKey) return;
            _lastKey = key;
            DefenseSettings s = _mode.Settings;
            // Preview fills _scratch with the kinds spawning that wave, and counts tallies them by
            // the enum's integer value.
            _mode.Preview(wave, _scratch);
            int[] counts = new int[6];
            foreach (DefenseKind k in _scratch) counts[(int)k]++;
            _sb.Clear();
            if (s.IsBossWave(wave)) _sb.Append("BOSS + ESCORT\n");
            Count(counts[0], "WALKERS");
            Count(counts[1], "RUNNERS");
            Count(counts[2], "HELMETS (" + s.HelmetHits(wave) + " HITS)");
            Count(counts[3], "ARMOURED BRUTES");
            Count(counts[4], "RAIDERS (HUNT TOWERS)");
            // After the counts, lists the id of every layout lane active for that wave, separated
            // by spaces.
            _sb.Append("LANES ");
            for (int i = 0; i < _mode.Layout.lanes.Count; i++)
                if (_mode.LaneActive(i, wave)) _sb.Append(_mode.Layout.lanes[i].id).Append(' ');
            _previewText.text = _sb.ToString();
        }

        /// <summary>
        /// Appends one line per kind with a positive count; a zero count adds nothing.
        /// </summary>
        private void Count(int n, string label)
        {
            if (n > 0) _sb.Append(n).Append("  ").Append(label).Append('\n');
        }

        /// <summary>
        /// Built when the tooltip is shown. Locked towers only point to the upgrade shop; unlocked
        /// ones quote level 0's range, damage and fire interval plus the current build cost.
        /// </summary>
        private string TowerTip(int i)
        {
            DefenseSettings s = _mode.Settings;
            TowerDef d = s.towers[i];
            if (!s.IsTowerUnlocked(d))
                return d.name + ": locked. Buy its perk in DEFENSE UPGRADES from the arena picker.";
            TowerLevel l = d.levels[0];
            return d.name + ": " + d.blurb
                + "\nCost " + _mode.BuildCost(d) + " scrap  ·  range " + l.range.ToString("0")
                + " m  ·  damage " + l.damage.ToString("0.#") + "  ·  fire every "
                + l.interval.ToString("0.##") + " s"
                + "\nKey " + d.key + "  ·  hold E on a built tower to upgrade or sell; F repairs it"
                + " for scrap (40% of its value for a full repair, partial if short).";
        }

        // Bold the new value so the change reads as the change, not as part of the current number.
        private void Delta(string label, float a, float b, string fmt, string unit)
        {
            // Skips stats that change by less than 0.001, and any after the fourth row. For
            // example, damage 24.2 to 28.8 with format 0.# prints 24.2 -> 28.8 with the new value
            // bold and +4.6 in bold green.
            if (Mathf.Abs(a - b) < 0.001f || _rowN >= 4) return;
            float d = b - a;
            // Only positive differences get a plus sign. A shrinking interval prints its own minus
            // sign, still in the same green.
            _rows[_rowN++].text = label + "  " + a.ToString(fmt) + " -> <b>" + b.ToString(fmt) + unit
                + "</b>  <color=" + Up + "><b>"
                + (d > 0 ? "+" : "") + d.ToString(fmt) + unit + "</b></color>";
        }

        /// <summary>
        /// Repaints the tower panel on each frame it is open. It sets the title and pips, the
        /// current stats, the optional repair row, either the upgrade offer or the max badge, and
        /// the control, sell and run lines.
        /// </summary>
        private void RefreshPanel(DefenseTower t, DefenseSettings s)
        {
            SetText(_panelTitle, t.Def.name + (t.Boosted ? "  BOOST" : ""));
            UiKit.SetStars(_pips, t.Level);
            // Stats is the tower's current level data. It is compared against the definition's
            // next entry further down.
            TowerLevel l = t.Stats;
            SetText(_panelStats, "L" + t.Level + "  ·  HP " + Mathf.CeilToInt(t.Health) + "/"
                + Mathf.CeilToInt(t.MaxHealth) + "  ·  RANGE " + l.range.ToString("0") + " m  ·  DMG "
                + l.damage.ToString("0.#"));

            // The box and what it pushes down are one clause: both in or both out, so the rest
            // of the panel can never paint over the repair row.
            bool dmg = t.Damaged;
            // The layout changes only when the damaged state flips. After that, just the repair
            // text updates each frame.
            if (dmg != _repairShown)
            {
                _repairShown = dmg;
                float shift = dmg ? 40f : 0f;
                _repairBox.gameObject.SetActive(dmg);
                // The panel grows from 302 to 342, and the upgrade box and the three bottom lines
                // move down 40, the repair box's 34 height plus spacing.
                _panel.GetComponent<RectTransform>().sizeDelta = new Vector2(340f, 302f + shift);
                ((RectTransform)_upBox.transform).anchoredPosition = new Vector2(10f, -66f - shift);
                ((RectTransform)_panelCtl.transform).anchoredPosition = new Vector2(14f, -232f - shift);
                ((RectTransform)_panelSell.transform).anchoredPosition = new Vector2(14f, -254f - shift);
                ((RectTransform)_panelRun.transform).anchoredPosition = new Vector2(14f, -276f - shift);
            }
            if (dmg)
            {
                // Compares scrap to the full repair price; short of it, the row says PARTIAL. With
                // zero scrap the row turns red.
                int full = _mode.RepairFullCost(t);
                bool afford = _mode.Scrap >= full;
                SetText(_repairRow, "REPAIR  +" + Mathf.CeilToInt(t.Missing) + " HP  ·  " + full
                    + " scrap" + (afford ? string.Empty : "  (PARTIAL)"));
                _repairRow.color = _mode.Scrap > 0 ? new Color(1f, 0.8f, 0.25f) : UiTheme.Headshot;
            }

            // A negative upgrade cost marks max level. can also requires scrap to cover the cost.
            int cost = s.UpgradeCost(t.Def, t.Level);
            bool max = cost < 0;
            bool can = !max && _mode.Scrap >= cost;
            _upMax.gameObject.SetActive(max);
            _upCost.gameObject.SetActive(!max);
            _upNeed.gameObject.SetActive(!max && !can);
            for (int i = 0; i < 4; i++) _rows[i].gameObject.SetActive(!max);
            // Box tint at 14% alpha: gold at max, green when affordable, red otherwise.
            _upBox.color = UiTheme.WithAlpha(max ? UiTheme.Gold : can ? UiTheme.Good : UiTheme.Headshot, 0.14f);
            if (max)
            {
                SetText(_upCaption, "UPGRADE");
                SetText(_upMax, "MAX LEVEL");
            }
            else
            {
                // Current stats against the next level's, so each line reads as an offer.
                TowerLevel next = t.Def.levels[t.Level];
                // The definition entry at index t.Level supplies the next level's stats, and the
                // caption names level t.Level + 1.
                SetText(_upCaption, "UPGRADE TO LEVEL " + (t.Level + 1));
                SetText(_upCost, cost + " SCRAP");
                _upCost.color = can ? UiTheme.Good : UiTheme.Headshot;
                // Written even when affordable, but _upNeed is only visible when scrap is short.
                SetText(_upNeed, "NEED " + (cost - _mode.Scrap) + " MORE");

                // Rows are cleared before refilling, so a stat whose difference vanishes leaves no
                // stale line.
                _rowN = 0;
                for (int i = 0; i < 4; i++) _rows[i].text = string.Empty;
                Delta("Damage", l.damage, next.damage, "0.#", "");
                Delta("Range", l.range, next.range, "0.#", " m");
                Delta("Fire every", l.interval, next.interval, "0.##", " s");
                // One extra stat per tower id: shatter's helmet hits, frost's slow as a percentage
                // (0.3 shows 30%), mortar's splash in metres. Other ids get none.
                if (t.Def.id == "shatter") Delta("Helmet hits", l.special, next.special, "0", "");
                else if (t.Def.id == "frost") Delta("Slow", l.special * 100f, next.special * 100f, "0", "%");
                else if (t.Def.id == "mortar") Delta("Splash", l.special, next.special, "0.#", " m");
                // Compares current max health with the next level's health plus 100 for each
                // current level.
                Delta("HP", t.MaxHealth, next.health + 100f * t.Level, "0", "");
            }
            // Recovery verbs in the panel too: the sell/repair half otherwise lives only on the
            // prompt, which the panel's open state replaces.
            SetText(_panelCtl, (dmg ? "F  REPAIR      " : string.Empty) + (max
                ? "RIGHT-CLICK  SELL" : "LEFT-CLICK  UPGRADE      RIGHT-CLICK  SELL"));
            // The control line mentions F repair only while the tower is damaged, and drops the
            // upgrade verb at max level. Sell value and run stats come straight from the mode and
            // the tower.
            SetText(_panelSell, "SELL  +" + _mode.SellValue(t) + " SCRAP");
            SetText(_panelRun, "THIS RUN  " + t.Kills + " KILLS  ·  " + t.Pops + " HELMET POPS");
        }

        // Unchanged strings skip the layout rebuild a Text.text assignment causes.
        private static void SetText(Text t, string s)
        {
            // Assigns only when the string differs, so the repeated per-frame calls leave
            // unchanged text alone.
            if (t.text != s) t.text = s;
        }
    }
}
