/*
 * Runs one WebRTC peer link for a netcode transport, with signalling sent out through the signal
 * callback and received through Handle. The offerer runs Offer and the answerer replies from
 * Answer, and ICE candidates that arrive early are queued until a remote description is applied.
 * Send frames each payload with a one-byte header, plus a 16-bit sequence for sequenced traffic.
 * OnMessage removes that framing, drops stale sequenced packets, rebuilds chunked reliable
 * payloads and raises Packet. Once both channels are open, a coroutine fills Path, RttMs and
 * PairDescription from connection stats, and Fail raises Closed at most once, but never after
 * Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.WebRTC;
using UnityEngine;

namespace HeadPoper.Net.Transports
{
    /// <summary>
    /// One WebRTC connection with an unordered, non-retransmitting data channel for unreliable traffic
    /// and an ordered data channel for reliable traffic. The MonoBehaviour is only used to run the
    /// negotiation and stats coroutines.
    ///
    /// Unreliable and UnreliableSequenced both ride the unordered channel; the sequenced kind carries a
    /// 16-bit sequence number so stale packets are dropped. All reliable kinds ride the ordered channel,
    /// and payloads larger than one chunk are split and reassembled in software.
    /// </summary>
    sealed class RtcPeer : IDisposable
    {
        public readonly uint RemoteId;
        public readonly bool Offerer;

        /// <summary>True while both data channels exist and are open.</summary>
        public bool IsOpen => _u != null && _r != null && _u.ReadyState == RTCDataChannelState.Open && _r.ReadyState == RTCDataChannelState.Open;
        /// <summary>
        /// Set from outside this class and read only by the channel close handler, where it makes a
        /// close count as a failure even if the channels never opened.
        /// </summary>
        public bool Active;
        /// <summary>Set once the connection or a data channel has failed or closed. There is no automatic
        /// recovery, so the owner of this peer must tear it down and rebuild it.</summary>
        public bool Failed { get; private set; }
        public NetPath Path { get; private set; }
        /// <summary>
        /// Stays -1 until a stats report yields a round-trip time.
        /// </summary>
        public int RttMs { get; private set; } = -1;
        public string PairDescription { get; private set; } = "";
        public long PacketsSent { get; private set; }

        public event Action<byte[]> Packet;
        public event Action Closed;

        readonly RTCPeerConnection _pc;
        /// <summary>
        /// Candidates received before the remote description is set, which are added in arrival
        /// order once ApplyRemote succeeds.
        /// </summary>
        readonly List<RTCIceCandidateInit> _pendingCandidates = new List<RTCIceCandidateInit>();
        readonly Action<SignalMessage> _signal;
        readonly MonoBehaviour _runner;
        RTCDataChannel _u, _r;
        bool _remoteSet;
        /// <summary>
        /// Becomes true the first time both channels are open, so the stats coroutine starts only
        /// once.
        /// </summary>
        bool IsOpenOnce;

        const int ChunkSize = 16 * 1024;
        const ulong MaxUnreliableBuffered = 256 * 1024;

        ushort _sendSeq;
        /// <summary>
        /// -1 means no sequenced packet has arrived yet, so the first one is always accepted.
        /// </summary>
        int _recvSeq = -1;
        /// <summary>
        /// Holds chunk bodies of a reliable payload until its final chunk arrives, which works only
        /// because the reliable channel is ordered.
        /// </summary>
        readonly List<byte> _reassembly = new List<byte>();

        bool _disposed;
        float _nextStats;

        public RtcPeer(
            uint remoteId,
            bool offerer,
            RTCConfiguration config,
            Action<SignalMessage> signal,
            MonoBehaviour runner)
        {
            RemoteId = remoteId;
            Offerer = offerer;
            _signal = signal;
            _runner = runner;
            _pc = new RTCPeerConnection(ref config);

            _pc.OnIceCandidate = (candidate) =>
            {
                // An empty candidate string is skipped rather than signalled.
                if (_disposed || candidate == null || string.IsNullOrEmpty(candidate.Candidate))
                {
                    return;
                }
                _signal(new SignalMessage
                {
                    t = "cand",
                    c = candidate.Candidate,
                    mid = candidate.SdpMid,
                    idx = candidate.SdpMLineIndex.HasValue ? candidate.SdpMLineIndex.Value : -1,
                });
            };
            _pc.OnConnectionStateChange = (state) =>
            {
                if (state == RTCPeerConnectionState.Failed || state == RTCPeerConnectionState.Closed)
                {
                    Fail();
                }
            };

            if (offerer)
            {
                // Both channels must exist before offering; the answering side learns of them via OnDataChannel.
                _u = _pc.CreateDataChannel("u", new RTCDataChannelInit { ordered = false, maxRetransmits = 0 });
                _r = _pc.CreateDataChannel("r", new RTCDataChannelInit { ordered = true });
                Wire(_u); Wire(_r);
            }
            else
            {
                _pc.OnDataChannel = (ch) =>
                {
                    // The answerer picks up the channels by the labels the offerer used and
                    // ignores channels with any other label.
                    if (ch.Label == "u") _u = ch;
                    else if (ch.Label == "r") _r = ch;
                    else return;
                    Wire(ch);
                };
            }
        }

        /// <summary>
        /// Builds the peer configuration from relay-supplied servers, dropping null entries and
        /// entries with no URLs, and turning null credentials into empty strings. relayOnly limits
        /// ICE to relayed candidates.
        /// </summary>
        public static RTCConfiguration Configuration(RelayIceServer[] servers, bool relayOnly)
        {
            var ice = new List<RTCIceServer>();
            if (servers != null)
            {
                foreach (var s in servers)
                {
                    if (s == null || s.urls == null || s.urls.Length == 0) continue;
                    ice.Add(new RTCIceServer
                    {
                        urls = s.urls,
                        username = s.username ?? "",
                        credential = s.credential ?? "",
                    });
                }
            }
            // With no usable servers, fall back to plain STUN.
            if (ice.Count == 0) ice.Add(new RTCIceServer { urls = new[] { "stun:stun.cloudflare.com:3478" } });

            return new RTCConfiguration
            {
                iceServers = ice.ToArray(),
                iceTransportPolicy = relayOnly ? RTCIceTransportPolicy.Relay : RTCIceTransportPolicy.All,
            };
        }

        void Wire(RTCDataChannel ch)
        {
            ch.OnMessage = (bytes) => OnMessage(ch, bytes);
            ch.OnClose = () =>
            {
                // A channel that closes before the link ever opened is ignored unless Active is
                // set.
                if (Active || IsOpenOnce) Fail();
            };
            ch.OnOpen = OnChannelOpen;
            if (ch.ReadyState == RTCDataChannelState.Open)
            {
                // A channel that is already open when wired would never fire OnOpen, so the open
                // logic runs here directly.
                OnChannelOpen();
            }
        }

        void OnChannelOpen()
        {
            // Each channel calls this when it opens, and only the call made once both are open
            // gets through the IsOpen check.
            if (!IsOpen || IsOpenOnce)
            {
                return;
            }
            IsOpenOnce = true;
            _runner.StartCoroutine(RefreshStats());
        }

        /// <summary>
        /// Run as a coroutine by the offerer. Every await is followed by a dispose check, and any
        /// error marks the peer Failed without sending an offer.
        /// </summary>
        public IEnumerator Offer()
        {
            var op = _pc.CreateOffer();
            yield return op;
            if (_disposed)
            {
                yield break;
            }
            if (op.IsError)
            {
                Debug.LogWarning("[RTC] CreateOffer: " + op.Error.message);
                Fail();
                yield break;
            }
            var desc = op.Desc;
            var setLocal = _pc.SetLocalDescription(ref desc);
            yield return setLocal;
            if (_disposed)
            {
                yield break;
            }
            if (setLocal.IsError)
            {
                Debug.LogWarning("[RTC] SetLocalDescription: " + setLocal.Error.message);
                Fail();
                yield break;
            }
            _signal(new SignalMessage { t = "offer", sdp = desc.sdp });
        }

        public void Handle(SignalMessage m)
        {
            if (_disposed || m == null)
            {
                return;
            }
            switch (m.t)
            {
                case "offer":
                    // Each side ignores the description type it should itself produce.
                    if (!Offerer) _runner.StartCoroutine(Answer(m.sdp));
                    break;
                case "answer":
                    if (Offerer) _runner.StartCoroutine(ApplyRemote(RTCSdpType.Answer, m.sdp));
                    break;
                case "cand":
                    // Candidates that come before the remote description would fail to add, so
                    // they are held back.
                    var init = new RTCIceCandidateInit { candidate = m.c, sdpMid = m.mid, sdpMLineIndex = m.idx < 0 ? (int?)null : m.idx };
                    if (_remoteSet) AddCandidate(init); else _pendingCandidates.Add(init);
                    break;
            }
        }

        IEnumerator Answer(string sdp)
        {
            // Unity runs the nested coroutine to completion, but it returns no status, so its
            // failure shows only through Failed.
            yield return ApplyRemote(RTCSdpType.Offer, sdp);
            if (_disposed || Failed)
            {
                yield break;
            }
            var op = _pc.CreateAnswer();
            yield return op;
            if (_disposed)
            {
                yield break;
            }
            if (op.IsError)
            {
                Debug.LogWarning("[RTC] CreateAnswer: " + op.Error.message);
                Fail();
                yield break;
            }
            var desc = op.Desc;
            var setLocal = _pc.SetLocalDescription(ref desc);
            yield return setLocal;
            if (_disposed)
            {
                yield break;
            }
            if (setLocal.IsError)
            {
                Debug.LogWarning("[RTC] SetLocalDescription: " + setLocal.Error.message);
                Fail();
                yield break;
            }
            _signal(new SignalMessage { t = "answer", sdp = desc.sdp });
        }

        IEnumerator ApplyRemote(RTCSdpType type, string sdp)
        {
            var desc = new RTCSessionDescription { type = type, sdp = sdp };
            var op = _pc.SetRemoteDescription(ref desc);
            yield return op;
            if (_disposed)
            {
                yield break;
            }
            if (op.IsError)
            {
                Debug.LogWarning("[RTC] SetRemoteDescription: " + op.Error.message);
                Fail();
                yield break;
            }
            _remoteSet = true;
            foreach (var c in _pendingCandidates)
            {
                AddCandidate(c);
            }
            _pendingCandidates.Clear();
        }

        void AddCandidate(RTCIceCandidateInit init)
        {
            // A bad candidate is logged and skipped without failing the connection.
            try { _pc.AddIceCandidate(new RTCIceCandidate(init)); }
            catch (Exception e) { Debug.LogWarning("[RTC] AddIceCandidate: " + e.Message); }
        }

        /// <summary>
        /// Drops the payload while the link is not open. PacketsSent counts every call that passes
        /// that check, including unreliable packets dropped for backpressure.
        /// </summary>
        public void Send(ArraySegment<byte> payload, NetworkDelivery delivery)
        {
            if (!IsOpen)
            {
                return;
            }
            PacketsSent++;
            var reliable = delivery != NetworkDelivery.Unreliable && delivery != NetworkDelivery.UnreliableSequenced;
            if (!reliable)
            {
                // When more than 256 KiB is queued on the unordered channel, new unreliable
                // packets are discarded rather than adding to the backlog.
                if (_u.BufferedAmount > MaxUnreliableBuffered)
                {
                    return;
                }
                var sequenced = delivery == NetworkDelivery.UnreliableSequenced;
                int head = sequenced ? 3 : 1;
                var buf = new byte[head + payload.Count];
                buf[0] = sequenced ? (byte)1 : (byte)0;
                if (sequenced)
                {
                    // The counter is bumped before use, so the first sequence sent is 1, and it
                    // wraps from 65535 to 0. It is written low byte first.
                    _sendSeq++;
                    buf[1] = (byte)_sendSeq;
                    buf[2] = (byte)(_sendSeq >> 8);
                }
                Buffer.BlockCopy(payload.Array, payload.Offset, buf, head, payload.Count);
                _u.Send(buf);
                return;
            }
            // Payloads up to exactly 16384 bytes, including empty ones, go as one frame with
            // header 0.
            if (payload.Count <= ChunkSize)
            {
                var buf = new byte[1 + payload.Count];
                Buffer.BlockCopy(payload.Array, payload.Offset, buf, 1, payload.Count);
                _r.Send(buf);
                return;
            }
            // Larger payloads are split into chunks, each tagged 1 except the last, which is
            // tagged 2. For example, 40000 bytes become chunks of 16384 (1), 16384 (1) and 7232
            // (2).
            for (int off = 0; off < payload.Count; off += ChunkSize)
            {
                int len = Math.Min(ChunkSize, payload.Count - off);
                var buf = new byte[1 + len];
                buf[0] = off + len >= payload.Count ? (byte)2 : (byte)1;
                Buffer.BlockCopy(payload.Array, payload.Offset + off, buf, 1, len);
                _r.Send(buf);
            }
        }

        void OnMessage(RTCDataChannel ch, byte[] bytes)
        {
            if (_disposed || bytes == null || bytes.Length < 1)
            {
                return;
            }
            if (ch == _u)
            {
                // On the unordered channel, any header byte other than 1 is treated as an
                // unsequenced frame with a one-byte header.
                int o = 1;
                if (bytes[0] == 1)
                {
                    if (bytes.Length < 3)
                    {
                        return;
                    }
                    int seq = bytes[1] | (bytes[2] << 8);
                    // The 16-bit difference is read as signed, so a packet counts as newer only if
                    // it is within half the sequence range ahead. With a last value of 65535, seq
                    // 1 gives a difference of 2 and is kept, while with a last value of 10, seq 5
                    // gives -5 and is dropped, as are duplicates.
                    if (_recvSeq >= 0 && (short)(seq - _recvSeq) <= 0)
                    {
                        return;
                    }
                    _recvSeq = seq;
                    o = 3;
                }
                Deliver(bytes, o, bytes.Length - o);
            }
            else
            {
                // Reliable headers mean 0 for a whole payload, 1 for a middle chunk and 2 for the
                // last chunk, and any other header byte is ignored.
                switch (bytes[0])
                {
                    case 0:
                        Deliver(bytes, 1, bytes.Length - 1);
                        break;
                    case 1:
                        for (int i = 1; i < bytes.Length; i++) _reassembly.Add(bytes[i]);
                        break;
                    case 2:
                        for (int i = 1; i < bytes.Length; i++) _reassembly.Add(bytes[i]);
                        // A final chunk with nothing buffered delivers just its own body.
                        var whole = _reassembly.ToArray();
                        _reassembly.Clear();
                        Packet?.Invoke(whole);
                        break;
                }
            }
        }

        void Deliver(byte[] bytes, int offset, int count)
        {
            // Copies the slice so that each handler gets an array holding exactly the payload.
            var copy = new byte[count];
            Buffer.BlockCopy(bytes, offset, copy, 0, count);
            Packet?.Invoke(copy);
        }

        /// <summary>
        /// Checks every frame but queries stats at most every two seconds, and stops once the peer
        /// is disposed or Failed.
        /// </summary>
        IEnumerator RefreshStats()
        {
            while (!_disposed && !Failed)
            {
                if (Time.realtimeSinceStartup >= _nextStats)
                {
                    _nextStats = Time.realtimeSinceStartup + 2f;
                    var op = _pc.GetStats();
                    yield return op;
                    if (_disposed)
                    {
                        yield break;
                    }
                    if (!op.IsError && op.Value != null)
                    {
                        // The report is disposed as soon as it has been read.
                        using (var report = op.Value)
                        {
                            ReadStats(report);
                        }
                    }
                }
                yield return null;
            }
        }

        void ReadStats(RTCStatsReport report)
        {
            RTCIceCandidatePairStats pair = null;
            // Prefers the candidate pair that a transport reports as selected.
            foreach (var s in report.Stats.Values)
            {
                if (s is RTCTransportStats t && !string.IsNullOrEmpty(t.selectedCandidatePairId) &&
                    report.TryGetValue(t.selectedCandidatePairId, out var p) && p is RTCIceCandidatePairStats ip)
                {
                    pair = ip;
                    break;
                }
            }
            if (pair == null)
            {
                // Without a selected pair, the first nominated pair in the succeeded state is
                // used.
                foreach (var s in report.Stats.Values)
                {
                    if (s is RTCIceCandidatePairStats pp && pp.nominated && pp.state == "succeeded")
                    {
                        pair = pp;
                        break;
                    }
                }
            }
            if (pair == null)
            {
                return;
            }
            var local = Candidate(report, pair.localCandidateId);
            var remote = Candidate(report, pair.remoteCandidateId);
            if (local == null || remote == null)
            {
                return;
            }
            // The path counts as relayed if either end is a relay candidate.
            Path = local.candidateType == "relay" || remote.candidateType == "relay" ? NetPath.Relay : NetPath.Direct;
            PairDescription = local.candidateType + "/" + local.protocol + " -> " + remote.candidateType + "/" + remote.protocol;
            if (pair.currentRoundTripTime > 0)
            {
                // The current RTT is in seconds, so 0.0426 becomes 43 ms.
                RttMs = (int)Math.Round(pair.currentRoundTripTime * 1000.0);
            }
            else if (pair.totalRoundTripTime > 0 && pair.responsesReceived > 0)
            {
                // Otherwise the average over responses is used, so 1.2 s total over 40 responses
                // gives 30 ms. When neither value is present, RttMs keeps its previous value.
                RttMs = (int)Math.Round(pair.totalRoundTripTime / pair.responsesReceived * 1000.0);
            }
        }

        static RTCIceCandidateStats Candidate(RTCStatsReport report, string id)
        {
            if (string.IsNullOrEmpty(id) || !report.TryGetValue(id, out var s))
            {
                return null;
            }
            // Yields null when the id is missing or refers to stats of another kind.
            return s as RTCIceCandidateStats;
        }

        /// <summary>
        /// Ends when Path leaves NetPath.None, the peer fails or is disposed, or the timeout
        /// passes. The outcome is not reported, so callers have to check Path afterwards.
        /// </summary>
        public IEnumerator WaitForPath(float timeout)
        {
            float end = Time.realtimeSinceStartup + timeout;
            // Resets the stats timer so the running stats loop queries right away instead of
            // waiting out its two-second interval.
            _nextStats = 0f;
            while (Path == NetPath.None && !_disposed && !Failed && Time.realtimeSinceStartup < end)
            {
                yield return null;
            }
        }

        void Fail()
        {
            // Guarantees Closed fires at most once and never after Dispose.
            if (Failed || _disposed)
            {
                return;
            }
            Failed = true;
            Closed?.Invoke();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set first so that close callbacks fired by the calls below reach Fail while disposed
            // and do not raise Closed.
            _disposed = true;
            try { _u?.Close(); } catch { }
            try { _r?.Close(); } catch { }
            // Channels and connection are all closed before any of them is disposed, and
            // exceptions from teardown are swallowed.
            try { _pc.Close(); } catch { }
            try
            {
                _u?.Dispose();
                _r?.Dispose();
                _pc.Dispose();
            }
            catch { }
        }
    }
}
