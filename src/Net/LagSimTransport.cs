/*
 * Wraps another transport to add delay, jitter and loss to its traffic. Sends are dropped or
 * queued with a due time, then passed to the inner transport from OnPostLateUpdate once due. Inner
 * events, whether pushed through OnTransportEvent or pulled in PollEvent, share one incoming queue
 * and are handed out one per PollEvent call. Configure must run before Initialize and the other
 * overrides, which all use the inner transport without a null check.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net {
    /// <summary>
    /// Development wrapper around another transport that adds simulated
    /// latency, jitter and packet loss. <see cref="Configure"/> sets the
    /// inner transport and the simulation. Delayed packets are held and
    /// released from the Early/PostLateUpdate calls once their time has
    /// elapsed; order in each direction is preserved.
    /// </summary>
    public sealed class LagSimTransport : NetworkTransport {
        /// <summary>
        /// One queued item for either direction: outgoing items use Delivery, incoming ones use
        /// Event and ReceiveTime. Length is stored separately because Data is null for an empty
        /// incoming payload.
        /// </summary>
        private struct Packet {
            public double Due;
            public ulong ClientId;
            public byte[] Data;
            public int Length;
            public NetworkDelivery Delivery;
            public NetworkEvent Event;
            public float ReceiveTime;
        }

        private NetworkTransport _inner;
        private readonly Queue<Packet> _outgoing = new Queue<Packet>(256);
        private readonly Queue<Packet> _incoming = new Queue<Packet>(256);
        /// <summary>
        /// The fixed seed repeats the same drop and jitter draws for the same sequence of calls.
        /// </summary>
        private readonly System.Random _random = new System.Random(1234);

        private float _oneWay;        // seconds
        private float _jitter;        // seconds, uniform [0, jitter]
        private float _loss;          // 0..1
        /// <summary>
        /// Due time of the most recent packet in each direction, which DueTime uses as a floor.
        /// </summary>
        private double _lastOutDue, _lastInDue;
        private bool _subscribed;

        public NetworkTransport Inner => _inner;
        public int AddedRttMs => Mathf.RoundToInt(_oneWay * 2000f);
        public float LossPercent => _loss * 100f;

        public void Configure(NetworkTransport inner, int addedRttMs, int jitterMs, float lossPercent) {
            // The handler is detached from the old inner transport before it is replaced, so its
            // events stop reaching this queue; Initialize attaches it to the new one.
            if (_subscribed && _inner != null) _inner.OnTransportEvent -= OnInnerEvent;
            _subscribed = false;
            _inner = inner;
            // Example: 100 ms added RTT gives 0.05 s each way, and AddedRttMs turns 0.05 * 2000
            // back into 100.
            _oneWay = Mathf.Max(0, addedRttMs) * 0.0005f;       // half the RTT per direction
            _jitter = Mathf.Max(0, jitterMs) * 0.001f;
            _loss = Mathf.Clamp01(lossPercent * 0.01f);
            // Queued packets are discarded, not passed to the new inner transport.
            _outgoing.Clear();
            _incoming.Clear();
        }

        private static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>Delivery time for the next packet in one direction. Never
        /// earlier than its predecessor's, so packets are not reordered.</summary>
        private double DueTime(ref double last) {
            // Example: now 10.00 s, one-way 0.05 s, jitter 0.02 s, draw 0.5 gives 10.06 s; if the
            // previous packet is due at 10.07 s, this one also becomes 10.07 s.
            double due = Now + _oneWay + (_jitter > 0 ? _random.NextDouble() * _jitter : 0);
            if (due < last) due = last;
            last = due;
            return due;
        }

        // ----------------------------------------------- NetworkTransport

        public override ulong ServerClientId => _inner.ServerClientId;

        public override void Initialize(NetworkManager networkManager = null) {
            _inner.Initialize(networkManager);
            // The flag stops a second Initialize from attaching the handler twice.
            if (!_subscribed) { _inner.OnTransportEvent += OnInnerEvent; _subscribed = true; }
        }

        public override bool StartClient() => _inner.StartClient();
        public override bool StartServer() => _inner.StartServer();
        public override void DisconnectRemoteClient(ulong clientId) => _inner.DisconnectRemoteClient(clientId);
        public override void DisconnectLocalClient() => _inner.DisconnectLocalClient();
        /// <summary>
        /// The inner transport measures only the real link, so the simulated RTT is added on top.
        /// </summary>
        public override ulong GetCurrentRtt(ulong clientId) => _inner.GetCurrentRtt(clientId) + (ulong)AddedRttMs;

        public override void Shutdown() {
            _outgoing.Clear();
            _incoming.Clear();
            if (_subscribed && _inner != null) _inner.OnTransportEvent -= OnInnerEvent;
            _subscribed = false;
            _inner?.Shutdown();
        }

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery) {
            // Only unreliable traffic is dropped; reliable delivery stays
            // intact, as on a real link.
            if (networkDelivery is NetworkDelivery.Unreliable or NetworkDelivery.UnreliableSequenced
                && _loss > 0f && _random.NextDouble() < _loss) return;

            // With no delay set, a send that survived the loss check goes straight to the inner
            // transport.
            if (_oneWay <= 0f && _jitter <= 0f) { _inner.Send(clientId, payload, networkDelivery); return; }
            // The bytes are copied so the queued packet does not depend on the caller's buffer
            // after Send returns.
            _outgoing.Enqueue(new Packet {
                Due = DueTime(ref _lastOutDue), ClientId = clientId,
                Data = Copy(payload), Length = payload.Count, Delivery = networkDelivery
            });
        }

        private void OnInnerEvent(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime) {
            QueueIncoming(eventType, clientId, payload, receiveTime);
        }

        private void QueueIncoming(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime) {
            // Incoming events are never dropped, because loss applies only in Send.
            _incoming.Enqueue(new Packet {
                Due = DueTime(ref _lastInDue), ClientId = clientId,
                Data = payload.Count > 0 ? Copy(payload) : null, Length = payload.Count,
                Event = eventType, ReceiveTime = receiveTime
            });
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime) {
            // Drain raw events eagerly; each is released by our clock, one
            // event per call.
            while (true) {
                // The inner transport is polled until it reports Nothing, so every pending raw
                // event is timestamped now, not when its turn comes.
                var raw = _inner.PollEvent(out var cid, out var buf, out var rt);
                if (raw == NetworkEvent.Nothing) break;
                QueueIncoming(raw, cid, buf, rt);
            }
            // Only the head is checked: due times never decrease, so if it is not due, nothing
            // behind it is.
            if (_incoming.Count > 0 && _incoming.Peek().Due <= Now) {
                var p = _incoming.Dequeue();
                clientId = p.ClientId;
                payload = p.Data == null ? default : new ArraySegment<byte>(p.Data, 0, p.Length);
                // The reported receive time is when the event is released, not when the inner
                // transport received it.
                receiveTime = Time.realtimeSinceStartup;
                return p.Event;
            }
            clientId = 0; payload = default; receiveTime = Time.realtimeSinceStartup;
            return NetworkEvent.Nothing;
        }

        protected override void OnEarlyUpdate() => _inner.EarlyUpdate();

        protected override void OnPostLateUpdate() {
            double now = Now;
            // Due outgoing packets are handed to the inner transport before its PostLateUpdate
            // runs in the same call.
            while (_outgoing.Count > 0 && _outgoing.Peek().Due <= now) {
                var p = _outgoing.Dequeue();
                _inner.Send(p.ClientId, new ArraySegment<byte>(p.Data, 0, p.Length), p.Delivery);
            }
            _inner.PostLateUpdate();
        }

        private static byte[] Copy(ArraySegment<byte> segment) {
            var copy = new byte[segment.Count];
            // An empty segment skips the copy, so its possibly null array is never read.
            if (segment.Count > 0) Buffer.BlockCopy(segment.Array, segment.Offset, copy, 0, segment.Count);
            return copy;
        }
    }
}
