/*
 * Starts the relay as a child dotnet process for each test, points the game at it with -relayUrl,
 * and checks the game output, the relay's log and any result files. In two-process tests, host and
 * client start on Task.Run and are awaited together. They share a code file through which the
 * client gets the host's join code. The last test calls RelayProtocol and
 * CloudflareRelayTransport.NormalizeCode directly, with no process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HeadPoper.Net.Transports;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>Online play through the relay stand-in (stubs/relay), started by each test on a free port.</summary>
    public class RelayTests
    {
        /// <summary>The relay stand-in as a process: dotnet Relay.dll --port 0 [args].</summary>
        sealed class Relay : IDisposable
        {
            readonly Process _process;
            /// <summary>
            /// Filled by the background reader and read through Log, both under a lock on the
            /// builder itself.
            /// </summary>
            readonly StringBuilder _log = new StringBuilder();
            /// <summary>
            /// Empty when the relay's first output line held no local http address.
            /// </summary>
            public readonly string Url;

            public Relay(params string[] args)
            {
                // --port 0 lets the relay pick a free port, so parallel tests do not clash. Extra
                // args such as --room-ttl follow it.
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Relay.dll"));
                psi.ArgumentList.Add("--port");
                psi.ArgumentList.Add("0");
                foreach (var a in args) psi.ArgumentList.Add(a);
                _process = Process.Start(psi);
                // The first line is read synchronously because the URL in it is needed before the
                // constructor returns.
                string first = _process.StandardOutput.ReadLine() ?? "";
                Url = Regex.Match(first, @"http://127\.0\.0\.1:\d+").Value;
                // The rest of stdout is drained in the background until ReadLine returns null when
                // the stream closes. This keeps the pipe from filling and keeps every line for
                // Log.
                Task.Run(() =>
                {
                    for (string line; (line = _process.StandardOutput.ReadLine()) != null;)
                        lock (_log) _log.AppendLine(line);
                });
                // Dispose runs before failing so a relay that printed no URL is not left running.
                if (Url.Length == 0) { Dispose(); Assert.Fail("relay did not start: " + first); }
            }

            public string Log { get { lock (_log) return _log.ToString(); } }

            public void Dispose()
            {
                // Kill and then wait, so the process has ended before its handles are released.
                _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }

        static string Scratch() => Directory.CreateTempSubdirectory("hp-relay-").FullName;

        [Fact]
        public void HostsOnlineFromTheMenuAndShowsTheJoinCodeInTheLobby()
        {
            // The using declaration kills the relay when the test ends, whether it passes or
            // fails.
            using var relay = new Relay();
            var run = GameRun.Play(null,
                "wait 1s\nclick PLAY\nwait 0.6s\nclick MULTIPLAYER\nwait 0.6s\nclick HOST GAME\nwait 0.6s\nclick Online\nclick CREATE LOBBY\nuntil 30 JOIN CODE\nprint\nquit",
                "--seconds", "60", "-noupdate", "-relayUrl", relay.Url);
            // The join code is taken from the host's log line: six characters from the pattern's
            // class. An empty match fails the length check with the full output shown.
            string code = Regex.Match(run.Output, @"hosting transport=Online code=([23456789A-HJKMNP-Z]{6}) ").Groups[1].Value;
            Assert.True(code.Length == 6, run.Output);
            Assert.Contains("JOIN CODE\n  " + code + "\n", run.LastScreen);
            Assert.Contains("Free For All · Training Yard · Online", run.LastScreen);
            Assert.Contains("room " + code + ": host connected", relay.Log);
        }

        [Fact]
        public void HostAndClientMeetByCodePlayAnFfaMatchAndReturnToTheLobby()
        {
            using var relay = new Relay();
            // The host writes its join code to codeFile and the client reads it from there, so the
            // two processes need no other link.
            string dir = Scratch(), codeFile = Path.Combine(dir, "code");
            // Two processes playing together follow the clock (--dt 0), as the relay and the network do.
            var host = Task.Run(() => GameRun.Start(null, "--dt", "0", "--seconds", "90", "-noupdate", "-relayUrl", relay.Url,
                "-hp-mp-host", "-hp-mp-online", "-hp-mp-code-file", codeFile, "-hp-mp-autostart", "2",
                "-hp-mp-kills", "1", "-hp-mp-time", "12", "-hp-mp-results", "2", "-hp-mp-quit-after", "26"));
            // The client forces the relay path, plays as a roaming bot and quits when it leaves
            // the game.
            var client = Task.Run(() => GameRun.Start(null, "--dt", "0", "--seconds", "90", "-noupdate", "-relayUrl", relay.Url,
                "-hp-mp-online", "-hp-mp-join", "-hp-mp-code-file", codeFile, "-hp-mp-bot", "roam",
                "-hp-net-path", "relay", "-hp-mp-quit-on-leave"));
            Task.WaitAll(host, client);
            string h = host.Result.Output, c = client.Result.Output;
            // The code is read only after both processes have exited.
            string code = File.ReadAllText(codeFile).Trim();
            Assert.True(host.Result.ExitCode == 0 && client.Result.ExitCode == 0, h + c);
            Assert.Contains("hosting transport=Online code=" + code, h);
            Assert.Contains("connected local=1 transport=Online path=Relay", c);
            Assert.Contains("match-start id=1 mode=mp_ffa", h);
            Assert.Contains("match-end id=1", h);
            Assert.Contains("phase Match->Results match=1", c);
            Assert.Contains("phase Results->Lobby match=1", h);
            Assert.Contains("phase Results->Lobby match=1", c);
            // The relay's own log confirms client 1 joined the host's room.
            Assert.Contains("room " + code + ": client 1", relay.Log);
        }

        [Fact]
        public void WrongAndExpiredCodesAreRefusedWithTheirMessages()
        {
            // --room-ttl 1 makes the room expire quickly, and the host test below depends on that.
            using var relay = new Relay("--room-ttl", "1");
            // The typed code "zz-zzzz" matches no room, so joining fails with the GAME NOT FOUND
            // message.
            var wrong = GameRun.Play(null,
                "wait 1s\nclick PLAY\nwait 0.6s\nclick MULTIPLAYER\nwait 0.6s\nclick JOIN GAME\nwait 0.6s\nclick F_Code\ntype zz-zzzz\nclick JOIN\nuntil 30 GAME NOT FOUND\nprint\nquit",
                "--seconds", "60", "-noupdate", "-relayUrl", relay.Url);
            Assert.Contains("GAME NOT FOUND\n  No game with that code. Check the code, or ask the host to create a new game.", wrong.LastScreen);

            // The host's room ends at the relay's time limit; the host quits once offline.
            string codeFile = Path.Combine(Scratch(), "code");
            // These runs are sequential. The host waits out the expiry and quits, and only then
            // does the late client try the code left in codeFile.
            var host = GameRun.Start(null, "--seconds", "300", "-noupdate", "-relayUrl", relay.Url,
                "-hp-mp-host", "-hp-mp-online", "-hp-mp-code-file", codeFile, "-hp-mp-quit-on-leave");
            Assert.Contains("The game expired.", host.Output);
            var late = GameRun.Start(null, "--seconds", "10", "-noupdate", "-relayUrl", relay.Url,
                "-hp-mp-online", "-hp-mp-join", "-hp-mp-code-file", codeFile);
            Assert.Contains("cli-join error title=GAME EXPIRED msg=The game expired.", late.Output);
        }

        [Fact]
        public void RelayConnectivityTestPassesOnHostAndClient()
        {
            using var relay = new Relay();
            string file = Path.Combine(Scratch(), "code");
            // Host and client differ only in role, and each writes a result file named after the
            // shared path plus its role.
            string[] Args(string role) => new[] { "--dt", "0", "--seconds", "120", "-noupdate", "-relayUrl", relay.Url, "-hp-relaytest", role,
                "-hp-relaytest-file", file, "-hp-relaytest-seconds", "2", "-hp-relaytest-expect", "relay" };
            var host = Task.Run(() => GameRun.Start(null, Args("host")));
            var client = Task.Run(() => GameRun.Start(null, Args("client")));
            Task.WaitAll(host, client);
            Assert.True(host.Result.ExitCode == 0, host.Result.Output);
            Assert.True(client.Result.ExitCode == 0, client.Result.Output);
            Assert.EndsWith("RESULT PASSED", File.ReadAllText(file + ".host.result").Trim());
            string clientResult = File.ReadAllText(file + ".client.result");
            Assert.EndsWith("RESULT PASSED", clientResult.Trim());
            // The client's report includes a room-full check.
            Assert.Contains("room full (2 players) -> RoomFull", clientResult);
        }

        [Fact]
        public void RelayFramesAndCloseCodesFollowTheProtocol()
        {
            // A batch of a 6-byte and a 5-byte frame; a trailing lone byte or a nested batch is malformed.
            byte[] batch = { 5, 0, 0, 0, 0, 6, 0, 1, 7, 0, 0, 0, 42, 5, 0, 2, 3, 0, 0, 0 };
            // Collects the (offset, length) of each frame that ForEachFrame reports.
            var frames = new System.Collections.Generic.List<(int, int)>();
            Assert.True(RelayProtocol.ForEachFrame(batch, batch.Length, (o, n) => frames.Add((o, n))));
            // Each frame is preceded by a two-byte little-endian length (6,0 then 5,0). After the
            // five leading bytes, the first frame starts at 7, its 6 bytes end at 12, the next
            // prefix takes 13–14, and the second frame runs from 15 to the buffer's end at 20.
            Assert.Equal(new[] { (7, 6), (15, 5) }, frames);
            Assert.Equal(7u, RelayProtocol.ReadId(batch, 7));
            // After the five leading bytes only one byte is left, too short for a length prefix.
            Assert.False(RelayProtocol.ForEachFrame(new byte[] { 5, 0, 0, 0, 0, 9 }, 6, (o, n) => { }));
            // The single frame's five bytes start with 5,0,0,0,0, the same as the outer batch's
            // leading bytes, which is the nested case.
            Assert.False(RelayProtocol.ForEachFrame(new byte[] { 5, 0, 0, 0, 0, 5, 0, 5, 0, 0, 0, 0 }, 12, (o, n) => { }));
            Assert.False(RelayProtocol.ForEachFrame(new byte[] { 1, 0, 0 }, 3, (o, n) => { }));

            Assert.Equal(RelayError.BadToken, RelayProtocol.ErrorFor(RelayProtocol.CloseHostTaken));
            Assert.Equal(RelayError.Expired, RelayProtocol.ErrorFor(RelayProtocol.CloseExpired));
            Assert.Equal(RelayError.Protocol, RelayProtocol.ErrorFor(RelayProtocol.CloseTooBig));
            Assert.Equal(RelayError.ConnectionLost, RelayProtocol.ErrorFor(1006));
            // Lowercase letters are uppercased and the space and hyphen dropped: "ab3 k7-p"
            // becomes "AB3K7P".
            Assert.Equal("AB3K7P", CloudflareRelayTransport.NormalizeCode("ab3 k7-p"));
        }
    }
}
