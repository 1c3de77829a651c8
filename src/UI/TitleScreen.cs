/*
 * Builds the main menu once in Build and then refreshes its live text every time OnShow runs. The
 * menu has a wordmark, a column of menu entries, a profile card, an update banner and a version
 * label. Build keeps references to each entry's subtitle and to the profile card widgets. OnShow
 * rewrites them from the navigation setup, the challenge catalog, the weapon roster and the
 * achievement, stats and progression services. Each entry either pushes a screen through Nav or
 * quits. Back presses are passed to the update banner.
 */
using HeadPoper.Achievements;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Modes.Challenges;
using HeadPoper.Progression;
using HeadPoper.Stats;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>The main menu. Play, challenges, stats, achievements, armory, settings and a player profile card.</summary>
    public sealed class TitleScreen : MenuScreen
    {
        /// <summary>
        /// Also returned by DefaultSelection, so the hero PLAY entry is the one selected by
        /// default.
        /// </summary>
        private Button _play;
        /// <summary>
        /// Subtitle texts come back through MenuButton's out parameter and are rewritten on each
        /// OnShow; the Settings and Quit subtitles are fixed text, so they are not stored.
        /// </summary>
        private Text _playSub;
        private Text _challengesSub;
        private Text _armorySub;
        private Text _statsSub;
        private Text _achievementsSub;
        private Text _playerTitle;

        /// <summary>
        /// Profile card widgets are filled in OnShow only when a progression service exists;
        /// otherwise they keep their earlier text, at first "1" and blanks.
        /// </summary>
        private Text _level;
        private Text _xpText;
        /// <summary>
        /// This is the fill returned by UiKit.Bar, not the bar itself; BuildProfileCard positions
        /// its parent track.
        /// </summary>
        private RectTransform _xpFill;
        private Text _nextUnlock;
        private Text _nextLevel;
        private Text _lifetime;
        /// <summary>
        /// Stored so HandleBack can forward back presses to it.
        /// </summary>
        private UpdateBanner _updateBanner;

        public override Selectable DefaultSelection => _play;

        protected override void Build()
        {
            // Wordmark
            var logo = UiKit.Rect("Logo", Root);
            UiKit.TopLeft(logo, 104f, 150f, 1100f, 260f);

            var tagBar = UiKit.Fill(logo, UiTheme.Accent, "TagBar");
            UiKit.TopLeft(tagBar.rectTransform, 4f, 9f, 36f, 4f);
            var tag = UiKit.Text(logo, "HEADSHOT TRAINER", 16, UiFont.Black, UiTheme.Accent, TextAnchor.MiddleLeft, 40f, "Tag");
            UiKit.TopLeft(tag.rectTransform, 52f, 0f, 600f, 22f);

            var wordmark = UiKit.Text(logo, "HEADPOPPER", 132, UiFont.BlackItalic, Color.white, TextAnchor.UpperLeft, 2f, "Wordmark");
            UiKit.TopLeft(wordmark.rectTransform, -6f, 18f, 1100f, 150f);
            // The gradient runs from AccentBright to white, and the shadow sits 6 units below the
            // letters.
            wordmark.gameObject.AddComponent<UiGradient>().Set(UiTheme.AccentBright, Color.white, false);
            var shadow = wordmark.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.45f);
            shadow.effectDistance = new Vector2(0f, -6f);

            var tagline = UiKit.Text(logo, "One tap. One kill. Train the shot that matters.", 22, UiFont.Regular, UiTheme.TextDim,
                                     TextAnchor.UpperLeft, 2f, "Tagline");
            UiKit.TopLeft(tagline.rectTransform, 4f, 178f, 900f, 30f);

            // The logo gets a leftward offset of 40; the menu entries use 50 to the left and the
            // profile card 40 to the right.
            Stagger(logo, new Vector2(-40f, 0f), 1f);

            // Menu
            const float x = 76f;
            const float width = 620f;
            // PLAY is 86 high and the step after it is 94; the other entries are 64 high with a
            // step of 72, so every gap is 8. The tops are at 404, 498, 570, 642, 714, 786 and 858.
            float y = 404f;

            _play = MenuButton("PLAY", () => Nav.Push(Nav.Modes, true), x, y, width, out _playSub, true);
            y += 94f;
            MenuButton("CHALLENGES", () => Nav.Push(Nav.Challenges, true), x, y, width, out _challengesSub);

            y += 72f;
            MenuButton("STATS", () => Nav.Push(Nav.Stats, true), x, y, width, out _statsSub);

            y += 72f;
            MenuButton("ACHIEVEMENTS", () => Nav.Push(Nav.Achievements, true), x, y, width, out _achievementsSub);

            y += 72f;
            MenuButton("ARMORY", () => Nav.Push(Nav.Armory, true), x, y, width, out _armorySub);

            y += 72f;
            // Settings has no live data, so its subtitle is set once here and OnShow leaves it
            // alone.
            MenuButton("SETTINGS", () => Nav.Push(Nav.Settings, true), x, y, width, out var settingsSub);
            settingsSub.text = "Sensitivity, crosshair, video and audio";

            y += 72f;
            MenuButton("QUIT", GameFlow.Quit, x, y, width, out var quitSub);
            quitSub.text = "See you next session";

            BuildProfileCard();

            // Update banner
            _updateBanner = UpdateBanner.Create(Root, 384f);

            // Version
            var version = UiKit.Text(Root, "HEADPOPPER  v" + Application.version, 13, UiFont.Bold, UiTheme.TextMute,
                                     TextAnchor.LowerRight, 18f, "Version");
            // Anchored to the bottom-right corner, 96 in from the right edge and 40 up.
            UiFactory.Place(version.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-96f, 40f), new Vector2(400f, 24f));
        }

        /// <summary>
        /// Stacks the entry as a hit area, a wash, an accent bar and a sliding content group
        /// holding the label and subtitle. hero makes the entry 86 high instead of 64 and the label
        /// 50 instead of 32, keeps the bar glowing at rest and brightens the subtitle.
        /// </summary>
        private Button MenuButton(string label, UnityAction onClick, float x, float y, float width, out Text sub, bool hero = false)
        {
            float height = hero ? 86f : 64f;

            var root = UiKit.Rect("Menu_" + label, Root);
            UiKit.TopLeft(root, x, y, width, height);

            // The fully transparent fill still takes raycasts, so the whole rectangle is
            // clickable; it is also the Button's target graphic.
            var hit = UiKit.Fill(root, new Color(1f, 1f, 1f, 0f), "Hit");
            UiFactory.Stretch(hit.rectTransform, 0f, 0f, 0f, 0f);
            hit.raycastTarget = true;

            // The wash starts at zero alpha; UiButtonFx moves it between normalColor and
            // hoverColor (alpha 0.20).
            var background = UiKit.Sprite(root, UiTheme.FadeRight, UiTheme.WithAlpha(UiTheme.Accent, 0f), "Wash");
            UiFactory.Stretch(background.rectTransform, 0f, 0f, 0f, 0f);

            // Accent bar — dim at rest, flared on the hovered entry (UiButtonFx.glow).
            var bar = UiKit.Fill(root, UiTheme.Accent, "Bar");
            // Anchored at the left middle, 5 wide and 22 shorter than the entry: 64 for the hero
            // entry, 42 for the others.
            UiFactory.Place(bar.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(5f, height - 22f));

            // Label and subtitle share this child so slideTarget moves them together by 16 while
            // the hit area and wash stay put.
            var content = UiKit.Rect("Content", root);
            UiFactory.Stretch(content, 0f, 0f, 0f, 0f);

            var text = UiKit.Text(content, label, hero ? 50 : 32, UiFont.Black, UiTheme.Text,
                                  TextAnchor.UpperLeft, 6f, "Label");
            UiKit.TopLeft(text.rectTransform, 26f, hero ? 4f : 2f, 560f, hero ? 58f : 40f);
            UiKit.FitLine(text, 20);

            sub = UiKit.Text(content, "", 14, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 6f, "Sub");
            UiKit.TopLeft(sub.rectTransform, 30f, hero ? 60f : 41f, 560f, 20f);
            UiKit.FitLine(sub, 10);

            var button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = hit;
            // The built-in transition is off because UiButtonFx drives every hover and press
            // visual.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(onClick);

            var fx = root.gameObject.AddComponent<UiButtonFx>();
            fx.selectable = button;
            fx.background = background;
            fx.normalColor = UiTheme.WithAlpha(UiTheme.Accent, 0f);
            fx.hoverColor = UiTheme.WithAlpha(UiTheme.Accent, 0.20f);
            // activeColor equals normalColor, so a pressed entry shows no wash.
            fx.activeColor = fx.normalColor;
            fx.glow = bar;
            fx.glowIdleAlpha = hero ? 0.6f : 0f;
            fx.label = text;
            fx.labelColor = hero ? UiTheme.Text : UiTheme.TextDim;
            fx.labelHoverColor = Color.white;
            fx.slideTarget = content;
            fx.slide = 16f;
            fx.hoverScale = 1f;
            fx.pressScale = 0.98f;
            // Called only after every field above is set, so it works with the full configuration.
            fx.Snap();

            // Hero subtitles use TextDim instead of the TextMute they were created with.
            if (hero)
            {
                sub.color = UiTheme.TextDim;
            }

            Stagger(root, new Vector2(-50f, 0f), 1f);
            return button;
        }

        private void BuildProfileCard()
        {
            var card = UiKit.Panel(Root, UiTheme.Panel, 16f, "ProfileCard");
            // Anchored to the top-right corner, 96 in from the right and 72 down, at 500 by 284.
            UiFactory.Place(card.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-96f, -72f), new Vector2(500f, 284f));
            UiKit.Stroke(card.rectTransform, UiTheme.Stroke, 16f, "Stroke");

            var root = card.rectTransform;

            UiKit.TopLeft(UiKit.SectionLabel(root, "Player Profile", "Section").rectTransform, 28f, 24f, 200f, 18f);

            _playerTitle = UiKit.Text(root, "", 15, UiFont.BlackItalic, UiTheme.Gold, TextAnchor.UpperRight, 10f, "PlayerTitle");
            UiFactory.Place(_playerTitle.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-28f, -22f), new Vector2(250f, 22f));
            UiKit.FitLine(_playerTitle, 10);

            var badge = UiKit.Panel(root, UiTheme.Accent, 14f, "LevelBadge");
            UiKit.TopLeft(badge.rectTransform, 28f, 58f, 92f, 92f);

            // Backlight, centred on the badge and overhanging it.
            var glow = UiKit.Sprite(badge.rectTransform, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.35f), "Glow");
            // Negative insets of 40 make the glow overhang the 92-unit badge by 40 on each side, a
            // 172-unit square. Moving it to first sibling draws it behind the level number.
            UiFactory.Stretch(glow.rectTransform, -40f, -40f, -40f, -40f);
            glow.transform.SetAsFirstSibling();

            _level = UiKit.Text(badge.rectTransform, "1", 50, UiFont.Black, UiTheme.OnAccent, TextAnchor.MiddleCenter, 0f, "Level");
            UiFactory.Stretch(_level.rectTransform, 0f, 2f, 0f, 0f);

            UiKit.TopLeft(UiKit.Text(root, "LEVEL", 14, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft, 24f, "LevelCaption").rectTransform,
                          142f, 64f, 200f, 18f);

            _xpText = UiKit.Text(root, "", 26, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 0f, "Xp");
            UiKit.TopLeft(_xpText.rectTransform, 142f, 86f, 330f, 32f);
            UiKit.FitLine(_xpText, 16);

            _xpFill = UiKit.Bar(root, new Vector2(330f, 8f), UiTheme.Accent, UiTheme.Track, "XpBar");
            // The cast assumes the fill's parent is a RectTransform; the track is what gets
            // positioned.
            UiKit.TopLeft((RectTransform) _xpFill.parent, 142f, 130f, 330f, 8f);

            UiKit.TopLeft(UiKit.Divider(root, 444f, UiTheme.Stroke).rectTransform, 28f, 172f, 444f, 1f);

            UiKit.TopLeft(UiKit.Text(root, "NEXT UNLOCK", 13, UiFont.Black, UiTheme.TextMute, TextAnchor.UpperLeft, 22f, "NextCaption").rectTransform,
                          28f, 190f, 200f, 18f);

            _nextLevel = UiKit.Text(root, "", 13, UiFont.Black, UiTheme.Accent, TextAnchor.UpperRight, 22f, "NextLevel");
            UiFactory.Place(_nextLevel.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-28f, -190f), new Vector2(200f, 18f));
            UiKit.FitLine(_nextLevel, 9);

            _nextUnlock = UiKit.Text(root, "", 20, UiFont.Bold, UiTheme.Text, TextAnchor.UpperLeft, 4f, "NextUnlock");
            UiKit.TopLeft(_nextUnlock.rectTransform, 28f, 212f, 444f, 26f);
            UiKit.FitLine(_nextUnlock, 13);

            _lifetime = UiKit.Text(root, "", 14, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 8f, "Lifetime");
            UiKit.TopLeft(_lifetime.rectTransform, 28f, 248f, 444f, 20f);
            UiKit.FitLine(_lifetime, 10);

            Stagger(root, new Vector2(40f, 0f), 1f);
        }

        public override void OnShow()
        {
            // Runs before ModeId and ArenaId are read below.
            Nav.Setup.EnsureDefaults();

            // Gives the mode name and arena name joined by a dot, in upper case; an unknown arena
            // shows as "ARENA".
            _playSub.text = (MenuData.ModeName(Nav.Setup.ModeId) + "  ·  " + ArenaName(Nav.Setup.ArenaId)).ToUpperInvariant();

            int totalChallenges = ChallengeCatalog.All.Count;
            // Each challenge is worth 3 stars, so 10 challenges give a denominator of 30; an empty
            // catalog shows the placeholder instead.
            _challengesSub.text = totalChallenges > 0
                ? CountStars() + " / " + (totalChallenges * 3) + " STARS EARNED"
                : "CURATED DRILLS · COMING SOON";
            _armorySub.text = UnlockedWeapons() + " / " + WeaponRoster.HandgunOrder.Length + " HANDGUNS UNLOCKED";

            var achievements = AchievementService.Current;
            // The percentage is computed in float and rounded, so 7 of 30 gives 23.33, shown as
            // 23. Mathf.Max(1, …) avoids dividing by zero when TotalCount is 0.
            _achievementsSub.text = achievements != null
                ? achievements.EarnedCount + " / " + achievements.TotalCount + " EARNED  ·  "
                    + Mathf.RoundToInt(100f * achievements.EarnedCount / Mathf.Max(1, achievements.TotalCount)) + "% COMPLETE"
                : "MILESTONES AND REWARDS";

            string playerTitle = achievements != null ? achievements.TitleName : null;
            // The title is blank when there is no achievement service or TitleName is null.
            _playerTitle.text = playerTitle != null ? playerTitle.ToUpperInvariant() : string.Empty;

            var stats = StatsService.Current;
            // Falls back to the generic description when the service is missing or no session has
            // been recorded.
            _statsSub.text = stats != null && stats.Lifetime.sessions > 0
                ? StatsFormat.Int(stats.Lifetime.sessions) + " SESSIONS  ·  " + RecordCatalog.FormatHours(stats.Data.timePlayed).ToUpperInvariant() + " PLAYED"
                : "CAREER TOTALS, RECORDS AND HISTORY";

            var prog = ProgressionService.Current;
            // Returning here leaves the profile card as it was; the subtitles above are already
            // updated.
            if (prog == null)
            {
                return;
            }

            _level.text = prog.Level.ToString();
            // A zero XpForCurrentLevel is treated as max level. Otherwise the rich-text tags
            // shrink the "/ total XP" part to size 17 and tint it grey after the current amount.
            _xpText.text = prog.XpForCurrentLevel > 0
                ? UiKit.Thousands(prog.XpIntoLevel) + " <size=17><color=#8B93A0>/ " + UiKit.Thousands(prog.XpForCurrentLevel) + " XP</color></size>"
                : "MAX LEVEL";
            UiKit.SetFill(_xpFill, prog.LevelProgress);

            // NextUnlock returning false means nothing is left to unlock, so the level label is
            // cleared.
            if (MenuData.NextUnlock(out int nextLevel, out string what))
            {
                _nextLevel.text = "LEVEL " + nextLevel;
                _nextUnlock.text = what;
            }
            else
            {
                _nextLevel.text = "";
                _nextUnlock.text = "EVERYTHING UNLOCKED";
            }

            var life = prog.Profile.stats.lifetime;
            // Headshot and accuracy percentages are rounded to whole numbers.
            _lifetime.text = "KILLS " + UiKit.Thousands(life.kills) + "     HEADSHOT " + Mathf.RoundToInt(life.HeadshotKillPercent) + "%     ACCURACY " + Mathf.RoundToInt(life.Accuracy) + "%";
        }

        public override bool HandleBack()
        {
            // Returns false when there is no banner or the banner does not handle back, leaving
            // the press unhandled by this screen.
            return _updateBanner != null && _updateBanner.HandleBack();
        }

        /// <summary>
        /// A null id or one missing from Nav.App.Arenas gives "Arena".
        /// </summary>
        private string ArenaName(string id) => id != null && Nav.App.Arenas.TryGet(id, out ArenaDefinition a) ? a.displayName : "Arena";

        /// <summary>
        /// Challenges with null progress add nothing to the star total.
        /// </summary>
        private static int CountStars()
        {
            int stars = 0;
            var all = ChallengeCatalog.All;
            for (int i = 0; i < all.Count; i++)
            {
                var p = ChallengeCatalog.GetProgress(all[i].id);
                if (p != null)
                {
                    stars += p.stars;
                }
            }
            return stars;
        }

        /// <summary>
        /// Counts only the handguns in HandgunOrder that MenuData reports as unlocked, matching the
        /// denominator shown in the Armory subtitle.
        /// </summary>
        private static int UnlockedWeapons()
        {
            int n = 0;
            string[] hg = WeaponRoster.HandgunOrder;
            for (int i = 0; i < hg.Length; i++)
            {
                if (MenuData.IsWeaponUnlocked(hg[i]))
                {
                    n++;
                }
            }
            return n;
        }
    }
}
