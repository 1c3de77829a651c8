/*
 * Plays the menus, the pause menu, the results and the in-run stats panel from the program's start
 * by scripted input, and checks each printed screen. Screens gives the text of every print in
 * order, and Ok checks every run. Seeded runs on a scratch profile filled by the stats seeder. It
 * returns that profile's JSON read after the run, so assertions can compare screens and saved
 * choices against it. Several tests skip the menus with -hp-start timed@yard.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>The menus, the pause menu, the results and the run's stats panel, played from the program's start.</summary>
    public class ScreenTests
    {
        /// <summary>Each screen print of the run, in order.</summary>
        private static string[] Screens(GameRun run) =>
            run.Output.Split("[Screen]").Skip(1).Select(s => s.Substring(0, Math.Max(0, s.IndexOf("[/Screen]", StringComparison.Ordinal)))).ToArray();

        /// <summary>A run on a scratch profile that the game's stats seeder fills (level 14, a history, handguns and a finish).</summary>
        private static GameRun Seeded(string script, out JsonElement profile)
        {
            string dir = Directory.CreateTempSubdirectory("hp-test-").FullName;
            string file = Path.Combine(dir, "profile.json");
            // The scratch path is passed with -profilePath, so the seeder fills that file and not
            // a real profile.
            var run = GameRun.Play(dir, script, "--frames", "1500", "-noupdate", "-hp-seed-stats", "-profilePath", file);
            // The profile is read after the process has exited, so it holds whatever the run
            // saved.
            profile = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            return run;
        }

        private static void Ok(GameRun run)
        {
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.DoesNotContain("Exception", run.Output);
            // Also fails when output contains "[Input] no button".
            Assert.DoesNotContain("[Input] no button", run.Output);
        }

        [Fact]
        public void PlaySetupFromTheTitleMenuStartsThatSession()
        {
            // The prints give, in order: the title menu (s[0]), the loadout for Rooftop (s[1]),
            // the HUD after START (s[2]) and the pause card (s[3]).
            var run = GameRun.Play(null, "wait 1s\nprint\nclick PLAY\nwait 0.5s\nclick FREE PRACTICE\nwait 0.5s\nclick ROOFTOP\nwait 0.5s\nprint\n"
                + "click START\nwait 3s\nprint\npress Escape\nwait 0.5s\nprint\nquit\n", "--frames", "1000", "-noupdate");
            Ok(run);
            var s = Screens(run);
            // The "] " prefix matches the end of a bracketed tag, so each label matches whatever
            // qualifiers its tag has.
            foreach (var item in new[] { "] PLAY", "] CHALLENGES", "] STATS", "] ACHIEVEMENTS", "] ARMORY", "] SETTINGS", "] QUIT", "PLAYER PROFILE", "LEVEL" })
                Assert.Contains(item, s[0]);
            Assert.Contains("LOADOUT", s[1]);
            Assert.Contains("[button] START", s[1]);
            Assert.Contains("[Runner] flow state InGame", run.Output);
            Assert.Contains("HudCanvas", s[2]);
            Assert.Contains("NICKEL", s[2]);
            // The pause card names what is running.
            Assert.Contains("FREE PRACTICE · ROOFTOP", s[3]);
        }

        [Fact]
        public void BackAndEscGoBackAScreenAndQuitEndsTheProcess()
        {
            // BACK from Free Practice returns to mode selection (s[0]), and Esc goes back to the
            // title (s[1]). The test then relies on QUIT ending the process with exit code 0.
            var run = GameRun.Play(null, "wait 1s\nclick PLAY\nwait 0.5s\nclick FREE PRACTICE\nwait 0.5s\nclick BACK\nwait 0.5s\nprint\n"
                + "press Escape\nwait 0.5s\nprint\nclick QUIT\nwait 2s\nquit 3\n", "--frames", "1000", "-noupdate");
            Ok(run);
            var s = Screens(run);
            Assert.Contains("SELECT MODE", s[0]);
            Assert.Contains("HEADSHOT TRAINER", s[1]);
            Assert.DoesNotContain("SELECT MODE", s[1]);
        }

        [Fact]
        public void StatsShowsItsTabsWithTheProfilesNumbers()
        {
            // Prints give the stats tabs in order: overview, RECORDS, WEAPONS, MODES & ARENAS and
            // HISTORY (s[0] to s[4]).
            var run = Seeded("wait 1s\nclick STATS\nwait 1s\nprint\nclick RECORDS\nwait 0.5s\nprint\nclick WEAPONS\nwait 0.5s\nprint\n"
                + "click MODES & ARENAS\nwait 0.5s\nprint\nclick HISTORY\nwait 0.5s\nprint\nquit\n", out var profile);
            Ok(run);
            var s = Screens(run);
            var life = profile.GetProperty("stats").GetProperty("lifetime");
            Assert.Contains(life.GetProperty("sessions").GetInt32() + " sessions", s[0]);
            // The kill count is formatted with invariant thousands separators, as on screen: for
            // example, 12345 becomes "12,345".
            Assert.Contains("\n  " + life.GetProperty("kills").GetInt32().ToString("#,0", CultureInfo.InvariantCulture) + "\n  KILLS", s[0]);
            Assert.Contains("LONGEST HEADSHOT STREAK", s[1]);
            Assert.Contains("TIME HELD", s[2]);
            Assert.Contains("TARGETS", s[3]);
            Assert.Contains("TRAINING YARD", s[3]);
            Assert.Contains("FULL REPORT", s[4]);
        }

        [Fact]
        public void ChallengesListsTheChallengesAndStartsOne()
        {
            // s[0] is the list, s[1] the locked second challenge, and s[2] the session started
            // from the first.
            var run = GameRun.Play(null, "wait 1s\nclick CHALLENGES\nwait 1s\nprint\nclick CLEAN HANDS\nwait 0.3s\nprint\n"
                + "click FIRST TAPS\nwait 0.3s\nclick START\nwait 3s\nprint\nquit\n", "--frames", "1000", "-noupdate");
            Ok(run);
            var s = Screens(run);
            Assert.Contains("01 FIRST TAPS", s[0]);
            Assert.Contains("NEW", s[0]);
            Assert.Contains("02 CLEAN HANDS", s[0]);
            Assert.Contains("LOCKED", s[0]);
            // A row picks the challenge; a locked one cannot be started.
            Assert.Contains("EARN A STAR IN FIRST TAPS TO UNLOCK", s[1]);
            Assert.Contains("[button, disabled] START", s[1]);
            Assert.Contains("CHALLENGE 1 - FIRST TAPS", s[2]);
        }

        [Fact]
        public void ArmoryEquipsAHandgunAndAFinishKeptInTheProfile()
        {
            // The Judge is on the armory's second page, so the script clicks › before picking it.
            var run = Seeded("wait 1s\nclick ARMORY\nwait 1s\nclick ›\nwait 0.3s\nclick JUDGE\nwait 0.3s\nclick EQUIP AS HANDGUN\nwait 0.3s\nprint\nquit\n", out var profile);
            Ok(run);
            Assert.Contains("JUDGE HEAVY REVOLVER EQUIPPED", run.LastScreen);
            Assert.Equal("revolver", profile.GetProperty("loadoutSecondary").GetString());
            // Single fails unless exactly one finish entry has the key "nickel", and that entry
            // must have changed from its factory value.
            var finish = profile.GetProperty("cosmetics").GetProperty("finishes").EnumerateArray().Single(f => f.GetProperty("key").GetString() == "nickel");
            Assert.NotEqual("factory", finish.GetProperty("value").GetString());
        }

        [Fact]
        public void LoadoutEquipsAHandgunAndAFinishAndTheRunUsesThem()
        {
            // The Judge is picked in the loadout and › moves to another finish. s[0] is printed
            // before START and s[1] after.
            var run = Seeded("wait 1s\nclick PLAY\nwait 0.5s\nclick FREE PRACTICE\nwait 0.5s\nclick TRAINING YARD\nwait 0.5s\n"
                + "click JUDGE\nwait 0.3s\nclick ›\nwait 0.3s\nprint\nclick START\nwait 3s\nprint\nquit\n", out var profile);
            Ok(run);
            var s = Screens(run);
            Assert.DoesNotContain("FACTORY FINISH", s[0]);
            Assert.Contains("JUDGE\n  HEAVY REVOLVER", s[1]);
            Assert.Equal("revolver", profile.GetProperty("loadoutSecondary").GetString());
            Assert.Contains(profile.GetProperty("cosmetics").GetProperty("finishes").EnumerateArray(), f => f.GetProperty("key").GetString() == "revolver");
        }

        [Fact]
        public void EscPausesTheRunAndThePauseMenuResumesOpensSettingsAndLeaves()
        {
            // The first shot starts the Timed clock; five paused seconds must not run it down.
            var run = GameRun.Play(null, "wait 2s\nmouseclick 0\nwait 1s\npress Escape\nwait 5s\nprint\nclick SETTINGS\nwait 0.5s\nprint\n"
                + "press Escape\nwait 0.5s\nprint\nclick RESUME\nwait 0.5s\nprint\npress Escape\nwait 0.3s\nclick MAIN MENU\nwait 3s\nprint\nquit\n",
                "--frames", "1500", "-noupdate", "-hp-start", "timed@yard");
            Ok(run);
            var s = Screens(run);
            Assert.Contains("PAUSED", s[0]);
            // The remaining time is parsed with the invariant culture. About one second runs
            // between the first shot and the pause, so a clock near 59 passes. Had the five paused
            // seconds counted, it would read near 54.
            float timer = float.Parse(Regex.Match(s[0], @"\n  (\d+\.\d)s\n").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.True(timer > 57.5f, "timer " + timer);
            Assert.Contains("[button] GAMEPLAY", s[1]);
            Assert.Contains("PAUSED", s[2]);
            Assert.DoesNotContain("PAUSED", s[3]);
            Assert.Contains("HEADSHOT TRAINER", s[4]);
        }

        [Fact]
        public void AFinishedTimedRunShowsItsResultsAndTheirButtonsWork()
        {
            // Three 60 s runs in frames of 0.1 s: retry, change loadout and start again, main menu.
            const string run60 = "mouseclick 0\nwait 65s\n";
            // Each run60 fires a shot to start the clock, then waits 65 s, longer than the 60 s
            // run. The prints give the first results (s[0]), the retried run (s[1]), the loadout
            // (s[2]) and the main menu (s[3]).
            var run = GameRun.Play(null, "wait 2s\n" + run60 + "print\nclick RETRY\nwait 2s\nprint\n" + run60 + "click CHANGE LOADOUT\nwait 3s\nprint\n"
                + "click START\nwait 3s\n" + run60 + "click MAIN MENU\nwait 3s\nprint\nquit\n",
                "--dt", "0.1", "--frames", "3000", "-noupdate", "-hp-start", "timed@yard");
            Ok(run);
            var s = Screens(run);
            Assert.Contains("TIME'S UP", s[0]);
            Assert.Contains("SCORE\n  0", s[0]);
            Assert.Contains("FULL REPORT", s[0]);
            Assert.DoesNotContain("TIME'S UP", s[1]);
            Assert.Contains("60.0s", s[1]);
            Assert.Contains("LOADOUT", s[2]);
            Assert.Contains("TIMED 60S", s[2]);
            Assert.Contains("HEADSHOT TRAINER", s[3]);
            // The three runs must each have reached Results once.
            Assert.Equal(3, Regex.Matches(run.Output, @"flow state Results").Count);
        }

        [Fact]
        public void TheStatsPanelFollowsItsSetting()
        {
            // s[0] is the HUD with the panel on. The panel is then turned off from Settings inside
            // the pause menu, and s[1] is the HUD after RESUME.
            var run = GameRun.Play(null, "wait 3s\nprint\npress Escape\nwait 0.3s\nclick SETTINGS\nwait 0.5s\nclick Sw_Stats panel\nwait 0.3s\n"
                + "press Escape\nwait 0.5s\nclick RESUME\nwait 0.5s\nprint\nquit\n", "--frames", "1000", "-noupdate", "-hp-start", "timed@yard");
            Ok(run);
            var s = Screens(run);
            string[] cells = { "HS%", "ACC", "KPM", "TTK" };
            // Each cell label is matched as a whole line (two spaces before, newline after), so
            // text that merely contains it does not count.
            Assert.All(cells, c => Assert.Contains("  " + c + "\n", s[0]));
            // Off, the panel keeps the mode and the score and drops only the four cells.
            Assert.All(cells, c => Assert.DoesNotContain("  " + c + "\n", s[1]));
            Assert.Contains("  TIMED 60S\n  SCORE 0\n", s[1]);
            // Turning the panel off is saved to prefs as 0.
            Assert.Contains("name=\"hp.ui.stats\" type=\"int\">0<", File.ReadAllText(Path.Combine(run.DataDir, "prefs")));
        }
    }
}
