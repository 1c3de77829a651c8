/*
 * Tests LAN multiplayer end to end by starting copies of the game as separate dotnet processes on
 * one machine and reading what they print. Together runs blocking GameRun calls on parallel tasks,
 * with the host first and each later game a second behind, then checks that every process exited
 * cleanly. Game keeps a process running and gathers its output as it arrives, so a test can wait
 * for one line while other games are still going. Input scripts are written to temporary files and
 * passed with --input. The asserts match exact substrings of the logs and of the last printed
 * screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>The LAN tests host on UDP 7777 (and discovery on 47777), so they run one at a time, alone.</summary>
    [CollectionDefinition("LAN", DisableParallelization = true)]
    public class LanCollection { }

    /// <summary>LAN multiplayer: a host and its clients as processes on 127.0.0.1 (the test command's namespace has only loopback).</summary>
    [Collection("LAN")]
    public class LanTests
    {
        /// <summary>
        /// Shared opening of the menu-driven scripts: PLAY, then MULTIPLAYER, with a pause after
        /// each click; tests append their host or join steps to it.
        /// </summary>
        const string ToMultiplayer = "wait 1s\nclick PLAY\nwait 0.6s\nclick MULTIPLAYER\nwait 0.6s\n";
        /// <summary>Each script waits for the other game's answer on screen (30 s at most), then for the page to slide in.</summary>
        const string InLobby = "until 30 [button] READY\nwait 0.6s\n";

        /// <summary>A game left running, its output gathered as it comes; disposing ends it.</summary>
        sealed class Game : IDisposable
        {
            /// <summary>
            /// Owned by this Game and released only in Dispose.
            /// </summary>
            readonly Process _process;
            /// <summary>
            /// Locked on every access, because the output and error events are raised on threads
            /// other than the test's.
            /// </summary>
            readonly StringBuilder _log = new StringBuilder();

            public Game(params string[] args)
            {
                // Both streams are redirected so that all of the game's printing reaches the
                // shared log.
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
                // The defaults come first and the caller's args are appended. Every Game gets its
                // own new scratch data folder, so two games never share a profile.
                foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "HeadshotTrainer.dll"), "--data",
                    Directory.CreateTempSubdirectory("hp-lan-").FullName, "--dt", "0", "-noupdate" }.Concat(args)) psi.ArgumentList.Add(a);
                _process = Process.Start(psi);
                // At the end of a stream Data is null, and AppendLine(null) adds only a line
                // break.
                _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
                _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
                // Reading starts here, after both handlers are attached, so no line arrives before
                // a handler can record it.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            /// <summary>
            /// Returns a snapshot copy taken under the lock; a later read can show more lines.
            /// </summary>
            public string Log { get { lock (_log) return _log.ToString(); } }

            /// <summary>
            /// Polls every 200 ms. It stops early once the text shows up or the process exits, and
            /// otherwise gives up at the deadline.
            /// </summary>
            public bool WaitFor(string text, int seconds)
            {
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (!Log.Contains(text) && !_process.HasExited && DateTime.UtcNow < until) Thread.Sleep(200);
                // Checks the log once more after the loop, so a line printed just before the
                // process exited or the time ran out still counts.
                return Log.Contains(text);
            }

            public void Dispose()
            {
                // Only a process that is still running is killed; one that already quit on its own
                // timer is just waited on and released.
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }

        /// <summary>Starts each game in its own process at once, following the clock (--dt 0) as two networked games do; the host is the first.</summary>
        static GameRun[] Together(params string[][] games)
        {
            // Each game's index in the argument list decides its start delay; index 0 is the host.
            var runs = games.Select((args, i) => Task.Run(() =>
            {
                // Every game after the first waits one second, so the host is already up before a
                // client tries to reach it.
                if (i > 0) Thread.Sleep(1000);
                // The null data dir gives each game its own scratch folder; --dt 0 and -noupdate
                // come before the test's arguments.
                return GameRun.Start(null, new[] { "--dt", "0", "-noupdate" }.Concat(args).ToArray());
            })).ToArray();
            Task.WaitAll(runs);
            var all = runs.Select(r => r.Result).ToArray();
            // On failure the message carries every game's output, separated by =====, because one
            // side's fault often shows only in the other's log.
            foreach (var r in all) Assert.True(r.ExitCode == 0, string.Join("\n=====\n", all.Select(x => x.Output)));
            return all;
        }

        /// <summary>
        /// Turns a script into arguments: --input with a new temporary file, followed by the
        /// remaining args.
        /// </summary>
        static string[] Play(string script, params string[] args) =>
            new[] { "--input", WriteScript(script) }.Concat(args).ToArray();

        static string WriteScript(string script)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, script);
            return file;
        }

        /// <summary>
        /// The host creates a LAN lobby and waits until the KICK button appears, meaning a client
        /// is in. It then waits for 1 / 8 PLAYERS, meaning that client has left. The client finds
        /// the lobby in the join list, connects by typing the address, readies up and leaves.
        /// </summary>
        [Fact]
        public void HostsFromTheMenuTheJoinScreenListsItAndAClientJoinsByAddressAndLeaves()
        {
            var r = Together(
                Play(ToMultiplayer + "click HOST GAME\nwait 0.6s\nclick LAN\nclick CREATE LOBBY\nuntil 30 [button] KICK\nuntil 30 1 / 8 PLAYERS\nprint\nquit",
                    "--seconds", "60", "-hp-mp-name", "Hosty"),
                Play(ToMultiplayer + "click JOIN GAME\nuntil 30 HOSTY'S GAME\nwait 0.6s\nprint\nclick F_Ip\ntype 127.0.0.1\nclick CONNECT\n" + InLobby
                    + "click READY\nuntil 30 WAITING FOR THE HOST TO START\nprint\nclick LEAVE LOBBY\nwait 2s\nquit", "--seconds", "60", "-hp-mp-name", "Joiny"));
            string h = r[0].Output, c = r[1].Output;
            // The client's first print shows the host's entry in the join list, with mode, arena,
            // state, address and seat count.
            Assert.Contains("HOSTY'S GAME\n  FREE FOR ALL · TRAINING YARD · IN LOBBY · 127.0.0.1\n  1 / 8\n  [button] JOIN", c);
            Assert.Contains("joining transport=LAN target=127.0.0.1\n", c);
            Assert.Contains("2 / 8 PLAYERS\n  Hosty\n  HOST\n  —\n  Joiny (YOU)\n  READY", c);
            Assert.Contains("leave host=False", c);
            Assert.Contains("client-connected id=1", h);
            Assert.Contains("client-left id=1", h);
            // The host's last screen comes after the client left, so it lists the host alone.
            Assert.Contains("1 / 8 PLAYERS\n  Hosty (YOU)", r[0].LastScreen);
        }

        [Fact]
        public void AWrongVersionAndAFullLobbyAreRefusedWithTheirReasonsAndATakenNameIsMadeUnique()
        {
            // Runs in a task because GameRun.Start blocks until the game exits. The host allows
            // only two players and quits on its own timer.
            var host = Task.Run(() => GameRun.Start(null, "--dt", "0", "--seconds", "20", "-noupdate", "-hp-mp-host", "-hp-mp-name", "Hosty", "-hp-mp-max", "2", "-hp-mp-quit-after", "16"));
            // The first client stays running as a Game so that it holds the second seat while the
            // other two try. It takes the host's own name, which the host must change.
            using var first = new Game("--seconds", "20", "-hp-mp-join", "127.0.0.1", "-hp-mp-name", "Hosty", "-hp-mp-quit-on-leave");
            // The lobby is full once the first client is in.
            first.WaitFor("connected local=", 15);
            var old = Task.Run(() => GameRun.Start(null, "--dt", "0", "--seconds", "8", "--print", "-noupdate", "-hp-mp-join", "127.0.0.1", "-hp-mp-version", "0.9"));
            var late = Task.Run(() => GameRun.Start(null, "--dt", "0", "--seconds", "8", "--print", "-noupdate", "-hp-mp-join", "127.0.0.1"));
            // The first client is not awaited here; leaving the using scope ends it.
            Task.WaitAll(host, old, late);
            Assert.True(host.Result.ExitCode == 0, host.Result.Output);
            string all = host.Result.Output + first.Log + old.Result.Output + late.Result.Output;
            // The ready list shows the host marked H and the first client renamed "Hosty 2".
            Assert.Contains("ready=Hosty:H,Hosty 2:0,", host.Result.Output);
            Assert.Contains("refused version client=", host.Result.Output);
            Assert.Matches(new Regex("disconnected title=VERSION MISMATCH msg=Version mismatch: the host runs v[0-9.]+, you have v0.9"), old.Result.Output);
            Assert.Contains("you have v0.9. Update so you both run the same version.", old.Result.LastScreen);
            // Every process's output goes into the failure message, since a refusal can fail on
            // either side.
            Assert.True(late.Result.Output.Contains("disconnected title=GAME FULL msg=The lobby is full (2 players)."), all);
            Assert.Contains("The lobby is full (2 players).", late.Result.LastScreen);
        }

        /// <summary>
        /// The host waits until the client is ready, clicks the › control once, prints the lobby
        /// and kicks. The client sees why it was removed.
        /// </summary>
        [Fact]
        public void TheHostChangesASettingAndKicksAReadyPlayerWhoIsToldWhy()
        {
            var r = Together(
                Play("until 30 EVERYONE IS READY\nclick ›\nwait 1s\nprint\nclick KICK\nwait 2s\nquit", "--seconds", "60", "-hp-mp-host", "-hp-mp-name", "Hosty"),
                Play(ToMultiplayer + "click JOIN GAME\nwait 1s\nclick CONNECT\n" + InLobby + "click READY\nuntil 30 KICKED\nprint\nquit", "--seconds", "60", "-hp-mp-name", "Joiny"));
            string h = r[0].Output, c = r[1].Output;
            // The logged settings have time=900, shown on the lobby screen as 15 MIN.
            Assert.Contains("lobby-settings mode=mp_ffa arena=yard max=8 kills=25 time=900", h);
            Assert.Contains("Joiny\n  READY", h);
            Assert.Contains("15 MIN", h);
            Assert.Contains("kick client=1", h);
            Assert.Contains("disconnected title=KICKED msg=You were kicked by the host.", c);
            Assert.Contains("KICKED\n  You were kicked by the host.", r[1].LastScreen);
        }

        [Fact]
        public void TwoBotsPlayAnFfaMatchToTheKillLimitAndGoBackToTheLobby()
        {
            // Both bots roam and shoot. On the tight rooftop they meet within seconds even under load; in the yard the joining bot
            // spawns beside a peek wall and a straight-line roam can stay wedged there for minutes. The test waits for the lobby.
            using var host = new Game("--seconds", "180", "-hp-mp-host", "-hp-mp-autostart", "2", "-hp-mp-kills", "1", "-hp-mp-time", "150",
                "-hp-mp-results", "4", "-hp-mp-bot", "roam", "-hp-mp-arena", "rooftop");
            // Both games start at once, with no head start; the client is given until the host's
            // wait runs out to find it.
            using var client = new Game("--seconds", "180", "-hp-mp-join", "127.0.0.1", "-hp-mp-bot", "roam");
            // The client gets only 10 s because the host has already reached the lobby by then. If
            // the host's wait fails, && skips the client's wait.
            Assert.True(host.WaitFor("phase Results->Lobby match=1", 175) && client.WaitFor("phase Results->Lobby match=1", 10), host.Log + client.Log);
            string h = host.Log, c = client.Log;
            Assert.Contains("match-start id=1 mode=mp_ffa arena=rooftop players=2 kills=1", h);
            // The killing hit: group 1 is the shooter's id, group 2 the victim's, group 3 the shot
            // number.
            var hit = Regex.Match(h, @"hit shooter=(\d) victim=(\d) shot=(\d+) zone=\w+ dmg=\d+ hp=0 killed=True");
            Assert.True(hit.Success, h);
            Assert.Contains("match-end id=1 winner=" + hit.Groups[1].Value, h);
            // Searches only from the match-end line onward, so the kills=1 of match-start cannot
            // satisfy it.
            Assert.Contains("kills=1", h.Substring(h.IndexOf("match-end id=1")));
            // The kill is seen on the client too: its own confirmed shot, or its death.
            Assert.Contains(hit.Groups[1].Value == "1" ? "confirm shot=" + hit.Groups[3].Value + " victim=0" : "local-death killer=0", c);
            Assert.Contains("results place=", h);
            Assert.Contains("results place=", c);
        }

        [Fact]
        public void TwoBotsClearACoopWaveOnSharedHusks()
        {
            // Coop waves with two helper bots; the host starts the match once two players are in.
            using var host = new Game("--seconds", "60", "-hp-mp-host", "-hp-mp-mode", "mp_waves", "-hp-mp-autostart", "2", "-hp-mp-bot", "coop");
            using var client = new Game("--seconds", "60", "-hp-mp-join", "127.0.0.1", "-hp-mp-bot", "coop");
            // Waits up to 55 s of the game's 60 for the first wave to be cleared.
            Assert.True(host.WaitFor("coop-wave-cleared wave=1", 55), host.Log + client.Log);
            string h = host.Log, c = client.Log;
            Assert.Contains("coop-begin players=2 startWave=1", h);
            // Both the host (shooter 0) and the client (shooter 1) must land hits on husks, so
            // neither bot cleared the wave alone.
            Assert.Contains("coop-hit shooter=0 entity=", h);
            Assert.Contains("coop-hit shooter=1 entity=", h);
            // The client gets a confirmed kill for one of its own shots.
            Assert.Matches(new Regex(@"coop-confirm shot=\d+ entity=\d+ zone=\w+ killed=True"), c);
        }

        [Fact]
        public void ABotClientUnderSimulatedLagLeavesAndBothQuitOnTheirTimers()
        {
            // Only the client simulates delay, jitter and loss. It leaves at 11 s and quits at 13
            // s; the host quits at 16 s, well inside the 30 s limit.
            var r = Together(
                new[] { "--seconds", "30", "-hp-mp-host", "-hp-mp-autostart", "2", "-hp-mp-bot", "idle", "-hp-mp-quit-after", "16" },
                new[] { "--seconds", "30", "-hp-mp-join", "127.0.0.1", "-hp-mp-bot", "strafe", "-hp-net-lag", "100", "-hp-net-jitter", "20",
                    "-hp-net-loss", "5", "-hp-mp-leave-after", "11", "-hp-mp-quit-after", "13" });
            string h = r[0].Output, c = r[1].Output;
            Assert.Contains("lag-sim rtt+100ms jitter=20ms loss=5%", c);
            Assert.Contains("bot mode=strafe", c);
            Assert.Contains("bot mode=idle", h);
            Assert.Contains("cli-leave", c);
            Assert.Contains("client-left id=1", h);
            Assert.Contains("cli-quit", c);
            Assert.Contains("cli-quit", h);
        }
    }
}
