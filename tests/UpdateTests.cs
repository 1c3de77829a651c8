/*
 * Runs the game's update check, download and install from start to finish against a loopback HTTP
 * server that serves a JSON manifest and package bytes, with the game pointed at it by -updateUrl.
 * Manifest builds the manifest with the package's size and SHA-256, MakeInstall copies the built
 * program into a folder that carries a chosen version, and RunInstall launches that copy with an
 * input script. The server records each requested path in Requests, which the tests clear and then
 * count to prove how many checks ran. Files is read on every request, so a test can swap the
 * manifest or package between runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>The update check, download and install against a manifest served from 127.0.0.1 by the test.</summary>
    public class UpdateTests
    {
        const string Exe = "HeadshotTrainer.x86_64";
        /// <summary>
        /// Version of the build under test, read from the ProjectSettings.json beside the test
        /// binaries. It is used for the fresh installs and for the same-version manifest, so the
        /// game finds nothing newer.
        /// </summary>
        static readonly string Current = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ProjectSettings.json")))["version"].GetValue<string>();

        [Fact]
        public void ChecksAtBootOnTheMenuAndFromAboutShowingANewerVersionWithItsNotes()
        {
            using var server = new Server();
            // A version far above Current makes this release newer. The package is only named here
            // and is never fetched.
            server.Files["latest.json"] = Manifest("99.0.0", "game.zip", new byte[1]);
            // The scripts wait for each reply from the server on screen, as long as it takes (30 s at most), then for the card to slide in.
            var newer = GameRun.Play(null, "until 30 [button] WHAT'S NEW\nwait 0.6s\nclick What's new\nwait 20\nprint\nquit\n", "-updateUrl", server.Url + "latest.json");
            Assert.Contains("Update: v99.0.0 available", newer.Output);
            Assert.Contains("UPDATE AVAILABLE", newer.LastScreen);
            Assert.Contains("WHAT'S NEW IN V99.0.0", newer.LastScreen);
            // The notes hold the markdown "- **Depot** arena", which the card must show as a
            // bullet without the bold markers.
            Assert.Contains("• Depot arena", newer.LastScreen);

            // Same version, in a run: checked after boot, by hand, then again back on the menu 600 s later.
            server.Files["latest.json"] = Manifest(Current, "game.zip", new byte[1]);
            // Clearing the queue leaves only this run's requests for the count below.
            server.Requests.Clear();
            const string latest = "until 30 You're on the latest version.\n";
            var same = GameRun.Play(null, "wait 5\npress Escape\nwait 5\nclick SETTINGS\nwait 10\nclick About\n" + latest + "click Check for updates\nwait 5\n" + latest
                + "print\nwait 610s\npress Escape\nwait 5\nclick MAIN MENU\nwait 30\nquit\n", "--dt", "1", "-hp-start", "free@yard", "-updateUrl", server.Url + "latest.json");
            // The menu's check shows nothing new on screen, so the server is asked for it.
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 30 && server.Requests.Count(r => r == "latest.json") < 3) Thread.Sleep(100);
            // Exactly three fetches: one after boot, one by hand from About, and one back on the
            // menu after the 600 s gap.
            Assert.Equal(3, server.Requests.Count(r => r == "latest.json"));
            Assert.Contains("You're on the latest version.", same.LastScreen);
            // Output is checked rather than LastScreen, so the banner must not appear at any point
            // of the run.
            Assert.DoesNotContain("UPDATE AVAILABLE", same.Output);

            server.Requests.Clear();
            // The run is bounded to 150 frames. -noupdate must win over -updateUrl: the game logs
            // the reason and the server sees no request at all.
            var off = GameRun.Start(null, "--frames", "150", "-noupdate", "-updateUrl", server.Url + "latest.json");
            Assert.Contains("Updates are disabled (-noupdate)", off.Output);
            Assert.Empty(server.Requests);
        }

        [Fact]
        public void DownloadIsRefusedOnABadChecksumOrAnUnsafeArchiveAndCancelStopsIt()
        {
            using var server = new Server();
            string root = Directory.CreateTempSubdirectory("hp-update-").FullName;
            string install = MakeInstall(Path.Combine(root, "game"), Current);
            // available waits for the offer and the card's slide-in. script then clicks Update now
            // and waits for RETRY, the button the refused downloads below end on.
            const string available = "until 30 [button] UPDATE NOW\nwait 0.6s\n", script = available + "click Update now\nuntil 30 [button] RETRY\nprint\n";

            // An explicit sha256 replaces the hash of the 100 bytes, and the test expects the
            // checksum mismatch message.
            server.Files["latest.json"] = Manifest("99.0.0", "game.zip", new byte[100], sha256: new string('0', 64));
            server.Files["game.zip"] = new byte[100];
            var bad = RunInstall(install, script, server.Url + "latest.json");
            Assert.Contains("The download was corrupted (checksum mismatch). Try again.", bad.LastScreen);

            var zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and
            // disposing the archive writes the zip's central directory before ToArray reads the
            // bytes.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(archive.CreateEntry("../../../escaped.txt").Open())) w.Write("x");
            server.Files["game.zip"] = zip.ToArray();
            // Size and hash match the zip here, so the refusal can come only from the entry path.
            server.Files["latest.json"] = Manifest("99.0.0", "game.zip", zip.ToArray());
            var unsafeZip = RunInstall(install, script, server.Url + "latest.json");
            Assert.Contains("Unsafe path in archive", unsafeZip.Output);
            Assert.Contains("Couldn't unpack the update.", unsafeZip.LastScreen);
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));

            // slow.zip is not in Files; the server trickles it against a declared 1 << 20 bytes,
            // which matches the size of the 1 MiB package given to the manifest.
            server.Files["latest.json"] = Manifest("99.0.0", "slow.zip", new byte[1 << 20]);
            // The script prints while the download is still running, clicks Cancel, then waits for
            // UPDATE NOW to return.
            var cancelled = RunInstall(install, available + "click Update now\nwait 20\nprint\nclick Cancel\n" + available + "print\n", server.Url + "latest.json");
            // Only text from the first [Screen] tag on is searched, so DOWNLOADING must come from
            // a screen print and not from log lines before it.
            Assert.Contains("DOWNLOADING", cancelled.Output.Substring(cancelled.Output.IndexOf("[Screen]", StringComparison.Ordinal)));
            Assert.Contains("Update: cancelled.", cancelled.Output);
            Assert.Contains("[button] UPDATE NOW", cancelled.LastScreen);

            // Each refusal keeps the install as it was and clears its staging.
            Assert.Equal(Current, Version(install));
            // .hp-update is the staging folder and .hp-backup the backup folder; the last test
            // expects only the backup to remain after a successful swap.
            Assert.False(Directory.Exists(Path.Combine(install, ".hp-update")));
            Assert.False(Directory.Exists(Path.Combine(install, ".hp-backup")));
        }

        [Fact]
        public void UpdateNowSwapsTheInstallKeepsTheOldOneAndRelaunches()
        {
            using var server = new Server();
            string root = Directory.CreateTempSubdirectory("hp-update-").FullName;
            string install = MakeInstall(Path.Combine(root, "game"), Current);
            // The new build sits in a folder named after its version, and includeBaseDirectory
            // puts that folder at the top of the tarball.
            string build = MakeInstall(Path.Combine(root, "pkg", "HeadshotTrainer-99.0.0"), "99.0.0");
            // A file that only the new build has, which proves after the swap that the folder was
            // really replaced.
            File.WriteAllText(Path.Combine(build, "HeadshotTrainer_Data", "new.txt"), "99");
            var package = new MemoryStream();
            // Disposing the GZipStream writes the gzip trailer before ToArray reads the bytes;
            // leaveOpen keeps the MemoryStream usable.
            using (var gz = new GZipStream(package, CompressionLevel.Fastest, true))
                TarFile.CreateFromDirectory(build, gz, includeBaseDirectory: true);
            server.Files["game.tar.gz"] = package.ToArray();
            server.Files["latest.json"] = Manifest("99.0.0", "game.tar.gz", package.ToArray());

            var run = RunInstall(install, "until 30 [button] UPDATE NOW\nwait 0.6s\nclick Update now\nuntil 60 RESTARTING INTO THE NEW VERSION\nwait 1000\nquit 3\n", server.Url + "latest.json");
            // The old process must exit cleanly, and the run's output is shown as the failure
            // message.
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("Update: restarting into v99.0.0.", run.Output);

            // The script waits for the game to quit, swaps the folder and starts the new version, which checks again.
            string log = Path.Combine(install, ".hp-update.log");
            // Waits up to 60 s for both signs of a finished install: the log line and a second
            // manifest request from the relaunched game.
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 60 && !(File.Exists(log) && File.ReadAllText(log).Contains("installed 99.0.0")
                   && server.Requests.Count(r => r == "latest.json") >= 2)) Thread.Sleep(100);
            Assert.Contains("installed 99.0.0", File.Exists(log) ? File.ReadAllText(log) : "(no log)");
            // Exactly two fetches: the old version's boot check and the relaunched version's.
            Assert.Equal(2, server.Requests.Count(r => r == "latest.json"));
            Assert.Equal("99.0.0", Version(install));
            Assert.True(File.Exists(Path.Combine(install, "HeadshotTrainer_Data", "new.txt")));
            // The previous install is kept under .hp-backup with its own settings and a VERSION
            // file, both holding Current.
            Assert.Equal(Current, Version(Path.Combine(install, ".hp-backup")));
            Assert.Equal(Current, File.ReadAllText(Path.Combine(install, ".hp-backup", "VERSION")).Trim());
            Assert.False(Directory.Exists(Path.Combine(install, ".hp-update")));
        }

        /// <summary>
        /// Builds the manifest as UTF-8 JSON with one linux file entry that records the package's
        /// length and its lowercase hex SHA-256. A sha256 argument overrides the hash so a test can
        /// force a mismatch.
        /// </summary>
        static byte[] Manifest(string version, string file, byte[] package, string sha256 = null)
        {
            var files = new JsonArray(new JsonObject { ["platform"] = "linux", ["file"] = file, ["size"] = package.Length,
                ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant() });
            var manifest = new JsonObject { ["version"] = version, ["date"] = "2030-01-02", ["notes"] = "## New maps\n- **Depot** arena", ["files"] = files };
            return Encoding.UTF8.GetBytes(manifest.ToJsonString());
        }

        /// <summary>A player install: the runner's output with the program as HeadshotTrainer.x86_64 beside HeadshotTrainer_Data.</summary>
        static string MakeInstall(string dir, string version)
        {
            string bin = AppContext.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "HeadshotTrainer_Data"));
            var files = new List<string> { "HeadshotTrainer.deps.json", "HeadshotTrainer.runtimeconfig.json" };
            // Takes the first target in deps.json and collects every library's runtime asset
            // paths, so the copied install can load its managed dependencies.
            var deps = JsonNode.Parse(File.ReadAllText(Path.Combine(bin, "HeadshotTrainer.deps.json")))["targets"].AsObject().First().Value.AsObject();
            foreach (var library in deps)
                if (library.Value["runtime"] is JsonObject runtime) files.AddRange(runtime.Select(f => f.Key));
            // Distinct keeps File.Copy from throwing on a name listed twice, since File.Copy does
            // not overwrite by default.
            foreach (string f in files.Distinct()) File.Copy(Path.Combine(bin, f), Path.Combine(dir, f));
            // The app host is copied under the player-facing Exe name, which is the file
            // RunInstall launches.
            File.Copy(Path.Combine(bin, "HeadshotTrainer"), Path.Combine(dir, Exe));
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(bin, "ProjectSettings.json")));
            // Only the version changes; every other setting matches the test build.
            settings["version"] = version;
            File.WriteAllText(Path.Combine(dir, "ProjectSettings.json"), settings.ToJsonString());
            return dir;
        }

        static string Version(string install) =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(install, "ProjectSettings.json")))["version"].GetValue<string>();

        /// <summary>Starts the install's own program with an input script, as a player would.</summary>
        static GameRun RunInstall(string install, string script, string manifestUrl)
        {
            // Each run gets its own input file and data folder, so profiles do not leak between
            // runs.
            string input = Path.GetTempFileName(), data = Directory.CreateTempSubdirectory("hp-test-").FullName;
            // The trailing quit ends the game even when the script runs out of steps.
            File.WriteAllText(input, script + "quit\n");
            var psi = new ProcessStartInfo(Path.Combine(install, Exe)) { RedirectStandardOutput = true, RedirectStandardError = true };
            // The frame limit only bounds the relaunched version, which plays the same script and never sees UPDATE NOW.
            foreach (string a in new[] { "--data", data, "--dt", "0.02", "--frames", "3000", "--input", input, "-updateUrl", manifestUrl }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill up and stall the child process.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return new GameRun { ExitCode = p.ExitCode, Output = output + err.Result, DataDir = data };
        }

        /// <summary>A tiny HTTP server on 127.0.0.1: serves Files by name, counts requests; "slow.zip" trickles forever.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener _http = new HttpListener();
            public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            public readonly string Url;

            public Server()
            {
                // Port 0 makes the OS pick a free port. The probe is stopped straight away so the
                // HttpListener prefix can claim that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                _http.Prefixes.Add(Url);
                _http.Start();
                // Accept loop: once the listener is closed, GetContextAsync throws and the loop
                // returns.
                Task.Run(async () =>
                {
                    while (_http.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = await _http.GetContextAsync(); } catch { return; }
                        // Each request is served on its own task, so the never-ending slow.zip
                        // cannot block later manifest fetches.
                        _ = Task.Run(() => Serve(c));
                    }
                });
            }

            void Serve(HttpListenerContext c)
            {
                // The leading slash is stripped, so "/latest.json" becomes the Files key
                // "latest.json".
                string name = c.Request.Url.AbsolutePath.TrimStart('/');
                // The name is queued before it is served, so requests that get a 404 are counted
                // too.
                Requests.Enqueue(name);
                try
                {
                    if (name == "slow.zip")
                    {
                        c.Response.ContentLength64 = 1 << 20;
                        // Writes 16 bytes every 50 ms, about 320 bytes per second, until the
                        // listener closes, so the declared 1 MiB never finishes.
                        while (_http.IsListening) { c.Response.OutputStream.Write(new byte[16]); c.Response.OutputStream.Flush(); Thread.Sleep(50); }
                    }
                    else if (Files.TryGetValue(name, out var body)) { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Closing the listener ends the accept loop and stops any slow.zip trickle.
            /// </summary>
            public void Dispose() => _http.Close();
        }
    }
}
