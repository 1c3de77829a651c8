/*
 * Builds a fixed-size 320×64 badge once and then, on each Refresh, copies the current
 * ProgressionService level, XP text and level progress into it. Create must run before Refresh,
 * because Build is what assigns Root and the three cached UI references that Refresh writes to.
 * When no progression service exists, Refresh hides the badge instead.
 */
using HeadPoper.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// A small badge showing the player's level and progress toward the next one.
    /// </summary>
    public sealed class PlayerChip
    {
        Text _level;
        Text _xp;
        RectTransform _fill;

        public RectTransform Root { get; private set; }

        /// <summary>
        /// Build runs before the instance is returned, so callers never hold a chip whose Root or
        /// cached fields are still null.
        /// </summary>
        public static PlayerChip Create(Transform parent)
        {
            PlayerChip chip = new PlayerChip();
            chip.Build(parent);
            return chip;
        }

        void Build(Transform parent)
        {
            Root = UiKit.Rect("PlayerChip", parent);
            Root.sizeDelta = new Vector2(320f, 64f);

            Image background = UiKit.Panel(Root, UiTheme.Panel, 12f, "Background");
            UiFactory.Stretch(background.rectTransform, 0f, 0f, 0f, 0f);
            UiKit.Stroke(Root, UiTheme.Stroke, 12f, "Stroke");

            Image badge = UiKit.Panel(Root, UiTheme.Accent, 9f, "Badge");
            // The badge sits 10 px in from the left edge and is 44 px wide, so it ends at x 54;
            // the caption, XP bar and their 68 px left offset leave a 14 px gap after it.
            UiFactory.Place(badge.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(44f, 44f));

            _level = UiKit.Text(badge.rectTransform, "1", 24, UiFont.Black, UiTheme.OnAccent, TextAnchor.MiddleCenter, 0f, "Level");
            UiFactory.Stretch(_level.rectTransform, 0f, 0f, 0f, 0f);

            Text caption = UiKit.Text(Root, "LEVEL", 12, UiFont.Black, UiTheme.TextDim, TextAnchor.UpperLeft, 22f, "Caption");
            UiKit.TopLeft(caption.rectTransform, 68f, 12f, 120f, 16f);

            _xp = UiKit.Text(Root, string.Empty, 13, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperRight, 0f, "Xp");
            UiFactory.Place(_xp.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -12f), new Vector2(200f, 16f));

            _fill = UiKit.Bar(Root, new Vector2(236f, 6f), UiTheme.Accent, UiTheme.Track, "XpBar");
            // The bar is positioned through the parent of the returned fill, so the 236×6 size and
            // 68/40 offset apply to that parent rather than to the fill itself.
            UiKit.TopLeft(_fill.parent as RectTransform, 68f, 40f, 236f, 6f);
        }

        public void Refresh()
        {
            ProgressionService progression = ProgressionService.Current;
            // With no service the whole badge is hidden and nothing is written to the texts.
            if (progression == null)
            {
                Root.gameObject.SetActive(false);
                return;
            }

            _level.text = progression.Level.ToString();
            // A zero (or negative) XP requirement for the current level is shown as the top level
            // rather than as a fraction.
            _xp.text = progression.XpForCurrentLevel > 0
                ? UiKit.Thousands(progression.XpIntoLevel) + " / " + UiKit.Thousands(progression.XpForCurrentLevel) + " XP"
                : "MAX LEVEL";
            UiKit.SetFill(_fill, progression.LevelProgress);
        }
    }
}
