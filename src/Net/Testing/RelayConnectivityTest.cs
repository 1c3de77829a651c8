/*
 * Runs an end-to-end check of the relay transport as two cooperating processes, one hosting and
 * one joining, and only when the role flag is on the command line. Boot creates a persistent
 * component after scene load. Start builds a bare NetworkManager on the provider's transport,
 * registers the probe object, runs the host or client coroutine, then calls Finish. The host
 * passes its join code to the client through a shared file. The client sends its verdict back
 * through a probe RPC. Every Check adds to one log and one failure count, and the count sets the
 * result file and the exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HeadPoper.Net.Transports;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net.Testing
{
    /// <summary>
    /// Exercises the Cloudflare relay transport over the real network. Runs only when the game is
    /// launched with <c>-hp-relaytest &lt;host|client&gt;</c> (optionally <c>-hp-relaytest-file</c>
    /// to share the join code through a file and <c>-hp-relaytest-seconds</c>), because it spends
    /// real TURN bandwidth and must not run during normal runtime. Logs <c>[RelayTest]</c> lines
    /// and exits the process with 0 on success.
    /// </summary>
    public sealed class RelayConnectivityTest : MonoBehaviour
    {
        const string Arg = "-hp-relaytest";
        /// <summary>
        /// Length of the client's ping phase in seconds. It is also the minimum number of counter
        /// changes the client must see: the host bumps the counter every 0.5 s, so 10 s yields
        /// about 20 changes against a threshold of 10.
        /// </summary>
        float _seconds = 10f;
        string _role;
        /// <summary>
        /// Path of the join-code file, also used as the prefix for the ".tmp" side file and the
        /// per-role ".result" file.
        /// </summary>
        string _file;
        NetworkManager _nm;
        CloudflareRelayProvider _provider;
        /// <summary>
        /// Counts failed checks; on the host it also counts a FAILED report from the client.
        /// </summary>
        int _failures;
        readonly List<string> _log = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Without the flag nothing is created, so ordinary launches are unaffected.
            var role = ArgValue(Arg);
            if (role == null) return;
            var go = new GameObject("RelayConnectivityTest");
            DontDestroyOnLoad(go);
            var t = go.AddComponent<RelayConnectivityTest>();
            // Any role other than "host" takes the client path.
            t._role = role.ToLowerInvariant();
            // Without -hp-relaytest-file, both roles fall back to the same file name under the
            // temporary cache path.
            t._file = ArgValue("-hp-relaytest-file") ?? Path.Combine(Application.temporaryCachePath, "relaytest-code.txt");
            // Parsed with the invariant culture so "2.5" reads the same in every locale; an absent
            // or unparsable value keeps the 10 s default.
            if (float.TryParse(ArgValue("-hp-relaytest-seconds"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s))
                t._seconds = s;
        }

        public static bool Requested => ArgValue(Arg) != null;

        static string ArgValue(string name)
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so the flag always has a following value. A flag
            // given as the last argument returns null, the same as an absent flag. The first
            // case-insensitive match wins.
            for (var i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        void Check(bool ok, string what)
        {
            // Both prefixes are five characters wide, so the descriptions line up in the log.
            var line = (ok ? "ok   " : "FAIL ") + what;
            _log.Add(line);
            Debug.Log("[RelayTest] " + line);
            if (!ok) _failures++;
        }

        IEnumerator Start()
        {
            Application.targetFrameRate = 120;
            // Keeps the coroutines ticking while the window is unfocused, since two instances
            // usually run side by side.
            Application.runInBackground = true;
            Debug.Log("[RelayTest] " + _role + " starting, relay " + CloudflareRelayConfig.Url + ", version " + Application.version);

            // Standalone NetworkManager without scene management, connection approval or player prefab,
            // so the process always reaches a clean PASSED/FAILED result.
            var go = new GameObject("RelayTestNetwork");
            DontDestroyOnLoad(go);
            _nm = go.AddComponent<NetworkManager>();
            if (_nm.NetworkConfig == null) _nm.NetworkConfig = new NetworkConfig();
            _nm.NetworkConfig.EnableSceneManagement = false;
            _nm.NetworkConfig.ConnectionApproval = false;
            _nm.NetworkConfig.PlayerPrefab = null;
            _nm.NetworkConfig.TickRate = 30;
            _provider = new CloudflareRelayProvider(_nm) { PlayerName = "relaytest-" + _role };
            // The transport must be assigned before StartHost or StartClient is called.
            _nm.NetworkConfig.NetworkTransport = _provider.Transport;

            var registered = RelayProbe.Register(_nm);
            Check(registered, "probe object registered (code-built, hash 0x" + RelayProbe.Hash.ToString("X8") + ")");
            // A failed registration skips both roles and ends the run as FAILED.
            if (!registered) { Finish(); yield break; }

            if (_role == "host") yield return RunHost();
            else yield return RunClient();
            Finish();
        }

        /// <summary>
        /// Polls once per frame until the task completes or the real-time timeout passes. It
        /// neither throws nor cancels. Callers inspect task.Status afterward, and a timed-out task
        /// is not RanToCompletion, so it reads as a failure.
        /// </summary>
        static IEnumerator Await(Task task, float timeout = 30f)
        {
            var end = Time.realtimeSinceStartup + timeout;
            while (!task.IsCompleted && Time.realtimeSinceStartup < end) yield return null;
        }

        IEnumerator RunHost()
        {
            // A code left over from an earlier run is removed before the new room exists.
            if (File.Exists(_file)) File.Delete(_file);
            var task = _provider.HostAsync(new HostOptions { MaxPlayers = 2, HostName = "host" });
            yield return Await(task);
            // task.Result is only read after RanToCompletion is confirmed, because reading it on a
            // faulted task would throw.
            var ok = task.Status == TaskStatus.RanToCompletion && task.Result.Success;
            Check(ok, "room created: " + (task.Status == TaskStatus.RanToCompletion ? task.Result.JoinCode ?? task.Result.Error : task.Exception?.GetBaseException().Message));
            if (task.Status != TaskStatus.RanToCompletion || !task.Result.Success) yield break;
            var code = task.Result.JoinCode;
            // The code goes to a side file first and is then copied over the file the client polls
            // for.
            File.WriteAllText(_file + ".tmp", code);
            File.Copy(_file + ".tmp", _file, true);

            Check(_nm.StartHost(), "StartHost");
            var probeObj = RelayProbe.Build();
            var probe = probeObj.GetComponent<RelayProbe>();
            probeObj.Spawn();

            string report = null;
            probe.Report += (_, r) => report = r;
            // ulong.MaxValue marks "no client yet", and the host's own server id is ignored by the
            // callback.
            var connected = ulong.MaxValue;
            _nm.OnClientConnectedCallback += id => { if (id != NetworkManager.ServerClientId) connected = id; };
            // The host waits up to 90 s and stops early when the client's report arrives or the
            // manager stops listening.
            var end = Time.realtimeSinceStartup + 90f;
            var nextTick = 0f;
            while (report == null && Time.realtimeSinceStartup < end && _nm.IsListening)
            {
                if (Time.realtimeSinceStartup >= nextTick) // steady replication load to watch for stalls
                {
                    // The counter rises once every half second for as long as the loop runs.
                    probe.Counter.Value++;
                    nextTick = Time.realtimeSinceStartup + 0.5f;
                }
                yield return null;
            }
            Check(connected != ulong.MaxValue, $"client connected (NGO id {connected})");
            Check(report != null, "client report: " + (report ?? "none"));
            // A client-side FAILED adds one more host failure, so the host's exit code reflects
            // the client's result too.
            if (report != null && report.Contains("FAILED")) _failures++;

            var relayTransport = (CloudflareRelayTransport)_provider.Transport;
            // Check(true) only logs these transport statistics; it can never fail.
            Check(true, $"host: path to client {relayTransport.GetPath(1ul)}, sent {relayTransport.PacketsSent} packets ({relayTransport.MessagesSent} WebSocket messages); relay keep-alive RTT {relayTransport.RelayRttMs} ms; TURN offered {relayTransport.HasTurn}");
            yield return new WaitForSecondsRealtime(1f);
            _nm.Shutdown();
        }

        /// <summary>Awaits a task that is expected to fail and logs what the error came out as.</summary>
        IEnumerator ExpectError(string what, Func<CloudflareRelayTransport, Task> attempt, RelayError expected)
        {
            // Each attempt uses its own throwaway transport, so expected failures never touch the
            // provider's transport.
            var go = new GameObject("RelayTestScratch");
            var t = go.AddComponent<CloudflareRelayTransport>();
            var task = attempt(t);
            yield return Await(task);
            // Only a RelayException yields a specific error. Success, a timeout or any other
            // exception becomes None, which fails the check whenever a real error is expected.
            var err = (task.Exception?.GetBaseException() as RelayException)?.Error ?? RelayError.None;
            var msg = task.Exception?.GetBaseException().Message ?? (task.IsCompleted ? "succeeded" : "timed out");
            Check(err == expected, $"{what} -> {err}: \"{msg}\"");
            // The scratch transport is shut down before its GameObject is destroyed.
            t.Shutdown();
            Destroy(go);
        }

        IEnumerator RunClient()
        {
            // Error mapping first: a made-up room, then an unreachable relay.
            yield return ExpectError("unknown room", t => t.JoinRoomAsync("ZZZZZZ", "x"), RelayError.RoomNotFound);
            // Loopback port 9 serves as a relay address that cannot be reached.
            yield return ExpectError("unreachable relay", t => { t.RelayUrlOverride = "https://127.0.0.1:9"; return t.JoinRoomAsync("ABCDEF", "x"); }, RelayError.RelayUnreachable);

            var deadline = Time.realtimeSinceStartup + 60f;
            while (!File.Exists(_file) && Time.realtimeSinceStartup < deadline) yield return new WaitForSecondsRealtime(0.2f);
            // Trim drops surrounding whitespace or a trailing newline from the code.
            var code = File.Exists(_file) ? File.ReadAllText(_file).Trim() : null;
            Check(code != null, "got join code " + code);
            if (code == null) yield break;

            // The override is static, so it must be cleared before the real join, or that join
            // would be rejected as well.
            CloudflareRelayTransport.VersionOverride = "0.0.0-mismatch";
            yield return ExpectError("version mismatch", t => t.JoinRoomAsync(code, "old"), RelayError.VersionMismatch);
            CloudflareRelayTransport.VersionOverride = null;

            var joinStart = Time.realtimeSinceStartup;
            var joinTask = _provider.JoinAsync(code);
            yield return Await(joinTask);
            var transport = (CloudflareRelayTransport)_provider.Transport;
            Check(joinTask.Status == TaskStatus.RanToCompletion,
                $"joined {code} in {(Time.realtimeSinceStartup - joinStart) * 1000f:0} ms, path {transport.Path} (WebRTC setup {transport.RtcSetupMs} ms, TURN offered {transport.HasTurn}, forced '{CloudflareRelayConfig.ForcedPath}')" +
                (joinTask.IsFaulted ? ": " + joinTask.Exception.GetBaseException().Message : ""));
            var expect = ArgValue("-hp-relaytest-expect");
            // The expected path is compared case-insensitively against the name of the reported
            // path, and only after a successful join.
            if (expect != null && joinTask.Status == TaskStatus.RanToCompletion)
                Check(string.Equals(transport.Path.ToString(), expect, StringComparison.OrdinalIgnoreCase),
                    $"path is {transport.Path} (expected {expect})");
            // If the join faulted we will never connect; bail out now and report the error above.
            if (joinTask.Status != TaskStatus.RanToCompletion) yield break;
            Check(_nm.StartClient(), "StartClient");

            // Allows 20 s for the host's probe to spawn on this client.
            deadline = Time.realtimeSinceStartup + 20f;
            while (RelayProbe.Instance == null && Time.realtimeSinceStartup < deadline) yield return null;
            var probe = RelayProbe.Instance;
            Check(probe != null, $"connected and probe spawned in {(Time.realtimeSinceStartup - joinStart) * 1000f:0} ms (NGO local id {_nm.LocalClientId})");
            if (probe == null) yield break;

            // A third client to a full room.
            yield return ExpectError("room full (2 players)", t => t.JoinRoomAsync(code, "third"), RelayError.RoomFull);

            var changes = 0;
            var last = probe.Counter.Value;
            probe.Counter.OnValueChanged += (_, v) => { changes++; last = v; };
            var rtts = new List<double>();
            // RTT is measured against the sent timestamp echoed back in the pong, so only this
            // process's clock is involved.
            probe.Pong += (_, sentAt) => rtts.Add((Time.realtimeSinceStartupAsDouble - sentAt) * 1000.0);

            var seq = 0;
            var seconds = _seconds;
            var duration = Time.realtimeSinceStartup + seconds;
            var nextPing = 0f;
            var first = last;
            // Pings go out every 0.1 s while connected, so 10 s gives about 100 pings.
            while (Time.realtimeSinceStartup < duration && _nm.IsConnectedClient)
            {
                if (Time.realtimeSinceStartup >= nextPing)
                {
                    probe.PingRpc(seq++, Time.realtimeSinceStartupAsDouble);
                    nextPing = Time.realtimeSinceStartup + 0.1f;
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f); // drain pongs
            // Change notifications are counted rather than value differences, so a change that is
            // skipped or merged lowers the count.
            Check(changes >= seconds, $"NetworkVariable: {changes} changes seen ({first} -> {last})");
            // Requires at least 95% of pings answered, for example 95 of 100. The count > 0 term
            // fails the check when nothing was received.
            Check(rtts.Count >= seq * 0.95 && rtts.Count > 0, $"RPC pongs: {rtts.Count}/{seq}");
            var rtt = "no samples";
            if (rtts.Count > 0)
            {
                rtts.Sort();
                rtt = $"RTT over RPC via {((CloudflareRelayTransport)_provider.Transport).Path}, {rtts.Count} samples: min {rtts[0]:0.0} ms, median {Pct(0.5):0.0} ms, p95 {Pct(0.95):0.0} ms, max {rtts[^1]:0.0} ms, mean {rtts.Average():0.0} ms";
                // Nearest-rank percentile: index floor(p × count), capped at the last element.
                // With 20 samples, p95 gives index 19 (the max) and the median gives index 10.
                double Pct(double p) => rtts[Math.Min(rtts.Count - 1, (int)(p * rtts.Count))];
            }
            Check(rtts.Count > 0, rtt);
            Check(true, $"client: path {transport.Path} [{transport.RtcPair}], sent {transport.PacketsSent} packets ({transport.MessagesSent} WebSocket messages) over ~{seconds + 1.5f:0.0} s; relay keep-alive RTT {transport.RelayRttMs} ms; transport GetCurrentRtt {transport.GetCurrentRtt(NetworkManager.ServerClientId)} ms");
            // This report ends the host's wait loop and carries the client's verdict.
            probe.ReportRpc((_failures == 0 ? "PASSED" : "FAILED") + " | " + rtt);
            yield return new WaitForSecondsRealtime(1f);
            _nm.Shutdown();
        }

        void Finish()
        {
            var result = _failures == 0 ? "PASSED" : $"FAILED ({_failures})";
            Debug.Log("[RelayTest] RESULT " + _role + " " + result);
            try
            {
                // Each role writes its own result file; a write error is only logged and does not
                // change the exit code.
                File.WriteAllLines(_file + "." + _role + ".result", _log.Append("RESULT " + result));
            }
            catch (Exception e) { Debug.LogWarning(e); }
            // Exit code 0 means every check passed; 1 means at least one failed.
            Application.Quit(_failures == 0 ? 0 : 1);
        }
    }
}
