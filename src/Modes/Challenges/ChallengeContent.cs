/*
 * Builds the challenge catalog: RegisterAll creates challenges 1 to 23 in order, and
 * RegisterBossRush then adds 24. Aim and Survive each fill a ChallengeDefinition and wrap it in a
 * ChallengeSpec. Aim works out the scoring direction from the metric and, for timed courses, adds
 * a time limit. Survive always scores by health left. Both pass the spec to Register, which adds
 * it to ChallengeCatalog and ChallengeSpecs and returns it. Callers then chain extra objectives
 * onto the returned spec, or change its Definition, which by then is the catalog's stored
 * instance.
 */
namespace HeadPoper.Modes.Challenges
{
    /// <summary>
    /// The challenge catalog: aim trials grouped into chapters, survival waves, and a final Boss
    /// Rush against every boss.
    /// </summary>
    public static class ChallengeContent
    {
        /// <summary>
        /// Each table holds XP for one, two and three stars, one entry per star threshold. Every
        /// row follows the pattern 1x, 1.5x and 2.5x of a base: 100, 150, 250 for Basics and 350,
        /// 525, 875 for World Tour. Aim and Survive clone the table, so changing one definition's
        /// starXp leaves the shared table and the other challenges untouched.
        /// </summary>
        private static readonly int[] BasicsXp = { 100, 150, 250 };
        private static readonly int[] PrecisionXp = { 150, 225, 375 };
        private static readonly int[] MovementXp = { 200, 300, 500 };
        private static readonly int[] ArsenalXp = { 250, 375, 625 };
        private static readonly int[] SurvivalXp = { 300, 450, 750 };
        private static readonly int[] WorldTourXp = { 350, 525, 875 };

        public static void RegisterAll()
        {
            // Chapter names for the aim courses. Survive always writes "Survival", and the Boss
            // Rush overwrites its chapter after registering.
            const string Basics = "Basics";
            const string Precision = "Precision";
            const string Movement = "Movement";
            const string Arsenal = "Arsenal";
            const string WorldTour = "World Tour";

            // Basics: standing targets and quick hands with the Tap-9.
            Aim(1, "c01_first_taps", "First Taps", Basics, "yard", "pistol",
                "Land 10 headshot kills on standing targets with the Tap-9, fast.",
                BotRules.Static(4, 0.5f, 0.5f), ScoreMetric.CompletionTime, new[] { 36f, 23f, 16f}, BasicsXp)
                .Add(new KillCountObjective(10, true));
            // Aim attaches a TimeLimitObjective equal to the first threshold. Clean Hands
            // therefore fails after 60 seconds, and the faster 42 and 31 second marks only set the
            // star rating.
            Aim(2, "c02_clean_hands", "Clean Hands", Basics, "yard", "pistol",
                "Get 15 kills without missing a single shot.",
                BotRules.Mixed(4, BotPreset.Easy), ScoreMetric.CompletionTime, new[] { 60f, 42f, 31f}, BasicsXp)
                .Add(new KillCountObjective(15))
                .Add(new NoMissObjective());
            // The 20 seconds in the description is not set anywhere else. It comes from the first
            // threshold, which Aim turns into the time limit.
            Aim(3, "c03_pistol_pop", "Pistol Pop", Basics, "yard", "pistol",
                "10 headshots in 20 seconds with the Tap-9.",
                BotRules.Static(4, 0.4f, 0.4f), ScoreMetric.CompletionTime, new[] { 20f, 15f, 11f}, BasicsXp)
                .Add(new KillCountObjective(10, true));
            // AverageTimeToKill counts as lower-is-better, so this course is scored like a time.
            // Aim only adds a time limit for CompletionTime, so this run has no overall clock,
            // just the 2-second MaxTargetAgeObjective.
            Aim(4, "c04_quick_draw", "Quick Draw", Basics, "yard", "pistol",
                "A single target pops up at a random spot. Kill 8 as fast as you react (average time to kill).",
                BotRules.Static(1, 0.7f, 1.6f), ScoreMetric.AverageTimeToKill,
                new[] { 1f, 0.8f, 0.65f}, BasicsXp, unit: "s", withTimeLimit: false)
                .Add(new KillCountObjective(8))
                .Add(new MaxTargetAgeObjective(2f));

            // Precision: headshot discipline with the rifle and the Judge.
            Aim(5, "c05_heads_up", "Heads Up", Precision, "yard", "rifle",
                "12 kills, and every hit must be a headshot. Aim down sights (RMB) for pin-point shots.",
                BotRules.Mixed(4, BotPreset.Easy), ScoreMetric.CompletionTime, new[] { 45f, 32f, 23f}, PrecisionXp)
                .Add(new KillCountObjective(12))
                .Add(new NoBodyShotsObjective());
            // BestStreak is higher-is-better, so the thresholds rise from 4 to 13. Aim adds no
            // time limit for this metric, so the 45-second window has to be passed explicitly.
            Aim(6, "c06_streak_builder", "Streak Builder", Precision, "yard", "rifle",
                "45 seconds: chain as many headshot kills as you can. A miss or body hit resets the streak.",
                BotRules.Mixed(4, BotPreset.Normal), ScoreMetric.BestStreak, new[] { 4f, 8f, 13f}, PrecisionXp, unit: "streak", withTimeLimit: false)
                .Add(new TimeLimitObjective(45f, true));
            // Accuracy is higher-is-better with thresholds 85, 93 and 100. The
            // MinAccuracyObjective floor equals the one-star mark, so any completed run earns at
            // least one star. The 90-second limit is explicit because the metric is not
            // CompletionTime.
            Aim(7, "c07_sharpshooter", "Sharpshooter", Precision, "yard", "rifle",
                "15 headshot kills at 85%+ accuracy. Scored by your accuracy.",
                BotRules.Mixed(4, BotPreset.Easy), ScoreMetric.AccuracyPercent, new[] { 85f, 93f, 100f}, PrecisionXp, unit: "%")
                .Add(new KillCountObjective(15, true))
                .Add(new MinAccuracyObjective(85f, graceShots: 8))
                .Add(new TimeLimitObjective(90f));
            // Stacks three objectives on one spec. Each Add returns the spec, which allows
            // chaining.
            Aim(8, "judge_trial", "Judge's Trial", Precision, "yard", "revolver",
                "Prove yourself with the Judge: 10 headshot kills, no misses, no body shots.",
                BotRules.Mixed(3, BotPreset.Easy), ScoreMetric.CompletionTime, new[] { 45f, 32f, 24f}, PrecisionXp)
                .Add(new KillCountObjective(10, true))
                .Add(new NoMissObjective())
                .Add(new NoBodyShotsObjective());

            // Movement: tracking exercises against strafers, peekers and flick-finds.
            Aim(9, "c09_strafe_hunter", "Strafe Hunter", Movement, "yard", "rifle",
                "12 kills on strafing bots.",
                BotRules.Strafers(3), ScoreMetric.CompletionTime, new[] { 50f, 36f, 27f}, MovementXp)
                .Add(new KillCountObjective(12));
            Aim(10, "c10_peekaboo", "Peekaboo", Movement, "yard", "rifle",
                "8 kills on bots peeking out of cover.",
                BotRules.Peekers(3), ScoreMetric.CompletionTime, new[] { 45f, 32f, 24f}, MovementXp)
                .Add(new KillCountObjective(8));
            // The flick rules are built as a local first so that flickMinAngle can be set before
            // Aim stores them as the spec's Bots.
            var flickTargets = BotRules.Static(1, 0.35f, 0.8f);
            flickTargets.flickMinAngle = 50f;
            Aim(11, "c11_flick_drill", "Flick Drill", Movement, "yard", "rifle",
                "One target at a time, always on the other side of the arena. 10 kills before they get away.",
                flickTargets, ScoreMetric.CompletionTime, new[] { 30f, 21f, 15f}, MovementXp)
                .Add(new KillCountObjective(10))
                .Add(new MaxTargetAgeObjective(2.5f));
            // Uses the rooftop arena. Mixed(5, Hard) puts more bots on a harder preset than the
            // yard courses, with a 55-second limit from the first threshold.
            Aim(12, "c12_rooftop_rush", "Rooftop Rush", Movement, "rooftop", "rifle",
                "15 kills against fast strafers and peekers on the tight rooftop.",
                BotRules.Mixed(5, BotPreset.Hard), ScoreMetric.CompletionTime, new[] { 55f, 40f, 30f}, MovementXp)
                .Add(new KillCountObjective(15));

            // Arsenal: one trial per weapon.
            Aim(13, "c13_smg_discipline", "SMG Discipline", Arsenal, "yard", "smg",
                "10 kills with the Hornet while keeping 80%+ accuracy. Scored by your accuracy.",
                BotRules.Mixed(4, BotPreset.Easy), ScoreMetric.AccuracyPercent, new[] { 80f, 88f, 95f}, ArsenalXp, unit: "%")
                .Add(new KillCountObjective(10))
                .Add(new MinAccuracyObjective(80f, graceShots: 10))
                .Add(new TimeLimitObjective(60f));
            Aim(14, "c14_triplet_tempo", "Triplet Tempo", Arsenal, "yard", "burst",
                "12 headshot kills with the Triplet. The first round of each burst is the pinpoint one.",
                BotRules.Mixed(4, BotPreset.Normal), ScoreMetric.CompletionTime, new[] { 40f, 29f, 21f}, ArsenalXp)
                .Add(new KillCountObjective(12, true));
            // The spawn distance comes from FarTargets (24m). The kill objective's minDistance of
            // 25m decides which kills count.
            Aim(15, "c15_long_shot", "Long Shot", Arsenal, "yard", "sniper",
                "5 kills beyond 25m with the Longshot. Scope in with right mouse.",
                FarTargets(), ScoreMetric.CompletionTime, new[] { 60f, 40f, 28f}, ArsenalXp)
                .Add(new KillCountObjective(5, minDistance: 25f));
            // Uses the rooftop arena with the shotgun and a 40-second limit from the first
            // threshold.
            Aim(16, "c16_breaker_run", "Breaker Run", Arsenal, "rooftop", "shotgun",
                "12 kills in close quarters with the Breaker.",
                BotRules.Mixed(4, BotPreset.Easy), ScoreMetric.CompletionTime, new[] { 40f, 28f, 20f}, ArsenalXp)
                .Add(new KillCountObjective(12));

            // Survival: a chapter of waves, plus one endless last stand.
            Survive(17, "c17_breaker_wall", "Breaker Wall", "yard", "shotgun",
                "Survive waves 1 to 3 with the shotgun only. Scored by the health you have left.",
                new WaveRules { baseCount = 5, countPerWave = 3, maxAlive = 8, regenPerWave = 30f }, 3,
                new[] { 1f, 45f, 80f});
            // Survival thresholds are percentages of health left, rising from 1 to 75. Passing 4
            // makes Survive add a SurviveWavesObjective for four waves.
            Survive(18, "c18_rooftop_siege", "Rooftop Siege", "rooftop", "rifle",
                "Hold the rooftop through 4 waves. Scored by the health you have left.",
                new WaveRules { baseCount = 5, countPerWave = 2, maxAlive = 8, regenPerWave = 30f }, 4,
                new[] { 1f, 40f, 75f});
            // Survive waves start at 6 bots, with up to 10 alive at once, over 5 required waves.
            Survive(19, "c19_hornet_holdout", "Hornet Holdout", "yard", "smg",
                "Survive 5 waves with the Hornet. Runners join from wave 3. Scored by the health you have left.",
                new WaveRules { baseCount = 6, countPerWave = 3, maxAlive = 10, regenPerWave = 30f }, 5,
                new[] { 1f, 35f, 70f});
            // A surviveWaves of 0 makes Survive skip the SurviveWavesObjective, so no wave count
            // completes this run. The null weaponId matches the "own loadout" description.
            var lastStand = Survive(20, "c20_last_stand", "Last Stand", "rooftop", null,
                "Your own loadout against endless waves. The run ends when you fall; scored by waves cleared.",
                new WaveRules { baseCount = 6, countPerWave = 3, maxAlive = 12, regenPerWave = 25f }, 0,
                new[] { 4f, 6f, 8f});
            // These edits are made after Register, but Register pointed spec.Definition at the
            // catalog's stored definition, so the catalog sees them. They replace Survive's
            // HealthPercent metric and "% HP" label with waves cleared, scored against 4, 6 and 8.
            lastStand.DeathEndsRun = true;
            lastStand.Metric = ScoreMetric.WavesCleared;
            lastStand.Definition.valueLabel = "waves";
            lastStand.Definition.scoring = ChallengeScoring.HigherIsBetter;
            lastStand.Definition.rewardText = "Final challenge";

            // World Tour: one course in each of the other arenas.
            Aim(21, "c21_alley_cats", "Alley Cats", WorldTour, "alley", "rifle",
                "10 kills on bots peeking round the corners of Neon Alley.",
                BotRules.Peekers(3), ScoreMetric.CompletionTime, new[] { 50f, 36f, 26f}, WorldTourXp)
                .Add(new KillCountObjective(10));
            Aim(22, "c22_courtyard_duel", "Courtyard Duel", WorldTour, "courtyard", "rifle",
                "14 kills across the Dust Courtyard, and every hit must be a headshot.",
                BotRules.Mixed(4, BotPreset.Easy), ScoreMetric.CompletionTime, new[] { 65f, 47f, 35f}, WorldTourXp)
                .Add(new KillCountObjective(14))
                .Add(new NoBodyShotsObjective());
            Aim(23, "c23_frost_line", "Frost Line", WorldTour, "depot", "sniper",
                "6 kills beyond 30m down the lanes of Frost Depot. Scope in with right mouse.",
                DepotFarTargets(), ScoreMetric.CompletionTime, new[] { 80f, 55f, 38f}, WorldTourXp)
                .Add(new KillCountObjective(6, minDistance: 30f));

            // Registered last, so the Boss Rush takes order 24 after the 23 courses above.
            RegisterBossRush();
        }

        /// <summary>
        /// The final challenge: four waves with a boss in every wave and runners joining from the
        /// second. Surviving the four waves is the objective; the rating is the health left.
        /// </summary>
        private static void RegisterBossRush()
        {
            // bossEvery = 1 puts a boss in each of the four required waves, and runners join from
            // wave 2. brutesFromWave = 99 lies well past those four waves. maxAlive = 6 equals
            // baseCount, and regenPerWave = 40 is higher than any other survival challenge here.
            var spec = Survive(24, "c24_boss_rush", "Boss Rush", "yard", null,
                "Four bosses back to back: the Bloater, the Hurler, the Shrieker and the Warden. Scored by the health you have left.",
                new WaveRules
                {
                    baseCount = 6,
                    countPerWave = 2,
                    maxAlive = 6,
                    regenPerWave = 40f,
                    runnersFromWave = 2,
                    brutesFromWave = 99,
                    bossEvery = 1,
                    bossEscortShare = 0.4f
                }, 4, new[] { 1f, 30f, 60f});
            // Survive hard-codes the "Survival" chapter, so the Boss Rush gets its own chapter by
            // overwriting the stored definition after registration.
            spec.Definition.chapter = "Boss Rush";
            spec.Definition.rewardText = "Final boss challenge";
        }

        /// <summary>Standing targets that spawn at least 30m away.</summary>
        private static BotRules DepotFarTargets()
        {
            // Three standing targets using Static's remaining defaults. The only change is the
            // spawn distance, which matches the 30m kill objective of Frost Line.
            var rules = BotRules.Static(3);
            rules.minSpawnDistance = 30f;
            return rules;
        }

        /// <summary>Standing targets that spawn at least 24m away.</summary>
        private static BotRules FarTargets()
        {
            // Same as DepotFarTargets but with a 24m spawn distance. Long Shot uses it.
            var rules = BotRules.Static(3);
            rules.minSpawnDistance = 24f;
            return rules;
        }

        /// <summary>Builds, registers and returns an aim-challenge spec.</summary>
        private static ChallengeSpec Aim(int order, string id, string title, string chapter,
            string arenaId, string weaponId, string description, BotRules bots, ScoreMetric metric,
            float[] thresholds, int[] xp, string unit = null, bool withTimeLimit = true, string reward = null)
        {
            // Only the two time-based metrics count as lower-is-better. For example,
            // CompletionTime gives LowerIsBetter, while BestStreak or AccuracyPercent give
            // HigherIsBetter.
            bool lowerBetter = metric == ScoreMetric.CompletionTime || metric == ScoreMetric.AverageTimeToKill;
            // When unit is null, the label falls back to "s" for time metrics and "kills"
            // otherwise. Courses with other metrics, such as streak or accuracy, pass their own
            // unit.
            var def = new ChallengeDefinition
            {
                id = id,
                order = order,
                title = title,
                description = description,
                chapter = chapter,
                arenaId = arenaId,
                weaponId = weaponId,
                scoring = lowerBetter ? ChallengeScoring.LowerIsBetter : ChallengeScoring.HigherIsBetter,
                starThresholds = thresholds,
                valueLabel = unit ?? (lowerBetter ? "s" : "kills"),
                starXp = (int[])xp.Clone(),
                rewardText = reward
            };
            // Aim sets Bots and leaves Waves unset. Survive does the opposite, which is what tells
            // the two kinds of challenge apart.
            var spec = new ChallengeSpec { Definition = def, Metric = metric, Bots = bots };
            // The time limit is added before any objectives the caller chains on, and it always
            // equals the one-star threshold. This requires thresholds to have at least one
            // element, otherwise thresholds[0] throws.
            if (withTimeLimit && metric == ScoreMetric.CompletionTime)
                spec.Add(new TimeLimitObjective(thresholds[0]));
            // The returned spec may hold a different Definition instance than def, so callers must
            // go through spec.Definition.
            return Register(spec);
        }

        /// <summary>Builds, registers and returns a survival-challenge spec.</summary>
        private static ChallengeSpec Survive(int order, string id, string title, string arenaId,
            string weaponId, string description, WaveRules waves, int surviveWaves,
            float[] thresholds)
        {
            // Every survival challenge shares the "Survival" chapter, higher-is-better scoring,
            // the "% HP" label and a clone of SurvivalXp. Callers that need something else
            // overwrite these after the call returns.
            var def = new ChallengeDefinition
            {
                id = id,
                order = order,
                title = title,
                description = description,
                chapter = "Survival",
                arenaId = arenaId,
                weaponId = weaponId,
                scoring = ChallengeScoring.HigherIsBetter,
                starThresholds = thresholds,
                valueLabel = "% HP",
                starXp = (int[])SurvivalXp.Clone()
            };
            // The metric defaults to HealthPercent. Last Stand overrides it after this method
            // returns.
            var spec = new ChallengeSpec { Definition = def, Metric = ScoreMetric.HealthPercent, Waves = waves };
            // A zero or negative count adds no survive objective, which leaves the run open-ended.
            if (surviveWaves > 0)
                spec.Add(new SurviveWavesObjective(surviveWaves));
            return Register(spec);
        }

        /// <summary>
        /// Registers a spec's definition with the catalog, switches the spec to the catalog's
        /// stored definition when there is one, and registers the spec.
        /// </summary>
        private static ChallengeSpec Register(ChallengeSpec spec)
        {
            // The definition is registered before the lookup, so TryGet can find this id. If the
            // catalog already held a definition under the same id, the spec adopts that stored one
            // instead of def.
            ChallengeCatalog.Register(spec.Definition);
            if (ChallengeCatalog.TryGet(spec.Definition.id, out var live))
                spec.Definition = live;
            // ChallengeSpecs is only registered after the spec holds the catalog's definition, so
            // both registries share the same definition object.
            ChallengeSpecs.Register(spec);
            return spec;
        }
    }
}
