/*
 * Drives the game through scripted input and command-line arguments, then checks the printed
 * screens, the exit code, and the prefs and profile.json files the run leaves in its data folder.
 * Most tests seed a folder through WithProfile and play once. They then start a second run on the
 * same folder to show what was kept. Screens cuts the output into the text of each print, so its
 * indexes follow the order of print commands in the script. Ok follows every run. One test calls
 * the progression classes directly to check the XP curve and challenge records.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>Settings, XP and unlocks, achievements, the profile file, reset, the stats seeder and the legacy migration:
    /// each played from the program's start, and a second run showing what was kept.</summary>
    public class ProgressTests
    {
        /// <summary>
        /// Each chunk after a [Screen] marker is cut at its [/Screen]; if the closing marker is
        /// missing, IndexOf gives -1 and Math.Max turns that into an empty chunk instead of an
        /// exception.
        /// </summary>
        private static string[] Screens(GameRun run) =>
            run.Output.Split("[Screen]").Skip(1).Select(s => s.Substring(0, Math.Max(0, s.IndexOf("[/Screen]", StringComparison.Ordinal)))).ToArray();

        private static void Ok(GameRun run)
        {
            // Passing the whole output as the message means a failed exit shows the run's full
            // log.
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.DoesNotContain("Exception", run.Output);
            // Rejects any "[Input] no " report, so a script step the run reports it could not
            // carry out fails the test instead of passing by.
            Assert.DoesNotContain("[Input] no ", run.Output);
        }

        /// <summary>A data folder holding profile.json with the given JSON.</summary>
        private static string WithProfile(string json)
        {
            // A fresh temp folder per call keeps tests from sharing or overwriting each other's
            // profile.
            string dir = Directory.CreateTempSubdirectory("hp-test-").FullName;
            File.WriteAllText(Path.Combine(dir, "profile.json"), json);
            return dir;
        }

        private static JsonElement Profile(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;

        private static int Level(string file) => Profile(file).GetProperty("level").GetInt32();

        /// <summary>The main menu after a restart, printed.</summary>
        private static string Restart(string dir, params string[] args)
        {
            // The fixed arguments come first and the caller's are appended. No script is given,
            // and the last printed screen is returned for the caller to read as the main menu.
            var run = GameRun.Start(dir, new[] { "--frames", "40", "--print", "-noupdate" }.Concat(args).ToArray());
            Ok(run);
            return run.LastScreen;
        }

        /// <summary>
        /// Presses at (x, y), moves only horizontally to toX, then releases, with a short wait
        /// after each step. For example, Drag(578, 538, 680) drags 102 units to the right along y =
        /// 538.
        /// </summary>
        private static string Drag(float x, float y, float toX) =>
            $"mousepos {x} {y}\nmousebutton 0 down\nwait 2\nmousepos {toX} {y}\nwait 2\nmousebutton 0 up\nwait 2\n";

        [Fact]
        public void SettingsChangedOnTheirTabsAreKeptAcrossRunsAndResetToDefaults()
        {
            // Gameplay values are set first, then audio, then video. The script's only print is on
            // the video tab before Windowed is clicked, so Screens(run)[0] is that tab.
            var run = GameRun.Play(null, "wait 30\nclick SETTINGS\nwait 30\n"
                // A click selects the field's text, so what is typed replaces it; Backspace clears the whole selection.
                + "click F_Sens\ntype 2.5\npress Enter\nwait 2\nclick F_Dpi\ntype 1600\npress Enter\nwait 2\n"
                + Drag(578, 538, 680) // field of view
                + "click TOGGLE\nclick Dot\nclick Swatch4\nclick Sw_Dynamic gap\n"
                + "click F_PlayerName\npress Backspace\nwait 1\ntype Tester\npress Enter\nwait 2\n"
                + "click AUDIO\nwait 20\n" + Drag(695, 652, 500) // master
                + "click VIDEO\nwait 20\nclick Sw_Show FPS\nwait 5\nclick ›\nclick FPS + ms + 1% low\nclick Low\nclick Sw_VSync\n"
                + "wait 5\nprint\nclick Windowed\nwait 10\npress Escape\nwait 30\nquit\n", "-noupdate");
            Ok(run);
            Assert.DoesNotContain("No Quality level named", run.Output);
            string video = Screens(run)[0];
            Assert.Contains("1: Display 1 (1920x1080)", video);
            Assert.Contains("Only one display detected.", video);
            Assert.Contains("[button, disabled] 144", video); // the frame cap is off under VSync
            // The prefs file is read as raw text, and each expected fragment below is matched with
            // its key, stored type and value together.
            string prefs = File.ReadAllText(Path.Combine(run.DataDir, "prefs"));
            // Each fragment is prefixed with "hp., and the crosshair colour string is compared in
            // Base64 form, the form the prefs file holds strings in.
            foreach (var kept in new[] { "winmode\" type=\"int\">2", "gfx.quality\" type=\"int\">0", "xh.dynamic\" type=\"int\">0", "ui.vsync\" type=\"int\">1",
                "sprint.toggle\" type=\"int\">1", "xh.style\" type=\"int\">1", "xh.color\" type=\"string\">" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("FF4C4CFF")) })
                Assert.Contains("\"hp." + kept, prefs);

            // This run uses the same data folder and prints in order: gameplay (s[0]), audio
            // (s[1]), video (s[2]), then gameplay again after the reset (s[3]).
            var second = GameRun.Play(run.DataDir, "wait 30\nclick SETTINGS\nwait 30\nprint\nclick AUDIO\nwait 20\nprint\nclick VIDEO\nwait 20\nprint\n"
                + "click GAMEPLAY\nwait 20\nclick RESET ALL TO DEFAULTS\nwait 5\nprint\nquit\n", "-noupdate");
            Ok(second);
            var s = Screens(second);
            foreach (var kept in new[] { "[input] 2.5", "[input] 1600", "10.4 cm / 360°", "93° (124°)", "[input] Tester", "FPS 20.0 ms 1% low" })
                Assert.Contains(kept, s[0]);
            Assert.Contains("  18%", s[1]);
            Assert.Contains("Bottom Left", s[2]);
            // The trailing newline in "[input] 1\n" makes the reset sensitivity match only the
            // value 1, not an input that merely starts with 1, such as 1600.
            foreach (var reset in new[] { "[input] 1\n", "[input] 800", "70° (102°)" })
                Assert.Contains(reset, s[3]);
            // The FPS readout set in the first run is gone after the reset.
            Assert.DoesNotContain("FPS 20.0 ms", s[3]);
        }

        [Fact]
        public void AKillPaysXpAndTheLevelItReachesUnlocksItsHandgunAndArena()
        {
            // 21 XP short of level 5 (9,155 XP), where the Judge and Dust Courtyard unlock; a headshot kill pays 25.
            string dir = WithProfile("{\"version\":3,\"level\":4,\"xp\":9134}");
            // -hp-start free@yard skips the menus and starts the session directly. One aimed shot
            // at the head is the kill that crosses the level threshold.
            var run = GameRun.Play(dir, "wait 1s\naim Head\nwait 1\nmouseclick 0\nwait 0.8s\nprint\nquit\n", "-noupdate", "-hp-start", "free@yard");
            Ok(run);
            foreach (var shown in new[] { "KILLS 1", "LEVEL UP\n  5", "NEW WEAPON\n  JUDGE", "NEW ARENA\n  DUST COURTYARD", "ACHIEVEMENT UNLOCKED" })
                Assert.Contains(shown, run.LastScreen);
            // The saved profile must hold the new level and the achievement granted on the same
            // kill.
            var profile = Profile(Path.Combine(dir, "profile.json"));
            Assert.Equal(5, profile.GetProperty("level").GetInt32());
            Assert.Contains("judges_verdict", profile.GetProperty("achievements").ToString());

            // Selecting a still-locked handgun in the armory makes the second print (s[1]) show
            // its unlock level and a disabled button.
            var second = GameRun.Play(dir, "wait 30\nprint\nclick ARMORY\nwait 30\nclick TAP-9 SEMI PISTOL\nwait 10\nprint\nquit\n", "-noupdate");
            Ok(second);
            var s = Screens(second);
            Assert.Contains("  5\n  LEVEL", s[0]);
            Assert.Contains("ARMORY 2 / 5 HANDGUNS UNLOCKED", s[0]);
            // The menu points at the next arena unlock after level 5.
            Assert.Contains("LEVEL 8\n  FROST DEPOT", s[0]);
            Assert.Contains("UNLOCKS AT LEVEL 10", s[1]);
            Assert.Contains("[button, disabled] LOCKED", s[1]);
        }

        [Fact]
        public void TheXpCurveAndChallengeRecordsFollowTheirRules()
        {
            var settings = new HeadPoper.Progression.ProgressionSettings();
            // The inputs sit on both sides of thresholds. 599 is level 1 and 600 is level 2; 2182
            // is still level 2; 9154 is level 4 and 9155 is level 5.
            Assert.Equal(new[] { 1, 2, 2, 4, 5 }, new[] { 599, 600, 2182, 9154, 9155 }.Select(settings.LevelForXp));
            // The largest XP clamps to maxLevel rather than overflowing into a level past it.
            Assert.Equal(settings.maxLevel, settings.LevelForXp(int.MaxValue));
            var service = new HeadPoper.Progression.ProgressionService(settings, null);
            // A negative award leaves the total at 0 instead of lowering it.
            service.AwardXp(-50, "none");
            Assert.Equal(0, service.TotalXp);
            // Lower values are better here. The first result sets 2 stars at 10.
            service.RecordChallengeResult("c", 2, 10f, higherIsBetter: false);
            // The second result has fewer stars (1) but a better value (5). The record keeps the
            // higher star count (2), the lower value (5), counts both attempts (2) and is
            // completed.
            var c = service.RecordChallengeResult("c", 1, 5f, higherIsBetter: false);
            Assert.Equal((2, 5f, 2, true), (c.stars, c.bestValue, c.attempts, c.completed));
            // A fresh service has not unlocked the revolver.
            Assert.False(service.IsWeaponUnlocked("revolver"));
        }

        [Fact]
        public void AchievementsFromEarlierPlayAreAwardedAtBootAndTheirTitleFinishAndColourEquipped()
        {
            // The profile holds only lifetime counters and no level or achievements, so any award
            // at boot comes from those counters.
            string dir = WithProfile("{\"version\":3,\"stats\":{\"lifetime\":{\"headshotKills\":150,\"oneTaps\":600}}}");
            // The prints give, in order: boot (s[0]), the STREAKS tab (s[1]), the next page of
            // PRECISION (s[2]), the next armory page (s[3]), and Settings after picking Swatch8
            // (s[4]).
            var run = GameRun.Play(dir, "wait 10\nprint\nwait 30\nclick ACHIEVEMENTS\nwait 30\nclick STREAKS\nwait 10\nprint\n"
                + "click PRECISION\nwait 10\nclick ›\nwait 10\nprint\n"
                + "press Escape\nwait 30\nclick ARMORY\nwait 30\nclick ›\nwait 10\nprint\npress Escape\nwait 30\n"
                + "click SETTINGS\nwait 30\nclick Swatch8\nwait 5\nprint\npress Escape\nwait 30\nquit\n", "-noupdate");
            Ok(run);
            var s = Screens(run);
            Assert.Contains("3 ACHIEVEMENTS UNLOCKED\n  +800 XP", s[0]);
            Assert.Contains("STREAKS · ", s[1]);
            // The STREAKS tab lists only its own category.
            Assert.DoesNotContain("PRECISION · ", s[1]);
            Assert.Contains("HEAD HUNTER I\n  100 headshot kills\n  COMPLETE", s[2]);
            Assert.Contains("EARNED · FROM EARLIER PLAY", s[2]);
            Assert.Contains("ONE-TAP WONDER\n> [button] ›", s[2]);
            Assert.Contains("BRONZED", s[3]);
            Assert.Contains("+1 UNLOCKED", s[4]);

            // After a restart the three stay earned, and the boot notice does not show again
            // because they were already awarded and saved.
            string menu = Restart(dir);
            Assert.Contains("ACHIEVEMENTS 3 / 78 EARNED", menu);
            Assert.Contains("ONE-TAP WONDER", menu);
            Assert.DoesNotContain("ACHIEVEMENTS UNLOCKED", menu);
            // Equipped and unlocked cosmetics are kept in the profile, and the picked swatch is
            // kept in prefs.
            var cosmetics = Profile(Path.Combine(dir, "profile.json")).GetProperty("cosmetics").ToString();
            Assert.Contains("\"one_tap_wonder\"", cosmetics);
            Assert.Contains("\"bronzed\"", cosmetics);
            Assert.Contains("hp.xh.color", File.ReadAllText(Path.Combine(dir, "prefs")));
        }

        [Fact]
        public void TheProfileKeepsABackupFallsBackToItArchivesOldVersionsAndFollowsProfilePath()
        {
            const string level4 = "{\"version\":3,\"level\":4,\"xp\":9124}";
            // The main file is not valid JSON but its .bak holds level 4. The run logs the
            // unreadable file and loads the backup.
            string dir = WithProfile("{ not json");
            File.WriteAllText(Path.Combine(dir, "profile.json.bak"), level4);
            var run = GameRun.Start(dir, "--frames", "40", "--print", "-noupdate");
            Ok(run);
            Assert.Contains("profile.json' unreadable", run.Output);
            Assert.Contains("  4\n  LEVEL", run.LastScreen);

            // A version 2 profile is archived as profile.json.pre-v0.6.json with its level intact,
            // and profile.json is replaced with a fresh level 1.
            string old = WithProfile(level4.Replace("\"version\":3", "\"version\":2"));
            Assert.Contains("  1\n  LEVEL", Restart(old));
            Assert.Equal(4, Level(Path.Combine(old, "profile.json.pre-v0.6.json")));
            Assert.Equal(1, Level(Path.Combine(old, "profile.json")));

            // With -profilePath, the profile lives outside the data folder. The second start reads
            // what the first saved.
            string elsewhere = Path.Combine(Directory.CreateTempSubdirectory("hp-test-").FullName, "mine.json");
            File.WriteAllText(elsewhere, level4);
            string data = Directory.CreateTempSubdirectory("hp-test-").FullName;
            Assert.Contains("  4\n  LEVEL", Restart(data, "-profilePath", elsewhere));
            Assert.Contains("  4\n  LEVEL", Restart(data, "-profilePath", elsewhere));
            // After both runs a .bak sits beside the file and no .tmp is left, and the data folder
            // never gets its own profile.json.
            Assert.True(File.Exists(elsewhere + ".bak"));
            Assert.False(File.Exists(elsewhere + ".tmp"));
            Assert.False(File.Exists(Path.Combine(data, "profile.json")));
        }

        [Fact]
        public void ResetProgressArchivesTheProfileAndStartsFresh()
        {
            string dir = WithProfile("{\"version\":3,\"level\":4,\"xp\":9124}");
            // Esc closes the first confirmation dialog (s[0]). The dialog is opened again (s[1]),
            // then the mouse is held down at one point for 1.7 s. The next print is at once (s[2])
            // and the last is 3 s later (s[3]).
            var run = GameRun.Play(dir, "wait 30\nclick SETTINGS\nwait 30\nclick ABOUT\nwait 20\nclick RESET PROGRESS\nwait 30\n"
                + "press Escape\nwait 20\nprint\nclick RESET PROGRESS\nwait 30\nprint\n"
                + "mousepos 978 408\nwait 2\nmousebutton 0 down\nwait 1.7s\nmousebutton 0 up\nwait 10\nprint\nwait 3s\nprint\nquit\n", "-noupdate");
            Ok(run);
            var s = Screens(run);
            Assert.Contains("Installed version", s[0]); // Esc closed the dialog and stayed in Settings
            Assert.DoesNotContain("RESET ALL PROGRESS?", s[0]);
            Assert.Contains("RESET ALL PROGRESS?", s[1]);
            Assert.Contains("PROGRESS RESET", s[2]);
            Assert.Contains("[button] SETTINGS", s[2]);
            Assert.DoesNotContain("PROGRESS RESET", s[3]);
            Assert.Contains("  1\n  LEVEL", s[3]);
            // Single fails unless exactly one reset archive exists, and that archive holds the
            // level 4 profile.
            string archive = Directory.GetFiles(dir, "profile.json.reset-*.json").Single();
            Assert.Equal(4, Level(archive));

            // A restart still shows level 1, so the reset was saved and not only shown.
            Assert.Contains("  1\n  LEVEL", Restart(dir));
            Assert.Equal(1, Level(Path.Combine(dir, "profile.json")));
        }

        [Fact]
        public void TheStatsSeederFillsOnlyAScratchProfile()
        {
            string dir = Directory.CreateTempSubdirectory("hp-test-").FullName;
            string scratch = Path.Combine(dir, "scratch", "profile.json");
            // The scratch profile sits in a subfolder of the data folder. The seeder fills it to
            // level 14 with 132 sessions and leaves the data folder's own profile.json uncreated.
            string menu = Restart(dir, "-hp-seed-stats", "-profilePath", scratch);
            Assert.Contains("  14\n  LEVEL", menu);
            Assert.Contains("STATS 132 SESSIONS", menu);
            Assert.Equal(14, Level(scratch));
            Assert.False(File.Exists(Path.Combine(dir, "profile.json")));

            // Without a value -profilePath is ignored and the real profile is in use: the seeder only warns.
            Restart(dir);
            // The Restart just before creates the real level 1 profile. With -profilePath given no
            // value, the seeder only logs that it is ignored and that profile stays at level 1.
            var run = GameRun.Start(dir, "--frames", "40", "--print", "-noupdate", "-hp-seed-stats", "-profilePath");
            Ok(run);
            Assert.Contains("-hp-seed-stats ignored", run.Output);
            Assert.Contains("  1\n  LEVEL", run.LastScreen);
            Assert.Equal(1, Level(Path.Combine(dir, "profile.json")));
        }

        [Fact]
        public void ThePlayerMigratesTheOlderProductFolderOnce()
        {
            string root = Directory.CreateTempSubdirectory("hp-test-").FullName;
            // The older folder and the current one are siblings under one temp root.
            string legacy = Directory.CreateDirectory(Path.Combine(root, "HeadPoper")).FullName;
            string current = Path.Combine(root, "Headshot Trainer");
            File.WriteAllText(Path.Combine(legacy, "profile.json"), "{\"version\":3,\"level\":4,\"xp\":9124}");
            string name = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Legacy"));
            // The prefs are written in the same XML form the game saves, with the player name in
            // Base64, so migration has two settings to copy.
            File.WriteAllText(Path.Combine(legacy, "prefs"), "<unity_prefs version_major=\"1\" version_minor=\"1\">\n"
                + "\t<pref name=\"hp.sens\" type=\"float\">3.25</pref>\n\t<pref name=\"hp.mp.name\" type=\"string\">" + name + "</pref>\n</unity_prefs>\n");
            const string settings = "wait 30\nprint\nclick SETTINGS\nwait 30\nprint\nquit\n";

            // The first run on the empty current folder copies the one profile file and the two
            // settings. The menu (s[0]) and Settings (s[1]) show the copied values.
            var run = GameRun.Play(current, settings, "-noupdate");
            Ok(run);
            Assert.Contains("Migration: copied 1 profile file(s) and 2 setting(s) from 'HeadPoper'", run.Output);
            var s = Screens(run);
            Assert.Contains("  4\n  LEVEL", s[0]);
            Assert.Contains("[input] 3.25", s[1]);
            Assert.Contains("[input] Legacy", s[1]);

            // Once: later changes in the older folder are not copied again.
            File.WriteAllText(Path.Combine(legacy, "profile.json"), "{\"version\":3,\"level\":1}");
            // The second run logs no migration and still shows level 4 and the copied sensitivity,
            // though the older folder now holds level 1.
            var second = GameRun.Play(current, settings, "-noupdate");
            Ok(second);
            Assert.DoesNotContain("Migration:", second.Output);
            Assert.Contains("  4\n  LEVEL", Screens(second)[0]);
            Assert.Contains("[input] 3.25", Screens(second)[1]);
        }
    }
}
