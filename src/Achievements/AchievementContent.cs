/*
 * Fills the achievement catalog with the game's default achievements. RegisterDefaults does
 * nothing if the catalog already holds any entry, so calling it again never registers duplicates.
 * Ladder registers a series of rungs that share one progress function, with ids such as group_1
 * and group_2. Single registers one entry, and Secret, BossKill, Mastery and Regular are built on
 * Single. Rename and SetLadderText find rungs by those generated ids, so each must come after its
 * Ladder call. Progress functions read an AchievementContext later, but count-based targets are
 * fixed when registration runs.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

using HeadPoper.Bosses;
using HeadPoper.Core;
using HeadPoper.Modes.Challenges;
using HeadPoper.Stats;
using HeadPoper.Weapons;

namespace HeadPoper.Achievements
{
    /// <summary>
    /// Every achievement the game can award, declared in one place.
    ///
    /// Long-haul goals are tiered in ladders — 100, 1,000, 10,000 — each
    /// rung its own entry. Other goals are single-shot, graded Bronze,
    /// Silver or Gold. A handful are hidden until unlocked.
    /// </summary>
    public static class AchievementContent
    {
        private const int HighSessionKills = 15;
        private const int HighSessionShots = 30;
        private const int WaveMilestone = 5;
        private const int HatTrickHelmets = 200;
        private const int ArchitectTowers = 3;
        private const int NotOneStepWaves = 8;
        private const int BossSpeedSeconds = 30;
        private const int OverachieverPerfects = 10;
        private const int LevelVeteran = 10;
        private const int LevelElite = 20;
        /// <summary>
        /// Time thresholds are in seconds, the unit of timePlayed. 3600 is one hour and 36000 is
        /// ten hours, which the time ladder's text shows as "1 hour" and "10 hours".
        /// </summary>
        private const double WarmUpSeconds = 3600d;
        private const double GrinderSeconds = 36000d;
        /// <summary>
        /// Metres, the unit of Stats.distance. Any rung target of 40,000 or more gets the marathon
        /// wording from the distance ladder's text function.
        /// </summary>
        private const double MarathonMetres = 42195d;
        /// <summary>
        /// Sprint goal in metres. The Sprinter description divides it by 1000 to show "10 km".
        /// </summary>
        private const int TenKilometres = 10000;
        /// <summary>
        /// Seconds, compared against the fastest_kill record.
        /// </summary>
        private const double QuickDrawSeconds = 0.35;
        private const int ButterfingersMisses = 15;
        /// <summary>
        /// Seconds, compared against Session.duration for Pacifist.
        /// </summary>
        private const float PacifistSeconds = 60f;
        private const int SprayMinShots = 50;
        /// <summary>
        /// A percentage compared against Session.Accuracy, so 15 means 15%.
        /// </summary>
        private const float SprayMaxAccuracy = 15f;

        public static void RegisterDefaults()
        {
            // Registration runs once per catalog. If any entry already exists, the whole method is
            // skipped instead of adding entries a second time.
            if (AchievementCatalog.All.Count > 0) return;

            // --- Precision and streaks ----------------------------------

            Ladder("hs_kills", "Head Hunter", AchievementCategory.Precision,
                "headshot kills", c => c.Lifetime.headshotKills,
                T(100, 150, Finish("bronzed")),
                T(1_000, 500, Finish("silverline")),
                T(10_000, 2000, Finish("gilded"), Title("head_hunter")));

            // When a noun is given, each rung's description is its target with thousands
            // separators followed by the noun. For example, the 5,000 rung reads "5,000 one-tap
            // kills (first-shot headshot kills from full health)".
            Ladder("one_taps", "One-Tap", AchievementCategory.Precision,
                "one-tap kills (first-shot headshot kills from full health)", c => c.Lifetime.oneTaps,
                T(50, 150, Crosshair("ice")),
                T(500, 500, Title("one_tap_wonder")),
                T(5_000, 2000, Finish("obsidian")));

            // A null noun leaves every rung's description empty until SetLadderText fills it in
            // below.
            Ladder("long_shot", "Long Shot", AchievementCategory.Precision, null,
                c => c.Record("longest_hs"),
                T(20f, 150),
                T(30f, 400, Crosshair("sky")),
                T(40f, 1000, Title("eagle_eye")));
            // The describe function gets each rung's own target. The 30 rung becomes "Headshot
            // kill from 30 m or further", and the 40 rung becomes "... 40 m ...".
            SetLadderText("long_shot",
                m => "Headshot kill from " + m + " m or further",
                ProgressFormat.Metres);

            // Progress is a flag. A session headshot percentage of 99.95 or more yields 1, so a
            // value stored just under 100 still counts. Anything lower yields 0.
            Single("surgeon", "Surgeon", AchievementCategory.Precision,
                AchievementTier.Silver, 500,
                "Every kill a headshot in a session of " + HighSessionKills + "+ kills",
                c => c.Record("session_hs_pct") >= 99.95 ? 1 : 0, 1, ProgressFormat.Flag,
                Title("surgeon"));

            // Progress is the raw session_accuracy percentage against a target of 90. A record of
            // 93.4 meets it, and the percent format shows the value as-is.
            Single("laser_focus", "Laser Focus", AchievementCategory.Precision,
                AchievementTier.Silver, 400,
                "90%+ accuracy in a session of " + HighSessionShots + "+ shots",
                c => c.Record("session_accuracy"), 90, ProgressFormat.Percent,
                Crosshair("laser"));

            // With a null name, each rung is first named after the group id ("hs_streak"). Rename
            // then replaces these names.
            Ladder("hs_streak", null, AchievementCategory.Streaks, null,
                c => c.Record("hs_streak"),
                T(10, 150),
                T(25, 500, Finish("redline")),
                T(50, 1500, Title("untouchable")));
            // Names are applied by position: the first name goes to hs_streak_1, the second to
            // hs_streak_2, and so on.
            Rename("hs_streak", "On Fire", "Unstoppable", "Untouchable");
            SetLadderText("hs_streak",
                n => "A streak of " + n + " headshot kills", ProgressFormat.Count);

            Single("kill_streak", "Rampage", AchievementCategory.Streaks,
                AchievementTier.Silver, 300,
                "20 kills in a row without a miss",
                c => c.Record("kill_streak"), 20, ProgressFormat.Count);

            // Targets are chain lengths, so the third rung needs four kills chained together.
            Ladder("multi_kill", null, AchievementCategory.Streaks, null,
                c => c.Record("multi_kill"),
                T(2, 100),
                T(3, 300),
                T(4, 800, Crosshair("lime")));
            // Rung ids skipped by TryGet are left unchanged, so passing more names than rungs does
            // nothing extra.
            Rename("multi_kill", "Double Tap", "Triple Threat", "Quad Feed");
            SetLadderText("multi_kill",
                n => n + " kills chained less than a second apart", ProgressFormat.Count);

            // Progress is the highest wave reached, compared against 5, 10 and 20.
            Ladder("survivor", "Survivor", AchievementCategory.Waves, null,
                c => c.Record("highest_wave"),
                T(5, 150),
                T(10, 500, Title("last_stand")),
                T(20, 1500, Finish("biohazard")));
            SetLadderText("survivor",
                n => "Reach wave " + n + " in Waves", ProgressFormat.Count);

            // Husk kills are the sum of the per-enemy kill counts for walker, runner and brute.
            // For example, 40 + 35 + 25 reaches the 100 rung.
            Ladder("husk_slayer", "Husk Slayer", AchievementCategory.Waves,
                "husks killed",
                c => c.Enemy("walker").kills + c.Enemy("runner").kills + c.Enemy("brute").kills,
                T(100, 150, Crosshair("toxic")),
                T(1_000, 600, Finish("arctic")));

            Single("giant_slayer", "Giant Slayer", AchievementCategory.Waves,
                AchievementTier.Silver, 400,
                "50 headshot kills on brutes",
                c => c.Enemy("brute").headshotKills, 50, ProgressFormat.Count);

            // The flawless_wave record is compared against WaveMilestone (5).
            Single("not_a_scratch", "Not a Scratch", AchievementCategory.Waves,
                AchievementTier.Gold, 1000,
                "Clear wave 5 without taking any damage",
                c => c.Record("flawless_wave"), WaveMilestone, ProgressFormat.Count,
                Title("untouched"));

            // --- Defense ------------------------------------------------

            Single("def_gatekeeper", "Gatekeeper", AchievementCategory.Waves,
                AchievementTier.Bronze, 150,
                "Clear wave 5 in Defense",
                c => Def(c).bestWave, WaveMilestone, ProgressFormat.Count);

            // The three wave goals share Def(c).bestWave and differ only in target, so one value
            // of 12 completes this one and Gatekeeper, but not Bastion.
            Single("def_hold_the_line", "Hold the Line", AchievementCategory.Waves,
                AchievementTier.Silver, 500,
                "Clear wave 10 in Defense",
                c => Def(c).bestWave, 10, ProgressFormat.Count);

            Single("def_bastion", "Bastion", AchievementCategory.Waves,
                AchievementTier.Gold, 1500,
                "Clear wave 20 in Defense",
                c => Def(c).bestWave, 20, ProgressFormat.Count);

            Single("def_hat_trick", "Hat Trick", AchievementCategory.Waves,
                AchievementTier.Silver, 400,
                "Pop " + HatTrickHelmets + " husk helmets in Defense",
                c => Def(c).helmetsPopped, HatTrickHelmets, ProgressFormat.Count);

            // Progress is the largest number of level 3 towers recorded at one time, compared
            // against 3.
            Single("def_architect", "Architect", AchievementCategory.Waves,
                AchievementTier.Silver, 400,
                "Have three level 3 towers standing at once",
                c => Def(c).maxLevel3Towers, ArchitectTowers, ProgressFormat.Count);

            // Progress is the best run of waves without a leak, compared against 8.
            Single("def_not_one_step", "Not One Step", AchievementCategory.Waves,
                AchievementTier.Gold, 800,
                "Clear " + NotOneStepWaves + " Defense waves in a row without a leak",
                c => Def(c).bestPerfectStreak, NotOneStepWaves, ProgressFormat.Count);

            // --- Bosses -------------------------------------------------

            BossKill("bloater", "Plague Doctor", "Defeat the Bloater",
                Finish("pestilence"));
            // Each BossKill call registers the id boss_<bossId> with that boss's reward.
            BossKill("hurler", "Demolition Crew", "Defeat the Hurler",
                Finish("rubble"));
            BossKill("shrieker", "Silence!", "Defeat the Shrieker",
                Crosshair("banshee"));
            BossKill("warden", "Jailbreak", "Defeat the Warden",
                Title("jailbreaker"));

            // The target is taken from the boss roster's size when registration runs. Math.Max
            // keeps it at 1 or more when the roster is empty.
            Single("boss_hunter", "Boss Hunter", AchievementCategory.Bosses,
                AchievementTier.Silver, 800,
                "Defeat every boss",
                BossesBeaten, System.Math.Max(1, BossRoster.All.Count), ProgressFormat.Count,
                Title("boss_hunter"));

            // BossSum adds the flawless counts across all boss records, so any single flawless
            // kill reaches the target of 1.
            Single("boss_flawless", "Flawless Victory", AchievementCategory.Bosses,
                AchievementTier.Gold, 1200,
                "Defeat a boss without taking any damage while it lives",
                c => BossSum(c, r => r.flawless), 1, ProgressFormat.Flag,
                Title("flawless"));

            // If there is no Warden record, the null-conditional access yields 0, which leaves the
            // flag unset.
            Single("warden_precision", "Through the Visor", AchievementCategory.Bosses,
                AchievementTier.Gold, 1200,
                "Defeat the Warden with precision hits only (its visor and exposed cores)",
                c => c.Stats.FindBoss("warden")?.precisionOnly ?? 0, 1, ProgressFormat.Flag,
                Finish("visor"));

            // LowerIsBetter is set on the definition that Single returns, marking fastest_boss as
            // a time where smaller values are better. The 30-second target is the slowest time
            // that still qualifies.
            Single("boss_speed", "Express Delivery", AchievementCategory.Bosses,
                AchievementTier.Silver, 600,
                "Defeat a boss within " + BossSpeedSeconds
                + " seconds of it rising",
                c => c.Record("fastest_boss"), BossSpeedSeconds,
                ProgressFormat.Seconds,
                Crosshair("ember")).LowerIsBetter = true;

            // Sums the pairs counts across every boss record, so one two-boss wave cleared is
            // enough.
            Secret("boss_pair", "Twin Slayer", "Defeat both bosses of a two-boss wave",
                1000,
                c => BossSum(c, r => r.pairs), 1,
                Title("twin_slayer"));

            // --- Challenges ---------------------------------------------

            Ladder("stars", "Star Collector", AchievementCategory.Challenges,
                "challenge stars", Stars,
                T(10, 200),
                T(30, 600, Title("drill_sergeant")),
                T(System.Math.Max(31, TotalStars()), 1500, Finish("prism")));

            // Counts catalog challenges that have at least one star, against the catalog size when
            // registration runs. The target is at least 1.
            Single("graduate", "Graduate", AchievementCategory.Challenges,
                AchievementTier.Gold, 800,
                "Earn at least one star on every challenge",
                Completed, System.Math.Max(1, ChallengeCatalog.All.Count), ProgressFormat.Count,
                Title("graduate"));

            // ThreeStars counts profile challenge entries with three or more stars.
            Single("overachiever", "Overachiever", AchievementCategory.Challenges,
                AchievementTier.Silver, 500,
                "Three stars on " + OverachieverPerfects + " challenges",
                ThreeStars, OverachieverPerfects, ProgressFormat.Count,
                Crosshair("rose"));

            // Tier None: this entry is not graded Bronze, Silver or Gold.
            Single("judges_verdict", "Judge's Verdict", AchievementCategory.Challenges,
                AchievementTier.None, 300,
                "Unlock the Judge revolver",
                c => c.Profile.HasWeapon("revolver") ? 1 : 0, 1, ProgressFormat.Flag);

            // --- Weapons ------------------------------------------------

            Mastery("pistol", "Tap-9");
            Mastery("rifle", "Marksman");
            Mastery("smg", "Hornet");
            Mastery("burst", "Triplet");
            Mastery("sniper", "Longshot");
            Mastery("shotgun", "Breaker");
            Mastery("revolver", "Judge");
            Mastery("nickel", "Nickel");
            Mastery("volley", "Volley");
            Mastery("stinger", "Stinger");

            // Counts registry weapons that have at least one kill, against the registry size when
            // registration runs. The target is at least 1.
            Single("arsenal", "Arsenal", AchievementCategory.Weapons,
                AchievementTier.Silver, 400,
                "Get a kill with every weapon",
                WeaponsUsed, System.Math.Max(1, WeaponRegistry.All.Count), ProgressFormat.Count,
                Title("arsenal"));

            // --- Arenas -------------------------------------------------

            Regular("yard", "Training Yard");
            Regular("rooftop", "Rooftop", Title("rooftop"));
            Regular("alley", "Neon Alley", Crosshair("neon"));
            Regular("courtyard", "Dust Courtyard");
            Regular("depot", "Frost Depot", Crosshair("frost"));

            // The target uses ArenaCount, which falls back to 5 when no arena service is available
            // yet during registration.
            Single("tourist", "Globetrotter", AchievementCategory.Arenas,
                AchievementTier.Silver, 300,
                "Play a session in every arena",
                ArenasPlayed, System.Math.Max(1, ArenaCount()), ProgressFormat.Count,
                Title("globetrotter"));

            // --- Dedication ---------------------------------------------

            Ladder("level", null, AchievementCategory.Dedication, null,
                c => c.Profile.level,
                T(LevelVeteran, 300, Title("veteran")),
                T(LevelElite, 1000, Title("elite")));
            // A two-rung ladder gets Silver and Gold instead of the numbered tiers.
            Rename("level", "Veteran", "Elite");
            SetLadderText("level", n => "Reach level " + n, ProgressFormat.Count);

            // The noun makes the descriptions "10 sessions played" and "100 sessions played". No
            // SetLadderText call is needed.
            Ladder("sessions", null, AchievementCategory.Dedication,
                "sessions played", c => c.Lifetime.sessions,
                T(10, 100),
                T(100, 500));
            Rename("sessions", "Regular", "Dedicated");

            Ladder("time", null, AchievementCategory.Dedication, null,
                c => c.Stats.timePlayed,
                T(WarmUpSeconds, 200),
                T(GrinderSeconds, 800));
            Rename("time", "Warm-Up", "Grinder");
            // The 3600-second rung gives "Play for 1 hour". The 36000-second rung reaches the
            // two-hour cutoff and gives "Play for 10 hours".
            SetLadderText("time",
                s => "Play for " + (s / 3600d).ToString()
                     + (s >= 2 * 3600d ? " hours" : " hour"),
                ProgressFormat.Hours);

            Ladder("distance", null, AchievementCategory.Dedication, null,
                c => c.Stats.distance,
                T(5_000, 200),
                T(MarathonMetres, 800, Title("marathoner")));
            Rename("distance", "Legwork", "Marathon");
            // 5000 gives "Cover 5 km on foot". 42195 is at least 40,000, so it gets the fixed
            // marathon sentence.
            SetLadderText("distance",
                m => m >= 40_000
                    ? "Cover a marathon (42.2 km) on foot"
                    : "Cover " + (m / 1000d).ToString() + " km on foot",
                ProgressFormat.Kilometres);

            // The integer division is evaluated before the string concatenation, so 10000 / 1000
            // shows as "Sprint 10 km in total".
            Single("sprinter", "Sprinter", AchievementCategory.Dedication,
                AchievementTier.Bronze, 300,
                "Sprint " + TenKilometres / 1000 + " km in total",
                c => c.Stats.sprintDistance, TenKilometres, ProgressFormat.Kilometres);

            // --- Secret -------------------------------------------------

            Secret("collateral", "Two for One", "Kill two targets with a single shot", 300,
                c => c.Stats.collaterals, 1);
            // The > 0 check stops an unset fastest_kill of 0 from counting. A record of 0.3 yields
            // 1, while 0 or 0.4 yields 0.
            Secret("quick_draw", "Quick Draw", "Kill a target within 0.35 s of it appearing", 400,
                c => c.Record("fastest_kill") > 0
                     && c.Record("fastest_kill") <= QuickDrawSeconds ? 1 : 0,
                1, Title("quick_draw"));
            Secret("night_owl", "Night Owl", "Finish a session between midnight and 5 am", 200,
                c => c.Stats.nightSessions, 1, Title("night_owl"));
            // Progress is the longest recorded miss streak, compared against 15.
            Secret("butterfingers", "Butterfingers", "Miss " + ButterfingersMisses + " shots in a row", 100,
                c => c.Record("miss_streak"), ButterfingersMisses, Title("butterfingers"));
            // Reads only the current session. With no session, the result is 0. SessionOnly is set
            // on the returned definition.
            Secret("pacifist", "Pacifist", "Last a minute in a session without firing a shot", 200,
                c => c.Session != null && c.Session.shots == 0
                     && c.Session.duration >= PacifistSeconds ? 1 : 0,
                1).SessionOnly = true;
            // Needs at least 50 shots and an accuracy below 15. For example, 60 shots at 12%
            // yields 1, but 40 shots at any accuracy yields 0.
            Secret("spray_and_pray", "Spray and Pray",
                "Fire 50+ shots in a session and hit under 15% of them", 100,
                c => c.Session != null && c.Session.shots >= SprayMinShots
                     && c.Session.Accuracy < SprayMaxAccuracy ? 1 : 0,
                1).SessionOnly = true;
        }

        // --- Registration helpers ---------------------------------------

        private struct TierSpec
        {
            /// <summary>
            /// The milestone that progress is compared against, in the same unit as the progress
            /// function (count, metres, seconds or percent).
            /// </summary>
            public double Target;
            public int Xp;
            public AchievementReward[] Rewards;
        }

        /// <summary>
        /// Builds one ladder rung. If no rewards are passed, params supplies an empty array.
        /// </summary>
        private static TierSpec T(double target, int xp, params AchievementReward[] rewards)
        {
            return new TierSpec { Target = target, Xp = xp, Rewards = rewards };
        }

        private static AchievementReward Finish(string id)
            => new AchievementReward(RewardKind.WeaponFinish, id);

        private static AchievementReward Crosshair(string id)
            => new AchievementReward(RewardKind.CrosshairColor, id);

        private static AchievementReward Title(string id)
            => new AchievementReward(RewardKind.Title, id);

        /// <summary>
        /// Rung numerals for ladder names. Because there are four, a named ladder can have at most
        /// four rungs, which matches SetLadderText's limit of four.
        /// </summary>
        private static readonly string[] Roman = { "I", "II", "III", "IV" };

        /// <summary>
        /// A shared fallback returned by Def, so the Defense progress functions can read fields
        /// without a profile.
        /// </summary>
        private static readonly HeadPoper.Progression.DefenseProfile EmptyDefense
            = new HeadPoper.Progression.DefenseProfile();

        /// <summary>
        /// Returns the player's defense profile, or EmptyDefense when the profile or its defense
        /// data is null.
        /// </summary>
        private static HeadPoper.Progression.DefenseProfile Def(AchievementContext c)
            => c.Profile != null && c.Profile.defense != null ? c.Profile.defense : EmptyDefense;

        /// <summary>
        /// Registers one definition per rung with the id group_&lt;n&gt;, where n starts at 1. All
        /// rungs share the group, category and progress function.
        /// </summary>
        private static void Ladder(string group, string name, AchievementCategory category,
                                   string noun, Func<AchievementContext, double> progress,
                                   params TierSpec[] tiers)
        {
            for (int i = 0; i < tiers.Length; i++)
            {
                // Exactly two rungs map to Silver and Gold. Any other count casts the position i +
                // 1 to an AchievementTier value.
                var tier = tiers.Length == 2
                    ? (i == 0 ? AchievementTier.Silver : AchievementTier.Gold)
                    : (AchievementTier)(i + 1);
                // A named ladder gets names such as "Head Hunter II". An unnamed one uses the
                // group id as the name until Rename runs.
                var def = new AchievementDefinition
                {
                    Id = group + "_" + (i + 1),
                    Group = group,
                    Name = name != null ? name + " " + Roman[i] : group,
                    Description = noun != null
                        ? Thousands(tiers[i].Target) + " " + noun : string.Empty,
                    Category = category,
                    Tier = tier,
                    Xp = tiers[i].Xp,
                    Progress = progress,
                    Target = tiers[i].Target,
                };
                // An explicit null rewards array is skipped, leaving the definition's reward list
                // as it is.
                if (tiers[i].Rewards != null) def.Rewards.AddRange(tiers[i].Rewards);
                AchievementCatalog.Register(def);
            }
        }

        /// <summary>
        /// Thematic rung names replacing the plain numeral, applied by the
        /// ladder's registration order (I, II, III, IV).
        /// </summary>
        private static void Rename(string group, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Rungs are found by the same group_<n> ids that Ladder generates, so Rename must
                // run after the Ladder call.
                if (AchievementCatalog.TryGet(group + "_" + (i + 1), out var def))
                    def.Name = names[i];
            }
        }

        /// <summary>
        /// Points a whole ladder's rungs at the right progress text and format
        /// once the milestone targets are known.
        /// </summary>
        private static void SetLadderText(string group, Func<double, string> describe,
                                          ProgressFormat format)
        {
            // Walks the rungs group_1 to group_4 and stops at the first missing id, so shorter
            // ladders end early.
            for (int i = 1; i <= 4; i++)
            {
                if (!AchievementCatalog.TryGet(group + "_" + i, out var def)) break;
                // The text is built from the rung's stored Target, so each rung describes its own
                // milestone.
                def.Description = describe(def.Target);
                def.Format = format;
            }
        }

        /// <summary>
        /// Builds and registers a single definition, then returns it so the caller can set further
        /// flags, such as LowerIsBetter or SessionOnly.
        /// </summary>
        private static AchievementDefinition Single(string id, string name,
            AchievementCategory category, AchievementTier tier, int xp, string description,
            Func<AchievementContext, double> progress, double target,
            ProgressFormat format = ProgressFormat.Count,
            params AchievementReward[] rewards)
        {
            var def = new AchievementDefinition
            {
                Id = id, Name = name, Description = description, Category = category,
                Tier = tier, Xp = xp, Progress = progress, Target = target, Format = format,
            };
            if (rewards != null) def.Rewards.AddRange(rewards);
            AchievementCatalog.Register(def);
            return def;
        }

        /// <summary>
        /// Every secret entry goes in the Secret category, with tier None and Flag format, and is
        /// marked Hidden.
        /// </summary>
        private static AchievementDefinition Secret(string id, string name, string description,
            int xp, Func<AchievementContext, double> progress, double target,
            params AchievementReward[] rewards)
        {
            var def = Single(id, name, AchievementCategory.Secret, AchievementTier.None, xp,
                             description, progress, target, ProgressFormat.Flag, rewards);
            def.Hidden = true;
            return def;
        }

        // --- One-off achievements generated per id ----------------------

        private static void BossKill(string bossId, string name, string description,
                                     params AchievementReward[] rewards)
        {
            // Progress is the boss record's kill count, or 0 when there is no record. Against a
            // target of 1, this means the first kill completes it.
            Single("boss_" + bossId, name, AchievementCategory.Bosses, AchievementTier.Bronze,
                   500, description,
                   c => c.Stats.FindBoss(bossId)?.kills ?? 0, 1, ProgressFormat.Flag,
                   rewards);
        }

        /// <summary>
        /// Counts how many bosses in the roster have a record with at least one kill. Records for
        /// bosses outside the roster are ignored.
        /// </summary>
        private static double BossesBeaten(AchievementContext c)
        {
            int n = 0;
            var bosses = BossRoster.All;
            for (int i = 0; i < bosses.Count; i++)
            {
                var r = c.Stats.FindBoss(bosses[i].Id);
                if (r != null && r.kills > 0) n++;
            }
            return n;
        }

        /// <summary>
        /// Adds the chosen field from every boss record in the stats, whether or not that boss is
        /// in the roster.
        /// </summary>
        private static double BossSum(AchievementContext c, Func<BossRecord, int> pick)
        {
            int n = 0;
            for (int i = 0; i < c.Stats.bosses.Count; i++) n += pick(c.Stats.bosses[i]);
            return n;
        }

        /// <summary>
        /// Registers mastery_&lt;weaponId&gt; for 500 headshot kills with that weapon. The weapon
        /// finish it rewards uses the same id.
        /// </summary>
        private static void Mastery(string weaponId, string weaponName)
        {
            Single("mastery_" + weaponId, weaponName + " Mastery", AchievementCategory.Weapons,
                   AchievementTier.Gold, 1000, "500 headshot kills with the " + weaponName,
                   c => c.Weapon(weaponId).headshotKills, 500, ProgressFormat.Count,
                   Finish("mastery_" + weaponId));
        }

        /// <summary>
        /// Registers regular_&lt;arenaId&gt; for 250 kills in that arena, with an optional reward.
        /// </summary>
        private static void Regular(string arenaId, string arenaName,
                                    params AchievementReward[] rewards)
        {
            Single("regular_" + arenaId, arenaName + " Regular", AchievementCategory.Arenas,
                   AchievementTier.Bronze, 250, "250 kills in " + arenaName,
                   c => c.Arena(arenaId).kills, 250, ProgressFormat.Count, rewards);
        }

        /// <summary>
        /// Floors the value and formats it with invariant-culture thousands separators, so 42195
        /// becomes "42,195" and 1000 becomes "1,000".
        /// </summary>
        private static string Thousands(double v)
        {
            return Math.Floor(v).ToString("#,0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds up stars over every challenge entry in the profile. Each entry is clamped to the
        /// range 0 to 3, so an entry holding 5 counts as 3 and a negative entry counts as 0.
        /// </summary>
        private static double Stars(AchievementContext c)
        {
            int n = 0;
            var ch = c.Profile.challenges;
            for (int i = 0; i < ch.Count; i++) n += UnityEngine.Mathf.Clamp(ch[i].stars, 0, 3);
            return n;
        }

        /// <summary>
        /// Three stars per catalog challenge. The stars ladder takes the larger of this and 31, so
        /// its top rung stays above the 30-star rung. With 12 challenges the target is 36, and with
        /// 8 it is 31.
        /// </summary>
        private static int TotalStars() => ChallengeCatalog.All.Count * 3;

        /// <summary>
        /// Counts catalog challenges whose profile entry has at least one star. Challenges with no
        /// entry count as not done.
        /// </summary>
        private static double Completed(AchievementContext c)
        {
            int n = 0;
            var all = ChallengeCatalog.All;
            for (int i = 0; i < all.Count; i++)
            {
                var p = c.Profile.FindChallenge(all[i].id);
                if (p != null && p.stars > 0) n++;
            }
            return n;
        }

        /// <summary>
        /// Counts profile challenge entries with three or more stars.
        /// </summary>
        private static double ThreeStars(AchievementContext c)
        {
            int n = 0;
            var ch = c.Profile.challenges;
            for (int i = 0; i < ch.Count; i++) if (ch[i].stars >= 3) n++;
            return n;
        }

        private static double WeaponsUsed(AchievementContext c)
        {
            int n = 0;
            var all = WeaponRegistry.All;
            for (int i = 0; i < all.Count; i++) if (c.Weapon(all[i].id).kills > 0) n++;
            return n;
        }

        /// <summary>
        /// Arena total taken from the app services, or 5 when the services or arena list are not
        /// available.
        /// </summary>
        private static int ArenaCount()
            => AppServices.Current != null && AppServices.Current.Arenas != null
                ? AppServices.Current.Arenas.All.Count : 5;

        /// <summary>
        /// Counts arenas with at least one session. It returns 0 whenever the arena service is
        /// unavailable.
        /// </summary>
        private static double ArenasPlayed(AchievementContext c)
        {
            if (AppServices.Current == null || AppServices.Current.Arenas == null) return 0;
            int n = 0;
            var all = AppServices.Current.Arenas.All;
            for (int i = 0; i < all.Count; i++) if (c.Arena(all[i].id).sessions > 0) n++;
            return n;
        }
    }
}
