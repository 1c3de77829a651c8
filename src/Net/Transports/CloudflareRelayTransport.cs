using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using NetEvent = Unity.Netcode.NetworkEvent;

namespace HeadPoper.Net.Transports
{
    /// <summary>
    /// A NetworkTransport that carries Netcode over the online relay.
    ///
    /// The relay is a dumb byte router – it never parses game or Netcode
    /// messages – and, once both players are connected, it steps out of the
    /// way: the transport opens a WebRTC data channel to the peer and sends
    /// everything P2P. The relay stays in the loop as the signaling channel,
    /// the source of the iceServers/TURN list, and the fallback that keeps
    /// the game running when no direct link comes up.
    /// </summary>
    [AddComponentMenu("HeadPoper/Net/Cloudflare Relay Transport")]
    public sealed class CloudflareRelayTransport : NetworkTransport
    {
        /// <summary>Most WebSocket messages sent per second; packets in
        /// between are coalesced. Sets the relay quota use.</summary>
        [Tooltip("Most WebSocket messages sent per second; packets in between are coalesced. Sets the relay quota use.")]
        [Range(10, 120)] public int MaxSendRate = CloudflareRelayConfig.DefaultMaxSendRate;

        /// <summary>Relay base URL; empty = CloudflareRelayConfig.Url
        /// (-relayUrl overrides the default).</summary>
        [Tooltip("Relay base URL; empty = CloudflareRelayConfig.Url (-relayUrl overrides the default).")]
        public string RelayUrlOverride = "";

        public RelayError LastError { get; private set; }
        public string LastErrorMessage { get; private set; }

        /// <summary>Something dropped the connection: (error, message).</summary>
        public event Action<RelayError, string> Failed;

        /// <summary>Room code while this transport is connected.</summary>
        public string RoomCode { get; private set; }
        public bool IsRelayHost { get; private set; }
        public bool IsRelayConnected => _socket != null && _socket.IsOpen;
        public int RelayRttMs => _socket?.RelayRttMs ?? -1;
        public long MessagesSent { get; private set; }
        /// <summary>Game packets handed to Send(), relayed or direct.</summary>
        public long PacketsSent { get; private set; }
        /// <summary>The URL this transport connects to.</summary>
        public string RelayUrl => string.IsNullOrEmpty(RelayUrlOverride)
            ? CloudflareRelayConfig.Url : RelayUrlOverride.TrimEnd('/');

        public override ulong ServerClientId => NetworkManager.ServerClientId;

        /// <summary>
        /// How the client's link currently carries Netcode; None on a host or
        /// before connecting.
        /// </summary>
        public NetPath Path => IsRelayHost || _socket == null ? NetPath.None : PathOf(0);
        /// <summary>Path to one connected client (hosts).</summary>
        public NetPath GetPath(ulong transportClientId)
        {
            // On a client the id is ignored, because the only link is the one to the host.
            if (!IsRelayHost) return Path;
            // Unknown transport ids report None rather than Relay.
            return _ngoToRelay.TryGetValue(transportClientId, out uint a) ? PathOf(a) : NetPath.None;
        }
        /// <summary>
        /// An active, unfailed peer whose candidate pair is not known yet still counts as Direct.
        /// No peer, or an inactive or failed one, means Relay.
        /// </summary>
        NetPath PathOf(uint relayId)
            => _peers.TryGetValue(relayId, out RtcPeer p) && p.Active && !p.Failed
                ? (p.Path == NetPath.None ? NetPath.Direct : p.Path) : NetPath.Relay;

        /// <summary>Build stamped onto rooms/URLs.</summary>
        public static string GameVersion => VersionOverride ?? Application.version;
        /// <summary>Set before the player starts to pin a room version.</summary>
        public static string VersionOverride;

        /// <summary>
        /// Round trip (ms) of the link in use: the WebRTC peer's when it is active,
        /// otherwise twice the relay round trip.
        /// </summary>
        public override ulong GetCurrentRtt(ulong clientId)
        {
            var relayId = 0u;
            // A client's only peer is id 0, so relayId stays 0. On a host, an unmapped client id
            // also leaves it 0.
            if (IsRelayHost) _ngoToRelay.TryGetValue(clientId, out relayId);
            if (_peers.TryGetValue(relayId, out RtcPeer p) && p.Active && p.RttMs >= 0)
                return (ulong)p.RttMs;
            int r = _socket?.RelayRttMs ?? -1;
            // A relay RTT of 40 ms reports 80; the result is 0 while the relay has no measurement
            // yet.
            return r >= 0 ? (ulong)(r * 2) : 0UL;  // fallback: relayed worst case, no P2P leg
        }

        // -------- links and signaling -------------------------------------

        // How long a client waits after its WebRTC link closes before it reports
        // the connection as lost.
        const float RtcCloseGraceSeconds = 2f;

        public async Task<string> CreateRoomAsync(int maxPlayers)
        {
            // This closes any earlier socket and clears peers, id maps and the batch before a new
            // room is requested.
            ResetSession();
            string baseUrl = RelayUrl, version = GameVersion;
            // maxPlayers is clamped to 2..8: 1 becomes 2 and 12 becomes 8.
            string body = JsonUtility.ToJson(new CreateRequest
            {
                version = version, maxPlayers = Mathf.Clamp(maxPlayers, 2, NetSession.MaxPlayersCap),
            });
            CreateResponse room;
            // Errors here go through Fail without raising Failed; the caller gets them as a
            // RelayException instead.
            try
            {
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var res = await Http.PostAsync(baseUrl + "/rooms", content))
                {
                    string text = await res.Content.ReadAsStringAsync();
                    if (!res.IsSuccessStatusCode)
                        throw new RelayException(RelayError.RelayUnreachable,
                            string.Format("The online relay refused to create a game (HTTP {0}).",
                                (int)res.StatusCode));
                    room = JsonUtility.FromJson<CreateResponse>(text);
                }
            }
            catch (RelayException e) { Fail(e.Error, e.Message, false); throw; }
            catch (Exception e)
            {
                // Any other failure, such as a timeout or unreadable JSON, is wrapped as
                // RelayUnreachable with the root cause appended.
                var re = new RelayException(RelayError.RelayUnreachable,
                    RelayException.DefaultMessage(RelayError.RelayUnreachable)
                    + " (" + e.GetBaseException().Message + ")", e);
                Fail(re.Error, re.Message, false); throw re;
            }
            // Without a code and a host token no socket URL can be built.
            if (room == null || string.IsNullOrEmpty(room.code) || string.IsNullOrEmpty(room.hostToken))
            {
                Fail(RelayError.Protocol, "The online relay sent an unexpected answer.", false);
                throw new RelayException(RelayError.Protocol, LastErrorMessage);
            }
            var uri = new Uri(string.Format("{0}/rooms/{1}/ws?role=host&token={2}&v={3}&proto={4}",
                ToWs(baseUrl), room.code, room.hostToken, Uri.EscapeDataString(version),
                RelayProtocol.Version));
            await ConnectAsync(uri, true);
            // RoomCode is set only after the socket is open; a failed connect leaves it null.
            RoomCode = room.code;
            return room.code;
        }

        public async Task JoinRoomAsync(string code, string playerName)
        {
            ResetSession();
            // The pattern is checked after normalising, so "ab3 k7p" and "AB3-K7P" both become
            // "AB3K7P".
            string normalized = NormalizeCode(code);
            if (!CodePattern.IsMatch(normalized))
            {
                // A malformed code is reported as RoomNotFound without contacting the relay.
                Fail(RelayError.RoomNotFound, "Join codes are 6 letters and digits.", false);
                throw new RelayException(RelayError.RoomNotFound, LastErrorMessage);
            }
            // Blank names become "Player"; other names are trimmed, then URL-escaped.
            string name = string.IsNullOrWhiteSpace(playerName) ? "Player" : playerName.Trim();
            var uri = new Uri(string.Format("{0}/rooms/{1}/ws?role=client&name={2}&v={3}&proto={4}",
                ToWs(RelayUrl), normalized, Uri.EscapeDataString(name),
                Uri.EscapeDataString(GameVersion), RelayProtocol.Version));
            // Unless ForcedPath is "relay", the awaited WebRTC attempt below adds up to 6 s plus
            // 1.5 s before this method returns.
            await ConnectAsync(uri, false);
            RoomCode = normalized;
            // Upgrade off the relay once the room is ours; on failure the session
            // simply keeps running over the WebSocket.
            if (CloudflareRelayConfig.ForcedPath != "relay")
                await TryWebRtcAsync();
        }

        /// <summary>
        /// One WebRTC link. The <b>client</b> is the offerer; the <b>host</b> accepts
        /// whoever offers - ids from the relay are reused after a disconnect, so a
        /// rejoiner's fresh offer replaces any dead entry. <paramref name="remoteId"/>
        /// is the peer on the other end: 0 on a client, the sender's id on the host.
        /// </summary>
        RtcPeer CreatePeer(uint remoteId, bool offerer)
        {
            // ForcedPath "turn" is passed into the peer configuration. The ICE list is whatever
            // the relay's welcome carried, possibly null.
            var conf = RtcPeer.Configuration(_ice, CloudflareRelayConfig.ForcedPath == "turn");
            var peer = new RtcPeer(remoteId, offerer, conf,
                m => SendSignal(remoteId, m), this);
            peer.Packet += bytes =>
            {
                // A datagram is the host's first proof that the client switched
                // over - start sending on the link as well.
                if (IsRelayHost) peer.Active = true;
                // Datagrams are queued and handed to Netcode from PollEvent.
                _rtcInbox.Enqueue((remoteId, bytes));
            };
            // Only an active link reports its close; a link that never carried game traffic closes
            // without touching the session.
            peer.Closed += () => { if (peer.Active) _rtcClosed.Enqueue(remoteId); };
            // This overwrites any entry under that id without disposing it, so callers drop the
            // old peer first.
            _peers[remoteId] = peer;
            return peer;
        }

        void DropPeer(uint remoteId)
        {
            if (!_peers.TryGetValue(remoteId, out RtcPeer p)) return;
            // The entry is removed before disposal, so a repeated DropPeer for the same id does
            // nothing.
            _peers.Remove(remoteId);
            p.Dispose();
        }

        void SendSignal(uint to, SignalMessage m)
        {
            // Signals are dropped while the relay socket is closed.
            if (_socket == null || !_socket.IsOpen) return;
            byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(m));
            // Signals bypass the batch: a 5-byte header (type Signal, id = recipient) and the
            // UTF-8 JSON are sent as one message right away.
            var frame = new byte[RelayProtocol.Header + json.Length];
            RelayProtocol.WriteHeader(frame, 0, RelayProtocol.Signal, to);
            Buffer.BlockCopy(json, 0, frame, RelayProtocol.Header, json.Length);
            _socket.Send(frame, frame.Length);
        }

        /// <summary>Main thread: hand inbound signals to their peer.</summary>
        void PumpSignals()
        {
            if (_socket == null) return;
            while (_socket.Signals.TryDequeue(out RelayInbound msg))
            {
                SignalMessage s;
                try { s = JsonUtility.FromJson<SignalMessage>(Encoding.UTF8.GetString(msg.Payload)); }
                catch { continue; }       // garbage from the network - ignore
                if (s == null) continue;
                if (!IsRelayHost)
                {
                    // A client routes every signal to its single peer; without one, signals are
                    // discarded.
                    if (_peers.TryGetValue(0, out RtcPeer p)) p.Handle(s);
                }
                else
                {
                    // The host routes by the sender's relay id.
                    uint from = msg.Id;
                    switch (s.t)
                    {
                        // A fresh offer from a client is its (re)join: drop whatever
                        // stale connection holds that id before negotiating anew.
                        case "offer":
                            DropPeer(from);
                            RtcPeer np; try { np = CreatePeer(from, false); }
                            catch (Exception e)
                            {
                                Debug.LogWarning("[RTC] cannot create peer connection: " + e.Message);
                                break;          // no WebRTC here - keep relaying
                            }
                            np.Handle(s);
                            break;
                        // A client states its path once its WebRTC attempt ends; a
                        // WebSocket declaration drops the peer.
                        case "path":
                            if (_peers.TryGetValue(from, out RtcPeer p))
                            {
                                // A WebRTC claim counts only if the channel is already open on
                                // this side; otherwise the peer is dropped and that client stays
                                // relayed.
                                if (s.p == "rtc" && p.IsOpen) p.Active = true;
                                else DropPeer(from);
                            }
                            Debug.LogFormat("[Relay] client {0} uses {1}", from,
                                s.p == "rtc" ? "WebRTC" : "the WebSocket relay");
                            break;
                        default:
                            // Signals from senders without a peer are ignored.
                            if (_peers.TryGetValue(from, out RtcPeer m)) m.Handle(s);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Client side: negotiate the data channel while the relay socket stays
        /// connected, switch to it once open, and report which way the game now runs.
        /// Gives up when the peer fails, the relay link drops or the deadline passes.
        /// </summary>
        async Task TryWebRtcAsync()
        {
            float start = Time.realtimeSinceStartup;
            RtcPeer peer;
            try { peer = CreatePeer(0, true); }
            catch (Exception e)
            {
                Debug.LogWarning("[RTC] WebRTC unavailable, using the WebSocket relay: " + e.Message);
                // The host is told so it keeps relaying for this client.
                SendSignal(0, new SignalMessage { t = "path", p = "ws" });
                return;
            }
            // The client makes the offer; the host creates its peer when the offer arrives.
            StartCoroutine(peer.Offer());

            // The warning below names the same deadline.
            float end = start + CloudflareRelayConfig.RtcConnectTimeoutSeconds;
            // Signals are pumped here too, because PollEvent returns early until StartClient sets
            // _started.
            while (!peer.IsOpen && !peer.Failed && Time.realtimeSinceStartup < end && IsRelayConnected)
            {
                PumpSignals();
                await Task.Yield();
            }
            // The datachannel opens on the first working pair, usually the relay one
            // (host candidates are offered first); hold for a direct pair before
            // declaring, but keep the one we have if none arrives.
            if (peer.IsOpen)
            {
                StartCoroutine(peer.WaitForPath(1.5f));
                float pathEnd = Time.realtimeSinceStartup + 1.5f;
                while (peer.Path == NetPath.None && Time.realtimeSinceStartup < pathEnd) await Task.Yield();
                // Active is set even when no path arrived within 1.5 s; the link that opened is
                // kept.
                peer.Active = true;
                // Tell the host too; it also switches on the first datagram.
                SendSignal(0, new SignalMessage { t = "path", p = "rtc" });
                // Measured from before the peer was created, so this includes both waits.
                RtcSetupMs = (int)((Time.realtimeSinceStartup - start) * 1000);
                Debug.LogFormat("[Relay] WebRTC {0} link up in {1} ms", peer.Path, RtcSetupMs);
            }
            else
            {
                Debug.LogWarning(string.Format(
                    "[Relay] WebRTC did not connect in {0:0} s; using the WebSocket relay.", CloudflareRelayConfig.RtcConnectTimeoutSeconds));
                SendSignal(0, new SignalMessage { t = "path", p = "ws" });
                // The peer was never active, so dropping it queues no close.
                DropPeer(0);
            }
        }

        /// <summary>Selected candidate pair of the client's WebRTC link (empty without one).</summary>
        public string RtcPair => _peers.TryGetValue(0, out RtcPeer p) ? p.PairDescription : "";

        /// <summary>
        /// Optional join-screen preview: lobby, players, version. Null if the code
        /// is invalid or the room is gone; throws if the relay can't be reached.
        /// </summary>
        public async Task<RoomInfo> GetRoomInfoAsync(string code)
        {
            string c = NormalizeCode(code);
            // Malformed codes return null without a request.
            if (!CodePattern.IsMatch(c)) return null;
            try
            {
                using (var res = await Http.GetAsync(RelayUrl + "/rooms/" + c))
                {
                    // 404 means the room is gone; any other failure, including unreadable JSON,
                    // surfaces as RelayUnreachable.
                    if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                    res.EnsureSuccessStatusCode();
                    return JsonUtility.FromJson<RoomInfo>(await res.Content.ReadAsStringAsync());
                }
            }
            catch (Exception e)
            {
                throw new RelayException(RelayError.RelayUnreachable,
                    RelayException.DefaultMessage(RelayError.RelayUnreachable), e);
            }
        }

        public static string NormalizeCode(string code)
        {
            // Null becomes empty, which then fails the code pattern.
            if (code == null) return "";
            var sb = new StringBuilder(6);
            foreach (char c in code.ToUpperInvariant())
                if (!char.IsWhiteSpace(c) && c != '-') sb.Append(c);   // "AB3-K7P" reads fine
            return sb.ToString();
        }

        static string ToWs(string url)
        {
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + url.Substring(8);
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + url.Substring(7);
            return url;
        }

        async Task ConnectAsync(Uri uri, bool host)
        {
            var socket = new RelaySocket();
            try { await socket.ConnectAsync(uri, CloudflareRelayConfig.ConnectTimeoutSeconds); }
            catch (RelayException e)
            {
                // The socket is stored only once open; on failure it is disposed and the reset
                // state stays.
                socket.Dispose();
                Fail(e.Error, e.Message, false);
                throw;
            }
            _socket = socket;
            _ice = socket.Welcome?.iceServers;
            IsRelayHost = host;
            // A successful connect clears the previous error.
            LastError = RelayError.None;
            LastErrorMessage = null;
            RelayFlushLoop.Register(this);
        }

        /// <summary>Whether the relay handed this session a TURN server.</summary>
        public bool HasTurn
        {
            get
            {
                if (_ice == null) return false;
                foreach (var s in _ice)
                    if (s?.urls != null)
                        foreach (string u in s.urls)
                            if (u.StartsWith("turn", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        void DisposePeers()
        {
            foreach (RtcPeer p in _peers.Values) p.Dispose();
            _peers.Clear();
            _rtcInbox.Clear();
            _rtcClosed.Clear();
        }

        void ResetSession()
        {
            _socket?.Close();
            _socket = null;
            _started = false;
            RoomCode = null;
            RtcSetupMs = -1;
            _rtcLostAt = -1f;
            DisposePeers();
            _local.Clear();
            _relayToNgo.Clear();
            _ngoToRelay.Clear();
            // Transport ids restart at 1, because Netcode's server id is 0.
            _nextTransportId = 1;
            // The batch write position starts after the 5 reserved header bytes.
            _batchLength = RelayProtocol.Header;
            _batchFrames = 0;
            MessagesSent = PacketsSent = 0;
        }

        void Fail(RelayError error, string message, bool raise = true)
        {
            LastError = error;
            LastErrorMessage = message;
            Debug.LogWarning(string.Format("[Relay] {0}: {1}", error, message));
            // raise is false where the caller learns of the error from a return value or an
            // exception.
            if (raise) Failed?.Invoke(error, message);
        }

        // -------------------------------------------------------- transport

        public override void Initialize(NetworkManager networkManager = null)
        {
            _owner = networkManager;
            RelayFlushLoop.Register(this);
        }

        public override bool StartServer()
        {
            // Only a host whose room socket is already open can start, so the room must be created
            // first.
            if (_socket == null || !_socket.IsOpen || !IsRelayHost)
            {
                Fail(RelayError.ConnectionLost,
                    "Create an online game first (CloudflareRelayProvider.HostAsync).", false);
                return false;
            }
            _started = true;
            // Nobody else joins the host: no connect event, no handshake.
            return true;
        }

        public override bool StartClient()
        {
            if (_socket == null || !_socket.IsOpen || IsRelayHost)
            {
                Fail(RelayError.ConnectionLost,
                    "Join an online game first (CloudflareRelayProvider.JoinAsync).", false);
                return false;
            }
            _started = true;
            // The WebSocket opened by JoinRoomAsync is already the connection to the server.
            _local.Enqueue((NetEvent.Connect, ServerClientId));
            return true;
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            // Packets sent before Start, or after LinkDown cleared _started, are discarded.
            if (_socket == null || !_started) return;
            uint relayId = 0;
            // On a host, packets for a client id with no relay mapping are discarded.
            if (IsRelayHost && !_ngoToRelay.TryGetValue(clientId, out relayId)) return;
            // Once a peer is active, every delivery mode goes over the data channel.
            if (_peers.TryGetValue(relayId, out RtcPeer p) && p.Active && !p.Failed)
            {
                p.Send(payload, networkDelivery);
                PacketsSent++;
                return;
            }
            // WebSocket preserves order, so it honours reliable == unreliable-sequenced
            // too - the flags need no mapping onto relay semantics.
            AppendFrame(RelayProtocol.Data, relayId, payload);
        }

        public override NetEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            clientId = 0;
            payload = default;
            receiveTime = Time.realtimeSinceStartup;

            // Queued local events go out first, even before the transport is started.
            if (_local.Count > 0)
            {
                var (evt, id) = _local.Dequeue();
                clientId = id;
                return evt;
            }
            if (_socket == null || !_started) return NetEvent.Nothing;

            // Housekeeping once per frame: release what the loop coalesced, keep
            // the link alive, and notice when the server stops talking.
            if (_housekeepingFrame != Time.frameCount)
            {
                // Netcode calls PollEvent repeatedly until it returns Nothing, so this guard keeps
                // housekeeping to once per frame.
                _housekeepingFrame = Time.frameCount;
                Flush(false);
                _socket.KeepAlive(CloudflareRelayConfig.KeepAliveSeconds);
                // 15 s without any inbound message ends the session with Timeout; keepalives go
                // out every 5 s.
                if (_socket.IsOpen && _socket.MillisSinceReceive > CloudflareRelayConfig.ReceiveTimeoutSeconds * 1000f)
                {
                    _socket.Dispose();
                    return LinkDown(RelayError.Timeout, RelayException.DefaultMessage(RelayError.Timeout), out clientId);
                }
            }

            // WebRTC callbacks are serviced only while a peer exists.
            if (_peers.Count > 0) Unity.WebRTC.WebRTC.ExecutePendingTasks(0);
            PumpSignals();              // host answers client offers, client consumes answers

            // Closed WebRTC links: a client waits out a grace period, the host
            // drops the player behind the link.
            while (_rtcClosed.Count > 0)
            {
                // The host returns at most one Disconnect per call; remaining closes wait for the
                // next call.
                uint r = _rtcClosed.Dequeue();
                DropPeer(r);
                // A client does not report the loss here; the grace check at the end of this
                // method decides.
                if (!IsRelayHost)
                {
                    // Grace period: the relay may still be alive and able to carry us back.
                    if (_rtcLostAt < 0) _rtcLostAt = Time.realtimeSinceStartup;
                }
                else if (_relayToNgo.TryGetValue(r, out clientId))
                {
                    // Tell the relay to drop that client too, then report the disconnect.
                    _relayToNgo.Remove(r);
                    _ngoToRelay.Remove(clientId);
                    // A forced flush makes the relay drop the client now rather than at the next
                    // send slot.
                    AppendFrame(RelayProtocol.Disconnect, r, default);
                    Flush(true);
                    return NetEvent.Disconnect;
                }
            }
            while (_rtcInbox.Count > 0)
            {
                var (r, bytes) = _rtcInbox.Dequeue();
                if (IsRelayHost)
                {
                    // Datagrams from relay ids with no mapping, for example already disconnected
                    // clients, are skipped.
                    if (!_relayToNgo.TryGetValue(r, out clientId)) continue;
                }
                else clientId = ServerClientId;
                payload = new ArraySegment<byte>(bytes);
                return NetEvent.Data;
            }

            while (_socket.Inbox.TryDequeue(out RelayInbound msg))
            {
                // Relay events carry the socket's own receive time.
                receiveTime = msg.ReceiveTime;
                switch (msg.Type)
                {
                    case SocketClosed:
                        // Last message before the socket closes - surface why.
                        RelayError reason = RelayProtocol.ErrorFor(_socket.CloseCode);
                        return LinkDown(reason, RelaySocket.Describe(reason, _socket.CloseReason ?? ""), out clientId);

                    case RelayProtocol.Data:
                        if (IsRelayHost)
                        {
                            // Data from relay ids the host never saw connect, or has already
                            // dropped, is skipped.
                            if (!_relayToNgo.TryGetValue(msg.Id, out clientId)) continue;
                        }
                        else clientId = ServerClientId;
                        payload = new ArraySegment<byte>(msg.Payload);
                        return NetEvent.Data;

                    case RelayProtocol.Connect:
                        if (!IsRelayHost) continue;          // only hosts see client links
                        // A repeated Connect for a known relay id raises no second event.
                        if (!_relayToNgo.ContainsKey(msg.Id))
                        {
                            // Transport ids count up from 1 and are not reused within a session,
                            // even when the relay reuses an id.
                            clientId = _nextTransportId++;
                            _relayToNgo[msg.Id] = clientId;
                            _ngoToRelay[clientId] = msg.Id;
                            return NetEvent.Connect;
                        }
                        break;

                    case RelayProtocol.Disconnect:
                        DropPeer(msg.Id);                    // direct link ends with the relay's word
                        if (!IsRelayHost) continue;          // clients are told by the close, not this
                        // Ids already removed by a kick or a closed link raise no second
                        // Disconnect.
                        if (_relayToNgo.TryGetValue(msg.Id, out clientId))
                        {
                            _relayToNgo.Remove(msg.Id);
                            _ngoToRelay.Remove(clientId);
                            return NetEvent.Disconnect;
                        }
                        break;
                }
            }

            // The grace period is over - the direct link did not come back, so the
            // connection the game knows about is gone.
            if (_rtcLostAt >= 0 &&
                Time.realtimeSinceStartup - _rtcLostAt > RtcCloseGraceSeconds)
            {
                // The client's direct link closed more than 2 s ago. A socket close dequeued
                // before then would already have reported its own reason. Resetting first means
                // this loss is reported once.
                _rtcLostAt = -1;
                return LinkDown(RelayError.ConnectionLost, "Lost the connection to the host.", out clientId);
            }
            return NetEvent.Nothing;
        }

        /// <summary>
        /// The relay link is gone although the player never chose to leave: record
        /// the error, raise Failed and surface it as a Netcode event.
        /// </summary>
        /// <returns>Disconnect for clients, TransportFailure for a host.</returns>
        NetEvent LinkDown(RelayError error, string message, out ulong clientId)
        {
            clientId = ServerClientId;
            // Clearing _started makes later calls return Nothing once _local is empty, so the
            // failure surfaces once.
            _started = false;
            Fail(error, message);
            return IsRelayHost ? NetEvent.TransportFailure : NetEvent.Disconnect;
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            // Host side - kick.
            if (!IsRelayHost || !_ngoToRelay.TryGetValue(clientId, out uint relayId)) return;
            // The mappings go first, so the relay's later Disconnect for this id raises no second
            // event.
            _ngoToRelay.Remove(clientId);
            _relayToNgo.Remove(relayId);
            DropPeer(relayId);
            // During host shutdown the link is already going away - batching a
            // Disconnect and forcing a flush here would be pure noise.
            var chosen = _owner != null ? _owner : NetworkManager.Singleton;
            if (chosen != null && chosen.ShutdownInProgress) return;
            AppendFrame(RelayProtocol.Disconnect, relayId, default);
            Flush(true);   // don't lag the kick by a flush interval
        }

        public override void DisconnectLocalClient()
        {
            // Pending frames leave before the socket closes.
            Flush(true);
            _socket?.Close();
            _started = false;
            DisposePeers();     // the client left for good - let the peer go quiet
        }

        public override void Shutdown()
        {
            if (_socket != null)
            {
                Flush(true);
                _socket.Close();
            }
            _socket = null;
            _started = false;
            _local.Clear();
            _relayToNgo.Clear();
            _ngoToRelay.Clear();
            DisposePeers();
            // This stops the loop's ticks; a later Initialize or connect registers the transport
            // again.
            RelayFlushLoop.Unregister(this);
        }

        void OnDestroy() => Shutdown();

        // ------------------------------------------------------------ batching

        // Inbox message type that marks the socket's close.
        const byte SocketClosed = RelayInbound.ClosedType;
        // Length prefix of each frame inside a batch.
        const int FrameSizeBytes = 2;

        void AppendFrame(byte type, uint relayId, ArraySegment<byte> payload)
        {
            int frameSize = RelayProtocol.Header + payload.Count;
            // This counts every appended frame, control frames included; the direct path in Send
            // counts its own packets.
            PacketsSent++;

            // A frame over 0xFFFF bytes cannot carry a 2-byte length. A frame that would push the
            // batch past the message cap needs the batch sent first. In both cases the pending
            // batch is flushed, so earlier packets still leave first.
            if (frameSize > RelayProtocol.MaxBatchedFrame ||
                _batchLength + FrameSizeBytes + frameSize > RelayProtocol.MaxMessageBytes)
            {
                Flush(true);                            // keep ordering, then send alone
                // Only oversized frames are sent alone. One that merely overflowed the batch falls
                // through and starts the fresh batch.
                if (frameSize > RelayProtocol.MaxBatchedFrame)
                {
                    // Above the 1,000,000-byte message cap the packet is discarded and logged.
                    if (frameSize > RelayProtocol.MaxMessageBytes)
                    {
                        Debug.LogError(string.Format("[Relay] Dropped a {0} byte packet (relay limit {1}).",
                            frameSize, RelayProtocol.MaxMessageBytes));
                        return;
                    }
                    var frame = new byte[frameSize];
                    RelayProtocol.WriteHeader(frame, 0, type, relayId);
                    if (payload.Count > 0)
                        Buffer.BlockCopy(payload.Array, payload.Offset, frame, RelayProtocol.Header, payload.Count);
                    _socket.Send(frame, frameSize);
                    MessagesSent++;
                    return;
                }
            }

            EnsureCapacity(_batchLength + FrameSizeBytes + frameSize);
            // The inner length prefix is little-endian: a 105-byte frame writes 0x69, 0x00.
            _batch[_batchLength] = (byte)frameSize;
            _batch[_batchLength + 1] = (byte)(frameSize >> 8);
            RelayProtocol.WriteHeader(_batch, _batchLength + FrameSizeBytes, type, relayId);
            if (payload.Count > 0)
                Buffer.BlockCopy(payload.Array, payload.Offset,
                    _batch, _batchLength + FrameSizeBytes + RelayProtocol.Header, payload.Count);
            _batchLength += FrameSizeBytes + frameSize;
            _batchFrames++;
        }

        void EnsureCapacity(int size)
        {
            if (size <= _batch.Length) return;
            // The buffer grows to at least double: 4096 becomes 8192 even when only 4100 bytes are
            // needed.
            Array.Resize(ref _batch, Math.Max(size, _batch.Length * 2));
        }

        /// <summary>Main-loop tick from RelayFlushLoop - signals promptly even while
        /// nobody is pulling PollEvent.</summary>
        internal void Tick()
        {
            PumpSignals();
            Flush(false);
        }

        /// <summary>
        /// Send the batch. Called each frame from PollEvent and the flush loop
        /// (limited to MaxSendRate), or immediately for control messages.
        /// </summary>
        internal void Flush(bool force)
        {
            if (_batchFrames == 0 || _socket == null) return;
            float now = Time.realtimeSinceStartup;
            // The gap is 90% of one send slot. At MaxSendRate 30 a flush waits 0.03 s rather than
            // 0.033 s, so a frame that lands slightly early does not hold the batch back a whole
            // frame. A rate below 1 counts as 1.
            if (!force && _lastFlush >= 0 && now - _lastFlush < 0.9f / Mathf.Max(1, MaxSendRate)) return;
            _lastFlush = now;

            byte[] message;
            int length;
            // A lone frame goes out bare, without the Batch wrapper. One 100-byte payload gives
            // frameSize 105 and _batchLength 5 + 2 + 105 = 112, so 105 bytes are copied from
            // offset 7.
            if (_batchFrames == 1)
            {
                length = _batchLength - RelayProtocol.Header - FrameSizeBytes;
                message = new byte[length];
                Buffer.BlockCopy(_batch, RelayProtocol.Header + FrameSizeBytes, message, 0, length);
            }
            else
            {
                // Several frames share one message. The 5 reserved leading bytes become a Batch
                // header with id 0, followed by the length-prefixed frames in the order they were
                // appended.
                RelayProtocol.WriteHeader(_batch, 0, RelayProtocol.Batch, 0);
                length = _batchLength;
                message = new byte[length];
                Buffer.BlockCopy(_batch, 0, message, 0, length);
            }

            _socket.Send(message, length);
            MessagesSent++;
            // The write position restarts at Header, which keeps the first 5 bytes free for the
            // next Batch header.
            _batchLength = RelayProtocol.Header;
            _batchFrames = 0;
        }

        // ------------------------------------------------------------- state

        RelaySocket _socket;
        bool _started;
        RelayIceServer[] _ice;
        NetworkManager _owner;

        readonly Queue<(NetEvent, ulong)> _local = new Queue<(NetEvent, ulong)>();

        readonly Dictionary<uint, ulong> _relayToNgo = new Dictionary<uint, ulong>();
        readonly Dictionary<ulong, uint> _ngoToRelay = new Dictionary<ulong, uint>();
        ulong _nextTransportId = 1;

        // Peers by relay id: the host holds one per client, a client holds the
        // single link to the host under id 0.
        readonly Dictionary<uint, RtcPeer> _peers = new Dictionary<uint, RtcPeer>();
        readonly Queue<(uint from, byte[] bytes)> _rtcInbox = new Queue<(uint, byte[])>();
        readonly Queue<uint> _rtcClosed = new Queue<uint>();
        /// <summary>Time this client's last WebRTC link took to come up, ms (-1 = none).</summary>
        public int RtcSetupMs { get; private set; } = -1;
        float _rtcLostAt = -1f;             // -1 = not waiting; start of the post-loss grace window

        byte[] _batch = new byte[4096];
        int _batchLength = RelayProtocol.Header;
        int _batchFrames;
        float _lastFlush = -1f;
        int _housekeepingFrame = -1;

        static readonly Regex CodePattern = new Regex("^[23456789ABCDEFGHJKMNPQRSTUVWXYZ]{6}$");
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // -------------------------------------------------------- HTTP models

        [Serializable] sealed class CreateRequest { public string version; public int maxPlayers; }
        [Serializable] sealed class CreateResponse { public string code; public string hostToken; public int maxPlayers; public string error; }

        /// <summary>Shape of GET /rooms/{code}, camelCase to match the relay.</summary>
        [Serializable]
        public sealed class RoomInfo
        {
            public string code; public bool open; public int players; public int maxPlayers; public string version;
        }
    }

    /// <summary>
    /// Pumps CloudflareRelayTransports on the Unity main loop, independent of
    /// whether a player's Update happens to run – signaling and batch
    /// coalescing must keep moving in menus too.
    /// </summary>
    static class RelayFlushLoop
    {
        static readonly List<CloudflareRelayTransport> Active = new List<CloudflareRelayTransport>();
        static bool _installed;

        public static void Register(CloudflareRelayTransport t)
        {
            // A transport is listed once, however often it registers.
            if (!Active.Contains(t)) Active.Add(t);
            // The player loop is patched only once per play session.
            if (_installed) return;

            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                if (loop.subSystemList[i].type != typeof(UnityEngine.PlayerLoop.PostLateUpdate)) continue;
                var subs = new List<UnityEngine.LowLevel.PlayerLoopSystem>(loop.subSystemList[i].subSystemList ?? Array.Empty<UnityEngine.LowLevel.PlayerLoopSystem>());
                // This removes an entry left by an earlier install, so the system runs once per
                // frame.
                subs.RemoveAll(s => s.type == typeof(RelayFlushLoop));
                subs.Add(new UnityEngine.LowLevel.PlayerLoopSystem { type = typeof(RelayFlushLoop), updateDelegate = Run });
                loop.subSystemList[i].subSystemList = subs.ToArray();
                UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
                _installed = true;
                break;
            }
        }

        public static void Unregister(CloudflareRelayTransport t) => Active.Remove(t);

        static void Run()
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                // Unity's == reports destroyed components as null; those are removed from the
                // list.
                if (Active[i] == null) { Active.RemoveAt(i); continue; }
                Active[i].Tick();
            }
        }

        /// <summary>
        /// With domain reload disabled, statics survive between play sessions; this reset makes the
        /// loop install again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Active.Clear(); _installed = false; }
    }
}
