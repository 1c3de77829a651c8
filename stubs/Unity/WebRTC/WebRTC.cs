// Stand-in for Unity.WebRTC: plain. Peer connections create offers and answers and accept
// descriptions and candidates, but gather no ICE candidates and never connect, so data channels
// stay Connecting and never carry a message; the game keeps to its WebSocket relay path.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.WebRTC
{
    public enum RTCSdpType { Offer, Pranswer, Answer, Rollback }

    public enum RTCIceTransportPolicy { Relay, All }

    public enum RTCPeerConnectionState { New, Connecting, Connected, Disconnected, Failed, Closed }

    public enum RTCDataChannelState { Connecting, Open, Closing, Closed }

    public delegate void DelegateOnIceCandidate(RTCIceCandidate candidate);
    public delegate void DelegateOnConnectionStateChange(RTCPeerConnectionState state);
    public delegate void DelegateOnDataChannel(RTCDataChannel channel);
    public delegate void DelegateOnMessage(byte[] bytes);
    public delegate void DelegateOnOpen();
    public delegate void DelegateOnClose();

    public static class WebRTC
    {
        /// <summary>Runs the callbacks WebRTC has queued for the main thread; the stand-in queues none.</summary>
        public static void ExecutePendingTasks(int millisecondTimeout) { }
    }

    public struct RTCIceServer
    {
        public string[] urls;
        public string username;
        public string credential;
    }

    public struct RTCConfiguration
    {
        public RTCIceServer[] iceServers;
        public RTCIceTransportPolicy? iceTransportPolicy;
    }

    public struct RTCSessionDescription
    {
        public RTCSdpType type;
        public string sdp;
    }

    public class RTCIceCandidateInit
    {
        public string candidate;
        public string sdpMid;
        public int? sdpMLineIndex;
    }

    public class RTCIceCandidate
    {
        public RTCIceCandidate(RTCIceCandidateInit candidateInfo)
        {
            if (candidateInfo == null) throw new ArgumentNullException(nameof(candidateInfo));
            Candidate = candidateInfo.candidate;
            SdpMid = candidateInfo.sdpMid;
            SdpMLineIndex = candidateInfo.sdpMLineIndex;
        }

        public string Candidate { get; }
        public string SdpMid { get; }
        public int? SdpMLineIndex { get; }
    }

    public struct RTCError
    {
        public string message;
    }

    /// <summary>An operation a coroutine can yield on; the stand-in's finish at once.</summary>
    public class AsyncOperationBase : CustomYieldInstruction
    {
        public bool IsError { get; internal set; }
        public RTCError Error { get; internal set; }
        public override bool keepWaiting => false;
    }

    public class RTCSessionDescriptionAsyncOperation : AsyncOperationBase
    {
        public RTCSessionDescription Desc { get; internal set; }
    }

    public class RTCSetSessionDescriptionAsyncOperation : AsyncOperationBase { }

    public class RTCStatsReportAsyncOperation : AsyncOperationBase
    {
        public RTCStatsReport Value { get; internal set; }
    }

    public class RTCDataChannelInit
    {
        public bool? ordered;
        public int? maxRetransmits;
    }

    public class RTCDataChannel : IDisposable
    {
        internal RTCDataChannel(string label) { Label = label; }

        public string Label { get; }
        public RTCDataChannelState ReadyState { get; private set; } = RTCDataChannelState.Connecting;
        /// <summary>
        /// Fixed at 0 here; the real channel reports the bytes queued but not yet sent.
        /// </summary>
        public ulong BufferedAmount => 0;
        public DelegateOnMessage OnMessage { get; set; }
        public DelegateOnOpen OnOpen { get; set; }
        public DelegateOnClose OnClose { get; set; }

        public void Send(byte[] msg)
        {
            if (ReadyState != RTCDataChannelState.Open) throw new InvalidOperationException("DataChannel is not open");
        }

        /// <summary>
        /// Only sets the state and never calls OnClose, while the real channel reports its closing
        /// through OnClose.
        /// </summary>
        public void Close() => ReadyState = RTCDataChannelState.Closed;

        public void Dispose() => Close();
    }

    public class RTCStats { }

    public class RTCTransportStats : RTCStats
    {
        public string selectedCandidatePairId;
    }

    public class RTCIceCandidatePairStats : RTCStats
    {
        public bool nominated;
        public string state;
        public string localCandidateId;
        public string remoteCandidateId;
        public double currentRoundTripTime;
        public double totalRoundTripTime;
        public ulong responsesReceived;
    }

    public class RTCIceCandidateStats : RTCStats
    {
        public string candidateType;
        public string protocol;
    }

    public class RTCStatsReport : IDisposable
    {
        private readonly Dictionary<string, RTCStats> _stats = new Dictionary<string, RTCStats>();

        public IDictionary<string, RTCStats> Stats => _stats;

        public bool TryGetValue(string id, out RTCStats stats) => _stats.TryGetValue(id, out stats);

        public void Dispose() { }
    }

    public class RTCPeerConnection : IDisposable
    {
        private static int _sessions;
        private readonly List<RTCDataChannel> _channels = new List<RTCDataChannel>();
        private readonly long _sessionId = 4000000000L + ++_sessions;
        private RTCPeerConnectionState _state = RTCPeerConnectionState.New;

        /// <summary>
        /// The configuration is ignored: ICE servers and transport policy have no effect here,
        /// unlike the real connection.
        /// </summary>
        public RTCPeerConnection(ref RTCConfiguration configuration) { }

        public DelegateOnIceCandidate OnIceCandidate { get; set; }
        public DelegateOnConnectionStateChange OnConnectionStateChange { get; set; }
        public DelegateOnDataChannel OnDataChannel { get; set; }

        /// <summary>
        /// Options are ignored here; the real channel applies ordered and maxRetransmits.
        /// </summary>
        public RTCDataChannel CreateDataChannel(string label, RTCDataChannelInit options = null)
        {
            var channel = new RTCDataChannel(label);
            _channels.Add(channel);
            return channel;
        }

        public RTCSessionDescriptionAsyncOperation CreateOffer() => Describe(RTCSdpType.Offer);

        public RTCSessionDescriptionAsyncOperation CreateAnswer() => Describe(RTCSdpType.Answer);

        private RTCSessionDescriptionAsyncOperation Describe(RTCSdpType type)
        {
            var op = new RTCSessionDescriptionAsyncOperation();
            if (_state == RTCPeerConnectionState.Closed)
            {
                op.IsError = true;
                op.Error = new RTCError { message = "The peer connection is closed." };
                return op;
            }
            // A session description with no media sections and no candidates: nothing to connect to.
            string sdp = "v=0\r\no=- " + _sessionId + " 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n";
            op.Desc = new RTCSessionDescription { type = type, sdp = sdp };
            return op;
        }

        /// <summary>
        /// The description is never read, so any SDP is accepted, where the real connection parses
        /// it and errors on an invalid one.
        /// </summary>
        public RTCSetSessionDescriptionAsyncOperation SetLocalDescription(ref RTCSessionDescription desc) => SetDescription();

        public RTCSetSessionDescriptionAsyncOperation SetRemoteDescription(ref RTCSessionDescription desc) => SetDescription();

        private RTCSetSessionDescriptionAsyncOperation SetDescription()
        {
            var op = new RTCSetSessionDescriptionAsyncOperation();
            if (_state == RTCPeerConnectionState.Closed)
            {
                op.IsError = true;
                op.Error = new RTCError { message = "The peer connection is closed." };
            }
            else if (_state == RTCPeerConnectionState.New)
            {
                _state = RTCPeerConnectionState.Connecting;
            }
            return op;
        }

        /// <summary>
        /// The candidate is ignored, and true is returned unless the connection is closed; the real
        /// call can return false for a candidate it cannot apply.
        /// </summary>
        public bool AddIceCandidate(RTCIceCandidate candidate) => _state != RTCPeerConnectionState.Closed;

        /// <summary>
        /// The report is always empty, unlike the real one with transport and candidate-pair
        /// entries.
        /// </summary>
        public RTCStatsReportAsyncOperation GetStats() => new RTCStatsReportAsyncOperation { Value = new RTCStatsReport() };

        public void Close()
        {
            _state = RTCPeerConnectionState.Closed;
            foreach (var c in _channels) c.Close();
        }

        public void Dispose() => Close();
    }
}
