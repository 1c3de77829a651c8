/*
 * Checks the boss feature from outside and inside the game. Two tests start it through GameRun and
 * read its console output, the self-test report and the profile.json left in the run's data
 * folder, while the third calls BossRoster and BossScaling directly. The roster test pins the
 * order and pairing the others expect: bloater opens the solo order, and a forced boss pairs with
 * the next one after it.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using HeadPoper.Bosses;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>Boss waves, the boss self-test, and the roster, phase and damage rules they rest on.</summary>
    public class BossTests
    {
        /// <summary>
        /// Reads stats.bosses from the profile.json this run left in its data folder; the tests
        /// take each entry's id plus its encounters or kills counter.
        /// </summary>
        static JsonElement Bosses(string dir) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "profile.json"))).RootElement.GetProperty("stats").GetProperty("bosses");

        [Fact]
        public void ABossWaveStartedWithTheSwitchesStagesTheForcedPairAndOverrunsAnIdlePlayer()
        {
            // The script gives no input: it prints the screen after 9 s, prints again 16 s later
            // and quits, so the last print shows the idle player's loss.
            var run = GameRun.Play(null, "wait 9s\nprint\nwait 16s\nprint\nquit\n",
                "--dt", "0.05", "-noupdate", "-hp-start", "waves@yard", "-hp-wave", "10", "-hp-boss", "warden", "-hp-boss-pair");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.DoesNotContain("Exception", run.Output);
            Assert.Contains("Waves debug start: wave 10, boss warden.", run.Output);
            // -hp-wave wins over the boss's wave 5; the pair is the forced Warden and the next in the order, the Bloater.
            string risen = run.Output.Split("[Screen]")[1];
            // Splitting on the marker leaves at index 1 the text between the first and second
            // [Screen] markers, that is, the first print only.
            Assert.Contains("WAVE 10", risen);
            Assert.Contains("BOSS WAVE · 2 BOSSES + 10 HUSKS", risen);
            Assert.Contains("THE WARDEN · IRON JAILER", risen);
            Assert.Contains("THE BLOATER · PLAGUE CARRIER", risen);
            Assert.Contains("OVERRUN AT WAVE 10", run.LastScreen);
            // Exactly two entries, each met once: the forced pair was counted and no other boss
            // appeared.
            var met = Bosses(run.DataDir).EnumerateArray().ToDictionary(b => b.GetProperty("id").GetString(), b => b.GetProperty("encounters").GetInt32());
            Assert.Equal(1, met["warden"]);
            Assert.Equal(1, met["bloater"]);
            Assert.Equal(2, met.Count);
        }

        [Fact]
        public void TheSelfTestPassesAndItsShotsToKillFollowThePhaseAndDamageRules()
        {
            string report = Path.Combine(Directory.CreateTempSubdirectory("hp-boss-").FullName, "report.txt");
            var run = GameRun.Start(null, "--dt", "0.05", "-noupdate", "-hp-boss-selftest", report);
            Assert.True(run.ExitCode == 0, run.Output);
            string text = File.ReadAllText(report);
            Assert.Contains("RESULT: PASS", text);
            foreach (var arena in new[] { "yard", "rooftop", "alley", "courtyard", "depot" }) Assert.Contains("== " + arena + "\n", text);
            // The first boss wave (wave 5) and the rush open with the first boss of the order.
            Assert.Contains("  wave test: boss bloater, escort 6", text);
            Assert.Contains("== boss rush: wave 1 boss bloater", text);
            // Tap-9 headshots count 25 x 4 = 100 times the head multiplier (1.15, 1.0, 0.5, 1.0), body shots 25 times the body's.
            Assert.Contains("shots to kill bloater (3000 HP): pistol 27H/120B ", text);
            Assert.Contains("shots to kill hurler (3400 HP): pistol 34H/160B ", text);
            Assert.Contains("shots to kill shrieker (2600 HP): pistol 52H/104B ", text);
            // The Warden's plates: 408 body shots at 0.12 reach 66%, 136 at 0.35 reach 33%, 80 at 0.6 finish it.
            Assert.Contains("shots to kill warden (3600 HP): pistol 36H/624B ", text);
            // Every kill raised BossDefeated: 4 bosses x 7 weapons x (head, body) and the two boss waves.
            Assert.Contains("defeated events 58, errors/exceptions 0, failures 0", text);
            Assert.Contains("achievement boss_hunter: EARNED", text);
            var kills = Bosses(run.DataDir).EnumerateArray().ToDictionary(b => b.GetProperty("id").GetString(), b => b.GetProperty("kills").GetInt32());
            // The weapon sweep kills each boss 14 times (7 weapons, head and body); the Bloater's
            // 16 add the two boss-wave kills, since both open with it.
            Assert.Equal(new[] { 16, 14, 14, 14 }, new[] { "bloater", "hurler", "shrieker", "warden" }.Select(id => kills[id]));
        }

        [Fact]
        public void TheRosterSendsEachBossAloneInOrderThenPairsScaledPerCycle()
        {
            string Ids(int index, string forced = null, bool pair = false) =>
                string.Join("+", BossRoster.ForBossWave(index, forced, pair).Select(e => e.Definition.Id));

            Assert.Equal(new[] { "bloater", "hurler", "shrieker", "warden" }, Enumerable.Range(0, 4).Select(i => Ids(i)));
            // Indexes 4 to 7 pair each boss with the next in order, wrapping from warden to
            // bloater; 8 to 11 pair it with the one two places on.
            Assert.Equal(new[] { "bloater+hurler", "hurler+shrieker", "shrieker+warden", "warden+bloater" }, Enumerable.Range(4, 4).Select(i => Ids(i)));
            Assert.Equal(new[] { "bloater+shrieker", "hurler+warden", "shrieker+bloater", "warden+hurler" }, Enumerable.Range(8, 4).Select(i => Ids(i)));
            Assert.Equal("bloater", Ids(-3));
            Assert.Equal("shrieker", Ids(0, "shrieker"));
            // The forced id is matched case-sensitively: "Shrieker" is ignored, so index 1 keeps
            // its own boss, the hurler.
            Assert.Equal("hurler", Ids(1, "Shrieker"));
            Assert.Equal("warden+bloater", Ids(0, "warden", true));

            var solo = BossRoster.ForBossWave(0)[0].Scaling;
            Assert.Equal((1f, 1f, 1f, 1f, 0), (solo.Health, solo.Cadence, solo.Damage, solo.Speed, solo.Cycle));
            var forcedPair = BossRoster.ForBossWave(0, null, true);
            Assert.All(forcedPair, e => Assert.Equal(0.7f, e.Scaling.Health, 4));
            // Index 9 falls in the third block of four (cycle 2) and is a pair, so its health is
            // the cycle's 1.9 times the pair's 0.7.
            var cycle2 = BossRoster.ForBossWave(9)[0].Scaling;
            Assert.Equal(2, cycle2.Cycle);
            Assert.Equal(1.9f * 0.7f, cycle2.Health, 4);
            Assert.Equal(1f / 1.36f, cycle2.Cadence, 4);
            Assert.Equal(1.3f, cycle2.Damage, 4);
            Assert.Equal(1.3f, BossScaling.ForCycle(9, false).Speed, 4);
        }
    }
}
