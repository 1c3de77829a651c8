// Stand-in for Netcode's CustomMessagingManager (Unity.Netcode): named messages, a handler per name
// and sends to one client, a list of clients or everyone. A received message reaches its handler
// with the sender's client id and a reader over the bytes the sender wrote.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(messageName, clientId, messageStream.ToArray(), networkDelivery);

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var bytes = messageStream.ToArray();
            foreach (var id in clientIds) _manager.SendNamed(messageName, id, bytes, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, _manager.ConnectedClientsIds, messageStream, networkDelivery);

        /// <summary>Hands a message that arrived from a peer to the handler registered under its name.</summary>
        internal void Receive(string name, ulong senderClientId, ArraySegment<byte> bytes)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return;
            var reader = new FastBufferReader(bytes);
            try { handler(senderClientId, reader); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Dispose(); }
        }
    }
}
