// Stand-in of the online relay server: rooms by join code, who may enter them, and the forwarding of
// frames between a room's host and its clients as src/Net/Transports/CloudflareRelayTransport.cs expects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RelayStandIn
{
    public sealed class Room
    {
        public string Code, HostToken, Version;
        public int MaxPlayers;
        public DateTime ExpiresAt;
        public Peer Host;
        public readonly SortedDictionary<uint, Peer> Clients = new SortedDictionary<uint, Peer>();
        /// <summary>Null while the room lives; "closed" once its host left, "expired" past its time.</summary>
        public string Ended;
        public DateTime EndedAt;
        public int Players => (Host != null ? 1 : 0) + Clients.Count;
    }

    public sealed class Rooms
    {
        const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        readonly Random _random = new Random();
        readonly TimeSpan _ttl;

        public Rooms(TimeSpan ttl) { _ttl = ttl; }

        public static void Log(string line) => Console.WriteLine("[relay] " + line);

        public Room Create(string version, int maxPlayers)
        {
            lock (_rooms)
            {
                string code;
                do code = new string(Enumerable.Range(0, 6).Select(_ => Alphabet[_random.Next(Alphabet.Length)]).ToArray());
                while (_rooms.ContainsKey(code));
                var room = new Room
                {
                    Code = code, HostToken = Guid.NewGuid().ToString("N"), Version = version,
                    MaxPlayers = Math.Clamp(maxPlayers, 2, 8), ExpiresAt = DateTime.UtcNow + _ttl,
                };
                _rooms[code] = room;
                Log($"room {code} created (version {version}, {room.MaxPlayers} players)");
                return room;
            }
        }

        /// <summary>The room while it lives (GET /rooms/{code}).</summary>
        public object Info(string code)
        {
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(code, out Room r) || r.Ended != null) return null;
                return new { code = r.Code, open = r.Host != null, players = r.Players, maxPlayers = r.MaxPlayers, version = r.Version };
            }
        }

        /// <summary>
        /// Lets a socket into a room: the host with its token, a client with the room's version while
        /// there is a seat. Returns the peer, or null with the close code and reason of the refusal.
        /// </summary>
        public Peer Enter(System.Net.WebSockets.WebSocket ws, string code, string role, string token, string name,
            string version, string proto, out int closeCode, out string reason)
        {
            closeCode = 0; reason = null;
            if (proto != Protocol.Version.ToString())
            { closeCode = Protocol.CloseVersion; reason = "version mismatch: the relay speaks protocol " + Protocol.Version + ", the game " + proto; return null; }
            if ((role != "host" && role != "client") || string.IsNullOrEmpty(version))
            { closeCode = Protocol.CloseBadRequest; reason = "bad request"; return null; }
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(code ?? "", out Room room))
                { closeCode = Protocol.CloseNotFound; reason = "room not found"; return null; }
                if (room.Ended == "expired") { closeCode = Protocol.CloseExpired; reason = "room expired"; return null; }
                if (room.Ended != null) { closeCode = Protocol.CloseNotFound; reason = "room closed"; return null; }
                Peer peer;
                if (role == "host")
                {
                    if (token != room.HostToken) { closeCode = Protocol.CloseBadToken; reason = "bad token"; return null; }
                    if (room.Host != null) { closeCode = Protocol.CloseHostTaken; reason = "host already connected"; return null; }
                    peer = room.Host = new Peer(ws, 0, "host");
                }
                else
                {
                    if (room.Host == null) { closeCode = Protocol.CloseNotFound; reason = "room not open yet"; return null; }
                    if (version != room.Version)
                    { closeCode = Protocol.CloseVersion; reason = "version mismatch: the host runs v" + room.Version + ", you have v" + version; return null; }
                    if (room.Players >= room.MaxPlayers) { closeCode = Protocol.CloseFull; reason = "room full"; return null; }
                    // The lowest free id: the relay reuses the ids of clients that left.
                    uint id = 1;
                    while (room.Clients.ContainsKey(id)) id++;
                    peer = room.Clients[id] = new Peer(ws, id, string.IsNullOrEmpty(name) ? "Player" : name);
                }
                // The welcome is the peer's first frame; the host learns of a client before its data.
                byte[] welcome = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    code = room.Code, clientId = peer.Id, maxPlayers = room.MaxPlayers, players = room.Players,
                    iceServers = Array.Empty<object>(),
                });
                peer.Send(Protocol.Frame(Protocol.Welcome, peer.Id, welcome, 0, welcome.Length));
                if (peer.Id != 0) room.Host.Send(Protocol.Frame(Protocol.Connect, peer.Id, null, 0, 0));
                Log(peer.Id == 0 ? $"room {room.Code}: host connected"
                    : $"room {room.Code}: client {peer.Id} ({peer.Name}) joined, {room.Players}/{room.MaxPlayers}");
                return peer;
            }
        }

        /// <summary>
        /// One binary message from a peer. A client's Data and Signal frames go to the host under the
        /// client's id; the host's go to the client its id names (as id 0, the host), and its
        /// Disconnect kicks that client. Returns false when the message is malformed.
        /// </summary>
        public bool Forward(string code, Peer from, byte[] buf, int count)
        {
            var frames = Protocol.Frames(buf, count);
            if (frames == null) return false;
            var outgoing = new Dictionary<Peer, List<byte[]>>();
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(code, out Room room) || room.Ended != null) return true;
                // A kicked client's last frames reach nobody.
                if (from.Id == 0 ? room.Host != from : !room.Clients.TryGetValue(from.Id, out Peer self) || self != from) return true;
                foreach (var (o, len) in frames)
                {
                    byte type = buf[o];
                    if (type != Protocol.Data && type != Protocol.Signal && !(type == Protocol.Disconnect && from.Id == 0))
                        continue;
                    Peer to;
                    uint id;
                    if (from.Id != 0) { to = room.Host; id = from.Id; }
                    else if (!room.Clients.TryGetValue(Protocol.ReadId(buf, o), out to)) continue;
                    else id = 0;
                    if (to == null) continue;
                    if (type == Protocol.Disconnect)
                    {
                        Log($"room {room.Code}: host kicked client {to.Id}");
                        to.Close(Protocol.CloseKicked, "kicked");
                        continue;
                    }
                    if (!outgoing.TryGetValue(to, out var list)) outgoing[to] = list = new List<byte[]>();
                    list.Add(Protocol.Frame(type, id, buf, o + Protocol.Header, len - Protocol.Header));
                }
                foreach (var (to, list) in outgoing)
                    foreach (var message in Protocol.Pack(list)) to.Send(message);
            }
            return true;
        }

        /// <summary>A peer's socket ended: the host's closes the room, a client's frees its seat.</summary>
        public void Leave(string code, Peer peer)
        {
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(code, out Room room)) return;
                if (peer.Id == 0)
                {
                    if (room.Host != peer) return;
                    room.Host = null;
                    if (room.Ended == null) { room.Ended = "closed"; room.EndedAt = DateTime.UtcNow; }
                    foreach (var c in room.Clients.Values) c.Close(Protocol.CloseHostLeft, "host left");
                    room.Clients.Clear();
                    Log($"room {room.Code}: host left, room closed");
                }
                else if (room.Clients.TryGetValue(peer.Id, out Peer p) && p == peer)
                {
                    room.Clients.Remove(peer.Id);
                    room.Host?.Send(Protocol.Frame(Protocol.Disconnect, peer.Id, null, 0, 0));
                    Log($"room {room.Code}: client {peer.Id} left, {room.Players}/{room.MaxPlayers}");
                }
            }
        }

        /// <summary>Ends rooms past their time (everyone in them is closed with 4011) and forgets old ones.</summary>
        public void Sweep()
        {
            lock (_rooms)
            {
                var now = DateTime.UtcNow;
                foreach (var room in _rooms.Values.ToList())
                {
                    if (room.Ended == null && now >= room.ExpiresAt)
                    {
                        room.Ended = "expired";
                        room.EndedAt = now;
                        room.Host?.Close(Protocol.CloseExpired, "room expired");
                        foreach (var c in room.Clients.Values) c.Close(Protocol.CloseExpired, "room expired");
                        room.Host = null;
                        room.Clients.Clear();
                        Log($"room {room.Code} expired");
                    }
                    else if (room.Ended != null && now - room.EndedAt > TimeSpan.FromHours(1))
                        _rooms.Remove(room.Code);
                }
            }
        }
    }
}
