// Stand-in for Netcode's NetworkTransport (Unity.Netcode): the abstract link a NetworkManager drives.
// The manager initializes and starts it, polls its events in the frame's EarlyUpdate (after calling
// EarlyUpdate on it) and calls PostLateUpdate on it once the frame's sends are done.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);

        /// <summary>Events a transport raises itself rather than handing out from PollEvent.</summary>
        public event TransportEventDelegate OnTransportEvent;

        protected void InvokeOnTransportEvent(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime)
            => OnTransportEvent?.Invoke(eventType, clientId, payload, receiveTime);

        public abstract ulong ServerClientId { get; }

        public abstract void Initialize(NetworkManager networkManager = null);
        public abstract bool StartServer();
        public abstract bool StartClient();
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();

        /// <summary>Called by the driving manager at the start of the frame, before it polls events.</summary>
        public void EarlyUpdate() => OnEarlyUpdate();

        /// <summary>Called by the driving manager at the end of the frame, after it has sent.</summary>
        public void PostLateUpdate() => OnPostLateUpdate();

        protected virtual void OnEarlyUpdate() { }
        protected virtual void OnPostLateUpdate() { }
    }
}
