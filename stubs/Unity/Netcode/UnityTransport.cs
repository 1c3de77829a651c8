// Stand-in for Unity Transport's UnityTransport (Unity.Netcode.Transports.UTP): a NetworkTransport
// over UDP. The server binds its UDP port (so a port already in use fails StartServer, as it does in
// Unity); a client opens its socket toward the server's address and, when no connection is made
// within MaxConnectAttempts × ConnectTimeoutMS, reports a Disconnect.
// Not yet: the connection handshake, heartbeats and the datagrams themselves, so a client never
// connects and Send carries nothing.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = null };

        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;
        public int DisconnectTimeoutMS = 30000;
        public int HeartbeatTimeoutMS = 500;

        private Socket _socket;
        private bool _server;
        private double _connectDeadline = -1;
        private readonly Queue<(NetworkEvent type, ulong clientId)> _events = new Queue<(NetworkEvent, ulong)>();

        public override ulong ServerClientId => 0;

        public void SetConnectionData(string ipv4Address, ushort port, string serverListenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = serverListenAddress };
        }

        public override void Initialize(NetworkManager networkManager = null)
        {
            _events.Clear();
            _connectDeadline = -1;
        }

        public override bool StartServer()
        {
            string listen = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
            if (!IPAddress.TryParse(listen, out var address))
            {
                Debug.LogError("[UnityTransport] Invalid network endpoint: " + listen + ":" + ConnectionData.Port + ".");
                return false;
            }
            var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(address, ConnectionData.Port));
            }
            catch (SocketException e)
            {
                socket.Dispose();
                Debug.LogError("[UnityTransport] Server failed to bind to " + listen + ":" + ConnectionData.Port + ". This is usually caused by another process being bound to the same port. (" + e.SocketErrorCode + ")");
                return false;
            }
            _socket = socket;
            _server = true;
            return true;
        }

        public override bool StartClient()
        {
            if (!IPAddress.TryParse(ConnectionData.Address, out var address))
            {
                Debug.LogError("[UnityTransport] Invalid network endpoint: " + ConnectionData.Address + ":" + ConnectionData.Port + ".");
                return false;
            }
            try
            {
                _socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                _socket.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            }
            catch (SocketException e)
            {
                _socket?.Dispose();
                _socket = null;
                Debug.LogError("[UnityTransport] Client failed to open its socket. (" + e.SocketErrorCode + ")");
                return false;
            }
            _server = false;
            _connectDeadline = Time.realtimeSinceStartupAsDouble + Math.Max(1, MaxConnectAttempts) * Math.Max(1, ConnectTimeoutMS) / 1000.0;
            return true;
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery) { }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            payload = default;
            receiveTime = Time.realtimeSinceStartup;
            if (!_server && _connectDeadline >= 0 && Time.realtimeSinceStartupAsDouble > _connectDeadline)
            {
                _connectDeadline = -1;
                Debug.LogError("[UnityTransport] Failed to connect to server.");
                _events.Enqueue((NetworkEvent.Disconnect, ServerClientId));
            }
            if (_events.Count > 0)
            {
                var e = _events.Dequeue();
                clientId = e.clientId;
                return e.type;
            }
            clientId = 0;
            return NetworkEvent.Nothing;
        }

        public override void DisconnectRemoteClient(ulong clientId) { }

        public override void DisconnectLocalClient() => Close();

        public override ulong GetCurrentRtt(ulong clientId) => 0;

        public override void Shutdown() => Close();

        private void Close()
        {
            _socket?.Dispose();
            _socket = null;
            _connectDeadline = -1;
            _events.Clear();
        }
    }
}
