/*
 * Plays each single-player mode through the real game and checks its printed screens, its log
 * lines and the profile.json it saves in its data folder. The rules behind the modes are also
 * checked directly: scoring, stars, tower prices and cores, using the mode, challenge and defense
 * classes in process with a small stub host. Play adds a one-second start, a final quit, -noupdate
 * and the -hp-start mode@arena choice to each script, and Ok fails on a bad exit code or any
 * printed exception. Screens, Profile, LastRun, Best and After pull values out of a finished run
 * for the asserts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using HeadPoper.Modes.Defense;
using HeadPoper.Targets;
using UnityEngine;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>Each single-player mode played from the program's start to its result, and the rules they rest on.</summary>
    public class ModeTests
    {
        /// <summary>Aim down sights, then N times: look at the nearest head in view and fire.</summary>
        static string Shoot(int shots, string gap = "0.4s") =>
            "mousebutton 1 down\nwait 0.6s\n" + string.Concat(Enumerable.Repeat("aim Head\nmouseclick 0\nwait " + gap + "\n", shots));

        /// <summary>
        /// modeAtArena has the form mode@arena, e.g. "timed@yard"; each run gets a new scratch data
        /// folder.
        /// </summary>
        static GameRun Play(string modeAtArena, string script, params string[] args) =>
            Ok(GameRun.Play(null, "wait 1s\n" + script + "\nquit\n", new[] { "-noupdate", "-hp-start", modeAtArena }.Concat(args).ToArray()));

        static GameRun Ok(GameRun run)
        {
            Assert.True(run.ExitCode == 0 && !run.Output.Contains("Exception"), run.Output);
            return run;
        }

        /// <summary>
        /// Splits the output at every [Screen] marker, drops the text before the first one and cuts
        /// each piece at its closing marker, so index 0 is the first print.
        /// </summary>
        static string[] Screens(GameRun run) =>
            run.Output.Split("[Screen]").Skip(1).Select(s => s.Substring(0, s.IndexOf("[/Screen]", StringComparison.Ordinal))).ToArray();

        static JsonElement Profile(string dir) => JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "profile.json"))).RootElement;
        /// <summary>
        /// The history is appended to over time, so its last entry is the run just played.
        /// </summary>
        static JsonElement LastRun(GameRun run) => Profile(run.DataDir).GetProperty("stats").GetProperty("history").EnumerateArray().Last();
        static int Int(JsonElement e, string key) => e.GetProperty(key).GetInt32();
        static string Str(JsonElement e, string key) => e.GetProperty(key).GetString();
        /// <summary>
        /// Single throws unless exactly one best-score entry has that key.
        /// </summary>
        static int Best(GameRun run, string mode) =>
            Profile(run.DataDir).GetProperty("bestScores").EnumerateArray().Single(b => Str(b, "key") == mode).GetProperty("value").GetInt32();
        /// <summary>
        /// The output from the last occurrence of a line onward, so an assert checks only what
        /// happened after it.
        /// </summary>
        static string After(GameRun run, string line) => run.Output.Substring(run.Output.LastIndexOf(line, StringComparison.Ordinal));

        [Fact]
        public void FreePracticeCountsKillsNeverEndsAndIsLeftThroughThePauseMenu()
        {
            // Fires 8 shots, prints, then waits 20 s so the run would have ended if it could. It
            // then leaves through Escape and the pause menu.
            var run = Play("free@yard", Shoot(8) + "print\nwait 20s\npress Escape\nwait 0.5s\nclick MAIN MENU\nwait 2s", "--dt", "0.05");
            // The kill count comes from the first print, which is taken right after the shots.
            int kills = int.Parse(Regex.Match(Screens(run)[0], @"KILLS (\d+)").Groups[1].Value);
            Assert.True(kills > 0, Screens(run)[0]);
            Assert.DoesNotContain("flow state Results", run.Output);
            Assert.Contains("flow state MainMenu", After(run, "flow state InGame"));
            var last = LastRun(run);
            // Practice logs the result PRACTICE and the same kill count that the screen showed.
            Assert.Equal(("PRACTICE", kills), (Str(last, "result"), Int(last, "kills")));
            Assert.True(Int(last, "xp") > 0);
        }

        [Fact]
        public void TimedStartsItsClockAtTheFirstShotAndScoresTwoPerHeadshotKillAndOnePerBodyKill()
        {
            // The 3 s wait comes before any shot; the first print must still show the full 60.0 s
            // because the clock has not started.
            var run = Play("timed@yard", "wait 3s\nprint\n" + Shoot(10) + "wait 60s\nprint", "--dt", "0.05");
            var s = Screens(run);
            Assert.Contains("60.0s", s[0]);
            Assert.Contains("TIME'S UP", s[1]);
            var last = LastRun(run);
            Assert.Equal(60f, last.GetProperty("duration").GetSingle(), 1);
            int hs = Int(last, "headshotKills"), kills = Int(last, "kills");
            Assert.True(kills > 0, s[1]);
            // Each headshot kill counts 2 and each other kill 1; for example, 7 kills with 4
            // headshots score 2·4 + 3 = 11.
            Assert.Equal(2 * hs + (kills - hs), Int(last, "score"));
            Assert.Equal(Int(last, "score"), Best(run, "timed"));
        }

        [Fact]
        public void OneShotEndsAtTheFirstMissWithTheHeadshotStreakAsItsScore()
        {
            // The last shot looks down at the floor.
            var run = Play("oneshot@yard", Shoot(4) + "mouse 0 -3000\nwait 1\nmouseclick 0\nwait 3s\nprint");
            Assert.Contains("RUN OVER", Screens(run)[0]);
            // The miss that ends the run counts on the card and in the report beside it.
            var acc = Regex.Match(Screens(run)[0], @"(\d+)%\n  ACCURACY\n[\s\S]*  ACCURACY\n  [\d.]+% (\d+) / (\d+)\n");
            // The card's value is the rounded ratio; for example, 4 / 5 gives 80.
            Assert.Equal(acc.Groups[1].Value, Math.Round(100.0 * int.Parse(acc.Groups[2].Value) / int.Parse(acc.Groups[3].Value)).ToString());
            var last = LastRun(run);
            // In One Shot the score equals the number of headshot kills, because the streak ends
            // at the first miss.
            Assert.Equal(Int(last, "headshotKills"), Int(last, "score"));
            Assert.Equal("STREAK " + Int(last, "score"), Str(last, "result"));
        }

        [Fact]
        public void WavesEndWhenTheHusksOverrunThePlayerAndScoreWavesThenKills()
        {
            // Looks at the weapon pickup first; then 150 shots, 0.5 s apart, are followed by 60 s
            // of waiting. --seconds 200 leaves room for all of it.
            var run = Play("waves@yard", "aim WeaponPickup\n" + Shoot(150, "0.5s") + "wait 60s\nprint", "--dt", "0.05", "--seconds", "200");
            Assert.Contains("[Input] aim at WeaponPickup", run.Output);
            var wave = Regex.Match(Screens(run).Last(), @"OVERRUN AT WAVE (\d+)");
            Assert.True(wave.Success, Screens(run).Last());
            var last = LastRun(run);
            int cleared = Profile(run.DataDir).GetProperty("stats").GetProperty("wavesCleared").GetInt32();
            Assert.Equal(int.Parse(wave.Groups[1].Value), Int(last, "wave"));
            // Cleared waves weigh 1000 each and kills are added on top; for example, 3 cleared
            // waves and 42 kills score 3042.
            Assert.Equal(cleared * 1000 + Int(last, "kills"), Int(last, "score"));
            Assert.Equal(Int(last, "score"), Best(run, "waves"));
        }

        /// <summary>The mouse counts that turn the view from the canal spawn onto a pad (sensitivity 1: 0.022 degrees a count).</summary>
        static Vector2 MouseToPad(int pad)
        {
            // The canal arena is built here only to read its spawn and pad positions.
            var arena = DefenseCanalArena.Create();
            // Measures from the eye, 1.65 above the spawn point, to the pad.
            Vector3 to = arena.defense.pads[pad].position - (arena.layout.playerSpawn + Vector3.up * 1.65f);
            // The turn is the pad's compass angle, atan2(x, z), minus the yaw the player spawns
            // facing; it is not wrapped to ±180.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - arena.layout.playerSpawnYaw;
            float pitch = Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // Converts degrees to counts; for example, a yaw of 11° becomes 500 counts.
            return new Vector2(yaw / 0.022f, pitch / 0.022f);
        }

        [Fact]
        public void DefenseTowersAreBuiltUpgradedSoldAndRepairedWhileTheWaveWalksTheLaneToTheBase()
        {
            Vector2 pad9 = MouseToPad(9);
            const string tower = "aim Tower_turret\nwait 0.2s\n";
            // 22 rounds, each printing before and after a press of F, so round k's screens are at
            // 4 + 2k and 5 + 2k.
            string repair = string.Concat(Enumerable.Repeat("wait 2s\n" + tower + "print\npress F\nwait 0.1s\nprint\n", 22));
            // In order: build a turret on pad 9; hold E on it to upgrade, print and sell; rebuild;
            // start the wave with G; repair; wait for the end. Wave 8 is given with -hp-wave.
            var run = Play("defense@defense_canal",
                $"press Tab\nwait 0.1s\nmouse {pad9.x:0} {pad9.y:0}\nwait 0.2s\nmouseclick 0\nwait 0.2s\nprint\npress Tab\nwait 0.2s\n"
                + tower + "hold E\nwait 0.4s\nmouseclick 0\nwait 0.2s\nprint\nmouseclick 1\nwait 0.2s\nrelease E\nprint\n"
                + "press Tab\nwait 0.2s\nmouseclick 0\nwait 0.2s\npress Tab\nprint\npress G\n" + repair + "wait 20s\nprint",
                "--dt", "0.05", "-hp-wave", "8");
            var s = Screens(run);
            // Turret: 100 to build, 120 to level 2; selling refunds 60% of the 220 spent.
            Assert.Contains("SCRAP\n  250\n", s[0]);
            // 250 − 120 for level 2 leaves 130; selling would give back 60% of the 220 spent,
            // which is 132.
            Assert.Contains("SCRAP\n  130\n", s[1]);
            Assert.Contains("SELL +132 SCRAP", s[1]);
            // 130 + 132 = 262 after selling, and rebuilding for 100 leaves 162.
            Assert.Contains("SCRAP\n  262\n", s[2]);
            Assert.Contains("SCRAP\n  162\n", s[3]);
            // Raiders hunt the tower; F repairs it.
            Assert.Contains(Enumerable.Range(0, 22).Select(k => 4 + 2 * k), i => s[i].Contains("· F REPAIR") && !s[i + 1].Contains("· F REPAIR"));
            Assert.Contains("BASE DESTROYED", s.Last());
            var defense = Profile(run.DataDir).GetProperty("defense");
            // One run and two towers built, because the turret was built, sold and built again.
            Assert.Equal((1, 2), (Int(defense, "runs"), Int(defense, "towersBuilt")));
        }

        [Fact]
        public void HoldingFInBuildModeRepairsBothTowersTheRaidersHit()
        {
            // A turret on pad 5; once a raider hits it, a second on pad 4, nearer the lane start, where the next raider turns.
            Vector2 first = MouseToPad(5), second = MouseToPad(4) - first;
            // Raiders come in a shuffled order, so a run can end before two towers are hit at once; that run is played again.
            string[] s = null;
            // At most two attempts; s is null before the first, and a run whose first print lacks
            // the repair-all prompt is played once more. The second mouse move is the difference
            // between the two pads because mouse input moves the view relative to where it points.
            for (int attempt = 0; attempt < 2 && (s == null || !s[0].Contains("REPAIR ALL [hold F]")); attempt++)
                s = Screens(Play("defense@defense_canal",
                    $"press Tab\nwait 0.1s\nmouse {first.x:0} {first.y:0}\nwait 0.2s\nmouseclick 0\nwait 0.2s\npress G\nuntil 60 TOWER UNDER ATTACK\n"
                    + $"mouse {second.x:0} {second.y:0}\nwait 0.2s\nmouseclick 0\nuntil 60 REPAIR ALL [hold F]\nprint\nhold F\nwait 0.65s\nprint\nrelease F",
                    "--dt", "0.05", "-hp-wave", "14"));
            Assert.Contains("REPAIR ALL [hold F]", s[0]);
            // Holding F for 0.65 s repairs both towers, so the prompt is gone from the second
            // print.
            Assert.DoesNotContain("REPAIR ALL [hold F]", s[1]);
        }

        [Fact]
        public void ABossWaveCountsItsBossInWhatIsLeft()
        {
            // Wave 10 on the canal: 16 husks and the boss.
            var run = Play("defense@defense_canal", "press G\nwait 2\nprint", "-hp-wave", "10");
            // 16 husks plus the boss make 17 left.
            Assert.Contains("BOSS WAVE · 17 LEFT", Screens(run)[0]);
        }

        [Fact]
        public void TheDefenseUpgradesScreenBuysAPerkWithCoresAndTheNextRunHasIt()
        {
            // A short first run only creates the data folder and its profile.json.
            string dir = GameRun.Start(null, "--frames", "30", "-noupdate").DataDir, file = Path.Combine(dir, "profile.json");
            // Sets the saved cores from 0 to 6 by editing the text, so the perk can be afforded.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "\"cores\":\\s*0", "\"cores\": 6"));
            var run = Ok(GameRun.Play(dir, "wait 1s\nclick PLAY\nwait 1s\nclick TOWER DEFENSE\nwait 1s\nclick DEFENSE UPGRADES\nwait 1s\nclick STOCKPILE\nwait 0.5s\n"
                + "print\nclick ‹ BACK\nwait 0.5s\nclick CANAL LOCK\nwait 1s\nclick START\nwait 3s\nprint\nquit\n", "-noupdate"));
            // One core is left after STOCKPILE is bought out of 6.
            Assert.Contains("  1 CORE\n", Screens(run)[0]);
            var defense = Profile(dir).GetProperty("defense");
            Assert.Equal(1, Int(defense, "cores"));
            Assert.Equal("scrap_1", defense.GetProperty("perks").EnumerateArray().Single().GetString());
            // The next canal run starts with 425 scrap.
            Assert.Contains("SCRAP\n  425\n", Screens(run)[1]);
        }

        [Fact]
        public void AChallengeEarnsStarsKeepsItsBestAndUnlocksTheNext()
        {
            // The script fires 40 shots 0.3 s apart. The tenth kill ends the challenge, so the
            // remaining shots land in the results screen or the next challenge.
            var run = Ok(GameRun.Play(null, "wait 1s\nclick CHALLENGES\nwait 1s\nclick START\nwait 3s\nmouseclick 0\nwait 3s\n" + Shoot(40, "0.3s")
                + "wait 3s\nprint\nclick NEXT CHALLENGE\nwait 3s\nprint\npress Escape\nwait 0.5s\nclick MAIN MENU\nwait 2s\nprint\nquit\n", "-noupdate"));
            var s = Screens(run);
            Assert.Contains("CHALLENGE COMPLETE", s[0]);
            // The tenth kill ends the run and counts on the card, in the report, in history and in the title's lifetime.
            Assert.Contains("KILLS 10 ACCURACY", s[0]);
            Assert.Contains("  KILLS\n  10\n", s[0]);
            Assert.Equal(10, Int(LastRun(run), "kills"));
            Assert.Contains("KILLS 10 HEADSHOT", s[2]);
            Assert.Contains("CLEAN HANDS", s[1]);
            Assert.Contains("flow state MainMenu", After(run, "flow state InGame"));
            var c = Profile(run.DataDir).GetProperty("challenges").EnumerateArray().Single(e => Str(e, "id") == "c01_first_taps");
            // The catalog is filled here because the test reads challenge definitions in process,
            // outside the game run.
            ChallengeContent.RegisterAll();
            ChallengeCatalog.TryGet("c01_first_taps", out var def);
            int stars = Int(c, "stars");
            Assert.True(stars > 0);
            // The saved stars must match the stars recomputed from the saved best value.
            Assert.Equal(ChallengeStars.FromValue(def, c.GetProperty("bestValue").GetSingle()), stars);
            // One star is singular ("1 STAR"); any other count gets "STARS".
            Assert.Equal(stars + (stars == 1 ? " STAR" : " STARS"), Str(LastRun(run), "result"));
        }

        [Fact]
        public void TheDefenseBalanceSimulationReportsItsFourScriptedRuns()
        {
            foreach (var arena in new[] { DefenseCanalArena.Create(), DefenseQuarryArena.Create() })
            {
                // Seed 7 fixes the random choices, so the report can be compared whole.
                string report = DefenseBalanceSim.RunAll(arena.id, arena.defense, 7);
                var waves = Regex.Matches(report, @"reached wave +(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                Assert.StartsWith("Defense balance simulation, arena " + arena.id + ", seed 7.", report);
                Assert.Equal(4, waves.Length);
                // The first scripted run reaches a lower wave than the third, and the third a
                // lower one than the fourth.
                Assert.True(waves[0] < waves[2] && waves[2] < waves[3], report);
                // A second run with the same seed must produce the identical report.
                Assert.Equal(report, DefenseBalanceSim.RunAll(arena.id, arena.defense, 7));
            }
        }

        /// <summary>
        /// Stub host: a settable clock, fresh stats, and counters for session begin and end calls.
        /// </summary>
        sealed class Host : IModeHost
        {
            public SessionStats Stats { get; } = new SessionStats();
            public float Now { get; set; }
            public int Begun, Ended;
            public void BeginSession() => Begun++;
            public void EndSession() => Ended++;
        }

        [Fact]
        public void RunEndsAndScores()
        {
            // Timed: the clock starts at the first shot and ends 60 s later; 3 headshot kills and 2 body kills make 8.
            var host = new Host();
            var timed = new TimedMode(new ModeSettings());
            timed.Enter(host);
            // A tick at 100 before any shot does not end the run, because the clock has not
            // started.
            host.Now = 100f; timed.Tick(host);
            var miss = new ShotInfo(Vector3.zero, Vector3.forward, 0f, false, Vector3.zero, Vector3.zero, null, null);
            // Both shots come at 10, so the run should end at 10 + 60 = 70.
            host.Now = 10f; timed.OnShotFired(host, miss); timed.OnShotFired(host, miss);
            host.Now = 69.9f; timed.Tick(host);
            Assert.Equal(0, host.Ended);
            host.Now = 70f; timed.Tick(host);
            Assert.Equal(1, host.Ended);
            // Three headshot kills and two body kills: 2·3 + 2 = 8.
            for (int i = 0; i < 5; i++) host.Stats.RecordKill(i < 3, 1f);
            Assert.Equal(8, timed.ComputeScore(host.Stats));

            // One Shot: a headshot goes on, a body hit or a miss ends the run; the score is the best headshot streak.
            var one = new OneShotMode();
            var oneHost = new Host();
            var source = DamageSource.None;
            one.OnTargetHit(oneHost, new HitInfo(null, null, HitZone.Head, Vector3.zero, Vector3.zero, Vector3.forward, 100f, true, in source));
            Assert.Equal(0, oneHost.Ended);
            one.OnTargetHit(oneHost, new HitInfo(null, null, HitZone.Body, Vector3.zero, Vector3.zero, Vector3.forward, 20f, false, in source));
            Assert.Equal(1, oneHost.Ended);
            one.OnShotFired(oneHost, miss);
            // After the body hit, the miss leaves one begin call and a second end call on record.
            Assert.Equal((1, 2), (oneHost.Begun, oneHost.Ended));
            // Scores the timed host's stats, whose first three kills are headshots in a row, so
            // the best streak is 3.
            Assert.Equal(3, one.ComputeScore(host.Stats));
        }

        [Fact]
        public void StarsFollowTheThresholdsInTheChallengesDirection()
        {
            ChallengeContent.RegisterAll();
            // First Taps: completion time, 36 / 23 / 16 s or less; Sharpshooter: accuracy, 85 / 93 / 100% or more.
            ChallengeCatalog.TryGet("c01_first_taps", out var time);
            ChallengeCatalog.TryGet("c07_sharpshooter", out var accuracy);
            // Time counts lower as better: 40 s earns nothing, 36 earns one star, 20 two and 16
            // three, and 0 earns nothing.
            Assert.Equal(new[] { 0, 1, 2, 3, 0 }, new[] { 40f, 36f, 20f, 16f, 0f }.Select(v => ChallengeStars.FromValue(time, v)));
            // Accuracy counts higher as better: 84% earns nothing, 85 one star, 99 two and 100
            // three.
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { 84f, 85f, 99f, 100f }.Select(v => ChallengeStars.FromValue(accuracy, v)));
        }

        [Fact]
        public void TowerCostsRefundsAndCores()
        {
            var s = new DefenseSettings();
            var turret = s.Tower(DefenseSettings.Turret);
            var mortar = s.Tower(DefenseSettings.Mortar);
            // Mid-wave builds cost 25% more; upgrades cost the next level's price, none past level 3.
            Assert.Equal((100, 125), (s.BuildCost(turret, false), s.BuildCost(turret, true)));
            // The upgrade to level 2 costs 120 and to level 3 200; at level 3, -1 means no
            // upgrade.
            Assert.Equal(new[] { 120, 200, -1 }, new[] { 1, 2, 3 }.Select(l => s.UpgradeCost(turret, l)));
            var perks = DefenseSettings.WithPerks(new[] { "upg_1", "sell_1", "scrap_1", "base_1", "unlock_mortar" });
            // With these perks the first turret upgrade drops from 120 to 102, which is 85%.
            Assert.Equal((102, 0.8f, 425, 125), (perks.UpgradeCost(turret, 1), perks.sellRefund, perks.startScrap, perks.baseHealth));
            Assert.False(s.IsTowerUnlocked(mortar));
            Assert.True(perks.IsTowerUnlocked(mortar));
            // Cores: 3 clears + 1 perfect + 60 base HP / 25 + 5 for a boss.
            Assert.Equal(11, DefensePerks.CoresFor(3, 1, 60, 1));
        }
    }
}
