// Stand-in for Netcode's NetworkManager (Unity.Netcode): starts a host, server or client on the
// configured NetworkTransport and drives it from the frame (EarlyUpdate: the transport's EarlyUpdate,
// then its events and the messages they carry; PostLateUpdate: the frame's messages go out, then the
// transport's PostLateUpdate). Real: connection approval with the client's payload and the refusal
// reason, client ids, spawning through prefab handlers, ownership, despawning, NetworkVariable and
// NetworkList sync, named messages, RPCs, kicks and shutdown. The messages are in NetworkMessages.cs.
// Not done: PlayerPrefab player objects (the game spawns its players itself), scene management,
// transform sync.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Debug = UnityEngine.Debug;

namespace Unity.Netcode
{
    public enum LogLevel { Developer, Normal, Error, Nothing }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool ForceSamePrefabs = true;
        public float SpawnTimeout = 10f;
        public bool EnableTimeResync;
        public bool EnableSceneManagement = true;
    }

    public interface INetworkPrefabInstanceHandler
    {
        NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation);
        void Destroy(NetworkObject networkObject);
    }

    /// <summary>Code that builds (and destroys) the instances of a network prefab, by its hash.</summary>
    public class NetworkPrefabHandler
    {
        private readonly Dictionary<uint, INetworkPrefabInstanceHandler> _handlers = new Dictionary<uint, INetworkPrefabInstanceHandler>();

        internal NetworkPrefabHandler() { }

        public bool AddHandler(uint globalObjectIdHash, INetworkPrefabInstanceHandler instanceHandler)
        {
            if (instanceHandler == null || _handlers.ContainsKey(globalObjectIdHash)) return false;
            _handlers[globalObjectIdHash] = instanceHandler;
            return true;
        }

        internal bool TryGetHandler(uint globalObjectIdHash, out INetworkPrefabInstanceHandler handler) => _handlers.TryGetValue(globalObjectIdHash, out handler);
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public LogLevel LogLevel = LogLevel.Normal;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        public NetworkPrefabHandler PrefabHandler { get; } = new NetworkPrefabHandler();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public RpcTarget RpcTarget { get; } = new RpcTarget();

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary>On the server, the approved clients (the host's own client 0 among them); on a client,
        /// the same list as the server last told it.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected;

        /// <summary>Why this client was disconnected, as the server put it (empty when it gave none).</summary>
        public string DisconnectReason { get; private set; } = string.Empty;

        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        private NetworkTransport _transport;
        private readonly List<ulong> _connected = new List<ulong>();
        private readonly Dictionary<ulong, ulong> _clientToTransport = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, ulong> _transportToClient = new Dictionary<ulong, ulong>();
        /// <summary>Server: transport connections that have not sent their connection request yet, with the
        /// (real) time by which they must.</summary>
        private readonly Dictionary<ulong, double> _unapprovedTransportIds = new Dictionary<ulong, double>();
        /// <summary>Server: transport connections whose request waits for the approval's answer, with the
        /// client id they were given.</summary>
        private readonly Dictionary<ulong, ulong> _awaitingApproval = new Dictionary<ulong, ulong>();
        private readonly List<(ulong clientId, ulong transportId, ConnectionApprovalResponse response)> _pendingApprovals = new List<(ulong, ulong, ConnectionApprovalResponse)>();
        private readonly Queue<(NetworkEvent type, ulong clientId, byte[] payload, float time)> _raised = new Queue<(NetworkEvent, ulong, byte[], float)>();
        internal readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        private ulong _nextObjectId = 1;
        private ulong _nextClientId = 1;
        private bool _hooked;

        internal override void OnAttached()
        {
            if (Singleton == null) Singleton = this;
            MainThreadContext.Install();
        }

        internal override void OnRemoved()
        {
            if (IsListening || IsServer || IsClient) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        // ---- starting ----

        public bool StartHost() => Begin(true, true);
        public bool StartServer() => Begin(true, false);
        public bool StartClient() => Begin(false, true);

        private bool Begin(bool server, bool client)
        {
            string role = server ? (client ? "host" : "server") : "client";
            if (IsListening || ShutdownInProgress)
            {
                // This warning, like every log call in this file, is written whatever LogLevel is
                // set to; Netcode filters its own warnings and errors by LogLevel.
                Debug.LogWarning("[Netcode] Cannot start " + role + " while an instance is already running");
                return false;
            }
            var transport = NetworkConfig?.NetworkTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }

            _transport = transport;
            _transport.Initialize(this);
            _transport.OnTransportEvent += OnRaisedEvent;
            bool started;
            try { started = server ? _transport.StartServer() : _transport.StartClient(); }
            catch (Exception e) { Debug.LogException(e); started = false; }
            if (!started)
            {
                Debug.LogError("[Netcode] " + (server ? "Server" : "Client") + " is shutting down due to network transport start failure of " + _transport.GetType().Name + "!");
                _transport.OnTransportEvent -= OnRaisedEvent;
                _transport.Shutdown();
                _transport = null;
                return false;
            }

            IsServer = server;
            IsClient = client;
            IsListening = true;
            IsConnectedClient = false;
            LocalClientId = ServerClientId;
            DisconnectReason = string.Empty;
            _nextObjectId = 1;
            _nextClientId = 1;
            CustomMessagingManager = new CustomMessagingManager(this);
            Hook(true);

            if (server && client)
            {
                RequestApproval(ServerClientId, NetworkConfig.ConnectionData ?? Array.Empty<byte>(), _transport.ServerClientId);
            }
            if (server && IsListening) Invoke(() => OnServerStarted?.Invoke());
            return true;
        }

        private void Hook(bool on)
        {
            if (on == _hooked) return;
            _hooked = on;
            if (on)
            {
                Engine.EarlyUpdate += FrameStart;
                Engine.PostLateUpdate += FrameEnd;
            }
            else
            {
                Engine.EarlyUpdate -= FrameStart;
                Engine.PostLateUpdate -= FrameEnd;
            }
        }

        // ---- the frame ----

        private void OnRaisedEvent(NetworkEvent type, ulong clientId, ArraySegment<byte> payload, float receiveTime)
        {
            var copy = new byte[payload.Count];
            if (payload.Count > 0) Array.Copy(payload.Array, payload.Offset, copy, 0, payload.Count);
            _raised.Enqueue((type, clientId, copy, receiveTime));
        }

        private void FrameStart()
        {
            if (!IsListening) return;
            var transport = _transport;
            try { transport.EarlyUpdate(); }
            catch (Exception e) { Debug.LogException(e); }
            while (IsListening && ReferenceEquals(_transport, transport))
            {
                NetworkEvent type;
                ulong clientId;
                ArraySegment<byte> payload;
                float time;
                if (_raised.Count > 0)
                {
                    var r = _raised.Dequeue();
                    (type, clientId, payload, time) = (r.type, r.clientId, new ArraySegment<byte>(r.payload), r.time);
                }
                else
                {
                    try { type = transport.PollEvent(out clientId, out payload, out time); }
                    catch (Exception e) { Debug.LogException(e); break; }
                    if (type == NetworkEvent.Nothing) break;
                }
                HandleTransportEvent(type, clientId, payload, time);
            }
            if (IsListening) CheckPendingApprovals();
            if (IsListening && IsServer) CheckUnapprovedTimeouts();
        }

        private void FrameEnd()
        {
            if (!IsListening) return;
            Flush();
            try { _transport?.PostLateUpdate(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void HandleTransportEvent(NetworkEvent type, ulong transportId, ArraySegment<byte> payload, float receiveTime)
        {
            switch (type)
            {
                case NetworkEvent.Connect:
                    // The server waits for the client's connection request; the client sends it.
                    if (IsServer) _unapprovedTransportIds[transportId] = _clock.Elapsed.TotalSeconds + Math.Max(1, NetworkConfig.ClientConnectionBufferTimeout);
                    else SendConnectionRequest();
                    break;
                case NetworkEvent.Data:
                    ReceiveBatch(transportId, payload);
                    break;
                case NetworkEvent.Disconnect:
                    if (IsServer)
                    {
                        _unapprovedTransportIds.Remove(transportId);
                        DropOutbox(transportId);
                        if (_awaitingApproval.Remove(transportId, out var waiting)) Invoke(() => OnClientDisconnectCallback?.Invoke(waiting));
                        if (_transportToClient.TryGetValue(transportId, out var clientId)) RemoveClient(clientId);
                    }
                    else
                    {
                        Invoke(() => OnClientDisconnectCallback?.Invoke(LocalClientId));
                        if (IsListening) Shutdown();
                    }
                    break;
                case NetworkEvent.TransportFailure:
                    Debug.LogError("[Netcode] Shutting down due to network transport failure of " + _transport.GetType().Name + "!");
                    Invoke(() => OnTransportFailure?.Invoke());
                    if (IsListening) Shutdown();
                    break;
            }
        }

        // ---- connections ----

        /// <summary>Server: a client's connection request arrived; it gets the next client id.</summary>
        private void ReceiveConnectionRequest(ulong transportId, byte[] payload)
        {
            if (!_unapprovedTransportIds.Remove(transportId)) return;
            ulong clientId = _nextClientId++;
            _awaitingApproval[transportId] = clientId;
            RequestApproval(clientId, payload, transportId);
        }

        private void RequestApproval(ulong clientId, byte[] payload, ulong transportId)
        {
            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                var request = new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload };
                try { ConnectionApprovalCallback(request, response); }
                catch (Exception e) { Debug.LogException(e); response.Approved = false; response.Pending = false; }
            }
            else
            {
                response.Approved = true;
                response.CreatePlayerObject = NetworkConfig.PlayerPrefab != null;
            }
            if (response.Pending) _pendingApprovals.Add((clientId, transportId, response));
            else FinishApproval(clientId, transportId, response);
        }

        private void CheckPendingApprovals()
        {
            foreach (var p in _pendingApprovals.ToArray())
            {
                if (p.response.Pending) continue;
                _pendingApprovals.Remove(p);
                FinishApproval(p.clientId, p.transportId, p.response);
                if (!IsListening) return;
            }
        }

        private void CheckUnapprovedTimeouts()
        {
            double now = _clock.Elapsed.TotalSeconds;
            foreach (var pair in _unapprovedTransportIds.ToArray())
            {
                if (pair.Value > now) continue;
                _unapprovedTransportIds.Remove(pair.Key);
                Debug.LogWarning("[Netcode] Transport connection " + pair.Key + " sent no connection request in time and is disconnected.");
                _transport.DisconnectRemoteClient(pair.Key);
            }
        }

        private void FinishApproval(ulong clientId, ulong transportId, ConnectionApprovalResponse response)
        {
            bool self = clientId == LocalClientId;
            // A client that left while its request waited is forgotten.
            if (!self && !_awaitingApproval.Remove(transportId)) return;
            if (!response.Approved)
            {
                if (self) return;
                Refuse(transportId, response.Reason);
                Invoke(() => OnClientDisconnectCallback?.Invoke(clientId));
                return;
            }
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                Debug.LogWarning("[Netcode] The stand-in does not create PlayerPrefab player objects; spawn the player with SpawnAsPlayerObject.");
            }
            _connected.Add(clientId);
            _clientToTransport[clientId] = transportId;
            _transportToClient[transportId] = clientId;
            if (self) IsConnectedClient = true;
            else
            {
                QueueApproved(transportId);
                foreach (var other in RemoteClients())
                {
                    if (other != clientId) QueueToClient(other, ClientListMessage(MessageType.ClientConnected, clientId), NetworkDelivery.ReliableSequenced);
                }
            }
            Invoke(() => OnClientConnectedCallback?.Invoke(clientId));
        }

        /// <summary>Server side: forgets a client, tells the game (while its player is still spawned), then
        /// despawns and destroys the objects it owned.</summary>
        private void RemoveClient(ulong clientId)
        {
            if (!_connected.Remove(clientId)) return;
            if (_clientToTransport.TryGetValue(clientId, out var transportId)) _transportToClient.Remove(transportId);
            _clientToTransport.Remove(clientId);
            foreach (var other in RemoteClients())
            {
                QueueToClient(other, ClientListMessage(MessageType.ClientDisconnected, clientId), NetworkDelivery.ReliableSequenced);
            }
            Invoke(() => OnClientDisconnectCallback?.Invoke(clientId));
            foreach (var no in SpawnedObjects.Values.ToArray())
            {
                if (no.OwnerClientId == clientId) Despawn(no, true);
            }
        }

        /// <summary>Server: disconnects a client; the reason reaches it as its DisconnectReason.</summary>
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            // This stub throws InvalidOperationException when called off the server; Netcode
            // throws its own NotServerException here.
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect remote clients.");
            if (clientId == ServerClientId) throw new InvalidOperationException("The server cannot disconnect itself.");
            if (!_clientToTransport.TryGetValue(clientId, out var transportId)) return;
            Refuse(transportId, reason);
            RemoveClient(clientId);
        }

        public ulong GetTransportIdFromClientId(ulong clientId)
        {
            if (_clientToTransport.TryGetValue(clientId, out var transportId)) return transportId;
            return clientId == ServerClientId && _transport != null ? _transport.ServerClientId : clientId;
        }

        /// <summary>The connected clients other than this peer itself.</summary>
        private ulong[] RemoteClients() => _connected.Where(id => id != LocalClientId).ToArray();

        // ---- objects ----

        internal void Spawn(NetworkObject no, ulong owner, bool playerObject)
        {
            no.Manager = this;
            no.NetworkObjectId = _nextObjectId++;
            no.OwnerClientId = owner;
            no.IsPlayerObject = playerObject;
            no.IsSpawned = true;
            SpawnedObjects[no.NetworkObjectId] = no;
            no.SpawnedBehaviours = no.Behaviours();
            foreach (var b in no.SpawnedBehaviours) b.BindVariables();
            QueueSpawn(no);
            foreach (var b in no.SpawnedBehaviours)
            {
                Invoke(b.OnNetworkSpawn);
                if (!no.IsSpawned) return;
            }
        }

        internal void Despawn(NetworkObject no, bool destroy)
        {
            if (!no.IsSpawned) return;
            no.IsSpawned = false;
            SpawnedObjects.Remove(no.NetworkObjectId);
            if (IsServer && !ShutdownInProgress)
            {
                var message = ObjectMessage(MessageType.DestroyObject, no.NetworkObjectId, 0);
                foreach (var id in RemoteClients()) QueueToClient(id, message, NetworkDelivery.ReliableSequenced);
            }
            foreach (var b in no.SpawnedBehaviours) Invoke(b.OnNetworkDespawn);
            if (!destroy || !UnityEngine.Object.IsAlive(no)) return;
            if (PrefabHandler.TryGetHandler(no.GlobalObjectIdHash, out var handler)) Invoke(() => handler.Destroy(no));
            else Destroy(no.gameObject);
        }

        internal void ChangeOwnership(NetworkObject no, ulong owner)
        {
            if (no.OwnerClientId == owner) return;
            no.OwnerClientId = owner;
            var message = ObjectMessage(MessageType.ChangeOwner, no.NetworkObjectId, owner);
            foreach (var id in RemoteClients()) QueueToClient(id, message, NetworkDelivery.ReliableSequenced);
        }

        // ---- shutdown ----

        public void Shutdown(bool discardMessageQueue = false)
        {
            // Here the whole shutdown finishes inside this call: remote clients are told and
            // disconnected, objects despawned, state cleared and OnClientStopped raised before it
            // returns. Netcode only marks the shutdown in progress and tears down later in its
            // update loop, so in this stub IsListening is already false right after Shutdown() and
            // ShutdownInProgress is true only during the call.
            if (ShutdownInProgress || !(IsListening || IsServer || IsClient)) return;
            ShutdownInProgress = true;
            bool wasHost = IsHost, wasClient = IsClient;
            try
            {
                if (IsServer)
                {
                    var remote = RemoteClients().Where(_clientToTransport.ContainsKey).Select(id => _clientToTransport[id]).ToArray();
                    foreach (var transportId in remote) QueueBytes(transportId, ReasonMessage(HostShutdownReason), NetworkDelivery.ReliableSequenced);
                    if (!discardMessageQueue) Flush();
                    foreach (var transportId in remote) _transport.DisconnectRemoteClient(transportId);
                }
                else
                {
                    if (!discardMessageQueue) Flush();
                    _transport.DisconnectLocalClient();
                }
                foreach (var no in SpawnedObjects.Values.ToArray()) Despawn(no, true);
                _transport.OnTransportEvent -= OnRaisedEvent;
                _transport.Shutdown();
            }
            catch (Exception e) { Debug.LogException(e); }

            Hook(false);
            _transport = null;
            _connected.Clear();
            _clientToTransport.Clear();
            _transportToClient.Clear();
            _unapprovedTransportIds.Clear();
            _awaitingApproval.Clear();
            _pendingApprovals.Clear();
            _raised.Clear();
            ClearOutbox();
            SpawnedObjects.Clear();
            CustomMessagingManager = null;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            ShutdownInProgress = false;
            if (wasClient) Invoke(() => OnClientStopped?.Invoke(wasHost));
        }

        /// <summary>A callback into the game: its exception is logged and the network goes on.</summary>
        private static void Invoke(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
