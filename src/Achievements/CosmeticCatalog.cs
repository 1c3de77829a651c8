/*
 * Holds the fixed lists of crosshair tints and titles that achievements can grant, plus lookups by
 * id and the label and swatch colour shown for any reward. The ids here are what reward entries
 * name, so ownership checks and the owned-item lists match on them. FindColor and FindTitle scan
 * linearly and return null for an unknown id. RewardLabel and RewardColor branch on the reward
 * kind, read weapon finishes from WeaponFinishes, and fall back to a generic label or white when a
 * lookup fails.
 */
using System.Collections.Generic;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;

namespace HeadPoper.Achievements
{
    /// <summary>Crosshair tint unlocked by an achievement. Cosmetic only — never feeds scoring.</summary>
    public sealed class CrosshairColorDef
    {
        public CrosshairColorDef(string id, string name, Color color) { Id = id; Name = name; Color = color; }
        public string Id { get; }
        public string Name { get; }
        public Color Color { get; }
    }

    /// <summary>Title unlocked by an achievement. Cosmetic only — no scoring channel.</summary>
    public sealed class TitleDef
    {
        public TitleDef(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Cosmetic rewards tied to achievements: their names, colours and reward labels.
    /// </summary>
    public static class CosmeticCatalog
    {
        /// <summary>
        /// Owned colours are listed in this order. Each Id must equal the Id of a CrosshairColor
        /// reward before it can count as owned.
        /// </summary>
        public static readonly IReadOnlyList<CrosshairColorDef> CrosshairColors = new CrosshairColorDef[]
        {
            new CrosshairColorDef("ice", "Ice", new Color(0.70f, 0.92f, 1f)),
            new CrosshairColorDef("laser", "Laser", new Color(1f, 0.16f, 0.36f)),
            new CrosshairColorDef("sky", "Sky", new Color(0.36f, 0.62f, 1f)),
            new CrosshairColorDef("lime", "Lime", new Color(0.78f, 1f, 0.12f)),
            new CrosshairColorDef("toxic", "Toxic", new Color(0.45f, 1f, 0.60f)),
            new CrosshairColorDef("rose", "Rose Gold", new Color(1f, 0.72f, 0.62f)),
            new CrosshairColorDef("neon", "Neon", new Color(1f, 0.2f, 1f)),
            new CrosshairColorDef("frost", "Frost", new Color(0.86f, 1f, 0.98f)),
            new CrosshairColorDef("banshee", "Banshee", new Color(0.74f, 0.46f, 1f)),
            new CrosshairColorDef("ember", "Ember", new Color(1f, 0.52f, 0.14f)),
        };

        /// <summary>
        /// Same rule as the colours: each Id is matched against Title rewards, and the profile's
        /// stored title is one of these ids or empty.
        /// </summary>
        public static readonly IReadOnlyList<TitleDef> Titles = new TitleDef[]
        {
            new TitleDef("head_hunter", "Head Hunter"),
            new TitleDef("one_tap_wonder", "One-Tap Wonder"),
            new TitleDef("surgeon", "Surgeon"),
            new TitleDef("eagle_eye", "Eagle Eye"),
            new TitleDef("untouchable", "Untouchable"),
            new TitleDef("last_stand", "Last Stand"),
            new TitleDef("untouched", "Not a Scratch"),
            new TitleDef("drill_sergeant", "Drill Sergeant"),
            new TitleDef("graduate", "Graduate"),
            new TitleDef("arsenal", "Arsenal"),
            new TitleDef("globetrotter", "Globetrotter"),
            new TitleDef("rooftop", "Rooftop Sniper"),
            new TitleDef("veteran", "Veteran"),
            new TitleDef("elite", "Elite"),
            new TitleDef("marathoner", "Marathoner"),
            new TitleDef("quick_draw", "Quick Draw"),
            new TitleDef("night_owl", "Night Owl"),
            new TitleDef("butterfingers", "Butterfingers"),
            new TitleDef("jailbreaker", "Jailbreaker"),
            new TitleDef("boss_hunter", "Boss Hunter"),
            new TitleDef("flawless", "Flawless"),
            new TitleDef("twin_slayer", "Twin Slayer"),
        };

        /// <summary>
        /// Uses an ordinal string compare, so a null or unknown id matches nothing and returns
        /// null.
        /// </summary>
        public static CrosshairColorDef FindColor(string id)
        {
            for (int i = 0; i < CrosshairColors.Count; i++) if (CrosshairColors[i].Id == id) return CrosshairColors[i];
            return null;
        }

        public static TitleDef FindTitle(string id)
        {
            for (int i = 0; i < Titles.Count; i++) if (Titles[i].Id == id) return Titles[i];
            return null;
        }

        public static string RewardLabel(AchievementReward r)
        {
            switch (r.Kind)
            {
                case RewardKind.WeaponFinish:
                    if (!WeaponFinishes.TryGet(r.Id, out var fin)) return "Weapon finish";
                    // A weapon-specific finish also names its weapon, as "<finish> finish (<weapon
                    // display name>)". A universal finish, or a weapon id the registry lacks,
                    // gives just "<finish> finish".
                    return fin.WeaponId != null && WeaponRegistry.TryGet(fin.WeaponId, out var w)
                        ? fin.Name + " finish (" + w.displayName + ")"
                        : fin.Name + " finish";
                case RewardKind.CrosshairColor:
                    // An unknown colour or title id falls back to the raw id in the label.
                    return (FindColor(r.Id)?.Name ?? r.Id) + " crosshair";
                default:
                    return "Title: " + (FindTitle(r.Id)?.Name ?? r.Id);
            }
        }

        public static Color RewardColor(AchievementReward r)
        {
            switch (r.Kind)
            {
                case RewardKind.WeaponFinish:
                    // Unknown finish or colour ids show white. Titles take the default branch and
                    // all share one fixed colour.
                    return WeaponFinishes.TryGet(r.Id, out var fin) ? fin.Swatch : Color.white;
                case RewardKind.CrosshairColor:
                    return FindColor(r.Id)?.Color ?? Color.white;
                default:
                    return new Color(1f, 0.8f, 0.28f);
            }
        }
    }
}
