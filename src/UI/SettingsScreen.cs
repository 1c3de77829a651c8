/*
 * Builds and runs a tabbed settings menu with Gameplay, Video, Audio, Controls and About pages,
 * each made of panel columns with fixed 64-unit rows. Every control writes straight into a
 * settings store such as GameSettings, UiPrefs, DisplayService or UpdateService. Each control also
 * registers a refresher delegate that pushes the stored value back into the widget without raising
 * its change event. OnShow subscribes RefreshAll to the stores' change events and runs it, so any
 * outside change redraws every page. OnHide unsubscribes and saves both stores, and OnDestroy only
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HeadPoper.Achievements;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Core.Rendering;
using HeadPoper.Net;
using HeadPoper.Updates;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>Settings: tabbed, with a live crosshair preview and a reset-to-defaults action.</summary>
    public sealed class SettingsScreen : MenuScreen
    {
        /// <summary>
        /// Tab captions in page order; the index of each entry is the index into _pages and
        /// _pageReveals, and Build fills pages 0 to 4 in this same order.
        /// </summary>
        private static readonly string[] TabNames = { "GAMEPLAY", "VIDEO", "AUDIO", "CONTROLS", "ABOUT" };

        // Upper bound of the sensitivity slider.
        private const float SensSliderMax = 5.0f;
        /// <summary>
        /// Standard column width; two columns at x 0 and x ColumnW + 88 (908) fill the 1728-wide
        /// body.
        /// </summary>
        private const float ColumnW = 820f;

        /// <summary>
        /// Display names indexed by the integer value of FpsPosition, so their order must follow
        /// that enum's order.
        /// </summary>
        private static readonly string[] FpsPositionNames = { "Top Left", "Top Right", "Bottom Left", "Bottom Right", "Top Centre" };

        /// <summary>
        /// Stock crosshair colours; RebuildSwatches lays these out first and appends any unlocked
        /// colours after them.
        /// </summary>
        private static readonly Color[] Swatches =
        {
            new Color(0.20f, 1.00f, 0.40f), Color.white, new Color(1.00f, 0.90f, 0.20f),
            new Color(0.20f, 0.90f, 1.00f), new Color(1.00f, 0.30f, 0.30f),
            new Color(1.00f, 0.40f, 0.90f), new Color(0.60f, 0.40f, 1.00f),
            new Color(1.00f, 0.60f, 0.10f),
        };

        /// <summary>
        /// One delegate per control that copies the current stored value into that control;
        /// RefreshAll runs them in the order they were added during Build.
        /// </summary>
        private readonly List<Action> _refreshers = new List<Action>(32);
        /// <summary>
        /// One full-size page per tab, all children of the same body rect.
        /// </summary>
        private readonly RectTransform[] _pages = new RectTransform[TabNames.Length];
        /// <summary>
        /// Show and hide animators for the pages, parallel to _pages.
        /// </summary>
        private readonly UiReveal[] _pageReveals = new UiReveal[TabNames.Length];
        private UiSegmented _tabs;
        /// <summary>
        /// Index of the visible page; it starts at 0, matching the page that Build shows instantly.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Parent of the colour chips; it stays null until BuildCrosshair runs, which OnShow checks
        /// before rebuilding.
        /// </summary>
        private RectTransform _swatchRoot;
        private Text _swatchNote;
        /// <summary>
        /// Button effects for the colour chips, parallel to _swatchColors, so index i of one list
        /// matches index i of the other.
        /// </summary>
        private readonly List<UiButtonFx> _swatchFx = new List<UiButtonFx>(16);
        private readonly List<Color> _swatchColors = new List<Color>(16);
        /// <summary>
        /// Guards against double subscription, since OnShow and OnHide can each run more than once
        /// and OnDestroy may follow either.
        /// </summary>
        private bool _subscribed;

        /// <summary>
        /// Focus goes to the button of the tab currently shown, or null when Build has not created
        /// the tabs yet.
        /// </summary>
        public override Selectable DefaultSelection => _tabs == null ? null : _tabs.Buttons[_tab];

        protected override void Build()
        {
            // Builds the tab strip and the body, creates the five pages, lets each page builder
            // fill its page, and finally selects tab 0.
            BuildHeader("Settings", "Changes apply instantly and are saved when you leave.");

            _tabs = new UiSegmented(Root, TabNames, 800f, 52f, "Tabs");
            UiKit.TopLeft(_tabs.Root, 96f, 236f, 800f, 52f);
            // Picking a tab routes through ShowTab, which also keeps the strip's highlight in
            // step.
            _tabs.Picked += ShowTab;
            Stagger(_tabs.Root, new Vector2(0f, -16f), 1f);

            // Stable body box: with every page stretched to fill it, switching tabs swaps
            // which page is visible without the column changing size.
            RectTransform body = UiKit.Rect("Body", Root);
            UiKit.TopLeft(body, 96f, 312f, 1728f, 660f);
            Stagger(body, new Vector2(0f, -24f), 1f);
            for (int i = 0; i < TabNames.Length; i++)
            {
                _pages[i] = UiKit.Rect(TabNames[i], body);
                UiFactory.Stretch(_pages[i], 0f, 0f, 0f, 0f);
                // Each tab glides in on its own instead of appearing at once.
                _pageReveals[i] = UiReveal.On(_pages[i], new Vector2(0f, -14f), 1f);
                // Only page 0 starts visible; every other page starts hidden until ShowTab reveals
                // it.
                _pageReveals[i].SetInstant(i == 0);
            }

            BuildGameplay(_pages[0]);
            BuildVideo(_pages[1]);
            BuildAudio(_pages[2]);
            BuildControls(_pages[3]);
            BuildAbout(_pages[4]);
            // Highlights the first tab to match _tab's initial value of 0.
            _tabs.SetIndex(0);
        }

        public override void OnShow()
        {
            // Rebuilding on every show picks up crosshair colours unlocked since the screen was
            // last open; RebuildSwatches returns early when the count is unchanged.
            if (_swatchRoot != null) RebuildSwatches();
            if (!_subscribed)
            {
                _subscribed = true;
                // All sources funnel into RefreshAll, so a change made anywhere, including by this
                // screen, redraws every control.
                GameSettings.Changed += RefreshAll;
                UiPrefs.Changed += RefreshAll;
                DisplayService.Applied += OnDisplayApplied;
                GraphicsQualitySettings.Changed += OnQualityChanged;
                UpdateService.Changed += RefreshAll;
            }
            // Asks the display service to re-scan before the refresh below, so the monitor row
            // shows current data.
            DisplayService.Refresh();
            RefreshAll();
        }

        public override void OnHide()
        {
            if (_subscribed)
            {
                _subscribed = false;
                GameSettings.Changed -= RefreshAll;
                UiPrefs.Changed -= RefreshAll;
                DisplayService.Applied -= OnDisplayApplied;
                GraphicsQualitySettings.Changed -= OnQualityChanged;
                UpdateService.Changed -= RefreshAll;
            }
            // Leaving the screen is the point where changes are saved to disk, as the header
            // promises.
            SettingsStore.Save();
            UiPrefs.Save();
        }

        /// <summary>
        /// Destruction drops the static event handlers without saving, so the static events keep no
        /// reference to a destroyed screen.
        /// </summary>
        private void OnDestroy() => OnHideUnsubscribeOnly();

        /// <summary>
        /// Does the same unsubscription as OnHide, but returns early when nothing is subscribed and
        /// skips the two Save calls.
        /// </summary>
        private void OnHideUnsubscribeOnly()
        {
            if (!_subscribed) return;
            _subscribed = false;
            GameSettings.Changed -= RefreshAll;
            UiPrefs.Changed -= RefreshAll;
            DisplayService.Applied -= OnDisplayApplied;
            GraphicsQualitySettings.Changed -= OnQualityChanged;
            UpdateService.Changed -= RefreshAll;
        }

        /// <summary>
        /// Runs after a display mode or monitor change; outside the main menu it unlocks the
        /// cursor, then redraws all controls.
        /// </summary>
        private void OnDisplayApplied()
        {
            if (GameFlow.State != FlowState.MainMenu) CursorLock.Unlock();
            RefreshAll();
        }

        private void OnQualityChanged(GraphicsQuality q) => RefreshAll();

        /// <summary>
        /// Pushes the stored values into every widget. Each refresher uses SetValueWithoutNotify,
        /// SetTextWithoutNotify or SetIndex, so the refresh does not write the values back.
        /// </summary>
        private void RefreshAll()
        {
            for (int i = 0; i < _refreshers.Count; i++) _refreshers[i]();
        }

        /// <summary>
        /// Switches pages by hiding the current one and revealing the new one. Picking the tab that
        /// is already shown returns early, which avoids replaying the reveal.
        /// </summary>
        public void ShowTab(int index)
        {
            if (index == _tab) return;
            _pageReveals[_tab].Hide(0.1f, true, null);
            // _tab is updated before the strip and reveal calls so that later calls see the new
            // page index.
            _tab = index;
            _tabs.SetIndex(index);
            _pageReveals[index].Show(0.06f, 0.26f);
        }

        // -------------------------------------------------------------------- columns

        private static RectTransform Column(RectTransform page, string title, float x,
            float width = ColumnW, float height = 660f)
        {
            Image panel = UiKit.Panel(page, UiTheme.Panel, 16f, "Col_" + title);
            UiKit.TopLeft(panel.rectTransform, x, 0f, width, height);
            UiKit.Stroke(panel.rectTransform, UiTheme.Stroke, 16f, "Stroke");
            UiKit.TopLeft(UiKit.SectionLabel(panel.rectTransform, title, "Section").rectTransform,
                36f, 30f, width - 72f, 18f);
            return panel.rectTransform;
        }

        /// <summary>
        /// Height of one settings row; rows stack downward from y 70, below the section title.
        /// </summary>
        private const float RowH = 64f;
        private const float LabelW = 300f;

        /// <summary>
        /// Top edge of a row inside its column, for example row 3 gives 70 + 3 * 64 = 262.
        /// </summary>
        private static float RowY(int row) => 70f + row * RowH;

        /// <summary>
        /// Lays out the label for one row. Without a hint, the label is a 40-tall block at top +
        /// 12, so it sits centred in the 64 row. With a hint, the label shrinks to 26 at top + 6
        /// and the hint goes below it at top + 34.
        /// </summary>
        private static Text RowLabel(RectTransform col, string label, string hint, int row)
        {
            float top = RowY(row);
            Text t = UiKit.Text(col, label, 20, UiFont.Bold, UiTheme.Text, TextAnchor.MiddleLeft, 2f, "L_" + label);
            UiKit.TopLeft(t.rectTransform, 36f, top + (hint != null ? 6f : 12f), LabelW, hint != null ? 26f : 40f);
            UiKit.FitLine(t, 13);

            // Every settings label carries its tooltip; the hint line keeps its written
            // explanation where one exists. A hit area over the label row makes the tooltip
            // appear alongside its control.
            string whatItIs = UiTips.Setting(label);
            // A hover area is added when the tooltip table has text for this label or a hint is
            // given; the table text wins over the hint.
            if (whatItIs != null || hint != null)
            {
                RectTransform cover = UiKit.Rect("Tip_" + label, col);
                UiKit.TopLeft(cover, 28f, top, 300f + 60f, RowH - 6f);
                UiTooltip.Attach(cover, whatItIs ?? hint);
                // Moving the hover area to the first sibling draws it behind everything else in
                // the column. The row's controls stay on top and keep receiving clicks.
                cover.SetAsFirstSibling();
            }
            if (hint != null)
            {
                Text h = UiKit.Text(col, hint, 13, UiFont.Regular, UiTheme.TextMute, TextAnchor.UpperLeft, 0f, "H_" + label);
                UiKit.TopLeft(h.rectTransform, 37f, top + 34f, 340f, 18f);
                UiKit.FitLine(h, 10);
            }
            // Each row after the first gets a faint divider along its top edge, so row 0 sits
            // right under the title with no line.
            if (row > 0)
            {
                UiKit.TopLeft(UiKit.Divider(col, col.sizeDelta.x - 72f, new Color(1f, 1f, 1f, 0.04f)).rectTransform, 36f, top, col.sizeDelta.x - 72f, 1f);
            }
            return t;
        }

        /// <summary>Places a control in row <paramref name="row"/>, vertically centred.</summary>
        private static void ControlAt(RectTransform col, RectTransform control, int row, float x, float w, float h)
        {
            // Centres the control within the row band, for example a 32-tall slider in row 2 sits
            // at 70 + 128 + (64 - 32) / 2 = 214.
            UiKit.TopLeft(control, x, RowY(row) + (RowH - h) * 0.5f, w, h);
        }

        /// <summary>
        /// Builds a labelled slider with a value readout to its right; the readout stretches from
        /// 12 past the slider to 36 short of the column edge.
        /// </summary>
        private Slider SliderRow(
            RectTransform col, string label, string hint, int row, float min, float max,
            Func<float> get, Action<float> set, Func<float, string> format,
            float sliderX = 340f, float sliderW = 330f)
        {
            RowLabel(col, label, hint, row);
            Slider s = UiKit.Slider(col, sliderW, min, max, "S_" + label);
            ControlAt(col, (RectTransform)s.transform, row, sliderX, sliderW, 32f);
            Text value = UiKit.Text(col, string.Empty, 18, UiFont.Black, UiTheme.Text, TextAnchor.MiddleRight, 2f, "V_" + label);
            ControlAt(col, value.rectTransform, row, sliderX + sliderW + 12f,
                col.sizeDelta.x - (sliderX + sliderW + 12f) - 36f, 32f);
            UiKit.FitLine(value, 11);
            // After set, the readout is formatted from get() rather than from v, so it shows the
            // value as stored, including any rounding done inside set.
            s.onValueChanged.AddListener(delegate(float v) { set(v); value.text = format(get()); });
            // The refresher moves the slider without notifying, so it never fires set and writes
            // back to the store.
            _refreshers.Add(delegate { s.SetValueWithoutNotify(get()); value.text = format(get()); });
            return s;
        }

        private UiSwitch SwitchRow(RectTransform col, string label, string hint, int row, Func<bool> get, Action<bool> set)
        {
            RowLabel(col, label, hint, row);
            UiSwitch sw = UiSwitch.Create(col, "Sw_" + label);
            // Switches are right-aligned: 58 wide, ending 36 units from the column edge.
            ControlAt(col, (RectTransform)sw.transform, row, col.sizeDelta.x - 36f - 58f, 58f, 32f);
            sw.Toggled += set;
            // The second argument to SetOn is true while the switch is not active in the scene.
            _refreshers.Add(delegate { sw.SetOn(get(), !sw.isActiveAndEnabled); });
            return sw;
        }

        // -------------------------------------------------------------------- tabs

        private void BuildGameplay(RectTransform page)
        {
            const float colW = 820f;
            // Left column of the Gameplay page: mouse settings, view, HUD, sprint, player name and
            // the reset button.
            RectTransform left = Column(page, "Mouse & View", 0f, colW);

            // The slider keeps a sane manual range; the field accepts anything.
            RowLabel(left, "Sensitivity", "Degrees per count x 0.022", 0);
            // The refresher clamps the slider position to the same SensSliderMax.
            Slider sens = UiKit.Slider(left, 290f, 0.05f, SensSliderMax, "S_Sens");
            ControlAt(left, (RectTransform)sens.transform, 0, 340f, 290f, 32f);
            InputField sensField = UiKit.Input(left, new Vector2(120f, 42f), InputField.ContentType.DecimalNumber, "F_Sens");
            ControlAt(left, (RectTransform)sensField.transform, 0, 664f, 120f, 42f);

            sens.onValueChanged.AddListener(delegate(float v)
            {
                // Slider values are rounded to two decimals before being stored, for example
                // 1.2367 is stored as 1.24.
                GameSettings.Sensitivity = Mathf.Round(v * 100f) / 100f;
            });
            UiFactory.OnCommit(sensField, delegate(string text)
            {
                float parsed;
                // If the text fails to parse, the stored value stays as it was; in either case the
                // field is rewritten from the stored value, so it always shows what was kept.
                if (TryParse(text, out parsed)) GameSettings.Sensitivity = parsed;
                sensField.SetTextWithoutNotify(FormatSens());
            });

            RowLabel(left, "Mouse DPI", "Used for the cm/360 readout", 1);
            InputField dpi = UiKit.Input(left, new Vector2(120f, 42f), InputField.ContentType.IntegerNumber, "F_Dpi");
            ControlAt(left, (RectTransform)dpi.transform, 1, 340f, 120f, 42f);
            UiFactory.OnCommit(dpi, delegate(string text)
            {
                int parsed;
                // DPI accepts only invariant-culture integers; failing input leaves MouseDpi
                // unchanged, and the field is reset to the stored value.
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    GameSettings.MouseDpi = parsed;
                dpi.SetTextWithoutNotify(GameSettings.MouseDpi.ToString(CultureInfo.InvariantCulture));
            });

            Text cm = UiKit.Text(left, string.Empty, 22, UiFont.Black, UiTheme.Accent, TextAnchor.MiddleRight, 2f, "Cm360");
            ControlAt(left, cm.rectTransform, 1, 480f, 304f, 40f);
            UiKit.FitLine(cm, 13);
            Text cmCaption = UiKit.Text(left, "CM / 360", 11, UiFont.Black, UiTheme.TextMute, TextAnchor.LowerRight, 20f, "CmCaption");
            UiKit.TopLeft(cmCaption.rectTransform, 480f, RowY(1) - 2f, 304f, 16f);
            // The caption is built but hidden, because the readout text already ends with "cm /
            // 360°".
            cmCaption.gameObject.SetActive(false);

            _refreshers.Add(delegate
            {
                // A sensitivity above the slider range, such as 8 typed into the field, pins the
                // slider at 5 while the field still shows 8.
                sens.SetValueWithoutNotify(Mathf.Min(GameSettings.Sensitivity, SensSliderMax));
                sensField.SetTextWithoutNotify(FormatSens());
                dpi.SetTextWithoutNotify(GameSettings.MouseDpi.ToString(CultureInfo.InvariantCulture));
                // The cm/360 readout is recomputed from the stored sensitivity and DPI on every
                // refresh, so editing either one updates it.
                cm.text = GameSettings.CmPer360(GameSettings.Sensitivity,
                    GameSettings.MouseDpi).ToString("0.0", CultureInfo.InvariantCulture) + " cm / 360°";
            });

            SliderRow(left, "Field of view", "Vertical (horizontal at 16:9)", 2, 40f, 110f,
                () => GameSettings.VerticalFieldOfView,
                delegate(float v) { GameSettings.VerticalFieldOfView = Mathf.Round(v); },
                FormatFov);

            SwitchRow(left, "Stats panel", "HS%, accuracy, KPM, TTK during play", 3,
                () => UiPrefs.ShowStatsPanel, delegate(bool v) { UiPrefs.ShowStatsPanel = v; });

            RowLabel(left, "Sprint", "Left Shift: hold it, or tap to toggle", 4);
            UiSegmented sprintMode = new UiSegmented(left, new string[] { "HOLD", "TOGGLE" }, 240f, 42f, "Seg_Sprint");
            ControlAt(left, sprintMode.Root, 4, 544f, 240f, 42f);
            // Segment index 1 means toggle mode and index 0 means hold; the refresher maps the
            // flag back the same way.
            sprintMode.Picked += delegate(int i) { GameSettings.SprintToggle = i == 1; };
            _refreshers.Add(delegate { sprintMode.SetIndex(GameSettings.SprintToggle ? 1 : 0); });

            RowLabel(left, "Player name", "Shown to others in multiplayer", 5);
            InputField playerName = UiKit.Input(left, new Vector2(LabelW, 42f), InputField.ContentType.Standard, "F_PlayerName");
            // Input is capped at 20 characters by the field itself.
            playerName.characterLimit = 20;
            ControlAt(left, (RectTransform)playerName.transform, 5, 484f, LabelW, 42f);
            UiFactory.OnCommit(playerName, delegate(string text)
            {
                NetSession.PlayerName = text;
                // The field is rewritten from NetSession.PlayerName after assignment, so it shows
                // whatever the setter actually kept.
                playerName.SetTextWithoutNotify(NetSession.PlayerName);
            });
            _refreshers.Add(delegate { playerName.SetTextWithoutNotify(NetSession.PlayerName); });

            Text tip = UiKit.Paragraph(left,
                "Tip: most players hit heads more consistently between 25 and 45 cm / 360. Lower sensitivity favours precision, higher favours fast flicks.",
                15, UiTheme.TextMute, TextAnchor.UpperLeft);
            UiKit.TopLeft(tip.rectTransform, 36f, RowY(6) + 10f, colW - 72f, 50f);
            UiKit.FitBlock(tip, 11);

            // Anchored to the column's bottom-left corner, 36 in and 34 up, instead of being
            // placed on a row.
            UiFactory.Place((RectTransform)UiKit.Button(left, "Reset all to defaults", ButtonStyle.Secondary,
                new Vector2(LabelW, 50f), ResetAll, 15, null).transform,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(36f, 34f), new Vector2(LabelW, 50f));

            BuildCrosshair(page);
        }

        /// <summary>
        /// Right column of the Gameplay page: a live preview card at top right, then style and
        /// colour pickers to its left, then size sliders from row 3.
        /// </summary>
        private void BuildCrosshair(RectTransform page)
        {
            const float colW = 820f;
            const float x = 908f;
            const float pad = 36f;
            RectTransform right = Column(page, "Crosshair", x, colW);
            // The config object is read once here, and every delegate below changes this same
            // instance and then calls NotifyChanged.
            CrosshairConfig cfg = GameSettings.Crosshair;

            float previewW = 220f;
            UiSegmented style = null;

            // Live preview card (right of the title)
            Image previewCard = UiKit.Panel(right, Color.white, 12f, "Preview");
            // The mask clips the preview's children, including the crosshair, to the card's
            // bounds.
            previewCard.gameObject.AddComponent<RectMask2D>();
            // The card sits flush right inside the padding: x = 820 - 36 - 220 = 564.
            UiKit.TopLeft(previewCard.rectTransform, colW - pad - previewW, 26f, previewW, 220f);
            // Sample backdrop behind the crosshair preview (gradient instead of a flat slab)
            previewCard.gameObject.AddComponent<UiGradient>().Set(
                new Color(0.36f, 0.38f, 0.42f), new Color(0.55f, 0.66f, 0.8f), false);
            UiKit.Stroke(previewCard.rectTransform, UiTheme.StrokeStrong, 12f, "Stroke");

            // Decoy targets so you can see the crosshair against them
            UiFactory.Place(UiKit.Sprite(previewCard.rectTransform, UiTheme.Disc, new Color(1f, 0.55f, 0.18f), "Head").rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 6f), new Vector2(46f, 46f));
            UiFactory.Place(UiKit.Panel(previewCard.rectTransform, new Color(0.95f, 0.36f, 0.1f), 14f, "Body").rectTransform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, -10f), new Vector2(76f, 90f));

            // The preview uses the same renderer as in-game.
            CrosshairView.Create(previewCard.rectTransform, null);
            Text capA = UiKit.Text(previewCard.rectTransform, "LIVE PREVIEW", 10, UiFont.Black, UiTheme.WithAlpha(Color.white, 0.7f), TextAnchor.UpperLeft, 20f, "Caption");
            UiKit.TopLeft(capA.rectTransform, 12f, 10f, previewW - 24f, 14f);
            UiKit.FitLine(capA, 8);
            Text capB = UiKit.Text(previewCard.rectTransform, "SPREAD SWEEPS 0 TO 2.5°", 9, UiFont.Bold, UiTheme.WithAlpha(Color.white, 0.55f), TextAnchor.UpperLeft, 8f, "CaptionSub");
            UiKit.TopLeft(capB.rectTransform, 12f, 26f, previewW - 24f, 13f);
            UiKit.FitLine(capB, 7);

            // Left column: style, colours
            float left = colW - pad - previewW - 24f;
            UiKit.TopLeft(UiKit.Text(right, "Style", 20, UiFont.Bold, UiTheme.Text, TextAnchor.MiddleLeft, 2f, "L_Style").rectTransform,
                pad, 74f, 200f, 30f);
            // The style strip spans from the padding to 24 units short of the preview card: 540 -
            // 36 = 504 wide.
            style = new UiSegmented(right, new string[] { "Cross", "Dot", "Both" }, left - pad, 44f, "Style");
            UiKit.TopLeft(style.Root, pad, 110f, left - pad, 44f);
            // The segment index is cast straight to CrosshairStyle, so Cross, Dot and Both must
            // follow that enum's order.
            style.Picked += delegate(int i) { cfg.Style = (CrosshairStyle)i; GameSettings.NotifyChanged(); };
            _refreshers.Add(delegate { style.SetIndex((int)cfg.Style); });

            // Colour swatches
            UiKit.TopLeft(UiKit.Text(right, "Colour", 20, UiFont.Bold, UiTheme.Text, TextAnchor.MiddleLeft, 2f, "L_Colour").rectTransform,
                pad, 172f, 200f, 30f);
            // The chip area is also 504 wide; RebuildSwatches derives chip size and columns from
            // this width.
            _swatchRoot = UiKit.Rect("Swatches", right);
            UiKit.TopLeft(_swatchRoot, pad, 198f, left - pad, 60f);
            _swatchNote = UiKit.Text(right, string.Empty, 12, UiFont.Black, UiTheme.Gold, TextAnchor.MiddleRight, 16f, "SwatchNote");
            UiKit.TopLeft(_swatchNote.rectTransform, 200f, 172f, left - pad - 200f, 30f);
            UiKit.FitLine(_swatchNote, 8);
            RebuildSwatches();
            _refreshers.Add(delegate
            {
                // Highlights each chip whose colour is close to the current crosshair colour;
                // ApproxColor ignores alpha.
                for (int i = 0; i < _swatchFx.Count; i++)
                    _swatchFx[i].Active = ApproxColor(_swatchColors[i], cfg.Color);
            });

            int row = 3;
            // Rows 3 to 6 hold the sliders, and row 7 holds the Dynamic gap switch; the
            // post-increment gives each slider the next row.
            CrosshairSlider(right, "Size",      row++, 1f, 30f, () => cfg.Size,      v => cfg.Size = v);
            CrosshairSlider(right, "Thickness", row++, 1f, 8f,  () => cfg.Thickness, v => cfg.Thickness = v);
            CrosshairSlider(right, "Gap",       row++, 0f, 30f, () => cfg.Gap,       v => cfg.Gap = v);
            // Outline is shown as 0 while it is off. Dragging above 0.01 turns it on and stores
            // the thickness; dragging to 0 turns it off.
            CrosshairSlider(right, "Outline",   row++, 0f, 4f,  () => cfg.Outline ? cfg.OutlineThickness : 0f,
                delegate(float v) { cfg.Outline = v > 0.01f; cfg.OutlineThickness = v; });
            SwitchRow(right, "Dynamic gap", "Widens with weapon spread", row,
                () => cfg.Dynamic, delegate(bool v) { cfg.Dynamic = v; GameSettings.NotifyChanged(); });
        }

        /// <summary>
        /// Lays out one chip per stock colour plus one per unlocked colour. It rebuilds only when
        /// that total differs from the current chip count, so repeated OnShow calls cost nothing.
        /// </summary>
        private void RebuildSwatches()
        {
            AchievementService service = AchievementService.Current;
            List<CrosshairColorDef> owned = service != null
                ? service.OwnedCrosshairColors()
                : new List<CrosshairColorDef>();
            int count = Swatches.Length + owned.Count;
            if (count == _swatchColors.Count) return;

            // Children are destroyed in reverse order; both lists are cleared and refilled before
            // any chip is recreated.
            for (int i = _swatchRoot.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_swatchRoot.GetChild(i).gameObject);
            _swatchFx.Clear();
            _swatchColors.Clear();
            _swatchColors.AddRange(Swatches);
            for (int i = 0; i < owned.Count; i++)
                _swatchColors.Add(owned[i].Color);
            // The gold note counts unlocked colours and is blank when there are none.
            _swatchNote.text = owned.Count > 0 ? "+" + owned.Count + " UNLOCKED" : string.Empty;

            float width = _swatchRoot.sizeDelta.x;
            const float gap = 8f;
            const float wideGap = 6f;
            // Past ten chips the palette wraps into two rows.
            const float rowGap = 8f;
            const float rowBand = 26f;
            // Up to ten chips form a single row of chips up to 40 wide. With eight stock colours,
            // size = min(40, (504 - 7 * 8) / 8 = 56) = 40.
            bool wide = count > 10;
            // Past ten chips they split into two rows; for 11 chips, columns = ceil(5.5) = 6 and
            // size = min(26, (504 - 5 * 6) / 6 = 79) = 26.
            int columns = wide ? Mathf.CeilToInt(count / 2f) : count;
            float step = wide ? wideGap : gap;
            float size = Mathf.Min(wide ? rowBand : 40f, (width - (columns - 1) * step) / columns);
            CrosshairConfig cfg = GameSettings.Crosshair;
            for (int i = 0; i < count; i++)
            {
                Color c = _swatchColors[i];
                UiButtonFx fx;
                Button b = UiKit.Card(_swatchRoot, new Vector2(size, size),
                    delegate { cfg.Color = c; GameSettings.NotifyChanged(); },
                    out fx, "Swatch" + i);
                // Swatches show their own colour in every state, with a smaller corner radius.
                fx.normalColor = fx.hoverColor = fx.activeColor = c;
                fx.glow.color = new Color(1f, 1f, 1f, 0f);
                fx.clickSound = UiSound.Tab;
                fx.hoverScale = 1.1f;
                // Only images that use the rounded sprites get the smaller radius.
                foreach (Image img in b.GetComponentsInChildren<Image>())
                    if (img.sprite == UiTheme.Rounded || img.sprite == UiTheme.RoundedStroke)
                        UiKit.SetRadius(img, wide ? 6f : 8f);
                // Applies the overridden colours at once, so the chip does not fade from the
                // default card colour.
                fx.Snap();
                int r = wide ? i / columns : 0, col = wide ? i % columns : i;
                // A single row starts at y 8; two rows start at y 2 and 2 + 26 + 6 = 34, so the
                // second row ends at 60, the full height of the chip area.
                UiKit.TopLeft((RectTransform)b.transform, col * (size + step), (wide ? 2f : rowGap) + r * (size + step), size, size);
                // Unlocked colours join the palette as ordinary options; a small gold dot keeps
                // the earned colours distinguishable from the stock ones.
                if (i >= Swatches.Length)
                {
                    Image dot = UiKit.Sprite(b.transform, UiTheme.Disc, UiTheme.Gold, "Earned");
                    UiFactory.Place(dot.rectTransform, new Vector2(1f, 1f), new Vector2(0.5f, 0.5f),
                        new Vector2(-2f, -2f), new Vector2(8f, 8f));
                    // The dot does not take raycasts, so clicks on it reach the chip button.
                    dot.raycastTarget = false;
                }
                _swatchFx.Add(fx);
            }
        }

        /// <summary>Slider row for a crosshair value, snapped to half steps.</summary>
        private void CrosshairSlider(RectTransform col, string label, int row, float min, float max, Func<float> get, Action<float> set)
        {
            float width = col.sizeDelta.x;
            SliderRow(col, label, null, row, min, max, get,
                delegate(float v) { set(Mathf.Round(v * 2f) / 2f); GameSettings.NotifyChanged(); },
                delegate(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); },
                220f, width - 220f - 36f - 70f);
        }

        // -------------------------------------------------------------------- video

        private void BuildVideo(RectTransform page)
        {
            // -------- display
            RectTransform disp = Column(page, "Display", 0f, ColumnW, LabelW);

            RowLabel(disp, "Monitor", "Move the game to another screen", 0);
            UiStepper monitor = new UiStepper(disp, 420f, CycleMonitor, "Monitor");
            ControlAt(disp, monitor.Root, 0, 364f, 420f, 44f);

            RowLabel(disp, "Window mode", null, 1);
            bool exclusive = DisplayService.SupportsExclusive;
            // modes and modeNames are parallel arrays. The names shown depend on whether exclusive
            // fullscreen is supported, and with it supported, Fullscreen is labelled "Borderless".
            WindowMode[] modes = exclusive
                ? new[] { WindowMode.Fullscreen, WindowMode.Exclusive, WindowMode.Windowed }
                : new[] { WindowMode.Fullscreen, WindowMode.Windowed };
            string[] modeNames = exclusive
                ? new[] { "Borderless", "Exclusive", "Windowed" }
                : new[] { "Fullscreen", "Windowed" };
            UiSegmented window = new UiSegmented(disp, modeNames, 420f, 44f, "WindowMode");
            ControlAt(disp, window.Root, 1, 364f, 420f, 44f);
            // The picked segment is mapped through the same array, so the index picked matches the
            // modes entry.
            window.Picked += delegate(int i) { DisplayService.SelectMode(modes[i]); };

            Text hint = UiKit.Text(disp, string.Empty, 14, UiFont.Regular, UiTheme.TextMute, TextAnchor.UpperLeft, 0f, "DisplayHint");
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.TopLeft(hint.rectTransform, 36f, RowY(2) + 14f, 748f, 40f);
            UiKit.FitBlock(hint, 10);

            _refreshers.Add(delegate
            {
                bool supported = DisplayService.Supported;
                int count = DisplayService.Count;
                bool busy = DisplayService.IsBusy;
                // Moving to another monitor needs support, at least two displays and no move
                // already in progress; the window-mode strip needs only support and no move in
                // progress.
                bool canMove = supported && count > 1 && !busy;
                monitor.Prev.interactable = monitor.Next.interactable = canMove;
                // The unsupported and busy states take priority over the display name; the text
                // falls back to a label for the current index.
                monitor.Value.text = !supported ? "Unavailable" : busy ? "Moving..."
                    : count == 0 ? "No displays found" : DisplayService.Label(DisplayService.CurrentIndex);
                hint.text = !supported ? DisplayService.UnsupportedReason
                    : count == 1 ? "Only one display detected." : string.Empty;
                window.SetInteractable(supported && !busy);
                // The highlighted segment is found by looking up the stored WindowMode in the
                // modes array shown.
                window.SetIndex(Array.IndexOf(modes, GameSettings.WindowMode));
            });

            // -------- FPS counter
            RectTransform fps = Column(page, "FPS counter", 0f, ColumnW, 282f);
            // Column pins the panel at y 0, so it is moved here to sit below the 300-tall Display
            // column.
            UiKit.TopLeft(fps, 0f, 324f, ColumnW, 282f);

            SwitchRow(fps, "Show FPS", "Smoothed counter, visible in menus and in game", 0,
                () => GameSettings.ShowFps, delegate(bool v) { GameSettings.ShowFps = v; });

            RowLabel(fps, "FPS position", "Corner or edge it sits at", 1);
            UiStepper fpsPos = new UiStepper(fps, 420f, delegate(int step)
            {
                int n = FpsPositionNames.Length;
                // The position wraps in both directions, for example stepping back from Top Left
                // (0) with n = 5 gives ((0 - 1) % 5 + 5) % 5 = 4, Top Centre.
                GameSettings.FpsPosition = (FpsPosition)((((int)GameSettings.FpsPosition + step) % n + n) % n);
                // The stepper has no refresher call of its own, so it runs RefreshAll to redraw
                // its label.
                RefreshAll();
            }, "FpsPosition");
            ControlAt(fps, fpsPos.Root, 1, 364f, 420f, 44f);

            RowLabel(fps, "FPS detail", "Add frame time and 1% low", 2);
            UiSegmented fpsDetail = new UiSegmented(fps, new string[] { "FPS only", "FPS + ms + 1% low" }, 420f, 44f, "FpsDetail");
            ControlAt(fps, fpsDetail.Root, 2, 364f, 420f, 44f);
            fpsDetail.Picked += delegate(int i) { GameSettings.FpsDetail = i == 1 ? FpsDetail.Full : FpsDetail.FpsOnly; };

            _refreshers.Add(delegate
            {
                fpsPos.Value.text = FpsPositionNames[(int)GameSettings.FpsPosition];
                // The position and detail controls are locked whenever the counter is hidden.
                fpsPos.Prev.interactable = fpsPos.Next.interactable = GameSettings.ShowFps;
                fpsDetail.SetInteractable(GameSettings.ShowFps);
                fpsDetail.SetIndex(GameSettings.FpsDetail == FpsDetail.Full ? 1 : 0);
            });

            // -------- performance
            const float halfW = 820f;
            // Places the Performance column in the right half, at 820 + 88 = 908.
            float leftX = ColumnW + 88f;
            RectTransform perf = Column(page, "Performance", leftX, halfW, 340f);

            RowLabel(perf, "Graphics quality", "Shadows, SSAO and anti-aliasing", 0);
            UiSegmented quality = new UiSegmented(perf, new string[] { "Low", "Medium", "High" }, 360f, 44f, "Quality");
            ControlAt(perf, quality.Root, 0, halfW - 36f - 360f, 360f, 44f);
            // The segment index is cast to GraphicsQuality, so Low, Medium and High must follow
            // that enum's order.
            quality.Picked += delegate(int i) { GraphicsQualitySettings.Set((GraphicsQuality)i); };
            _refreshers.Add(delegate { quality.SetIndex((int)GraphicsQualitySettings.Current); });

            SwitchRow(perf, "VSync", "Sync to the display refresh (adds latency)", 1,
                () => UiPrefs.VSync, delegate(bool v) { UiPrefs.VSync = v; });

            RowLabel(perf, "Frame cap", "Ignored while VSync is on", 2);
            string[] capNames = new string[UiPrefs.FpsCaps.Length];
            // A cap of 0 is labelled "Max"; other caps show their number, and segment i stands for
            // FpsCaps[i].
            for (int i = 0; i < capNames.Length; i++) capNames[i] = UiPrefs.FpsCaps[i] == 0 ? "Max" : UiPrefs.FpsCaps[i].ToString();
            UiSegmented cap = new UiSegmented(perf, capNames, 460f, 44f, "FpsCap");
            ControlAt(perf, cap.Root, 2, halfW - 36f - 460f, 460f, 44f);
            cap.Picked += delegate(int i) { UiPrefs.FpsCap = UiPrefs.FpsCaps[i]; };

            _refreshers.Add(delegate
            {
                cap.SetIndex(Array.IndexOf(UiPrefs.FpsCaps, UiPrefs.FpsCap));
                // The cap strip is locked while VSync is on, which matches its hint that the cap
                // is ignored then.
                cap.SetInteractable(!UiPrefs.VSync);
            });

            Text note = UiKit.Paragraph(perf, "For the crispest aim feel keep VSync off and cap a little above your monitor's refresh rate.", 15, UiTheme.TextMute, TextAnchor.UpperLeft);
            UiKit.TopLeft(note.rectTransform, 36f, RowY(3) + 16f, halfW - 72f, 50f);
            UiKit.FitBlock(note, 11);
        }

        /// <summary>Steps between connected monitors, wrapping in both directions.</summary>
        private void CycleMonitor(int step)
        {
            // With fewer than two displays nothing happens. An unknown current index (below 0)
            // jumps to display 0, and otherwise the index wraps, so from 2 of 3 stepping forward
            // gives 0.
            int count = DisplayService.Count;
            if (count < 2) return;
            int current = DisplayService.CurrentIndex;
            DisplayService.SelectDisplay(current < 0 ? 0 : ((current + step) % count + count) % count);
            RefreshAll();
        }

        // -------------------------------------------------------------------- audio

        private void BuildAudio(RectTransform page)
        {
            // Volume sliders store 0 to 1 and display whole percents through Percent.
            RectTransform vol = Column(page, "Volume", 0f, ColumnW, 330f);
            SliderRow(vol, "Master", null, 0, 0f, 1f, () => GameSettings.MasterVolume,
                delegate(float v) { GameSettings.MasterVolume = v; }, Percent);
            SliderRow(vol, "Effects", "Gunshots, hits, enemies", 1, 0f, 1f,
                () => UiPrefs.SfxVolume, delegate(float v) { UiPrefs.SfxVolume = v; }, Percent);
            Slider ui = SliderRow(vol, "Interface", "Menu and HUD sounds", 2, 0f, 1f,
                () => UiPrefs.UiVolume, delegate(float v) { UiPrefs.UiVolume = v; }, Percent);
            // Plays one tick as feedback while the interface volume changes.
            ui.onValueChanged.AddListener(delegate(float _) { UiAudio.Play(UiSound.Tick, 1f, 1f); });

            RectTransform design = Column(page, "Sound design", ColumnW + 88f, ColumnW, 330f);
            Text c = UiKit.Paragraph(design, "Every sound in HeadPopper is synthesized at launch. The headshot "
                + "\"tink + pop\" is mixed to cut through everything else, so keep Effects high enough to hear it "
                + "— it is the fastest confirmation your aim was true.", 17, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(c.rectTransform, 36f, 70f, design.sizeDelta.x - 72f, 140f);
            UiKit.FitBlock(c, 12);
        }

        // -------------------------------------------------------------------- controls

        private void BuildControls(RectTransform page)
        {
            // Binding tables: column 0 is the label, column 1 is space-separated key names, each
            // drawn as its own key cap.
            string[,] left =
            {
                { "Move", "W A S D" }, { "Sprint", "SHIFT" }, { "Jump", "SPACE" },
                { "Fire", "LMB" }, { "Aim / scope", "RMB" }, { "Reload", "R" }, { "Pick up", "E" },
            };
            string[,] right =
            {
                { "Primary / secondary", "1 2" }, { "Swap weapon", "Q WHEEL" },
                { "Restart run", "BACKSPACE" }, { "Pause / back", "ESC" },
                { "Debug: weapon pickup", "F10" }, { "Debug: ammo crate", "F11" },
            };

            // The row count of each table sets how many rows BindingRows builds in that column.
            BindingRows(Column(page, "Movement & combat", 0f, ColumnW, 540f), left);
            BindingRows(Column(page, "Weapons & session", ColumnW + 88f, ColumnW, 540f), right);

            Text hint = UiKit.Text(page,
                "Bindings are fixed in this version. Hold or toggle sprint under Gameplay. Raw mouse input, no acceleration or smoothing.",
                15, UiFont.Regular, UiTheme.TextMute, TextAnchor.UpperLeft, 0f, "Note");
            UiKit.TopLeft(hint.rectTransform, 4f, 564f, 1200f, 22f);
            UiKit.FitLine(hint, 11);
        }

        /// <summary>
        /// Builds one row per table entry. It never reads input settings, so it shows only the
        /// fixed text in the tables.
        /// </summary>
        private static void BindingRows(RectTransform col, string[,] rows)
        {
            for (int row = 0; row < rows.GetLength(0); row++)
            {
                RowLabel(col, rows[row, 0], null, row);

                // Caps collection is RIGHT-aligned: start at the card's right edge inset and
                // advance leftwards, so a short binding sits against the edge it is documenting.
                string[] keys = rows[row, 1].Split(' ');
                float right = col.sizeDelta.x - 36f;
                // For "Q WHEEL", the WHEEL cap is placed first, ending 36 from the edge, then Q
                // goes 8 units to its left.
                for (int k = keys.Length - 1; k >= 0; k--)
                {
                    RectTransform cap = UiKit.KeyCap(col, keys[k], 34f);
                    right -= cap.sizeDelta.x;
                    UiKit.TopLeft(cap, right, RowY(row) + (RowH - 34f) * 0.5f, cap.sizeDelta.x, 34f);
                    right -= 8f;
                }
            }
        }

        // -------------------------------------------------------------------- about & updates

        private void BuildAbout(RectTransform page)
        {
            const float colW = 820f;
            // Update column; its height reuses LabelW (300), like the Display column.
            RectTransform upd = Column(page, "Version & updates", 0f, colW, LabelW);

            RowLabel(upd, "Installed version", null, 0);
            Text version = UiKit.Text(upd, "v" + UpdateService.CurrentVersion, 22, UiFont.Black, UiTheme.Text,
                TextAnchor.MiddleRight, 2f, "V_Version");
            ControlAt(upd, version.rectTransform, 0, LabelW + 184f, LabelW, 40f);
            UiKit.FitLine(version, 14);

            RowLabel(upd, "Updates", "Checked automatically at the main menu", 1);
            Button action = UiKit.Button(upd, "Check for updates", ButtonStyle.Secondary,
                new Vector2(280f, 46f), OnUpdateAction, 15, "UpdateAction");
            ControlAt(upd, (RectTransform)action.transform, 1, LabelW + 204f, 280f, 46f);
            // The button's label text is taken from its effect component so the refresher can
            // rename the button by state.
            Text actionLabel = action.GetComponent<UiButtonFx>().label;

            Text status = UiKit.Text(upd, string.Empty, 16, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperLeft, 0f, "UpdateStatus");
            status.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.TopLeft(status.rectTransform, 36f, RowY(2) + 18f, 748f, 60f);
            UiKit.FitBlock(status, 11);

            _refreshers.Add(delegate
            {
                UpdateService s = UpdateService.Current;
                UpdateState state = s != null ? s.State : UpdateState.Disabled;
                // The button is locked while the update service is disabled and during check,
                // verify, install and restart; it stays clickable during a download so it can
                // cancel.
                action.interactable = state != UpdateState.Disabled && state != UpdateState.Checking
                    && state != UpdateState.Verifying && state != UpdateState.Installing
                    && state != UpdateState.Restarting;
                // The caption follows the same order as OnUpdateAction: cancel while downloading,
                // offer to update when a newer version is known and the service is idle, and
                // otherwise check.
                actionLabel.text = state == UpdateState.Downloading ? "CANCEL DOWNLOAD"
                    : s != null && s.UpdateKnown && !s.IsBusy ? "UPDATE TO V" + s.Latest.version.ToUpperInvariant()
                    : "CHECK FOR UPDATES";
                // Failures are shown in the headshot colour, an available update in the accent
                // colour, and everything else dimmed.
                status.color = state == UpdateState.Failed || state == UpdateState.CheckFailed ? UiTheme.Headshot
                    : state == UpdateState.Available ? UiTheme.Accent : UiTheme.TextDim;
                status.text = UpdateStatusLine(s);
            });

            RectTransform danger = Column(page, "Danger zone", 0f, colW, 190f);
            // Moves the danger panel below the 300-tall update panel, in place of Column's y of 0.
            danger.anchoredPosition = new Vector2(0f, -330f);

            RowLabel(danger, "Reset progress", "Level, XP, guns, stars, stats, achievements", 0);
            Button resetBtn = UiKit.Button(danger, "Reset progress", ButtonStyle.Secondary, new Vector2(280f, 46f),
                ResetProgressDialog.Show, 15, "ResetProgress");
            ControlAt(danger, (RectTransform)resetBtn.transform, 0, colW - 36f - 280f, 280f, 46f);
            UiButtonFx resetFx = resetBtn.GetComponent<UiButtonFx>();
            if (resetFx != null && resetFx.label != null) resetFx.label.color = UiTheme.Headshot;

            Text resetHint = UiKit.Text(danger, "Leave the match first", 16, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 0f, "ResetHint");
            UiKit.TopLeft(resetHint.rectTransform, 36f, RowY(1) + 8f, colW - 72f, 30f);

            _refreshers.Add(delegate
            {
                // Resetting progress is only allowed at the main menu with no network session, or
                // with one whose status is Offline; otherwise the button is locked and the hint is
                // shown.
                bool blocked = GameFlow.State != FlowState.MainMenu
                    || (NetSession.Current != null && NetSession.Current.Status != NetStatus.Offline);
                resetBtn.interactable = !blocked;
                resetHint.gameObject.SetActive(blocked);
            });

            RectTransform about = Column(page, "About", ColumnW + 88f, colW, LabelW);
            Text about1 = UiKit.Paragraph(about,
                "HeadPopper is a free headshot trainer: everything you see and hear is generated by the game itself. Updates download from the official site, are checksum-verified and install next to the game; your profile and settings are never touched.",
                17, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(about1.rectTransform, 36f, 70f, about.sizeDelta.x - 72f, 120f);
            UiKit.FitBlock(about1, 12);
            // Anchored to the About column's bottom-left corner, 36 in and 30 up.
            UiFactory.Place((RectTransform)UiKit.Button(about, "Open download page", ButtonStyle.Ghost, new Vector2(280f, 46f), OpenDownloadPage,
                15, "Site").transform,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(36f, 30f), new Vector2(280f, 46f));
        }

        /// <summary>
        /// Does what the action button's current caption says: cancel a download in progress, start
        /// installing a known update, or else run a manual check.
        /// </summary>
        private static void OnUpdateAction()
        {
            UpdateService service = UpdateService.Current;
            if (service == null) return;
            if (service.State == UpdateState.Downloading) { service.Cancel(); return; }
            if (service.UpdateKnown) { service.BeginUpdate(); return; }
            service.CheckNow(true);
        }

        /// <summary>
        /// Without an update service, the manifest URL with "latest.json" removed is opened in the
        /// browser instead.
        /// </summary>
        private static void OpenDownloadPage()
        {
            if (UpdateService.Current != null) UpdateService.Current.OpenDownloadPage();
            else Application.OpenURL(UpdateService.DefaultManifestUrl.Replace("latest.json", string.Empty));
        }

        /// <summary>
        /// Maps each update state to a status sentence; a null service or a state not listed gives
        /// a fixed or empty string.
        /// </summary>
        private static string UpdateStatusLine(UpdateService s)
        {
            if (s == null) return "Updates are unavailable.";
            switch (s.State)
            {
                case UpdateState.Disabled:    return s.DisabledReason;
                case UpdateState.Idle:        return "Not checked yet.";
                case UpdateState.Checking:    return "Checking for updates…";
                case UpdateState.UpToDate:    return "You're on the latest version.";
                // Any stored error message takes priority over the generic text.
                case UpdateState.CheckFailed: return s.Error ?? "Couldn't reach the update server.";
                case UpdateState.Available:
                    return "Version " + s.Latest.version + " is available" + (s.CanInstallInPlace
                        ? " (installs in place, then restarts)." : ".");
                // Progress is floored to a whole percent, for example 0.457 shows 45%.
                case UpdateState.Downloading: return "Downloading v" + s.Latest.version + "… " + Mathf.FloorToInt(s.Progress * 100f) + "%";
                case UpdateState.Verifying:   return "Verifying the download…";
                case UpdateState.Installing:  return "Unpacking…";
                case UpdateState.Restarting:  return "Restarting into the new version…";
                case UpdateState.Failed:      return s.Error ?? "The update failed.";
                default:                      return string.Empty;
            }
        }

        /// <summary>
        /// Resets both stores, saves them at once instead of waiting for OnHide, then redraws every
        /// control.
        /// </summary>
        private void ResetAll()
        {
            GameSettings.ResetToDefaults();
            UiPrefs.ResetToDefaults();
            SettingsStore.Save();
            UiPrefs.Save();
            RefreshAll();
        }

        // -------------------------------------------------------------------- helpers

        private static bool ApproxColor(Color a, Color b)
        {
            // Per-channel tolerance of 0.02 on red, green and blue, ignoring alpha, so a colour
            // that round-tripped through storage still matches its chip.
            return Mathf.Abs(a.r - b.r) < 0.02f && Mathf.Abs(a.g - b.g) < 0.02f && Mathf.Abs(a.b - b.b) < 0.02f;
        }

        /// <summary>
        /// Rounds to the nearest percent, for example 0.456 gives "46%".
        /// </summary>
        private static string Percent(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }

        private static string FormatSens()
        {
            // Shows up to three decimals with trailing zeros dropped, for example 1.5 rather than
            // 1.500.
            return GameSettings.Sensitivity.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatFov(float vfov)
        {
            // Horizontal FOV at 16:9: tan(h/2) = tan(v/2) * 16/9.
            float h = 2f * Mathf.Atan(Mathf.Tan(vfov * 0.5f * Mathf.Deg2Rad) * (16f / 9f)) * Mathf.Rad2Deg;
            // For 70° vertical: tan(35°) * 16/9 ≈ 1.245, atan gives ≈ 51.2°, doubled to ≈ 102°.
            // The result is "70°" followed by "(102°)" in a grey rich-text tag.
            return Mathf.RoundToInt(vfov) + "°  <color=#8B93A0>(" + Mathf.RoundToInt(h) + "°)</color>";
        }

        private static bool TryParse(string text, out float value)
        {
            // Commas become dots so "1,5" parses as 1.5 under the invariant culture; a thousands
            // separator such as "1,000" then reads as 1.
            text = text.Replace(',', '.');
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
