/*
 * Overwrites a scratch profile's stats with a fixed, believable history so the stats screens have
 * data to show. Seed checks Allowed, replaces stats, achievements and cosmetics, and tops up XP.
 * It then writes hand-picked lifetime totals and per-weapon, mode, arena and enemy blocks through
 * the Block, Weapon and Enemy helpers. It generates 50 sessions from a seeded Random, adds
 * headline records, and raises those records to whatever the sessions beat. It ends by marking the
 * profile dirty and saving. SeedChallenges only marks challenges complete and marks the profile
 * dirty; it does not save.
 */
using UnityEngine;

namespace HeadPoper.Stats
{
    /// <summary>
    /// DEV tooling only: build a believable stats history into the SCRATCH
    /// profile so the stats UI can be proven against real data. Triggered by
    /// <c>-hp-seed-stats</c>, and REFUSES to run unless the process is also
    /// pointed at another profile directory (<c>-profilePath</c>) — it must never
    /// be able to contaminate the developer's real profile.
    /// </summary>
    public static class StatsDevSeeder
    {
        /// <summary>Arenas/modes the seeded history is spread across.</summary>
        static readonly string[] Arenas = { "yard", "rooftop", "alley", "courtyard", "depot" };
        /// <summary>
        /// Pick returns an index into this array: the four weights cover indices 0 to 3, and the
        /// leftover 0.12 falls through to index 4, "challenge".
        /// </summary>
        static readonly string[] Modes = { "free", "timed", "oneshot", "waves", "challenge" };

        /// <summary>
        /// -profilePath must carry a value: ProfileStore ignores one without and falls back to the
        /// real profile. Seed and SeedChallenges both check this.
        /// </summary>
        public static bool Allowed
        {
            get
            {
                string[] args = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(args, "-profilePath");
                // The bounds check rejects a trailing "-profilePath" that has no value after it.
                // IndexOf finds only the first occurrence, so only that one's value is checked.
                return i >= 0 && i < args.Length - 1 && !string.IsNullOrEmpty(args[i + 1]);
            }
        }

        /// <summary>Build the seeded profile, replacing its stats, achievements and cosmetics.</summary>
        public static void Seed(Progression.ProgressionService progression)
        {
            if (!Allowed)
            {
                Debug.LogWarning("[HeadPoper] -hp-seed-stats ignored: it needs -profilePath (never seeds the real profile).");
                return;
            }
            var profile = progression.Profile;
            // Every value below comes from this one sequence, so adding, removing or reordering
            // any rng call shifts everything drawn after it.
            var rng = new System.Random(1234);   // deterministic: the same spread every run

            // Fresh stats, marked as imported from the legacy counters.
            var s = new PlayerStats { legacyImported = true };
            profile.stats = s;
            profile.achievements.Clear();
            profile.cosmetics = new Progression.CosmeticState();

            // Career XP just past level 14.
            int wantXp = progression.Settings.TotalXpForLevel(14) + 2150;
            // XP is only ever added, never lowered: a profile already past the target keeps its
            // own XP.
            if (profile.xp < wantXp) progression.AwardXp(wantXp - profile.xp, "challenge");
            profile.lifetimeKills = 1560;
            profile.lifetimeHeadshotKills = 992;
            profile.lifetimeShots = 6840;

            // Lifetime blocks. Numbers are written to be mutually consistent
            // (hits == headshots+bodyShots, ads+hip == shots).
            var lt = s.lifetime;
            lt.shots = 6840; lt.shotsOnTarget = 4172; lt.hits = 4420;
            lt.headshots = 2752; lt.bodyShots = 1668;
            lt.kills = 1560; lt.headshotKills = 992; lt.oneTaps = 612;
            // hipOnTarget + adsOnTarget (2268 + 1904) also equals shotsOnTarget, 4172.
            lt.deaths = 31; lt.hipShots = 3910; lt.hipOnTarget = 2268;
            lt.adsShots = 2930; lt.adsOnTarget = 1904;
            lt.damageDealt = 191400; lt.damageTaken = 2640;
            lt.sessions = 132; lt.seconds = 41230;
            lt.bestWave = 9; lt.bestStreak = 14; lt.mostKills = 74;
            s.timePlayed = 41230; s.reloads = 874; s.pickups = 64;
            s.weaponPickups = 22; s.ammoPickups = 42; s.dryFires = 12;
            s.wavesCleared = 86; s.distance = 18420; s.sprintDistance = 6215;
            s.sprints = 941; s.multiKills = 118; s.doubleKills = 118; s.tripleKills = 19; s.quadKills = 3;
            // 86400L * 34 puts firstSession 34 days' worth of seconds before Now().
            s.firstSession = PlayerStats.Now() - 86400L * 34;

            // Per weapon / mode / arena / enemy.
            Weapon(s, "rifle", 2900, 0.66f, 760, 612, 290, 15800);
            Weapon(s, "pistol", 1460, 0.58f, 300, 176, 120, 9200);
            Weapon(s, "smg", 1180, 0.49f, 210, 92, 44, 5600);
            Weapon(s, "burst", 640, 0.61f, 140, 64, 66, 4100);
            Weapon(s, "sniper", 380, 0.71f, 104, 41, 80, 4300);
            Weapon(s, "shotgun", 280, 0.82f, 46, 7, 2, 2230);
            Block(s.modes, "free", 1900, 0.60f, 430, 270, 41, 13200, 0);
            Block(s.modes, "timed", 1850, 0.63f, 440, 290, 38, 7800, 0);
            Block(s.modes, "oneshot", 610, 0.74f, 170, 152, 28, 3900, 0);
            // Block never sets deaths, so the waves deaths are written onto the returned block. It
            // is also the only mode with a best wave.
            Block(s.modes, "waves", 1720, 0.55f, 390, 196, 13, 11400, 9).deaths = 13;
            Block(s.modes, "challenge", 760, 0.61f, 130, 84, 12, 4930, 0);
            Block(s.arenas, "yard", 2400, 0.62f, 520, 340, 36, 14100, 7);
            Block(s.arenas, "rooftop", 1500, 0.60f, 330, 214, 30, 9000, 9);
            Block(s.arenas, "alley", 1300, 0.59f, 290, 182, 23, 8200, 6);
            Block(s.arenas, "courtyard", 980, 0.63f, 240, 150, 17, 5900, 5);
            Block(s.arenas, "depot", 660, 0.61f, 180, 106, 21, 4030, 4);
            Enemy(s, "bot", 1130, 796);
            Enemy(s, "walker", 312, 144);
            Enemy(s, "runner", 88, 33);
            Enemy(s, "brute", 30, 19);

            // A believable trend over 50 recent sessions: mode rotation, an
            // upward accuracy/headshot trend, and one session that beat a record.
            long now = PlayerStats.Now();
            for (int i = 0; i < 50; i++)
            {
                // trend runs from 0 at the oldest session to 1 at the newest (i = 49), driving the
                // upward accuracy and headshot drift.
                float trend = i / 49f;
                string mode = Modes[Pick(rng, 0.28, 0.30, 0.12, 0.18)];
                string arena = Arenas[rng.Next(Arenas.Length)];
                var r = new SessionSummary
                {
                    date = now - (long)((50 - i) * 14.5 * 3600) - rng.Next(3600),
                    mode = mode, arena = arena,
                    loadout = rng.NextDouble() < 0.6 ? "rifle,pistol" : rng.NextDouble() < 0.5 ? "smg,pistol" : "sniper,pistol",
                    duration = mode == "timed" ? 60f : 90f + (float)rng.NextDouble() * 520f,
                };
                // Accuracy is centred on 0.46 + 0.2·trend with ±0.06 noise, so the newest session
                // centres on 0.66. Headshot rate works the same way with ±0.07.
                float acc = Mathf.Clamp(0.46f + 0.2f * trend + (float)(rng.NextDouble() - 0.5) * 0.12f, 0.2f, 0.95f);
                float hs = Mathf.Clamp(0.52f + 0.2f * trend + (float)(rng.NextDouble() - 0.5) * 0.14f, 0.2f, 0.98f);
                // Worked example: 60 s × 0.75 gives 45 shots; at 0.6 accuracy that is 27 on
                // target; kills are round(27 × 0.62) = 17.
                r.shots = Mathf.RoundToInt(r.duration * (0.55f + (float)rng.NextDouble() * 0.4f));
                r.shotsOnTarget = Mathf.RoundToInt(r.shots * acc);
                r.hits = r.shotsOnTarget + rng.Next(4);
                r.kills = Mathf.RoundToInt(r.shotsOnTarget * 0.62f);
                r.headshotKills = Mathf.RoundToInt(r.kills * hs);
                r.headshots = r.headshotKills + rng.Next(6);
                // The floor is needed because headshots add up to 5 onto headshot kills and can
                // exceed hits.
                r.bodyShots = Mathf.Max(0, r.hits - r.headshots);
                r.oneTaps = Mathf.RoundToInt(r.headshotKills * 0.6f);
                // rng.Next(n) yields 0 to n−1. For example, hs = 0.72 gives n = round(7.92) = 8,
                // so the streak falls between 2 and 9.
                r.bestStreak = 2 + rng.Next(Mathf.Max(3, Mathf.RoundToInt(11 * hs)));
                r.duration = Mathf.Min(r.duration, 420f);
                // Each streak is built on the one before, so no-miss ≥ kill streak ≥ headshot
                // streak.
                r.bestKillStreak = r.bestStreak + rng.Next(6);
                r.bestNoMiss = r.bestKillStreak + rng.Next(8);
                r.damageDealt = r.hits * 40f;
                r.reloads = r.shots / 14;
                r.topWeapon = r.loadout.Split(',')[0];
                // For example, 17 kills earn 17 × 21 + 25 = 382 XP.
                r.xp = r.kills * 21 + 25;
                switch (mode)
                {
                    // Headshot kills count double. For example, 10 headshots out of 17 kills
                    // scores 20 + 7 = 27.
                    case "timed": r.scored = true; r.score = r.headshotKills * 2 + (r.kills - r.headshotKills); r.result = "SCORE " + r.score; break;
                    case "oneshot": r.scored = true; r.score = r.bestStreak; r.result = "STREAK " + r.score; break;
                    // Waves sessions reach wave 3 to 8, always with 100 damage taken and one
                    // death.
                    case "waves": r.scored = true; r.wave = 3 + rng.Next(6); r.damageTaken = 100; r.deaths = 1; r.result = "WAVE " + r.wave; break;
                    // Challenge ids run c01 to c08 with 1 to 3 stars. The duration is re-rolled to
                    // 25 to 75 s after the shots were already derived.
                    case "challenge": r.challenge = "c0" + (1 + rng.Next(8)); r.stars = 1 + rng.Next(3); r.result = r.stars + " STARS"; r.duration = 25f + (float)rng.NextDouble() * 50f; break;
                    default: r.result = "PRACTICE"; break;
                }
                // Session 41 carries the one record-beat row, and its streak is forced to 14 to
                // match it.
                if (i == 41) { r.records.Add(new RecordBeat { id = "hs_streak", value = 14f, previous = 11f }); r.bestStreak = 14; }
                s.history.Add(r);
                // Only waves, timed and oneshot sessions are passed to FoldArenaMode; free and
                // challenge sessions are not.
                if (r.mode == "waves" || r.mode == "timed" || r.mode == "oneshot") s.FoldArenaMode(r);
            }
            // Raise below only touches ids present here, so any record meant to be raised needs a
            // Record call first.
            Record(s, "hs_streak", 14f, now - 86400L * 4, "timed", "yard", "rifle");
            Record(s, "kill_streak", 26f, now - 86400L * 6, "free", "rooftop", "rifle");
            Record(s, "no_miss", 41f, now - 86400L * 2, "timed", "yard", "rifle");
            Record(s, "session_kills", 74f, now - 86400L * 9, "free", "alley", "smg");
            Record(s, "session_hs_kills", 52f, now - 86400L * 3, "free", "yard", "rifle");
            Record(s, "session_one_taps", 31f, now - 86400L * 3, "free", "yard", "rifle");
            Record(s, "session_accuracy", 84.2f, now - 86400L * 1, "oneshot", "yard", "rifle");
            Record(s, "session_hs_pct", 91.7f, now - 86400L * 5, "timed", "rooftop", "rifle");
            Record(s, "session_kpm", 27.4f, now - 86400L * 7, "timed", "yard", "pistol");
            Record(s, "longest_hs", 21.5f, now - 86400L * 11, "free", "depot", "sniper");
            Record(s, "fastest_kill", 0.41f, now - 86400L * 8, "timed", "yard", "pistol");
            Record(s, "highest_wave", 9f, now - 86400L * 12, "waves", "rooftop", "shotgun");
            Record(s, "flawless_wave", 3f, now - 86400L * 13, "waves", "yard", "rifle");
            Record(s, "multi_kill", 4f, now - 86400L * 10, "waves", "courtyard", "shotgun");
            Record(s, "longest_session", 2710f, now - 86400L * 15, "free", "yard", "rifle");
            Record(s, "miss_streak", 9f, now - 86400L * 20, "free", "alley", "smg");
            // Raise the headline bests to anything the history beats, so every
            // value is consistent with what is actually there.
            foreach (var h in s.history)
            {
                Raise(s, "session_kills", h.kills);
                Raise(s, "session_hs_kills", h.headshotKills);
                Raise(s, "session_one_taps", h.oneTaps);
                Raise(s, "hs_streak", h.bestStreak);
                Raise(s, "kill_streak", h.bestKillStreak);
                Raise(s, "no_miss", h.bestNoMiss);
                Raise(s, "longest_session", h.duration);
                // Only waves sessions set a wave, so other modes never touch highest_wave.
                if (h.wave > 0) Raise(s, "highest_wave", h.wave);
            }

            // A mastered rifle + an earned title, so the rewards section shows the
            // mastery finish and a title.
            profile.cosmetics.finishes.Add(new Progression.StringPair { key = "rifle", value = "mastery_rifle" });
            profile.cosmetics.title = "one_tap_wonder";
            // The profile is marked dirty before Save so the new stats are written out.
            progression.MarkDirty();
            progression.Save();
            Debug.Log("[HeadPoper] Seeded scratch profile stats.");
        }

        /// <summary>Mark challenges complete with plausible stars, so the
        /// challenge-results page shows real rows. Called with the loaded set.</summary>
        public static void SeedChallenges(Progression.ProgressionService progression, System.Collections.Generic.IReadOnlyList<string> challengeIds)
        {
            // Unlike Seed, this returns silently without a warning.
            if (!Allowed) return;
            var profile = progression.Profile;
            // A spread of star ratings for the first sixteen challenges.
            int[] stars = { 3, 3, 2, 3, 3, 1, 2, 3, 2, 3, 1, 2, 2, 3, 1, 2 };
            // The loop stops at whichever runs out first; ids past the sixteenth are left alone.
            for (int i = 0; i < challengeIds.Count && i < stars.Length; i++)
            {
                var p = profile.GetOrCreateChallenge(challengeIds[i]);
                p.completed = true;
                // Max keeps any higher stars or attempts already on the profile. Attempts cycle 1,
                // 2, 3 (i = 4 gives 2).
                p.stars = Mathf.Max(p.stars, stars[i]);
                p.attempts = Mathf.Max(p.attempts, 1 + i % 3);
            }
            progression.MarkDirty();
        }

        /// <summary>
        /// Weights are consumed in order. For example, r = 0.5 passes 0.28, leaving 0.22, which is
        /// below 0.30, so index 1 is returned. It returns weights.Length when r exceeds the
        /// weights' sum.
        /// </summary>
        static int Pick(System.Random rng, params double[] weights)
        {
            double r = rng.NextDouble();
            for (int i = 0; i < weights.Length; i++) { if (r < weights[i]) return i; r -= weights[i]; }
            return weights.Length;
        }

        static void Weapon(PlayerStats s, string id, int shots, float acc, int kills, int hsKills, int oneTaps, float seconds)
        {
            var b = Block(s.weapons, id, shots, acc, kills, hsKills, 0, seconds, 0);
            b.oneTaps = oneTaps;
            // Pistol and shotgun are mostly hip-fired; the rest split evenly.
            b.adsShots = id == "pistol" || id == "shotgun" ? shots / 10 : shots / 2;
            b.hipShots = shots - b.adsShots;
            // ADS accuracy is acc + 0.08, capped at 0.95, and hip gets the remainder floored at 0.
            // For rifle: 1914 on target, 1073 ADS, 841 hip.
            b.adsOnTarget = Mathf.RoundToInt(b.adsShots * Mathf.Min(0.95f, acc + 0.08f));
            b.hipOnTarget = Mathf.Max(0, b.shotsOnTarget - b.adsOnTarget);
        }

        /// <summary>
        /// GetOrAdd finds or creates the block by key, then every field set here is overwritten.
        /// Worked example for yard: 1488 on target, plus 2400/40 = 60, gives 1548 hits and 960
        /// headshots; bestStreak is 4 + 8 = 12 and mostKills is 20 + 43 = 63.
        /// </summary>
        static StatBlock Block(System.Collections.Generic.List<StatBlock> list, string key, int shots, float acc, int kills, int hsKills, int sessions, float seconds, int bestWave)
        {
            var b = PlayerStats.GetOrAdd(list, key);
            b.shots = shots;
            b.shotsOnTarget = Mathf.RoundToInt(shots * acc);
            b.hits = b.shotsOnTarget + shots / 40;
            b.headshots = Mathf.RoundToInt(b.hits * 0.62f);
            b.bodyShots = b.hits - b.headshots;
            b.kills = kills; b.headshotKills = hsKills;
            // Weapon replaces this value with its own oneTaps argument.
            b.oneTaps = Mathf.RoundToInt(hsKills * 0.6f);
            b.sessions = sessions; b.seconds = seconds;
            b.bestWave = bestWave;
            b.damageDealt = b.hits * 42;
            b.bestStreak = 4 + kills / 60;
            b.mostKills = 20 + kills / 12;
            return b;
        }

        static void Enemy(PlayerStats s, string key, int kills, int hsKills)
        {
            var b = PlayerStats.GetOrAdd(s.enemies, key);
            b.kills = kills; b.headshotKills = hsKills;
            // Each non-headshot kill is costed two extra hits. For bot: 1130 + 334 × 2 = 1798
            // hits, 852 headshots and 946 body shots.
            b.hits = kills + (kills - hsKills) * 2;
            b.headshots = hsKills + kills / 20;
            b.bodyShots = b.hits - b.headshots;
            b.damageDealt = b.hits * 45;
        }

        static void Raise(PlayerStats s, string id, float value)
        {
            var e = s.FindRecord(id);
            // A missing id is ignored, and a lower value never replaces a higher one.
            if (e != null && value > e.value) e.value = value;
        }

        static void Record(PlayerStats s, string id, float value, long date, string mode, string arena, string weapon)
        {
            // Entries are appended without a duplicate check, so calling this twice with the same
            // id adds two rows.
            s.records.Add(new RecordEntry { id = id, set = true, value = value, date = date, mode = mode, arena = arena, weapon = weapon });
        }
    }
}
