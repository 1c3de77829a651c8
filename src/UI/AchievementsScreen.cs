/*
 * Builds an achievements browser: Build lays out the category tabs, a completion meter, the title
 * picker and a scroll list once, and OnShow then reads AchievementService.Current to fill the
 * meter and picker and rebuild the cards. Tab picks go through ShowCategory, which clamps and
 * syncs the index before rebuilding. Rebuild clears the list and places the filtered catalog two
 * cards per row, and BuildCard draws each card from its definition, its earned record and its
 * progress. When there is no service, every reader falls back to nothing earned, zero progress and
 * no owned titles.
 */
using System.Collections.Generic;
using System.Text;
using HeadPoper.Achievements;
using HeadPoper.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    // Achievements: the catalog's achievements behind the standard menu column. A segmented category
    // filter, a completion meter, and the player's equipped title. Every card opens with its icon,
    // name, description, progress bar and cosmetic rewards; earned cards carry their medal and date.
    public sealed class AchievementsScreen : MenuScreen
    {
        /// <summary>
        /// Width of the card list, which two 856-wide cards plus their 16 gap fill exactly (856 +
        /// 16 + 856 = 1728).
        /// </summary>
        const float BodyW  = 1728f;
        /// <summary>
        /// Used as the row height and the card height, and also as the left inset of the text
        /// column so that text starts past the medal.
        /// </summary>
        const float CardH  = 128f;

        /// <summary>
        /// Rebuild's filter depends on this order: tab 0 shows everything, and tab k shows
        /// categories whose integer value is k - 1.
        /// </summary>
        static readonly string[] TabNames = { "ALL", "PRECISION", "STREAKS", "WAVES", "BOSSES", "CHALLENGES", "WEAPONS", "ARENAS", "DEDICATION", "SECRET" };

        /// <summary>
        /// Snapshot of owned titles, refilled by RefreshTitles. StepTitle indexes into it, so it
        /// must be refreshed after any change of title.
        /// </summary>
        readonly List<TitleDef> _titles = new List<TitleDef>();

        UiSegmented _tabs;
        RectTransform _content;
        ScrollRect _scroll;
        Text _count;
        RectTransform _fill;
        UiStepper _titleStepper;
        Text _titleHint;
        /// <summary>
        /// Kept between visits, so OnShow reopens the last category the player picked.
        /// </summary>
        int _tab;

        /// <summary>
        /// Stays null until Build has created the tabs.
        /// </summary>
        public override Selectable DefaultSelection { get { return _tabs == null ? null : _tabs.Buttons[_tab]; } }

        protected override void Build()
        {
            BuildHeader("Achievements", string.Empty);

            _tabs = new UiSegmented(Root, TabNames, 1180f, 52f, "Tabs");
            UiKit.TopLeft(_tabs.Root, 96f, 236f, 1180f, 52f);
            _tabs.Picked += ShowCategory;
            Stagger(_tabs.Root, new Vector2(0f, -16f), 1f);

            // Completion meter.
            RectTransform summary = UiKit.Rect("Summary", Root);
            UiKit.TopLeft(summary, 1306f, 232f, 518f, 60f);
            UiKit.TopLeft(UiKit.Text(summary, "COMPLETION", 12, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft, letter: 20f, "Caption").rectTransform, 0f, 0f, 200f, 16f);
            _count = UiKit.Text(summary, string.Empty, 24, UiFont.Black, UiTheme.Gold, TextAnchor.UpperRight, 0f, "Count");
            UiFactory.Place(_count.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(0f, 4f), new Vector2(330f, 30f));
            UiKit.FitLine(_count, 12);
            _fill = UiKit.Bar(summary, new Vector2(518f, 10f), UiTheme.Gold, UiTheme.Track, "Bar");
            UiKit.TopLeft(_fill.parent as RectTransform, 0f, 42f, 518f, 10f);
            Stagger(summary, new Vector2(20f, 0f), 1f);

            // Equipped title picker.
            RectTransform titles = UiKit.Rect("TitlePicker", Root);
            UiFactory.Place(titles, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-96f, -142f), new Vector2(520f, 52f));
            UiFactory.Stretch(UiKit.Panel(titles, UiTheme.Panel, 12f, "Backing").rectTransform, -4f, -4f, -4f, -4f);
            UiFactory.Place(UiKit.Text(titles, "PLAYER TITLE", 12, UiFont.Black, UiTheme.Text, TextAnchor.MiddleRight, letter: 20f, "Caption")
                .rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 8f), new Vector2(146f, 18f));
            _titleHint = UiKit.Text(titles, string.Empty, 11, UiFont.Bold, UiTheme.TextDim, TextAnchor.MiddleRight, 0f, "Hint");
            UiFactory.Place(_titleHint.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, -12f), new Vector2(140f, 16f));
            UiKit.FitLine(_titleHint, 8);
            _titleStepper = new UiStepper(titles, 360f, StepTitle, "TitleStepper");
            UiFactory.Place(_titleStepper.Root, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(360f, 44f));
            Stagger(titles, new Vector2(20f, 0f), 1f);

            RectTransform list = UiKit.Rect("List", Root);
            UiKit.TopLeft(list, 96f, 304f, BodyW, 680f);
            _content = UiKit.ScrollList(list, out _scroll, 14f, "Scroll");
            Stagger(list, new Vector2(0f, -24f), 1f);
        }

        public override void OnShow()
        {
            AchievementService svc = AchievementService.Current;
            int earned = svc != null ? svc.EarnedCount : 0;
            // Max(1, …) keeps the divisions below from dividing by zero. Without a service, the
            // catalog size is the denominator.
            int total = Mathf.Max(1, svc != null ? svc.TotalCount : AchievementCatalog.All.Count);
            // For example, 12 earned of 40 gives 1200 / 40 = 30%. The float factor keeps the
            // division from truncating, so 1 of 3 rounds to 33.
            int pct = Mathf.RoundToInt(100f * earned / total);
            SetTitle(null, earned + " / " + total + " earned  ·  " + pct + "% complete. Every achievement pays XP; many unlock finishes, crosshair colours and titles.");
            _count.text = earned + " / " + total + "   " + pct + "%";
            UiKit.SetFill(_fill, (float)earned / total);

            RefreshTitles();
            // Only reselects the tab. Unlike ShowCategory, it leaves the scroll position as it
            // was.
            _tabs.SetIndex(_tab);

            Rebuild();
        }

        public void ShowCategory(int index)
        {
            _tab = Mathf.Clamp(index, 0, TabNames.Length - 1);
            _tabs.SetIndex(_tab);
            Rebuild();
            // Runs after Rebuild so the reset applies to the new content.
            _scroll.verticalNormalizedPosition = 1f;                            // each category opens at its top
        }

        void RefreshTitles()
        {
            _titles.Clear();
            AchievementService svc = AchievementService.Current;
            if (svc != null) _titles.AddRange(svc.OwnedTitles());
            string cur = svc != null ? svc.TitleName : null;
            // A null title name shows the "NO TITLE" slot that StepTitle can cycle back to.
            _titleStepper.Value.text = cur != null ? cur.ToUpperInvariant() : "NO TITLE";
            // The denominator counts every title in the cosmetic catalog, not only the owned ones.
            _titleHint.text = _titles.Count + " / " + CosmeticCatalog.Titles.Count + " UNLOCKED";
            bool any = _titles.Count > 0;
            // Both arrows are disabled when nothing is owned. StepTitle also returns early in that
            // case.
            _titleStepper.Prev.interactable = any;
            _titleStepper.Next.interactable = any;
        }

        void StepTitle(int dir)
        {
            AchievementService svc = AchievementService.Current;
            if (svc == null || _titles.Count == 0) return;
            // The equipped id is read from the profile's cosmetics, which is what is matched
            // against TitleDef.Id.
            string cur = svc.Profile.cosmetics.title;
            int at = -1;
            // There is no break, so the last match wins. If the equipped id is empty or not owned,
            // at stays -1, which means the "no title" slot.
            for (int i = 0; i < _titles.Count; i++) if (_titles[i].Id == cur) at = i;
            // One slot more than the owned titles. Slot 0 is "no title", and slot i + 1 is
            // _titles[i].
            int slots = _titles.Count + 1;
            // The double modulo wraps negative remainders from C#'s %. With 3 titles (4 slots), at
            // = 2 and dir = +1 gives (4 % 4) - 1 = -1, which clears the title. At = -1 and dir =
            // -1 gives ((-1 % 4) + 4) % 4 - 1 = 2, the last title.
            int next = (((at + 1 + dir) % slots) + slots) % slots - 1;
            // An empty string unequips the title. RefreshTitles then shows the result and rebuilds
            // the list used by the next step.
            svc.SetTitle(next < 0 ? string.Empty : _titles[next].Id);
            RefreshTitles();
        }

        void Rebuild()
        {
            // Walks the children backwards so that indices stay valid while the old cards are
            // destroyed.
            for (int i = _content.childCount - 1; i >= 0; i--) Destroy(_content.GetChild(i).gameObject);
            AchievementService svc = AchievementService.Current;

            var visible = new List<AchievementDefinition>();
            var all = AchievementCatalog.All;
            for (int i = 0; i < all.Count; i++)
                if (_tab == 0 || (int)all[i].Category == _tab - 1) visible.Add(all[i]);

            // Card width. Two cards and a 16 gap make BodyW.
            const float W = 856f;
            // Pairs of cards per row. An odd count leaves the last row with only its left card.
            for (int i = 0; i < visible.Count; i += 2)
            {
                RectTransform row = UiKit.Rect("Row", _content);
                UiKit.Layout(row, CardH, -1f);
                BuildCard(row, visible[i], svc, 0f, W);
                if (i + 1 < visible.Count) BuildCard(row, visible[i + 1], svc, W + 16f, W);
            }
        }

        // Always-available summary behind every card: what the achievement is, how far along it
        // is, and what it pays.
        static string AchievementTip(AchievementDefinition def, AchievementService svc, bool done, bool hidden)
        {
            // Unearned secrets reveal neither the description, the progress nor the rewards.
            if (hidden) return "Secret achievement. Keep playing to discover it.";
            var sb = new StringBuilder(def.Description);
            // Earned entries skip the progress lookup. Otherwise, without a service the text is
            // built from zero progress.
            sb.Append("\nProgress: ").Append(done ? "complete" : def.ProgressText(svc != null ? svc.ProgressOf(def) : 0));
            if (def.Rewards.Count > 0)
            {
                sb.Append("\nReward: ");
                for (int r = 0; r < def.Rewards.Count; r++)
                    sb.Append(r > 0 ? ", " : string.Empty).Append(CosmeticCatalog.RewardLabel(def.Rewards[r]));
            }
            return sb.ToString();
        }

        static void BuildCard(RectTransform row, AchievementDefinition def, AchievementService svc, float x, float w)
        {
            EarnedAchievement got = svc != null ? svc.GetEarned(def.Id) : null;
            bool done = got != null;
            bool hidden = def.Hidden && !done;           // secret until earned; the reward stays unspoilt too
            // Progress is only looked up when a bar will show it, so done or hidden cards pass 0.
            double value = svc != null && !done && !hidden ? svc.ProgressOf(def) : 0;
            Color tier = AchievementIcon.TierColor(def.Tier);

            // Earned cards get a darker, warmer panel, and their stroke below takes the tier
            // colour.
            Image card = UiKit.Panel(row, done ? new Color(0.090f, 0.085f, 0.070f, 0.92f) : UiTheme.Panel, 14f, "Ach_" + def.Id);
            UiFactory.Place(card.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, 0f), new Vector2(w, CardH));
            UiKit.Stroke(card.rectTransform, done ? UiTheme.WithAlpha(tier, 0.50f) : UiTheme.Stroke, 14f, "Stroke");
            RectTransform cell = card.rectTransform;
            // The lambda puts off building the text until UiTooltip calls it. The tooltip's
            // progress is then read from the service at that moment, not taken from value.
            UiTooltip.Attach(cell, () => AchievementTip(def, svc, done, hidden));

            RectTransform t = cell;
            if (done) UiFactory.Place(UiKit.Sprite(t, UiTheme.FadeRight, UiTheme.WithAlpha(tier, 0.12f), "Wash").rectTransform,
                                      new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(360f, CardH));

            var medal = AchievementIcon.Create(t, def, 84f, done, "Medallion");
            UiFactory.Place(medal, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(64f, 0f), new Vector2(84f, 84f));

            const float rightW = 250f;                                      // XP + reward list, right aligned
            // Width of the middle text column. For an 856 card this is 856 - 128 - 250 - 52 = 426.
            float textW = w - CardH - rightW - 52f;

            // The category name, followed by the tier label unless the tier is None.
            Text eyebrow = UiKit.Text(t, AchievementCatalog.CategoryName(def.Category) + (def.Tier != AchievementTier.None ? "  ·  " + def.TierLabel : string.Empty),
                                      11, UiFont.Black, done ? tier : UiTheme.TextMute, TextAnchor.UpperLeft, letter: 18f, "Caption");
            UiKit.TopLeft(eyebrow.rectTransform, CardH, 16f, textW, 14f);
            UiKit.FitLine(eyebrow, 8);

            Text name = UiKit.Text(t, hidden ? "???" : def.Name.ToUpperInvariant(), 24, UiFont.Black, done ? UiTheme.Text : UiTheme.TextDim, TextAnchor.UpperLeft, letter: 2f, "Name");
            UiKit.TopLeft(name.rectTransform, 127f, 32f, textW, 30f);
            UiKit.FitLine(name, 14);

            Text desc = UiKit.Text(t, hidden ? "Secret achievement. Keep playing to discover it." : def.Description, 15, UiFont.Regular, UiTheme.TextDim, TextAnchor.UpperLeft, 0f, "Description");
            UiKit.TopLeft(desc.rectTransform, CardH, 64f, textW, 20f);
            UiKit.FitLine(desc, 10);

            if (!hidden)
            {                                                               // progress to completion
                // The bar gives up 120 of the column to the readout. For an 856 card it is 306
                // wide, and the readout starts at 128 + 426 - 112 = 442.
                RectTransform track = UiKit.Bar(t, new Vector2(textW - 120f, 6f), done ? tier : UiTheme.Accent, UiTheme.Track, "Progress");
                // The bar is positioned through its parent track, the same way as the completion
                // meter.
                UiKit.TopLeft(track.parent as RectTransform, CardH, 98f, textW - 120f, 6f);
                // Earned cards are drawn full no matter what value is. Otherwise the definition
                // turns the raw progress into a fraction.
                UiKit.SetFill(track, done ? 1f : def.Fraction(value));
                Text readout = UiKit.Text(t, done ? "COMPLETE" : def.ProgressText(value), 13, UiFont.Black, done ? tier : UiTheme.Text, TextAnchor.MiddleRight, letter: 6f, "ProgressText");
                UiKit.TopLeft(readout.rectTransform, CardH + textW - 112f, 90f, 112f, 22f);
                UiKit.FitLine(readout, 8);
            }

            // Right side: XP value, then the cosmetic rewards the achievement gates.
            float rx = w - rightW - 20f;
            // For an 856 card, rx = 586. The divider sits 12 to its left and runs from y 18 over
            // 92 units, leaving an 18 margin at the bottom.
            UiKit.TopLeft(UiKit.Fill(t, UiTheme.Stroke, "Divider").rectTransform, rx - 12f, 18f, 1f, CardH - 36f);
            Text xp = UiKit.Text(t, "+" + UiKit.Thousands(def.Xp) + " XP", 18, UiFont.BlackItalic, done ? UiTheme.Gold : UiTheme.TextDim, TextAnchor.UpperLeft, 0f, "Xp");
            UiKit.TopLeft(xp.rectTransform, rx, 14f, rightW, 24f);
            UiKit.FitLine(xp, 11);
            float sy = 42f;
            if (hidden)
                UiKit.TopLeft(UiKit.Text(t, "Reward hidden", 13, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 0f, "Reward").rectTransform, rx, sy, rightW, 18f);
            // The card fits at most two reward lines, at y 42 and 64. The tooltip lists the rest.
            // A hidden card skips the loop entirely.
            for (int r = 0; !hidden && r < def.Rewards.Count && r < 2; r++)
            {
                UiKit.TopLeft(UiKit.Panel(t, CosmeticCatalog.RewardColor(def.Rewards[r]), 3f, "Swatch").rectTransform, rx, sy + 4f, 12f, 12f);
                Text rw = UiKit.Text(t, CosmeticCatalog.RewardLabel(def.Rewards[r]), 13, UiFont.Bold, done ? UiTheme.Text : UiTheme.TextDim, TextAnchor.UpperLeft, 0f, "Reward" + r);
                UiKit.TopLeft(rw.rectTransform, rx + 20f, sy, rightW - 20f, 20f);
                UiKit.FitLine(rw, 9);
                sy += 22f;
            }

            if (done)
            {
                // Achievements marked retro have no date shown. Instead the line says they came
                // from earlier play.
                string date = got.retro ? "EARNED  ·  FROM EARLIER PLAY" : ("EARNED  " + StatsFormat.Date(got.date).ToUpperInvariant());
                Text when = UiKit.Text(t, date, 11, UiFont.Black, tier, TextAnchor.LowerLeft, letter: 14f, "Earned");
                UiKit.TopLeft(when.rectTransform, rx, 96f, rightW, 18f);
                UiKit.FitLine(when, 8);
                // Earned cards get a check in the top-right corner in the tier colour. Locked
                // cards get a lock in the same spot.
                UiFactory.Place(UiIcons.Check(t, 20f, tier), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-16f, -16f), new Vector2(20f, 20f));
            }
            else
            {
                UiFactory.Place(UiIcons.Lock(t, 18f, UiTheme.TextMute), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-16f, -16f), new Vector2(18f, 18f));
                // The locked caption uses the same "Earned" object name and position as the date
                // line, so both states fill that slot alike.
                UiKit.TopLeft(UiKit.Text(t, "LOCKED", 11, UiFont.Black, UiTheme.TextMute, TextAnchor.LowerLeft, letter: 14f, "Earned").rectTransform, rx, 96f, rightW, 18f);
            }
        }
    }
}
