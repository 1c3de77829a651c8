using HeadPoper.Achievements;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The medallion every achievement in the game shares: a tier-coloured ring
    /// and a symbol from the award's category. Locked medallions use a muted ring
    /// and a dimmed symbol; hidden awards that are still locked show a "?" instead
    /// of their symbol.
    /// </summary>
    public static class AchievementIcon
    {
        /// <summary>Colour each award's ring is drawn in, on every screen medallions appear.</summary>
        public static Color TierColor(AchievementTier tier)
        {
            // Any tier other than Bronze, Silver or Gold uses the accent colour.
            return tier switch
            {
                AchievementTier.Bronze => Bronze,
                AchievementTier.Silver => Silver,
                AchievementTier.Gold => UiTheme.Gold,
                _ => UiTheme.Accent,
            };
        }

        /// <summary>
        /// Draws a medallion of <paramref name="size"/> px under <paramref name="parent"/>.
        /// <paramref name="earned"/> false draws the locked state - dark disc, muted ring in the
        /// locked colour, and a dimmed symbol ("?" for hidden awards).
        /// </summary>
        public static RectTransform Create(Transform parent, AchievementDefinition def, float size, bool earned, string name = "Medallion")
        {
            var root = UiKit.Rect(name, parent);
            root.sizeDelta = new Vector2(size, size);

            var tier = TierColor(def.Tier);
            var ring = earned ? tier : UiTheme.Locked;
            var symbolColor = earned ? Color.white : UiTheme.WithAlpha(UiTheme.TextDim, 0.8f);

            // The halo is 1.7× the medallion, so size 100 gives 170 px, reaching past the root's
            // bounds.
            if (earned)
            {
                // Soft halo behind the medallion rather than a hard badge edge.
                var glow = UiKit.Sprite(root, UiTheme.Glow, UiTheme.WithAlpha(tier, 0.35f), "Glow");
                UiFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 1.7f, size * 1.7f));
            }

            // An earned disc is the tier colour at 22% brightness with alpha forced to 1.
            var disc = UiKit.Shape(root, ShapeKind.Disc, earned ? Darken(tier, 0.22f) : new Color(0.12f, 0.13f, 0.16f), size, "Disc");
            disc.Segments = 64;
            var outer = UiKit.Shape(root, ShapeKind.Ring, UiTheme.WithAlpha(ring, earned ? 1f : 0.55f), size, "Ring");
            // The outer ring is 6% of size and never under 2 px, so size 20 gives 2 px and size
            // 100 gives 6 px.
            outer.Thickness = Mathf.Max(2f, size * 0.06f);
            outer.Segments = 64;
            // The inner ring is 80% of the medallion's diameter, at 2% thickness with a minimum of
            // 1 px.
            var inner = UiKit.Shape(root, ShapeKind.Ring, UiTheme.WithAlpha(ring, earned ? 0.35f : 0.2f), size * 0.8f, "Inner");
            inner.Thickness = Mathf.Max(1f, size * 0.02f);
            inner.Segments = 64;

            // A hidden, locked award is drawn as Secret, which shows the "?".
            var effectiveCategory = def.Hidden && !earned ? AchievementCategory.Secret : def.Category;
            // The symbol box is half the medallion, so size 100 gives 50.
            Glyph(root, effectiveCategory, def, size * 0.5f, symbolColor);
            return root;
        }

        private static void Glyph(RectTransform root, AchievementCategory category, AchievementDefinition def, float size, Color color)
        {
            switch (category)
            {
                case AchievementCategory.Precision:
                {
                    // The targeting mark, sized to the medallion.
                    var holder = UiKit.Rect("Glyph", root);
                    holder.sizeDelta = new Vector2(size, size);
                    UiIcons.Crosshair(holder, size, color);
                    break;
                }

                case AchievementCategory.Streaks:
                    UiIcons.Mode(root, "oneshot", size, color);
                    break;

                case AchievementCategory.Waves:
                    UiIcons.Mode(root, "waves", size, color);
                    break;

                case AchievementCategory.Bosses:
                    // A stylised skull: wide head with two dark eye-holes and three horns, drawn from discs/triangles.
                    var head = UiKit.Shape(root, ShapeKind.Disc, color, size * 0.78f, "Skull");
                    // Later siblings draw on top, so the eyes must follow the head to show over
                    // it.
                    head.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.08f);
                    head.raycastTarget = false;
                    for (var side = -1; side <= 1; side += 2)
                    {
                        var eye = UiKit.Shape(root, ShapeKind.Disc, new Color(0f, 0f, 0f, 0.6f), size * 0.2f, "Eye");
                        eye.rectTransform.anchoredPosition = new Vector2(side * size * 0.15f, -size * 0.06f);
                        eye.raycastTarget = false;
                    }
                    for (var spike = -1; spike <= 1; spike++)
                    {
                        // The centre horn is larger and set higher than the two side horns.
                        var horn = UiKit.Shape(root, ShapeKind.Triangle, color, size * (spike == 0 ? 0.34f : 0.28f), "Horn");
                        horn.rectTransform.anchoredPosition = new Vector2(spike * size * 0.26f, size * (spike == 0 ? 0.38f : 0.32f));
                        horn.raycastTarget = false;
                    }
                    break;

                case AchievementCategory.Challenges:
                    var star = UiKit.Shape(root, ShapeKind.Star, color, size * 1.05f, "Star");
                    star.InnerRatio = 0.45f;
                    break;

                case AchievementCategory.Weapons:
                {
                    // A mastery medallion shows the mastered weapon's silhouette (the "mastery_<id>"
                    // id names it); any other weapon award falls back to the rifle.
                    var weaponId = def.Id.StartsWith("mastery_") ? def.Id.Substring("mastery_".Length) : "rifle";
                    // A wide box, 1.45 × 0.62 of the symbol size, suits a side-on silhouette.
                    var wref = UiIcons.Weapon(root, weaponId, new Vector2(size * 1.45f, size * 0.62f), color);
                    wref.anchoredPosition = Vector2.zero;
                    break;
                }

                case AchievementCategory.Arenas:
                {
                    // A diamond with a darker hollow in its centre.
                    var outer = UiKit.Shape(root, ShapeKind.Diamond, color, size * 0.9f, "Diamond");
                    // Created after the outer diamond, so the hole draws over it.
                    var cutout = UiKit.Shape(root, ShapeKind.Diamond, new Color(0f, 0f, 0f, 0.45f), size * 0.38f, "Hole");
                    cutout.raycastTarget = false;
                    outer.raycastTarget = false;
                    break;
                }

                case AchievementCategory.Dedication:
                    UiIcons.Mode(root, "timed", size, color);
                    break;

                case AchievementCategory.Secret:
                default:
                {
                    // Font size is 1.2× the symbol size, rounded, so 50 gives 60.
                    var txt = UiKit.Text(root, "?", Mathf.RoundToInt(size * 1.2f), UiFont.Black, color, TextAnchor.MiddleCenter, 0f, "Question");
                    UiFactory.Stretch(txt.rectTransform, 0f, 2f, 0f, 0f);
                    break;
                }
            }
        }

        /// <summary>
        /// Alpha is forced to 1 so the disc stays opaque whatever the input alpha.
        /// </summary>
        private static Color Darken(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);

        /// <summary>Medallion metal colours. UiTheme covers the rest of the palette.</summary>
        public static readonly Color Bronze = new Color(0.86f, 0.55f, 0.30f);
        public static readonly Color Silver = new Color(0.80f, 0.84f, 0.90f);
    }
}
