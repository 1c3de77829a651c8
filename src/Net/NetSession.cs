/*
 * Runs the multiplayer session on a Unity Netcode NetworkManager that is built entirely in code,
 * with two prefab handlers registered by hash instead of prefab assets. HostAsync and JoinAsync
 * move the status from Offline to Connecting to Online through an INetTransportProvider, and each
 * encodes a JSON JoinPayload as connection data. On the host, Approve checks version and capacity,
 * de-duplicates names and parks payloads in _pending until EnsurePlayerObject spawns the
 * NetPlayer. Update drives the clock, the connect timeout, client pings, the host tick and
 * ReconcileWorld, which loads or leaves the match world to follow the replicated phase. Every lost
 * connection ends in HandleLostConnection or Fail, and _leaving mutes callbacks raised by the
 * session's own shutdown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Net.Transports;
using HeadPoper.Progression;
using HeadPoper.UI;
using HeadPoper.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Multiplayer session lifecycle: one NetworkManager (host is listen-server), transport
    /// selection (LAN / Cloudflare relay), connection-approval
    /// version gate, lobby → match → back-to-lobby orchestration on the host, pings.
    /// </summary>
    public sealed class NetSession : MonoBehaviour
    {
        /// <summary>
        /// Upper clamp for the host's player count and the capacity Approve falls back to before a
        /// match state exists. FreeColor also uses it as the number of colour slots it scans, 0 to
        /// 7.
        /// </summary>
        public const int MaxPlayersCap = 8;
        /// <summary>
        /// HandleLostConnection compares a disconnect reason to this text with exact equality to
        /// title it KICKED, so the reason must carry exactly this string.
        /// </summary>
        public const string KickedReason = "You were kicked by the host.";

        /// <summary>
        /// Reflection handles to private NetworkObject hash fields. Either is null if the field is
        /// not found under that name: BuildManager then only logs, and BuildObject skips the write
        /// through its null-conditional call.
        /// </summary>
        static readonly System.Reflection.FieldInfo GlobalHashField =
            typeof(NetworkObject).GetField("GlobalObjectIdHash",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        static readonly System.Reflection.FieldInfo PrefabHashField =
            typeof(NetworkObject).GetField("PrefabGlobalObjectIdHash",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>Code-built network prefabs. Hashes must match on host and client — fixed constants.</summary>
        const uint MatchStateHash = 0x48504D53;
        /// <summary>
        /// Both constants serve as handler keys in BuildManager and are stamped into every object
        /// BuildObject makes. Host and client register the same values, which is what lets a spawn
        /// message find its handler.
        /// </summary>
        const uint PlayerHash = 0x48504E50;

        /// <summary>
        /// Seconds after _connectStarted that Update allows a client to stay unconnected before
        /// failing it.
        /// </summary>
        const float ConnectTimeout = 15f;

        NetworkManager _nm;
        AppServices _app;
        NetHost _host;
        INetTransportProvider _provider;
        LagSimTransport _lagSim;
        NetStatus _status;
        /// <summary>
        /// True once the host is online or a client has seen its own connect callback. It chooses
        /// between "after connecting" and "never connected" titles, for example DISCONNECTED versus
        /// CONNECTION REFUSED.
        /// </summary>
        bool _wasConnected;
        /// <summary>
        /// Set around the session's own Shutdown so the disconnect, client-stopped and
        /// transport-failure callbacks it provokes return early instead of reporting a second loss.
        /// </summary>
        bool _leaving;
        float _connectStarted;
        string _target;

        /// <summary>
        /// Host-side approved payloads keyed by client id. An entry lives from Approve until
        /// EnsurePlayerObject consumes it or the client disconnects, and entries count toward
        /// capacity and name uniqueness.
        /// </summary>
        readonly Dictionary<ulong, JoinPayload> _pending = new Dictionary<ulong, JoinPayload>();
        /// <summary>
        /// Match id last reported by ReportWorldReady; -1 means none, so the next report is sent.
        /// </summary>
        int _worldReadySentFor = -1;
        string _lanId;
        float _nextPing;
        float _nextLinkLog;
        float _fpsAccum;
        int _fpsFrames;

        public static NetSession Current { get; private set; }

        public event Action StatusChanged;
        public event Action<string, string> Disconnected;

        public NetworkManager Manager => _nm;
        public NetStatus Status => _status;
        /// <summary>
        /// Requires Online as well as IsServer, so this is false while hosting is still Connecting.
        /// </summary>
        public bool IsHost => _nm != null && _nm.IsServer && _status == NetStatus.Online;
        public bool IsOnline => _status == NetStatus.Online;
        public NetHost Host => _host;
        public NetMatchState Match => NetMatchState.Current;
        public INetTransportProvider Provider => _provider;
        /// <summary>
        /// Null until the match state object exists.
        /// </summary>
        public string JoinCode => Match != null ? Match.JoinCode.Value.ToString() : null;
        public string Target => _target;

        /// <summary>Title of the last join failure.</summary>
        public string LastErrorTitle { get; private set; } = "CONNECTION FAILED";
        public string LastDisconnectTitle { get; private set; }
        public string LastDisconnectMessage { get; private set; }

        /// <summary>
        /// Maps a relay error to a dialog title. inSession separates a loss after connecting from a
        /// failed join: RoomNotFound gives "GAME ENDED" in session and "GAME NOT FOUND" otherwise.
        /// </summary>
        public static string RelayTitle(RelayError error, bool inSession)
        {
            switch (error)
            {
                case RelayError.RoomNotFound: return inSession ? "GAME ENDED" : "GAME NOT FOUND";
                case RelayError.RoomFull: return "GAME FULL";
                case RelayError.VersionMismatch: return "VERSION MISMATCH";
                case RelayError.RelayUnreachable: return "CAN'T REACH THE RELAY";
                case RelayError.HostLeft: return "HOST LEFT";
                case RelayError.Kicked: return "KICKED";
                case RelayError.Expired: return "GAME EXPIRED";
                case RelayError.Timeout: return "CONNECTION LOST";
                case RelayError.ConnectionLost: return "CONNECTION LOST";
                default: return inSession ? "DISCONNECTED" : "CONNECTION FAILED";
            }
        }

        // Développement : simulation de la qualité réseau.
        public int SimLagMs { get; set; }
        /// <summary>
        /// ConfigureTransport reads these only when hosting or joining; any positive value wraps
        /// the real transport in LagSimTransport. Changes during a session take effect at the next
        /// connection.
        /// </summary>
        public int SimJitterMs { get; set; }
        public float SimLossPercent { get; set; }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        internal static NetSession Create(AppServices app)
        {
            // The root object survives scene loads, and its child "Transports" becomes
            // NetTransports.Root, where ConfigureTransport adds the lag simulator. Current is
            // published only after the manager is fully built.
            var go = new GameObject("Network");
            DontDestroyOnLoad(go);
            var holder = new GameObject("Transports");
            holder.transform.SetParent(go.transform, false);
            NetTransports.Root = holder.transform;
            var s = go.AddComponent<NetSession>();
            s._app = app;
            s.BuildManager(go);
            Current = s;
            return s;
        }

        void BuildManager(GameObject go)
        {
            _nm = go.AddComponent<NetworkManager>();
            // Scene management is off and PlayerPrefab is null, so every networked object comes
            // from the code prefab handlers and players are spawned by hand in EnsurePlayerObject.
            // ConnectionApproval routes each join, the host's own included, through Approve.
            _nm.NetworkConfig = new NetworkConfig
            {
                EnableSceneManagement = false,
                ConnectionApproval = true,
                TickRate = 30,
                ClientConnectionBufferTimeout = 10,
                ForceSamePrefabs = true,
                SpawnTimeout = 5f,
                EnableTimeResync = false,
                PlayerPrefab = null,
            };
            _nm.LogLevel = LogLevel.Normal;

            // Only logs; construction continues and objects are built without the fixed hashes.
            if (GlobalHashField == null)
                Debug.LogError("[HeadPoper] NetworkObject.GlobalObjectIdHash not found: network prefabs cannot be registered.");

            // Lets a client build the match state and player objects from code when the host
            // spawns them, looked up by the fixed hashes.
            _nm.PrefabHandler.AddHandler(MatchStateHash, new CodePrefab(MatchStateHash, "NetMatchState",
                go2 => go2.AddComponent<NetMatchState>()));
            _nm.PrefabHandler.AddHandler(PlayerHash, new CodePrefab(PlayerHash, "NetPlayer",
                go2 => go2.AddComponent<NetPlayer>()));

            // The approval callback decides joins synchronously; the other callbacks feed the
            // disconnect handling further down.
            _nm.ConnectionApprovalCallback = Approve;
            _nm.OnClientConnectedCallback += OnClientConnected;
            _nm.OnClientDisconnectCallback += OnClientDisconnected;
            _nm.OnServerStarted += OnServerStarted;
            _nm.OnClientStopped += OnClientStopped;
            _nm.OnTransportFailure += OnTransportFailure;
        }

        /// <summary>
        /// Prefab handler that builds a fresh object for every spawn request and ignores owner,
        /// position and rotation. Destroy removes the whole GameObject.
        /// </summary>
        sealed class CodePrefab : INetworkPrefabInstanceHandler
        {
            readonly uint _hash;
            readonly string _name;
            readonly Action<GameObject> _add;
            public CodePrefab(uint hash, string name, Action<GameObject> add) { _hash = hash; _name = name; _add = add; }
            public NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
                => BuildObject(_hash, _name, _add);
            public void Destroy(NetworkObject networkObject)
            {
                if (networkObject != null) UnityEngine.Object.Destroy(networkObject.gameObject);
            }
        }

        /// <summary>
        /// Shared by host spawning and the client handler, so both sides get the same component
        /// set. Transform and parent sync are off because these objects carry replicated state
        /// only.
        /// </summary>
        static NetworkObject BuildObject(uint hash, string name, Action<GameObject> addBehaviours)
        {
            var go = new GameObject(name);
            DontDestroyOnLoad(go);
            var no = go.AddComponent<NetworkObject>();
            GlobalHashField?.SetValue(no, hash);
            PrefabHashField?.SetValue(no, hash);
            no.SynchronizeTransform = false;
            no.AutoObjectParentSync = false;
            // Behaviours are added after the NetworkObject exists and its hashes are set.
            addBehaviours(go);
            return no;
        }

        void OnDestroy()
        {
            // Stops LAN discovery and clears Current only if it still points at this instance.
            LanDiscovery.Shutdown();
            if (Current == this) Current = null;
        }

        void OnApplicationQuit()
        {
            LanDiscovery.Shutdown();
            // Passing false keeps the outgoing message queue, so pending messages can still be
            // flushed on quit.
            if (_nm != null && (_nm.IsListening || _nm.IsClient))
                _nm.Shutdown(false);
        }

        // ------------------------------------------------------------------
        // Host / join
        // ------------------------------------------------------------------

        /// <summary>Starts hosting. Returns null on success or the error message.</summary>
        public async Task<string> HostAsync(INetTransportProvider provider, LobbySettings settings)
        {
            // Both early returns happen before any state changes; from here on every failure path
            // must call ResetOffline.
            if (_status != NetStatus.Offline) return "Already in a session.";
            if (provider == null) return "No transport selected.";
            settings = settings ?? new LobbySettings();
            _provider = provider;
            _target = null;
            SetStatus(NetStatus.Connecting);

            HostResult res;
            try
            {
                if (provider.Transport != null) _nm.NetworkConfig.NetworkTransport = provider.Transport;
                res = await provider.HostAsync(new HostOptions
                {
                    MaxPlayers = Mathf.Clamp(settings.MaxPlayers, 2, MaxPlayersCap),
                    Port = LanTransportProvider.DefaultPort,
                    HostName = PlayerName,
                    GameVersion = Application.version,
                    ModeId = settings.ModeId,
                    ArenaId = settings.ArenaId
                });
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                res = HostResult.Fail(ex.Message);
            }

            // If Leave ran during the await, status is already Offline, so this returns without
            // touching state again.
            if (_status != NetStatus.Connecting) return "Cancelled.";
            if (res == null || !res.Success)
            {
                ResetOffline();
                return (res != null ? res.Error : null) ?? "Could not host.";
            }

            // Runs after the provider's host step and replaces the transport assigned earlier,
            // possibly with the lag-sim wrapper.
            ConfigureTransport(provider);
            // The host's own connection also passes through Approve, so this payload names the
            // host's player.
            _nm.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(LocalPayload()));
            NetClock.BecomeHost();

            // An already-listening manager counts as started and StartHost is skipped.
            bool started = _nm.IsListening ? true : _nm.StartHost();
            if (!started)
            {
                ResetOffline();
                return provider.Name == "LAN"
                    ? "Could not open UDP port " + LanTransportProvider.DefaultPort + ". Is another game already hosting on this computer?"
                    : "Could not start hosting.";
            }

            // NetHost must exist before SpawnMatchState, which calls _host.ApplySettings.
            _host = new NetHost(this);
            _host.LagCompensation = !NetCli.NoLagComp;
            SpawnMatchState(settings, res.JoinCode, provider.Name);
            // The host counts as connected at once, since no client connect callback will mark it.
            _wasConnected = true;
            SetStatus(NetStatus.Online);
            if (provider is LanTransportProvider) StartLanAdvertising();
            NetLog.Test("hosting transport=" + provider.Name + " code=" + res.JoinCode + " version=" + Application.version);
            return null;
        }

        /// <summary>Connects as a client. Returns null on success or the error message.</summary>
        public async Task<string> JoinAsync(INetTransportProvider provider, string codeOrAddress)
        {
            // Reset first so a failed join never shows a stale title; only a thrown join error
            // changes it below.
            LastErrorTitle = "CONNECTION FAILED";
            if (_status != NetStatus.Offline) return "Already in a session.";
            if (provider == null) return "No transport selected.";
            _provider = provider;
            _target = codeOrAddress;
            SetStatus(NetStatus.Connecting);
            // Also reset after the provider step; Update checks the timeout only once the manager
            // is a client, so it effectively counts from that later value.
            _connectStarted = Time.unscaledTime;

            try
            {
                if (provider.Transport != null) _nm.NetworkConfig.NetworkTransport = provider.Transport;
                await provider.JoinAsync(codeOrAddress);
            }
            catch (Exception ex)
            {
                if (_status != NetStatus.Connecting) return "Cancelled.";
                ResetOffline();
                // A RelayException maps to its specific title; any other exception keeps the
                // generic one.
                var re = ex as RelayException;
                LastErrorTitle = re != null ? RelayTitle(re.Error, false) : "CONNECTION FAILED";
                NetLog.Test("join-error title=" + LastErrorTitle + " msg=" + ex.Message);
                return ex.Message;
            }

            if (_status != NetStatus.Connecting) return "Cancelled.";

            ConfigureTransport(provider);
            _nm.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(LocalPayload()));
            // A playable estimate of the host's clock arrives with the first ping round-trip;
            // client actions are gated on NetClock.Synced meanwhile.
            NetClock.Reset();
            // Stays false until OnClientConnected sees the local id.
            _wasConnected = false;
            _connectStarted = Time.unscaledTime;

            bool started = _nm.IsClient ? true : _nm.StartClient();
            if (!started)
            {
                ResetOffline();
                return "Could not start the connection.";
            }
            NetLog.Test("joining transport=" + provider.Name + " target=" + codeOrAddress);
            return null;
        }

        /// <summary>
        /// Ignored when Offline. Callbacks fired during Shutdown are muted by _leaving, and the
        /// player is then routed to the multiplayer menu.
        /// </summary>
        public void Leave()
        {
            if (_status == NetStatus.Offline) return;
            NetLog.Test("leave host=" + IsHost);
            _leaving = true;
            Shutdown();
            _leaving = false;
            ReturnToMenuIfInWorld(MenuRoute.Multiplayer);
        }

        /// <summary>
        /// With SimLagMs 100, a LagSimTransport is added once under Root, reused by later sessions,
        /// given the real transport as its inner one, and installed instead of it. With all values
        /// zero, the real transport is used and any existing simulator is left idle.
        /// </summary>
        void ConfigureTransport(INetTransportProvider provider)
        {
            var t = provider.Transport;
            if (SimLagMs > 0 || SimJitterMs > 0 || SimLossPercent > 0f)
            {
                if (_lagSim == null) _lagSim = NetTransports.Root.gameObject.AddComponent<LagSimTransport>();
                _lagSim.Configure(t, SimLagMs, SimJitterMs, SimLossPercent);
                t = _lagSim;
                NetLog.Test("lag-sim rtt+" + SimLagMs + "ms jitter=" + SimJitterMs + "ms loss=" + SimLossPercent + "%");
            }
            _nm.NetworkConfig.NetworkTransport = t;
        }

        /// <summary>
        /// Order: stop LAN advertising, dispose NetHost, shut the manager down if it holds any
        /// role, then reset to Offline, which raises StatusChanged last.
        /// </summary>
        void Shutdown()
        {
            LanDiscovery.StopAdvertising();
            _host?.Dispose();
            _host = null;
            if (_nm != null && (_nm.IsListening || _nm.IsClient || _nm.IsServer))
                _nm.Shutdown(false);
            ResetOffline();
        }

        /// <summary>
        /// Clears host approval state, the world-ready marker and clock sync so the next session
        /// starts clean.
        /// </summary>
        void ResetOffline()
        {
            _pending.Clear();
            _worldReadySentFor = -1;
            _wasConnected = false;
            NetClock.Reset();
            SetStatus(NetStatus.Offline);
        }

        void SetStatus(NetStatus status)
        {
            // Events fire only on a real change, so repeated resets to Offline raise nothing.
            if (_status == status) return;
            _status = status;
            StatusChanged?.Invoke();
            NetEvents.RaiseLobbyChanged();
        }

        // ------------------------------------------------------------------
        // Approval + connection callbacks
        // ------------------------------------------------------------------

        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // No automatic player object, since EnsurePlayerObject spawns it. Pending false means
            // the decision is made before this method returns.
            response.CreatePlayerObject = false;
            response.Pending = false;

            JoinPayload payload = null;
            // An empty payload or one that fails to parse leaves payload null and is refused.
            try
            {
                if (request.Payload != null && request.Payload.Length > 0)
                    payload = JsonUtility.FromJson<JoinPayload>(Encoding.UTF8.GetString(request.Payload));
            }
            catch (Exception) { payload = null; }

            if (payload == null)
            {
                Refuse(response, "The host could not read your connection request.");
                return;
            }
            // Exact string comparison, and a client may send NetCli.VersionOverride instead of its
            // real version.
            if (payload.version != Application.version)
            {
                Refuse(response, "Version mismatch: the host runs v" + Application.version + ", you have v" + payload.version + ". Update so you both run the same version.");
                NetLog.Test("refused version client=" + request.ClientNetworkId + " theirs=" + payload.version);
                return;
            }
            bool isHostSelf = request.ClientNetworkId == NetworkManager.ServerClientId;
            int cap = Match != null ? Match.MaxPlayers.Value : MaxPlayersCap;
            // The host's own connection skips this check. Connected plus pending are counted: with
            // cap 4, three connected and one pending gives 4 >= 4, so the join is refused.
            if (!isHostSelf && _nm.ConnectedClientsIds.Count + _pending.Count >= cap)
            {
                Refuse(response, "The lobby is full (" + cap + " players).");
                return;
            }

            // The name is sanitised, then made unique against current players and other pending
            // joiners before being stored.
            payload.name = UniqueName(SanitizeName(payload.name));
            _pending[request.ClientNetworkId] = payload;
            response.Approved = true;
        }

        static void Refuse(NetworkManager.ConnectionApprovalResponse response, string reason)
        {
            // HandleLostConnection on the client matches the start of these reason texts to choose
            // its title.
            response.Approved = false;
            response.Reason = reason;
        }

        void OnServerStarted() { }

        void SpawnMatchState(LobbySettings settings, string joinCode, string transportName)
        {
            // The object is spawned first, and its replicated values are written afterwards.
            var no = BuildObject(MatchStateHash, "NetMatchState", go => go.AddComponent<NetMatchState>());
            no.Spawn();
            var state = no.GetComponent<NetMatchState>();
            // Truncate counts characters to stay under each fixed string's capacity.
            state.JoinCode.Value = new FixedString64Bytes(Truncate(joinCode, 60));
            state.TransportName.Value = new FixedString32Bytes(Truncate(transportName, 28));
            state.HostVersion.Value = new FixedString32Bytes(Truncate(Application.version, 28));
            var arenaId = settings.ArenaId;
            // Falls back to "yard" when the id is empty, _app is null, or the arena registry does
            // not know the id.
            if (string.IsNullOrEmpty(arenaId) || _app == null || !_app.Arenas.TryGet(arenaId, out _))
                arenaId = "yard";
            _host.ApplySettings(settings.ModeId, arenaId, settings.MaxPlayers, settings.ScoreLimit, settings.TimeLimitSeconds);

            // Players whose connect callback ran before the match state existed (race guard).
            foreach (var id in _nm.ConnectedClientsIds)
                EnsurePlayerObject(id);
        }

        void OnClientConnected(ulong clientId)
        {
            // The server spawns a player only if the match state exists; earlier connections are
            // covered by the loop in SpawnMatchState.
            if (_nm.IsServer)
            {
                if (Match != null) EnsurePlayerObject(clientId);
                if (clientId != NetworkManager.ServerClientId) NetLog.Test("client-connected id=" + clientId);
                return;
            }
            // A client reacts only to its own id, which is the one point where its status becomes
            // Online.
            if (clientId != _nm.LocalClientId) return;
            _wasConnected = true;
            SetStatus(NetStatus.Online);
            // For the relay provider the log carries its path and RTC setup time; other providers
            // log "Lan".
            string path = _provider is CloudflareRelayProvider cf
                ? cf.Path + " setupMs=" + cf.RelayTransport.RtcSetupMs : "Lan";
            NetLog.Test("connected local=" + clientId + " transport=" + (_provider != null ? _provider.Name : "?") + " path=" + path);
        }

        void EnsurePlayerObject(ulong clientId)
        {
            // Idempotent: a client that already has a NetPlayer is skipped, so the callback and
            // SpawnMatchState's loop cannot double-spawn.
            if (NetPlayer.Find(clientId) != null) return;

            JoinPayload info;
            // Falls back to "Player <id>" with the host's version, for example "Player 3" for
            // client 3. The pending entry is removed either way.
            if (!_pending.TryGetValue(clientId, out info))
                info = new JoinPayload { name = "Player " + clientId, version = Application.version };
            _pending.Remove(clientId);

            var no = BuildObject(PlayerHash, "NetPlayer", go => go.AddComponent<NetPlayer>());
            var player = no.GetComponent<NetPlayer>();
            player.JoinInfo = info;
            no.SpawnAsPlayerObject(clientId, destroyWithScene: true);
            // The name is cut to 24 characters and then to 28 UTF-8 bytes. Twenty-four two-byte
            // characters (48 bytes) shrink to 14.
            player.DisplayName.Value = new FixedString32Bytes(TruncateUtf8(Truncate(info.name, 24), 28));
            // Cosmetics are sent as "title|finishes", with null parts treated as empty, capped at
            // 500 characters.
            player.Cosmetics.Value = new FixedString512Bytes(Truncate((info.title ?? string.Empty) + "|" + (info.finishes ?? string.Empty), 500));
            player.ColorIndex.Value = FreeColor();
            // Only the host's own player starts Ready.
            player.Ready.Value = clientId == NetworkManager.ServerClientId;
        }

        /// <summary>
        /// Returns the lowest index from 0 to 7 not held by a player with a non-empty display name.
        /// When all are taken it returns 0, so colours can repeat.
        /// </summary>
        byte FreeColor()
        {
            for (byte c = 0; c < MaxPlayersCap; c++)
            {
                bool used = false;
                foreach (var p in NetPlayer.All) used |= p.ColorIndex.Value == c && p.DisplayName.Value.Length > 0;
                if (!used) return c;
            }
            return 0;
        }

        void OnClientDisconnected(ulong clientId)
        {
            // The server drops any pending payload, ignores its own id, tells NetHost which player
            // left and refreshes the lobby.
            if (_nm.IsServer)
            {
                _pending.Remove(clientId);
                if (clientId == NetworkManager.ServerClientId) return;
                var p = NetPlayer.Find(clientId);
                if (p != null) _host?.OnPlayerLeft(p);
                NetLog.Test("client-left id=" + clientId);
                NetEvents.RaiseLobbyChanged();
                return;
            }
            // A client handles only its own id or the server's; other peers leaving are not a lost
            // connection.
            if (clientId != _nm.LocalClientId && clientId != NetworkManager.ServerClientId) return;
            HandleLostConnection();
        }

        void OnClientStopped(bool wasHost)
        {
            // A stopping host is ignored here; host-side loss arrives through a transport failure
            // or Leave.
            if (wasHost || _leaving || _status == NetStatus.Offline) return;
            HandleLostConnection();
        }

        void OnTransportFailure()
        {
            if (_leaving || _status == NetStatus.Offline) return;
            Debug.LogWarning("[HeadPoper] Network transport failure.");
            // The host closes the lobby, appending the relay error message when the relay provider
            // recorded one. A client goes through HandleLostConnection.
            if (IsHost)
            {
                var cf = _provider as CloudflareRelayProvider;
                string detail = cf != null && cf.LastError != RelayError.None ? " " + cf.LastErrorMessage : string.Empty;
                Fail("CONNECTION LOST", "The network connection failed and the lobby was closed." + detail);
            }
            else HandleLostConnection();
        }

        void HandleLostConnection()
        {
            // Precedence: host-shutdown text gives HOST LEFT; otherwise a relay error with no
            // reason; otherwise the reason text; otherwise "was connected" gives HOST LEFT;
            // otherwise CONNECTION FAILED.
            if (_leaving || _status == NetStatus.Offline) return;
            string reason = _nm != null ? _nm.DisconnectReason : null;
            // Case-insensitive substring test on the manager's disconnect reason.
            bool hostShutDown = reason != null && reason.IndexOf("host shutting down", StringComparison.OrdinalIgnoreCase) >= 0;
            // NGO's raw close tags are noise, not explanations — always replace them with our messages.
            if (!string.IsNullOrEmpty(reason) && (hostShutDown || reason.StartsWith("[Disconnect Event]", StringComparison.Ordinal)))
                reason = null;

            string title; string message;
            var cf = _provider as CloudflareRelayProvider;
            var relayError = cf != null ? cf.LastError : RelayError.None;
            if (hostShutDown)
            {
                title = "HOST LEFT";
                message = "The host closed the lobby.";
            }
            else if (string.IsNullOrEmpty(reason) && relayError != RelayError.None)
            {
                // Uses _wasConnected so RoomNotFound after connecting reads "GAME ENDED".
                title = RelayTitle(relayError, _wasConnected);
                message = relayError == RelayError.Kicked ? KickedReason
                    : relayError == RelayError.HostLeft ? "The host closed the lobby."
                    : cf.LastErrorMessage ?? RelayException.DefaultMessage(relayError, null);
            }
            else if (!string.IsNullOrEmpty(reason))
            {
                // Prefixes match Refuse texts in Approve: "The lobby is full (4 players)." gives
                // GAME FULL with that text as the message. Unmatched reasons give DISCONNECTED or
                // CONNECTION REFUSED.
                bool kicked = reason == KickedReason;
                bool versionMismatch = reason.StartsWith("Version mismatch", StringComparison.Ordinal);
                bool lobbyFull = reason.StartsWith("The lobby is full", StringComparison.Ordinal);
                title = kicked ? "KICKED"
                    : versionMismatch ? "VERSION MISMATCH"
                    : lobbyFull ? "GAME FULL"
                    : _wasConnected ? "DISCONNECTED" : "CONNECTION REFUSED";
                message = reason;
            }
            else if (_wasConnected)
            {
                title = "HOST LEFT";
                message = "The host left the game or the connection was lost.";
            }
            else
            {
                title = "CONNECTION FAILED";
                // The relay wording upper-cases the target, so code "abcd" shows as "ABCD"; other
                // providers show the address as typed.
                message = _provider is CloudflareRelayProvider
                    ? "Could not reach the host of game " + (_target ?? "?").ToUpperInvariant() + ". Ask the host to check their connection, or create a new game."
                    : "Could not connect to " + (_target ?? "the host") + ". Check the address and that the host is still in the lobby.";
            }
            Fail(title, message);
        }

        void Fail(string title, string message)
        {
            // Title and message are kept for later reads. Shutdown runs under _leaving so it
            // cannot re-enter this path, and listeners and the dialog run last, once the session
            // is offline.
            NetLog.Test("disconnected title=" + title + " msg=" + message);
            LastDisconnectTitle = title;
            LastDisconnectMessage = message;
            _leaving = true;
            Shutdown();
            _leaving = false;
            ReturnToMenuIfInWorld(MenuRoute.Multiplayer);
            Disconnected?.Invoke(title, message);
            NetMessageDialog.Show(title, message);
        }

        // ------------------------------------------------------------------
        // Tick
        // ------------------------------------------------------------------

        void Update()
        {
            // Discovery and the clock tick every frame, even offline.
            LanDiscovery.Update();
            NetClock.Tick(Time.unscaledDeltaTime);

            // Only a client that has not connected times out: started at 100 s, it fails at any
            // frame after 115 s.
            if (_status == NetStatus.Connecting && _nm.IsClient && !_wasConnected && Time.unscaledTime - _connectStarted > ConnectTimeout)
            {
                Fail("CONNECTION FAILED", "Timed out connecting to " + (_target ?? "the host") + ".");
                return;
            }

            // When Offline, an online match world left behind is closed; nothing below runs unless
            // Online.
            if (_status == NetStatus.Offline) LeaveOrphanWorld();
            if (_status != NetStatus.Online) return;

            if (!_nm.IsServer && NetPlayer.Local != null && Time.unscaledTime >= _nextPing)
            {
                // Échantillonnage dense tant que l'horloge n'est pas synchronisée.
                _nextPing = Time.unscaledTime + (NetClock.Synced ? 0.5f : 0.1f);
                // RTT is sent in milliseconds, clamped to 0..9999 and cast to ushort: 0.0423 s
                // becomes 42.
                NetPlayer.Local.SendPing(NetClock.LocalNow, (ushort)Mathf.Clamp(NetClock.SmoothedRtt * 1000f, 0f, 9999f));
            }

            // The host tick runs before reconciliation in the same frame.
            _host?.Tick();
            ReconcileWorld();

            _fpsAccum += Time.unscaledDeltaTime;
            _fpsFrames++;
            if (!_nm.IsServer && Time.unscaledTime >= _nextLinkLog)
            {
                _nextLinkLog = Time.unscaledTime + 5f;
                string path = _provider is CloudflareRelayProvider cf
                    ? cf.Path.ToString()
                    : "Lan";
                NetLog.Test("link-local path=" + path +
                    " rtt=" + Mathf.RoundToInt(NetClock.SmoothedRtt * 1000f) +
                    " fps=" + Mathf.RoundToInt(_fpsFrames / Mathf.Max(0.001f, _fpsAccum)));
                _fpsAccum = 0f;
                _fpsFrames = 0;
            }
        }

        /// <summary>Keeps each peer's world aligned with the replicated phase (lobby ⇄ match).</summary>
        void ReconcileWorld()
        {
            // Skipped while a transition is running or before the match state exists, so at most
            // one scene change is started per pass.
            var ms = Match;
            if (ms == null || GameFlow.IsTransitioning) return;

            bool netMatch = ms.CurrentPhase != NetPhase.Lobby;
            int netMatchId = ms.MatchId.Value;
            var current = GameFlow.CurrentSession?.Payload as NetMatchPayload;
            // True only while a world exists and the flow is InGame or Results.
            bool inNetWorld = GameFlow.World != null && (GameFlow.State == FlowState.InGame || GameFlow.State == FlowState.Results);

            // Host triggered a rematch (or started a new round) while we are still on the
            // Results screen of the previous one → land in the lobby, match the server's phase from there.
            if (netMatch && ms.CurrentPhase == NetPhase.Match && inNetWorld && current != null && current.MatchId != netMatchId)
            {
                // After this transition the next pass finds no current world and starts the new
                // match through the branch below.
                FrontEnd.RouteNextMenu(MenuRoute.Lobby);
                GameFlow.ReturnToMenu();
                return;
            }

            if (netMatch && ms.CurrentPhase == NetPhase.Match && (!inNetWorld || current == null))
            {
                // A client can reconcile before its clock is synced → wait for it rather
                // than entering the match with a fabricated start time.
                if (!NetClock.Synced) return;
                // The world-ready marker is cleared only if the session actually started, so the
                // next ReportWorldReady is sent. Phases other than Lobby and Match fall through
                // all branches.
                if (GameFlow.StartSession(new SessionRequest(ms.Mode, ms.Arena, MatchLoadout(), new NetMatchPayload(netMatchId))))
                {
                    _worldReadySentFor = -1;
                    NetLog.Test("load-world match=" + netMatchId + " arena=" + ms.Arena);
                }
                return;
            }
            // Back in the lobby phase while still in a networked world, the peer returns to the
            // lobby menu.
            if (!netMatch && inNetWorld && current != null)
            {
                FrontEnd.RouteNextMenu(MenuRoute.Lobby);
                GameFlow.ReturnToMenu();
            }
        }

        /// <summary>Client tells the host the match world is spawned and controllable.</summary>
        internal void ReportWorldReady(int matchId)
        {
            // Sent at most once per match id. With no local player nothing is recorded, so a later
            // call retries.
            if (_worldReadySentFor == matchId || NetPlayer.Local == null) return;
            _worldReadySentFor = matchId;
            NetPlayer.Local.SendWorldReady(matchId);
        }

        /// <summary>
        /// Only refreshes lobby listeners.
        /// </summary>
        internal void OnMatchStateSpawned(NetMatchState state) => NetEvents.RaiseLobbyChanged();

        // An online match world must not outlive its session (transports gone, match state gone).
        void LeaveOrphanWorld()
        {
            // Only networked sessions, marked by a NetMatchPayload, are closed; offline worlds are
            // left alone.
            if (GameFlow.IsTransitioning || GameFlow.World == null || !(GameFlow.CurrentSession?.Payload is NetMatchPayload)) return;
            NetLog.Test("orphan-world return-to-menu");
            FrontEnd.RouteNextMenu(MenuRoute.Multiplayer);
            GameFlow.ReturnToMenu();
        }

        void ReturnToMenuIfInWorld(MenuRoute route)
        {
            // The route is set first so ReturnToMenu lands on it. At the main menu the route is
            // shown directly; in any other state it only waits for the next menu.
            FrontEnd.RouteNextMenu(route);
            if (GameFlow.World != null && GameFlow.CurrentSession?.Payload is NetMatchPayload)
                GameFlow.ReturnToMenu();
            else if (GameFlow.State == FlowState.MainMenu)
                FrontEnd.Current?.ShowRoute(route);
        }

        void StartLanAdvertising()
        {
            // A fresh 12-character id for each hosting, built from a new GUID without separators.
            _lanId = Guid.NewGuid().ToString("N").Substring(0, 12);
            LanDiscovery.StartAdvertising(() =>
            {
                var ms = Match;
                // The info is rebuilt on each request; null means nothing is advertised until the
                // match state exists and this peer is host.
                if (ms == null || !IsHost) return null;
                return new LanGameInfo
                {
                    id = _lanId,
                    hostName = PlayerName,
                    version = Application.version,
                    modeId = ms.Mode,
                    arenaId = ms.Arena,
                    players = NetPlayer.All.Count,
                    maxPlayers = ms.MaxPlayers.Value,
                    port = NetTransports.Lan != null ? NetTransports.Lan.HostPort : LanTransportProvider.DefaultPort,
                    phase = ms.CurrentPhase == NetPhase.Lobby ? "lobby" : "match",
                };
            });
        }

        // ------------------------------------------------------------------
        // Players / payloads
        // ------------------------------------------------------------------

        const string NameKey = "hp.mp.name";

        public static string PlayerName
        {
            get
            {
                // Precedence: command-line override, then the saved preference, then a generated
                // default, which is stored. Every path is sanitised.
                if (!string.IsNullOrEmpty(NetCli.NameOverride)) return SanitizeName(NetCli.NameOverride);
                string n = PlayerPrefs.GetString(NameKey, string.Empty);
                if (string.IsNullOrWhiteSpace(n))
                {
                    n = DefaultName();
                    PlayerPrefs.SetString(NameKey, n);
                }
                return SanitizeName(n);
            }
            set
            {
                PlayerPrefs.SetString(NameKey, SanitizeName(value));
                PlayerPrefs.Save();
            }
        }

        static string DefaultName()
        {
            string os = Environment.UserName;
            // The OS user name is capitalised when it has at least two characters. Otherwise the
            // name is "Player" plus Random.Range(100, 999), an integer from 100 to 998.
            if (!string.IsNullOrWhiteSpace(os) && os.Length >= 2) return SanitizeName(char.ToUpperInvariant(os[0]) + os.Substring(1));
            return "Player" + UnityEngine.Random.Range(100, 999);
        }

        public static string SanitizeName(string name)
        {
            // Keeps only letters, digits, space, underscore, hyphen and dot, stops at 20 kept
            // characters and trims again: "  <Bob!>  " becomes "Bob". An empty result becomes
            // "Player".
            if (string.IsNullOrWhiteSpace(name)) return "Player";
            var sb = new StringBuilder(name.Length);
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.') sb.Append(c);
                if (sb.Length >= 20) break;
            }
            string result = sb.ToString().Trim();
            return result.Length > 0 ? result : "Player";
        }

        string UniqueName(string name)
        {
            // Tries the name, then "name 2" up to "name 19", with the base cut to 17 characters: a
            // taken "Bob" gives "Bob 2". "name 19" is returned without a final check.
            string candidate = name;
            for (int i = 2; i < 20; i++)
            {
                bool taken = false;
                foreach (var p in NetPlayer.All) taken |= p.Name == candidate;
                foreach (var kv in _pending) taken |= kv.Value.name == candidate;
                if (!taken) return candidate;
                candidate = Truncate(name, 17) + " " + i;
            }
            return candidate;
        }

        static JoinPayload LocalPayload()
        {
            // The version may come from NetCli.VersionOverride. Finishes are encoded as
            // "key=value;key=value", skipping entries with an empty key or value.
            var p = new JoinPayload { name = PlayerName, version = NetCli.VersionOverride ?? Application.version };
            var prof = ProgressionService.Current != null ? ProgressionService.Current.Profile : null;
            if (prof != null && prof.cosmetics != null)
            {
                p.title = prof.cosmetics.title;
                var sb = new StringBuilder();
                if (prof.cosmetics.finishes != null)
                    foreach (var kv in prof.cosmetics.finishes)
                        if (!string.IsNullOrEmpty(kv.key) && !string.IsNullOrEmpty(kv.value))
                        {
                            if (sb.Length > 0) sb.Append(';');
                            sb.Append(kv.key).Append('=').Append(kv.value);
                        }
                p.finishes = sb.ToString();
            }
            return p;
        }

        static IReadOnlyList<string> MatchLoadout()
        {
            // Primary, then secondary, with a command-line weapon inserted in front. Null is
            // returned when there is no progression service or the list is empty.
            var prog = ProgressionService.Current;
            if (prog == null) return null;
            var ids = new List<string>(2);
            string primary = prog.GetLoadoutWeapon(WeaponSlot.Primary);
            string secondary = prog.GetLoadoutWeapon(WeaponSlot.Secondary);
            if (!string.IsNullOrEmpty(primary)) ids.Add(primary);
            if (!string.IsNullOrEmpty(secondary)) ids.Add(secondary);
            if (!string.IsNullOrEmpty(NetCli.WeaponOverride)) ids.Insert(0, NetCli.WeaponOverride);
            return ids.Count > 0 ? ids : null;
        }

        /// <summary>
        /// Null or empty gives an empty string; otherwise the first max characters.
        /// </summary>
        static string Truncate(string s, int max) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length > max ? s.Substring(0, max) : s);

        static string TruncateUtf8(string s, int maxBytes)
        {
            // Drops the last character, both halves of a surrogate pair together, until the UTF-8
            // size fits: "héllo" is 6 bytes, so with maxBytes 5 it becomes "héll".
            while (s.Length > 0 && Encoding.UTF8.GetByteCount(s) > maxBytes)
            {
                int cut = s.Length - 1;
                if (cut > 0 && char.IsLowSurrogate(s[cut])) cut--;
                s = s.Substring(0, cut);
            }
            return s;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs at subsystem registration so a stale Current does not carry over into a new
            // play session when domain reload is skipped.
            Current = null;
        }
    }
}
