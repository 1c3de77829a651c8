using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace HeadPoper.Net {
    /// <summary>
    /// The host's self-description, sent as JSON by the LAN beacon and shown
    /// by the server browser (one per row).
    /// </summary>
    [Serializable]
    public sealed class LanGameInfo {
        public string magic = LanDiscovery.Magic;   // guards JsonUtility.FromJson on stray datagrams
        public string id;                           // unique per host session
        public string hostName;
        public string version;
        // Advertised by the host; may be empty.
        public string modeId;
        public string arenaId;
        public int players;
        public int maxPlayers;
        public int port;
        /// <summary>"lobby" | "starting" | "playing" | "ended".</summary>
        public string phase;

        /// <summary>Sender address as seen on arrival (never serialized —
        /// clients must not trust an address the host wrote itself).</summary>
        [NonSerialized] public string Address;
        [NonSerialized] public float LastSeen;

        /// <summary>"address:port" to join the game.</summary>
        public string JoinAddress => Address + ":" + port;
    }

    /// <summary>
    /// Local-network game discovery. UDP broadcast on a dedicated port — not
    /// the game port, so a client's own socket can never steal the
    /// host's traffic, and does not depend on NetworkManager state.
    ///
    /// A background thread on each side receives datagrams; everything else
    /// happens on the main thread through <see cref="Found"/> and
    /// <see cref="Update"/>.
    /// </summary>
    public static class LanDiscovery {
        /// <summary>
        /// Hosts bind this port and browsers send queries to it. All builds that should see each
        /// other need the same value.
        /// </summary>
        public const int Port = 47777;
        public const string Magic = "HEADPOPER1";
        private const string Query = Magic + "?";

        private const float AnnounceInterval = 1.5f;
        private const float QueryInterval = 1f;
        /// <summary>
        /// With beacons every 1.5 s, a row last seen at 0 is removed only after 4 s, so the beacons
        /// at 1.5 and 3.0 both have to be missed. Query replies every second also refresh it.
        /// </summary>
        private const float Expiry = 4f;

        /// <summary>
        /// Filled by the browse thread and drained on the main thread in Update.
        /// </summary>
        private static readonly ConcurrentQueue<(string json, string from)> Inbox = new();
        private static readonly List<LanGameInfo> Games = new(8);

        /// <summary>Currently visible games (main thread). Rows expire a few
        /// seconds after their last datagram.</summary>
        public static IReadOnlyList<LanGameInfo> Found => Games;

        /// <summary>Fires on the main thread whenever <see cref="Found"/> changes.</summary>
        public static event Action Changed;

        // ------------------------------------------------------- host side

        private static Socket _hostSocket;
        private static Thread _hostThread;
        private static Func<LanGameInfo> _infoSource;
        // Rebuilt on the MAIN thread only. The worker thread just sends this
        // string and never calls gameplay/session code.
        private static volatile string _cachedJson;
        private static float _nextAnnounce;

        public static bool IsAdvertising => _hostSocket != null;

        /// <summary>Starts answering queries and broadcasting the beacon.
        /// <paramref name="info"/> is re-read every beacon interval, so the
        /// host's live player count and phase come out right.</summary>
        public static void StartAdvertising(Func<LanGameInfo> info) {
            // Closing any previous socket first keeps our own earlier bind from blocking the port.
            StopAdvertising();
            _infoSource = info;
            RefreshInfo();
            try {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Set before Bind, where it takes effect.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.EnableBroadcast = true;
                s.Bind(new IPEndPoint(IPAddress.Any, Port));
                _hostSocket = s;
                _hostThread = new Thread(() => HostLoop(s)) { IsBackground = true, Name = "HP LAN host" };
                _hostThread.Start();
                // 0 is never later than unscaledTime, so the next Update announces.
                _nextAnnounce = 0f;     // announce on the first Update
            }
            catch (Exception e) {
                // Not fatal: the game is still joinable by address.
                Debug.LogWarning($"[HeadPoper] LAN discovery: cannot bind UDP {Port} ({e.Message}); " +
                    "the game can still be joined by IP.");
                _hostSocket = null;
            }
        }

        public static void StopAdvertising() {
            var s = _hostSocket;
            // Clear the field before closing. The worker then fails its ReferenceEquals check, and
            // the exception from its blocked ReceiveFrom ends the loop instead of retrying.
            _hostSocket = null;
            _infoSource = null;
            CloseQuietly(s);
            // The thread is not joined; it exits on its own once the socket closes.
            _hostThread = null;
        }

        private static void HostLoop(Socket s) {
            var buf = new byte[2048];
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (ReferenceEquals(_hostSocket, s)) {
                try {
                    // ReceiveFrom rewrites `any` with the sender, and the reply below goes back to
                    // that endpoint.
                    int n = s.ReceiveFrom(buf, ref any);
                    if (n <= 0) continue;
                    var text = Encoding.UTF8.GetString(buf, 0, n);
                    // This socket also hears broadcast beacons on Port, including our own JSON.
                    // Only the exact query text gets an answer.
                    if (text != Query) continue;                    // broadcast noise / not us
                    var json = _cachedJson;                         // null while not yet built
                    if (json == null) continue;
                    var reply = Encoding.UTF8.GetBytes(json);
                    // Unicast reply to the browser's ephemeral port.
                    s.SendTo(reply, any);
                }
                catch (SocketException) {
                    if (!ReferenceEquals(_hostSocket, s)) break;    // closed by Stop*/Shutdown
                }
                catch (ObjectDisposedException) { break; }
            }
        }

        private static void RefreshInfo() {
            // Called on the main thread only; the worker reads this serialized
            // string (never _infoSource) on its next query.
            LanGameInfo info = null;
            // A throwing source is logged and treated as no info, which stops both beacons and
            // replies until a later refresh succeeds.
            try { info = _infoSource?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            _cachedJson = info != null ? JsonUtility.ToJson(info) : null;
        }

        // ------------------------------------------------------ client side

        private static Socket _browseSocket;
        private static Thread _browseThread;
        private static float _nextQuery;

        public static bool IsBrowsing => _browseSocket != null;

        public static void StartBrowsing() {
            // Already browsing: no-op, and the current rows are kept.
            if (_browseSocket != null) return;
            Games.Clear();
            try {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) {
                    EnableBroadcast = true
                };
                // Beacons are sent to Port, so this socket only hears replies to its own queries.
                s.Bind(new IPEndPoint(IPAddress.Any, 0));       // ephemeral: this is also where replies land
                _browseSocket = s;
                _browseThread = new Thread(() => BrowseLoop(s)) { IsBackground = true, Name = "HP LAN browse" };
                _browseThread.Start();
                _nextQuery = 0f;        // query on the first Update
            }
            catch (Exception e) {
                Debug.LogWarning($"[HeadPoper] LAN discovery: browse socket failed: {e.Message}");
                _browseSocket = null;
            }
            // Fires even when the bind failed, so listeners can read IsBrowsing.
            Changed?.Invoke();
        }

        public static void StopBrowsing() {
            var s = _browseSocket;
            _browseSocket = null;
            CloseQuietly(s);
            _browseThread = null;
            if (Games.Count > 0) { Games.Clear(); Changed?.Invoke(); }
        }

        private static void BrowseLoop(Socket s) {
            var buf = new byte[4096];
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (ReferenceEquals(_browseSocket, s)) {
                try {
                    int n = s.ReceiveFrom(buf, ref any);
                    if (n <= 0) continue;
                    // The sender address comes from the datagram itself, never from the JSON.
                    Inbox.Enqueue((Encoding.UTF8.GetString(buf, 0, n), ((IPEndPoint)any).Address.ToString()));
                }
                catch (SocketException) {
                    if (!ReferenceEquals(_browseSocket, s)) break;
                }
                catch (ObjectDisposedException) { break; }
            }
        }

        private static void SendQueries(Socket s) {
            var query = Encoding.UTF8.GetBytes(Query);
            // Loopback first (two processes on one box), then every directed
            // broadcast of every up interface: 255.255.255.255 goes out one
            // adapter only, which on a multi-homed LAN hides the host.
            SendTo(s, query, IPAddress.Loopback);
            SendTo(s, query, IPAddress.Broadcast);
            foreach (var b in DirectedBroadcasts()) SendTo(s, query, b);
        }

        private static void SendTo(Socket s, byte[] data, IPAddress address) {
            try { s.SendTo(data, new IPEndPoint(address, Port)); } catch (Exception) { /* best-effort */ }
        }

        private static List<IPAddress> DirectedBroadcasts() {
            var result = new List<IPAddress>(4);
            try {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (ua.IPv4Mask == null) continue;
                        var ip = ua.Address.GetAddressBytes();
                        var mask = ua.IPv4Mask.GetAddressBytes();
                        if (mask.Length != 4) continue;
                        for (int i = 0; i < 4; i++) ip[i] = (byte)(ip[i] | ~mask[i]);
                        result.Add(new IPAddress(ip));
                    }
                }
            }
            catch (Exception) { /* enumeration unavailable: query broadcast + loopback alone */ }
            return result;
        }

        /// <summary>Main thread: announces, sends queries, takes in replies
        /// and ages out vanished games.</summary>
        public static void Update() {
            // Unscaled, so announce, query and expiry timers keep running while timeScale is 0.
            float now = Time.unscaledTime;

            if (_hostSocket != null && now >= _nextAnnounce) {
                _nextAnnounce = now + AnnounceInterval;
                RefreshInfo();
                // No beacon goes out while the info source returns null or throws.
                if (_cachedJson != null) {
                    var beacon = Encoding.UTF8.GetBytes(_cachedJson);
                    SendTo(_hostSocket, beacon, IPAddress.Broadcast);
                }
            }

            if (_browseSocket == null) return;

            if (now >= _nextQuery) {
                _nextQuery = now + QueryInterval;
                SendQueries(_browseSocket);
            }

            bool changed = false;
            while (Inbox.TryDequeue(out var item)) changed |= Accept(item.json, item.from, now);
            // Iterating backwards keeps RemoveAt from skipping the next row.
            for (int i = Games.Count - 1; i >= 0; i--)
                if (now - Games[i].LastSeen > Expiry) { Games.RemoveAt(i); changed = true; }
            if (changed) Changed?.Invoke();
        }

        private static bool Accept(string json, string from, float now) {
            LanGameInfo info;
            try { info = JsonUtility.FromJson<LanGameInfo>(json); }
            catch (Exception) { return false; }
            // The id is the key for deduplicating rows, so a reply without one is dropped.
            if (info == null || info.magic != Magic || string.IsNullOrEmpty(info.id)) return false;

            info.Address = from;
            info.LastSeen = now;
            for (int i = 0; i < Games.Count; i++) {
                if (Games[i].id != info.id) continue;
                // A host heard on loopback must keep "127.0.0.1" even when seen
                // again via a broadcast sender address.
                if (Games[i].Address == "127.0.0.1" && from != "127.0.0.1") info.Address = Games[i].Address;
                // Only these fields raise Changed. A refreshed LastSeen, or a new hostName,
                // version or port, still replaces the row, but silently.
                bool changed = Games[i].players != info.players || Games[i].phase != info.phase
                    || Games[i].Address != info.Address || Games[i].arenaId != info.arenaId
                    || Games[i].modeId != info.modeId || Games[i].maxPlayers != info.maxPlayers;
                Games[i] = info;
                return changed;
            }
            Games.Add(info);
            return true;
        }

        // --------------------------------------------------------- teardown

        private static void CloseQuietly(Socket s) {
            if (s == null) return;
            // Closing unblocks the worker's ReceiveFrom with an exception, which ends its loop.
            try { s.Close(); } catch (Exception) { }
        }

        public static void Shutdown() {
            StopAdvertising();
            StopBrowsing();
        }

        /// <summary>Resets static state at startup, also when domain reload
        /// is disabled.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            // Static state survives between play sessions when domain reload is off.
            // SubsystemRegistration runs before any scene loads.
            Shutdown();
            // Drops subscribers left over from an earlier play session.
            Changed = null;
            while (Inbox.TryDequeue(out _)) { }
        }
    }
}
