/*
 * Defines the data side of achievements: enums for category, tier, display format and reward kind,
 * a reward pair, the definition that turns one progress value into completion, a bar fraction and
 * text, and the context handed to progress functions. Evaluate wraps the Progress delegate, and
 * IsMet, Fraction and ProgressText all read that same double against Target. Context lookups
 * default to an empty block or zero instead of null.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Progression;
using HeadPoper.Stats;

namespace HeadPoper.Achievements
{
    public enum AchievementCategory
    {
        Precision,
        Streaks,
        Waves,
        Bosses,
        Challenges,
        Weapons,
        Arenas,
        Dedication,
        Secret,
    }

    public enum AchievementTier { None, Bronze, Silver, Gold }

    public enum ProgressFormat { Count, Metres, Kilometres, Hours, Percent, Seconds, Flag }

    public enum RewardKind { WeaponFinish, CrosshairColor, Title }

    public readonly struct AchievementReward
    {
        public readonly RewardKind Kind;
        public readonly string Id;
        public AchievementReward(RewardKind kind, string id) { Kind = kind; Id = id; }
    }

    /// <summary>
    /// A code-authored achievement: an id, a target, and a progress function evaluated against
    /// the durable stats.
    /// </summary>
    public sealed class AchievementDefinition
    {
        public string Id;
        public string Name;
        public string Description;
        public AchievementCategory Category;
        public AchievementTier Tier;
        /// <summary>Same-name tier family (Collector 1/2/3); empty for standalone achievements.</summary>
        public string Group;
        public bool Hidden;
        public int Xp;
        public readonly List<AchievementReward> Rewards = new List<AchievementReward>(2);
        public Func<AchievementContext, double> Progress;
        /// <summary>Completes while the value is at or below Target and above zero (best-time style).</summary>
        public bool LowerIsBetter;
        public double Target = 1d;
        public ProgressFormat Format;
        /// <summary>Judged at session end only; never backfilled from old stats.</summary>
        public bool SessionOnly;

        /// <summary>
        /// A missing delegate or any exception it throws becomes 0. That never completes a
        /// LowerIsBetter achievement, and completes a normal one only when Target is 0 or below.
        /// </summary>
        public double Evaluate(AchievementContext ctx)
        {
            try { return Progress != null ? Progress(ctx) : 0d; }
            catch (Exception) { return 0d; }
        }

        public bool IsMet(double value) =>
            LowerIsBetter ? value > 0d && value <= Target : value >= Target;

        public float Fraction(double value)
        {
            if (IsMet(value)) return 1f;
            // Short of the target, the bar is Target / value scaled by 0.99, so it never looks
            // full before completion. Target 30 and value 40 give 0.75 * 0.99 = 0.7425; a value of
            // 0 or less gives 0.
            if (LowerIsBetter) return value > 0d ? (float)Math.Min(1d, Target / value) * 0.99f : 0f;
            return Target > 0d ? (float)Math.Max(0d, Math.Min(1d, value / Target)) : 0f;
        }

        public string ProgressText(double value)
        {
            if (Format == ProgressFormat.Flag) return IsMet(value) ? "DONE" : "NOT YET";
            // Higher-is-better values are capped at Target, so 150 against 100 reads "100 / 100".
            // Lower-is-better shows the raw value, and with no positive value yet it shows a dash.
            var cur = LowerIsBetter ? value : Math.Min(value, Target);
            if (LowerIsBetter && value <= 0d) return "— / " + FormatValue(Target);
            return FormatValue(cur) + " / " + FormatValue(Target);
        }

        public string FormatValue(double v)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (Format)
            {
                case ProgressFormat.Metres: return v.ToString("0.0", inv) + " m";
                // Input is metres: 2500 gives "2.5 km", while 12345 drops the decimal and gives
                // "12 km".
                case ProgressFormat.Kilometres: return (v / 1000d).ToString(v < 10000d ? "0.0" : "0", inv) + " km";
                case ProgressFormat.Hours:
                    // Input is seconds: 5400 gives "1.5h", and anything under an hour shows whole
                    // minutes, so 1500 gives "25m".
                    return v >= 3600d ? (v / 3600d).ToString("0.#", inv) + "h" : Math.Floor(v / 60d) + "m";
                case ProgressFormat.Percent: return v.ToString("0.#", inv) + "%";
                case ProgressFormat.Seconds: return v.ToString("0.00", inv) + " s";
                // Count and Flag values are floored and grouped, so 12345.7 gives "12,345".
                default: return Math.Floor(v).ToString("#,0", inv);
            }
        }

        public string TierLabel => Tier == AchievementTier.None ? string.Empty : Tier.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Everything a progress function may read. Lookups fall back to an empty
    /// <see cref="StatBlock"/> so the definitions stay terse.
    /// </summary>
    public sealed class AchievementContext
    {
        static readonly StatBlock Empty = new StatBlock();
        public PlayerStats Stats;
        public PlayerProfile Profile;
        /// <summary>Non-null only while judging the session that just ended.</summary>
        public SessionSummary Session;

        public StatBlock Lifetime => Stats.lifetime;
        /// <summary>
        /// An absent or unset record reads as 0, which a LowerIsBetter check treats as not met.
        /// </summary>
        public double Record(string id) { var r = Stats.FindRecord(id); return r != null && r.set ? r.value : 0d; }
        public StatBlock Weapon(string id) => PlayerStats.Find(Stats.weapons, id) ?? Empty;
        public StatBlock Arena(string id) => PlayerStats.Find(Stats.arenas, id) ?? Empty;
        public StatBlock Enemy(string id) => PlayerStats.Find(Stats.enemies, id) ?? Empty;
    }
}
