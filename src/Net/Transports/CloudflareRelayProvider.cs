using System.Threading.Tasks;
using HeadPoper.Net;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net.Transports
{
    /// <summary>Cloudflare relay constants.</summary>
    public static class CloudflareRelayConfig
    {
        /// <summary>Relay worker. The <c>-relayUrl</c> launch argument selects another one.</summary>
        public const string DefaultUrl = "https://lobby-service.example";
        public const string UrlArgument = "-relayUrl";

        /// <summary>Per-client WebSocket rate limit.</summary>
        public const int DefaultMaxSendRate = 30;

        /// <summary>How long to wait for the relay before giving up on hosting or joining.</summary>
        public const float ConnectTimeoutSeconds = 10f;

        /// <summary>Client keepalive interval.</summary>
        public const float KeepAliveSeconds = 5f;

        /// <summary>Missing inbound frames longer than this are treated as a dead room.</summary>
        public const float ReceiveTimeoutSeconds = 15f;

        /// <summary>Public STUN server.</summary>
        public const string StunUrl = "stun:stun.cloudflare.com:3478";

        /// <summary>Seconds to wait for the direct path before staying on the relay.</summary>
        public const float RtcConnectTimeoutSeconds = 6f;

        /// <summary>
        /// Forces the path instead of negotiating it, e.g. <c>direct</c> or <c>relay</c>.
        /// </summary>
        public const string PathArgument = "-hp-net-path";

        /// <summary>
        /// The first matching flag wins and its value is lowercased. Returns "auto" when the flag
        /// is absent.
        /// </summary>
        public static string ForcedPath
        {
            get
            {
                string[] args = System.Environment.GetCommandLineArgs();
                // Stops one short of the end so args[i + 1] exists. A flag given as the last
                // argument is ignored.
                for (int i = 0; i < args.Length - 1; i++)
                    if (string.Equals(args[i], PathArgument, System.StringComparison.OrdinalIgnoreCase))
                        return args[i + 1].ToLowerInvariant();
                return "auto";
            }
        }

        /// <summary>
        /// The first matching flag wins, and trailing slashes are trimmed from its value.
        /// </summary>
        public static string Url
        {
            get
            {
                string[] args = System.Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                    if (string.Equals(args[i], UrlArgument, System.StringComparison.OrdinalIgnoreCase))
                        return args[i + 1].TrimEnd('/');
                return DefaultUrl;
            }
        }
    }

    /// <summary>
    /// Online multiplayer over the Cloudflare relay.
    /// </summary>
    public sealed class CloudflareRelayProvider : INetTransportProvider, INetLinkInfo
    {
        public const string ProviderName = "Online";

        public string Name => ProviderName;
        public NetworkTransport Transport => RelayTransport;

        /// <summary>The concrete transport, for callers that need its typed result.</summary>
        public CloudflareRelayTransport RelayTransport
        {
            get
            {
                // Created once, then cached for the provider's lifetime.
                if (_transport != null) return _transport;
                // Without an explicit manager, keep the transport under the shared transports root
                GameObject host;
                // Used only when no manager was passed in and the shared root exists.
                if (_manager == null && NetTransports.Root != null)
                {
                    host = new GameObject("CloudflareRelayTransport");
                    host.transform.SetParent(NetTransports.Root, false);
                }
                else
                {
                    NetworkManager manager = Manager;
                    host = manager != null
                        ? manager.gameObject
                        : new GameObject("CloudflareRelayTransport");
                    // A new object outside any manager is kept across scene loads.
                    if (manager == null) Object.DontDestroyOnLoad(host);
                }
                // An existing transport on that object is reused rather than duplicated.
                _transport = host.GetComponent<CloudflareRelayTransport>();
                if (_transport == null)
                    _transport = host.AddComponent<CloudflareRelayTransport>();
                return _transport;
            }
        }

        /// <summary>Whether data currently flows direct or through relay.</summary>
        public NetPath Path => _transport != null ? _transport.Path : NetPath.None;

        /// <summary>
        /// Per-client path on the host; a client holds one link, so the id is ignored there.
        /// </summary>
        public NetPath GetPath(ulong ngoClientId)
        {
            // None until the transport has been created.
            if (_transport == null) return NetPath.None;
            // A client holds a single link, so the id does not matter there.
            if (!_transport.IsRelayHost) return _transport.Path;
            NetworkManager manager = Manager;
            // The host's own client has no link of its own.
            if (manager == null || !manager.IsServer || ngoClientId == NetworkManager.ServerClientId) return NetPath.None;
            // Netcode client ids are mapped to transport ids before the lookup.
            return _transport.GetPath(manager.GetTransportIdFromClientId(ngoClientId));
        }

        public string PlayerName { get; set; }

        /// <summary>Why hosting or joining failed, for the menu error line.</summary>
        public RelayError LastError => _transport != null ? _transport.LastError : RelayError.None;
        public string LastErrorMessage => _transport != null ? _transport.LastErrorMessage : null;

        NetLinkPath INetLinkInfo.GetLinkPath(ulong ngoClientId)
            => GetPath(ngoClientId) switch
            {
                NetPath.Direct => NetLinkPath.Direct,
                NetPath.Turn => NetLinkPath.Turn,
                NetPath.Relay => NetLinkPath.Relay,
                _ => NetLinkPath.Unknown,
            };

        // Null means NetworkManager.Singleton is used
        private readonly NetworkManager _manager;
        private CloudflareRelayTransport _transport;

        public CloudflareRelayProvider()
        {
        }

        public CloudflareRelayProvider(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Resolved on each call, so a Singleton created later is picked up.
        /// </summary>
        private NetworkManager Manager => _manager != null ? _manager : NetworkManager.Singleton;

        /// <summary>Creates a room and hands the transport to the NetworkManager.</summary>
        public async Task<HostResult> HostAsync(HostOptions options)
        {
            options = options ?? new HostOptions();
            if (!string.IsNullOrWhiteSpace(options.HostName)) PlayerName = options.HostName;
            // The version override applies only when running on the default manager.
            if (_manager == null)
                CloudflareRelayTransport.VersionOverride = NetCli.VersionOverride;

            try
            {
                // Without an explicit manager, the room size is fixed at 8 and options.MaxPlayers
                // is ignored.
                string roomId = await RelayTransport.CreateRoomAsync(_manager == null ? 8 : options.MaxPlayers);
                // Not reached when creation throws, so the manager keeps its previous transport.
                Assign();
                return HostResult.Ok(roomId);
            }
            catch (RelayException e)
            {
                // Only a RelayException becomes a failed result; other exceptions propagate.
                return HostResult.Fail(e.Message);
            }
        }

        /// <summary>Joins a room by its code as a client.</summary>
        public async Task JoinAsync(string codeOrAddress)
        {
            if (_manager == null)
                CloudflareRelayTransport.VersionOverride = NetCli.VersionOverride;
            string name = !string.IsNullOrWhiteSpace(PlayerName) ? PlayerName : NetSession.PlayerName;
            // Unlike hosting, failures here propagate as exceptions.
            await RelayTransport.JoinRoomAsync(codeOrAddress, name);
            Assign();
        }

        /// <summary>Hands the transport to the game's NetworkManager.</summary>
        private void Assign()
        {
            NetworkManager manager = Manager;
            // Uses the transport the RelayTransport getter just created. With no manager, nothing
            // is assigned.
            if (manager != null) manager.NetworkConfig.NetworkTransport = _transport;
        }
    }
}
