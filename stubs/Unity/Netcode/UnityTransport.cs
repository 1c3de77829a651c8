// Stand-in for Unity Transport's UnityTransport (Unity.Netcode.Transports.UTP): a NetworkTransport over
// UDP with a protocol of the stand-in's own. A client asks the server to connect every ConnectTimeoutMS,
// MaxConnectAttempts times, and reports a Disconnect when no answer comes; both sides send a heartbeat
// every HeartbeatTimeoutMS (which also measures the round trip) and drop a peer heard from for no
// DisconnectTimeoutMS. Reliable deliveries are cut into 1200-byte fragments with sequence numbers,
// acknowledged (cumulative ack plus a mask of the next 32) and resent until acknowledged, and handed out
// whole and in order; unreliable ones are single datagrams (sequenced ones drop what arrives late).
// A server that disconnects a client (or shuts down) first lets what it still sends get acknowledged,
// for at most two seconds (half a second when shutting down), so a kick's or a refusal's reason arrives.
// The server binds its UDP port, so a port already in use fails StartServer, as it does in Unity.
// Everything runs on the main thread: the socket is read in EarlyUpdate and PollEvent, timers and
// acknowledgements run in EarlyUpdate and PostLateUpdate, on a real-time clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Unlike Unity's UnityTransport, this stub has no relay, encryption, debug-simulator or queue
    /// and payload size settings, so calls or Inspector fields that rely on them have nothing to
    /// act on here.
    /// </summary>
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

        private enum Packet : byte { ConnectRequest = 1, ConnectAccept, Disconnect, Ping, Pong, Unreliable, UnreliableSequenced, Reliable, Ack }

        private const int FragmentBytes = 1200;
        private const int SendWindow = 256;
        private const int ReceiveWindow = 8192;
        private const byte MoreFragments = 1;

        private sealed class Sent
        {
            public byte[] Datagram;
            public double SentAt;
        }

        /// <summary>One peer: the server as a client sees it, or a client as the server sees it.</summary>
        private sealed class Connection
        {
            public ulong Id;
            public EndPoint EndPoint;
            public uint Token;
            public bool Connected;
            public bool Closing;
            public double CloseBy;
            public double LastReceive, LastPing;
            public double Rtt = -1;
            public uint NextSendSeq;
            public readonly SortedDictionary<uint, Sent> Unacked = new SortedDictionary<uint, Sent>();
            public readonly Queue<(uint seq, byte[] datagram)> Waiting = new Queue<(uint, byte[])>();
            public uint NextReceiveSeq;
            public readonly Dictionary<uint, (bool more, byte[] chunk)> Early = new Dictionary<uint, (bool, byte[])>();
            public readonly MemoryStream Message = new MemoryStream();
            public bool AckDue;
            public uint NextUnreliableSeq, NextUnreliableReceive;
        }

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly System.Random _tokens = new System.Random();

        private Socket _socket;
        private bool _server;
        private readonly byte[] _receiveBuffer = new byte[65536];
        private readonly Queue<(NetworkEvent type, ulong clientId, byte[] payload)> _events = new Queue<(NetworkEvent, ulong, byte[])>();
        // Server side.
        private readonly Dictionary<EndPoint, Connection> _byEndPoint = new Dictionary<EndPoint, Connection>();
        private readonly Dictionary<ulong, Connection> _byId = new Dictionary<ulong, Connection>();
        private readonly List<Connection> _closing = new List<Connection>();
        private ulong _nextId = 1;
        // Client side.
        private Connection _toServer;
        private int _connectAttempts;
        private double _nextConnectAttempt;

        public override ulong ServerClientId => 0;

        private static double Now => _clock.Elapsed.TotalSeconds;

        public void SetConnectionData(string ipv4Address, ushort port, string serverListenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = serverListenAddress };
        }

        public override void Initialize(NetworkManager networkManager = null) => Close(false);

        // ---- starting ----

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
                socket.ExclusiveAddressUse = true;
                socket.Bind(new IPEndPoint(address, ConnectionData.Port));
            }
            catch (SocketException e)
            {
                socket.Dispose();
                Debug.LogError("[UnityTransport] Server failed to bind to " + listen + ":" + ConnectionData.Port + ". This is usually caused by another process being bound to the same port. (" + e.SocketErrorCode + ")");
                return false;
            }
            Open(socket, true);
            return true;
        }

        public override bool StartClient()
        {
            if (!IPAddress.TryParse(ConnectionData.Address, out var address))
            {
                Debug.LogError("[UnityTransport] Invalid network endpoint: " + ConnectionData.Address + ":" + ConnectionData.Port + ".");
                return false;
            }
            Socket socket = null;
            try
            {
                socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            }
            catch (SocketException e)
            {
                socket?.Dispose();
                Debug.LogError("[UnityTransport] Client failed to open its socket. (" + e.SocketErrorCode + ")");
                return false;
            }
            Open(socket, false);
            _toServer = new Connection
            {
                Id = ServerClientId,
                EndPoint = new IPEndPoint(address, ConnectionData.Port),
                Token = (uint)_tokens.Next(1, int.MaxValue),
                LastReceive = Now,
            };
            _connectAttempts = 0;
            _nextConnectAttempt = Now;
            Service();
            return true;
        }

        private void Open(Socket socket, bool server)
        {
            try
            {
                socket.ReceiveBufferSize = 1 << 20;
                socket.SendBufferSize = 1 << 20;
            }
            catch (SocketException) { }
            _socket = socket;
            _server = server;
            _nextId = 1;
        }

        // ---- NetworkTransport ----

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            // Each call goes out on the socket at once: one datagram, or one per fragment for
            // reliable delivery. Unity's transport instead puts sends in per-client, per-pipeline
            // queues and batches them, flushing them in PostLateUpdate.
            var c = Find(clientId);
            if (c == null || !c.Connected) return;
            switch (networkDelivery)
            {
                case NetworkDelivery.Unreliable:
                    SendTo(c, Datagram(Packet.Unreliable, 0, payload));
                    break;
                case NetworkDelivery.UnreliableSequenced:
                    SendTo(c, Datagram(Packet.UnreliableSequenced, 4, payload, c.NextUnreliableSeq++));
                    break;
                default:
                    SendReliable(c, payload);
                    break;
            }
        }

        /// <summary>
        /// Events are handed to the manager only through this method, from the queue filled by
        /// Receive and Service. Unity's UnityTransport returns Nothing here and raises its events
        /// through the transport event during its EarlyUpdate.
        /// </summary>
        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            receiveTime = Time.realtimeSinceStartup;
            if (_events.Count == 0)
            {
                Receive();
                Service();
            }
            if (_events.Count > 0)
            {
                var e = _events.Dequeue();
                clientId = e.clientId;
                payload = e.payload != null ? new ArraySegment<byte>(e.payload) : default;
                return e.type;
            }
            clientId = 0;
            payload = default;
            return NetworkEvent.Nothing;
        }

        protected override void OnEarlyUpdate()
        {
            Receive();
            Service();
        }

        protected override void OnPostLateUpdate() => Service();

        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (!_server || !_byId.TryGetValue(clientId, out var c)) return;
            _byId.Remove(clientId);
            while (c.Waiting.Count > 0)
            {
                var (seq, datagram) = c.Waiting.Dequeue();
                c.Unacked[seq] = new Sent { Datagram = datagram, SentAt = Now };
                SendTo(c, datagram);
            }
            c.Closing = true;
            c.CloseBy = Now + 2.0;
            _closing.Add(c);
        }

        public override void DisconnectLocalClient() => Close(true);

        public override ulong GetCurrentRtt(ulong clientId)
        {
            var c = Find(clientId);
            return c != null && c.Rtt >= 0 ? (ulong)Math.Round(c.Rtt * 1000.0) : 0;
        }

        public override void Shutdown() => Close(true);

        private void OnDestroy() => Close(true);

        private Connection Find(ulong clientId)
        {
            if (_socket == null) return null;
            if (_server) return _byId.TryGetValue(clientId, out var c) ? c : null;
            return clientId == ServerClientId ? _toServer : null;
        }

        /// <summary>Closes the socket; with goodbye, the peers are told first (and get what was still
        /// waiting to be sent).</summary>
        private void Close(bool goodbye)
        {
            if (_socket != null && goodbye)
            {
                if (_toServer != null && _toServer.Connected) SayGoodbye(_toServer);
                foreach (var id in new List<ulong>(_byId.Keys)) DisconnectRemoteClient(id);
                // Lets the last messages (the shutdown's reason) be acknowledged, briefly.
                double until = Now + 0.5;
                foreach (var c in _closing) c.CloseBy = Math.Min(c.CloseBy, until);
                while (_closing.Count > 0 && Now < until)
                {
                    Thread.Sleep(2);
                    Receive();
                    Service();
                }
                foreach (var c in _closing) SayGoodbye(c);
            }
            _socket?.Dispose();
            _socket = null;
            _toServer = null;
            _byEndPoint.Clear();
            _byId.Clear();
            _closing.Clear();
            _events.Clear();
        }

        // ---- sending ----

        private static byte[] Datagram(Packet kind, int headerBytes, ArraySegment<byte> payload, uint seq = 0, byte flags = 0)
        {
            var datagram = new byte[1 + headerBytes + payload.Count];
            datagram[0] = (byte)kind;
            if (headerBytes >= 4) BitConverter.TryWriteBytes(datagram.AsSpan(1), seq);
            if (headerBytes >= 5) datagram[5] = flags;
            if (payload.Count > 0) Buffer.BlockCopy(payload.Array, payload.Offset, datagram, 1 + headerBytes, payload.Count);
            return datagram;
        }

        private static byte[] Control(Packet kind, uint value = 0, uint extra = 0)
        {
            var datagram = new byte[9];
            datagram[0] = (byte)kind;
            BitConverter.TryWriteBytes(datagram.AsSpan(1), value);
            BitConverter.TryWriteBytes(datagram.AsSpan(5), extra);
            return datagram;
        }

        private void SendTo(Connection c, byte[] datagram)
        {
            if (_socket == null) return;
            try { _socket.SendTo(datagram, c.EndPoint); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void SendReliable(Connection c, ArraySegment<byte> payload)
        {
            int offset = 0;
            do
            {
                int count = Math.Min(FragmentBytes, payload.Count - offset);
                bool more = offset + count < payload.Count;
                uint seq = c.NextSendSeq++;
                var datagram = Datagram(Packet.Reliable, 5, new ArraySegment<byte>(payload.Array ?? Array.Empty<byte>(), payload.Offset + offset, count), seq, more ? MoreFragments : (byte)0);
                if (c.Unacked.Count < SendWindow && c.Waiting.Count == 0)
                {
                    c.Unacked[seq] = new Sent { Datagram = datagram, SentAt = Now };
                    SendTo(c, datagram);
                }
                else c.Waiting.Enqueue((seq, datagram));
                offset += count;
            }
            while (offset < payload.Count);
        }

        /// <summary>Sends what the window held back, then a disconnect (twice, as it is not acknowledged).</summary>
        private void SayGoodbye(Connection c)
        {
            while (c.Waiting.Count > 0) SendTo(c, c.Waiting.Dequeue().datagram);
            if (c.AckDue) SendAck(c);
            var bye = Control(Packet.Disconnect, c.Token);
            SendTo(c, bye);
            SendTo(c, bye);
        }

        private void SendAck(Connection c)
        {
            uint mask = 0;
            for (int i = 0; i < 32; i++)
            {
                if (c.Early.ContainsKey(c.NextReceiveSeq + 1 + (uint)i)) mask |= 1u << i;
            }
            SendTo(c, Control(Packet.Ack, c.NextReceiveSeq, mask));
            c.AckDue = false;
        }

        // ---- timers ----

        /// <summary>Connect attempts, resends, heartbeats, acknowledgements and timeouts.</summary>
        private void Service()
        {
            if (_socket == null) return;
            double now = Now;
            if (!_server && _toServer != null && !_toServer.Connected)
            {
                if (now < _nextConnectAttempt) return;
                if (_connectAttempts >= Math.Max(1, MaxConnectAttempts))
                {
                    Debug.LogError("[UnityTransport] Failed to connect to server.");
                    _toServer = null;
                    _events.Enqueue((NetworkEvent.Disconnect, ServerClientId, null));
                    return;
                }
                _connectAttempts++;
                _nextConnectAttempt = now + Math.Max(1, ConnectTimeoutMS) / 1000.0;
                SendTo(_toServer, Control(Packet.ConnectRequest, _toServer.Token));
                return;
            }
            foreach (var c in _closing.ToArray())
            {
                if (c.Unacked.Count > 0 && now < c.CloseBy)
                {
                    Resend(c, now);
                    continue;
                }
                SayGoodbye(c);
                _closing.Remove(c);
                if (_byEndPoint.TryGetValue(c.EndPoint, out var same) && same == c) _byEndPoint.Remove(c.EndPoint);
            }
            var connections = new List<Connection>(_byId.Values);
            if (!_server && _toServer != null) connections.Add(_toServer);
            foreach (var c in connections)
            {
                if (now - c.LastReceive > Math.Max(1, DisconnectTimeoutMS) / 1000.0)
                {
                    Lost(c);
                    continue;
                }
                Resend(c, now);
                if (now - c.LastPing >= Math.Max(1, HeartbeatTimeoutMS) / 1000.0)
                {
                    c.LastPing = now;
                    var ping = new byte[9];
                    ping[0] = (byte)Packet.Ping;
                    BitConverter.TryWriteBytes(ping.AsSpan(1), now);
                    SendTo(c, ping);
                }
                if (c.AckDue) SendAck(c);
            }
        }

        /// <summary>Resends what has waited for its acknowledgement longer than about two round trips.</summary>
        private void Resend(Connection c, double now)
        {
            double rto = c.Rtt >= 0 ? Math.Clamp(c.Rtt * 2 + 0.02, 0.05, 1.0) : 0.2;
            foreach (var sent in c.Unacked.Values)
            {
                if (now - sent.SentAt < rto) continue;
                sent.SentAt = now;
                SendTo(c, sent.Datagram);
            }
        }

        /// <summary>A peer went silent (or said goodbye): it is dropped and the manager hears of it (unless
        /// this side was already closing it).</summary>
        private void Lost(Connection c)
        {
            if (c.Closing)
            {
                _closing.Remove(c);
                _byEndPoint.Remove(c.EndPoint);
                return;
            }
            if (_server) Forget(c);
            else _toServer = null;
            _events.Enqueue((NetworkEvent.Disconnect, c.Id, null));
        }

        private void Forget(Connection c)
        {
            _byId.Remove(c.Id);
            _byEndPoint.Remove(c.EndPoint);
        }

        // ---- receiving ----

        private void Receive()
        {
            for (int guard = 0; guard < 10000 && _socket != null; guard++)
            {
                int length;
                EndPoint from = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                try
                {
                    if (_socket.Available <= 0) return;
                    length = _socket.ReceiveFrom(_receiveBuffer, ref from);
                }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (length >= 1) Handle(from, length);
            }
        }

        private void Handle(EndPoint from, int length)
        {
            var data = _receiveBuffer;
            var kind = (Packet)data[0];
            uint value = length >= 5 ? BitConverter.ToUInt32(data, 1) : 0;
            Connection c;
            if (_server)
            {
                if (kind == Packet.ConnectRequest)
                {
                    if (_byEndPoint.TryGetValue(from, out c) && c.Token != value)
                    {
                        // The same address came back as a new connection: the old one is gone.
                        Lost(c);
                        c = null;
                    }
                    if (c == null)
                    {
                        c = new Connection { Id = _nextId++, EndPoint = from, Token = value, Connected = true, LastReceive = Now, LastPing = Now };
                        _byEndPoint[from] = c;
                        _byId[c.Id] = c;
                        _events.Enqueue((NetworkEvent.Connect, c.Id, null));
                    }
                    if (c.Closing) return;
                    c.LastReceive = Now;
                    SendTo(c, Control(Packet.ConnectAccept, value));
                    return;
                }
                if (!_byEndPoint.TryGetValue(from, out c)) return;
                if (c.Closing)
                {
                    // Only the acknowledgements of what it is still owed matter now.
                    if (kind == Packet.Ack && length >= 9) ReceiveAck(c, value, BitConverter.ToUInt32(data, 5));
                    else if (kind == Packet.Disconnect && value == c.Token) Lost(c);
                    return;
                }
            }
            else
            {
                c = _toServer;
                if (c == null || !from.Equals(c.EndPoint)) return;
                if (kind == Packet.ConnectAccept)
                {
                    if (!c.Connected && value == c.Token)
                    {
                        c.Connected = true;
                        c.LastPing = Now;
                        _events.Enqueue((NetworkEvent.Connect, ServerClientId, null));
                    }
                    c.LastReceive = Now;
                    return;
                }
                if (!c.Connected) return;
            }
            c.LastReceive = Now;

            switch (kind)
            {
                case Packet.Disconnect:
                    if (value == c.Token) Lost(c);
                    break;
                case Packet.Ping:
                    if (length >= 9)
                    {
                        var pong = new byte[9];
                        Buffer.BlockCopy(data, 0, pong, 0, 9);
                        pong[0] = (byte)Packet.Pong;
                        SendTo(c, pong);
                    }
                    break;
                case Packet.Pong:
                    if (length >= 9)
                    {
                        double sample = Math.Max(0, Now - BitConverter.ToDouble(data, 1));
                        c.Rtt = c.Rtt < 0 ? sample : c.Rtt * 0.875 + sample * 0.125;
                    }
                    break;
                case Packet.Unreliable:
                    _events.Enqueue((NetworkEvent.Data, c.Id, Slice(data, 1, length - 1)));
                    break;
                case Packet.UnreliableSequenced:
                    if (length < 5 || unchecked((int)(value - c.NextUnreliableReceive)) < 0) break;
                    c.NextUnreliableReceive = value + 1;
                    _events.Enqueue((NetworkEvent.Data, c.Id, Slice(data, 5, length - 5)));
                    break;
                case Packet.Reliable:
                    if (length >= 6) ReceiveReliable(c, value, data[5] == MoreFragments, Slice(data, 6, length - 6));
                    break;
                case Packet.Ack:
                    if (length >= 9) ReceiveAck(c, value, BitConverter.ToUInt32(data, 5));
                    break;
            }
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            var bytes = new byte[Math.Max(0, count)];
            if (count > 0) Buffer.BlockCopy(data, offset, bytes, 0, count);
            return bytes;
        }

        private void ReceiveReliable(Connection c, uint seq, bool more, byte[] chunk)
        {
            c.AckDue = true;
            int ahead = unchecked((int)(seq - c.NextReceiveSeq));
            if (ahead < 0 || ahead >= ReceiveWindow) return;
            c.Early[seq] = (more, chunk);
            while (c.Early.Remove(c.NextReceiveSeq, out var fragment))
            {
                c.NextReceiveSeq++;
                c.Message.Write(fragment.chunk, 0, fragment.chunk.Length);
                if (fragment.more) continue;
                _events.Enqueue((NetworkEvent.Data, c.Id, c.Message.ToArray()));
                c.Message.SetLength(0);
            }
        }

        private void ReceiveAck(Connection c, uint next, uint mask)
        {
            while (c.Unacked.Count > 0)
            {
                uint first = FirstKey(c.Unacked);
                if (unchecked((int)(first - next)) >= 0) break;
                c.Unacked.Remove(first);
            }
            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1u << i)) != 0) c.Unacked.Remove(next + 1 + (uint)i);
            }
            while (c.Waiting.Count > 0 && c.Unacked.Count < SendWindow)
            {
                var (seq, datagram) = c.Waiting.Dequeue();
                c.Unacked[seq] = new Sent { Datagram = datagram, SentAt = Now };
                SendTo(c, datagram);
            }
        }

        private static uint FirstKey(SortedDictionary<uint, Sent> sent)
        {
            foreach (var key in sent.Keys) return key;
            return 0;
        }
    }
}
