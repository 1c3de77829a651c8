// Stand-in for the messages Netcode's NetworkManager exchanges between peers (Unity.Netcode), in a
// wire format of the stand-in's own: what goes out (queued per transport connection, sent at the end
// of the frame in batches, one reliable and one unreliable, with spawns and the approval's object list
// written then, so they carry the values of the frame's end) and what each message does where it lands.
// A batch is a run of [int length][message]; a message starts with its MessageType byte.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkManager
    {
        private enum MessageType : byte
        {
            ConnectionRequest = 1, ConnectionApproved, DisconnectReason, ClientConnected, ClientDisconnected,
            CreateObject, DestroyObject, ChangeOwner, Variable, ServerRpc, ClientRpc, Named,
        }

        private const string HostShutdownReason = "Disconnected due to host shutting down.";
        private const int MaxBatchBytes = 16 * 1024;

        /// <summary>One queued message: its bytes, or an object whose spawn (or the approval with every
        /// spawned object) is written when the batch goes out.</summary>
        private sealed class Outgoing
        {
            public bool Reliable;
            public byte[] Bytes;
            public NetworkObject Spawn;
            public ulong SpawnId;
            public bool Approval;
        }

        private readonly Dictionary<ulong, List<Outgoing>> _outbox = new Dictionary<ulong, List<Outgoing>>();
        private readonly List<ulong> _outboxOrder = new List<ulong>();
        private readonly List<ulong> _pendingDisconnects = new List<ulong>();

        private static bool IsReliable(NetworkDelivery delivery) => delivery != NetworkDelivery.Unreliable && delivery != NetworkDelivery.UnreliableSequenced;

        // ---- queueing ----

        private void Queue(ulong transportId, Outgoing message)
        {
            if (!_outbox.TryGetValue(transportId, out var list))
            {
                list = new List<Outgoing>();
                _outbox[transportId] = list;
                _outboxOrder.Add(transportId);
            }
            list.Add(message);
        }

        private void QueueBytes(ulong transportId, byte[] bytes, NetworkDelivery delivery) => Queue(transportId, new Outgoing { Reliable = IsReliable(delivery), Bytes = bytes });

        /// <summary>Queues a message for a client (from the server) or for the server (from a client).</summary>
        private void QueueToClient(ulong clientId, byte[] bytes, NetworkDelivery delivery)
        {
            if (_transport == null || clientId == LocalClientId) return;
            if (IsServer)
            {
                if (_clientToTransport.TryGetValue(clientId, out var transportId)) QueueBytes(transportId, bytes, delivery);
            }
            else if (clientId == ServerClientId)
            {
                QueueBytes(_transport.ServerClientId, bytes, delivery);
            }
        }

        private void QueueSpawn(NetworkObject no)
        {
            foreach (var id in RemoteClients())
            {
                if (_clientToTransport.TryGetValue(id, out var transportId)) Queue(transportId, new Outgoing { Reliable = true, Spawn = no, SpawnId = no.NetworkObjectId });
            }
        }

        private void QueueApproved(ulong transportId) => Queue(transportId, new Outgoing { Reliable = true, Approval = true });

        /// <summary>Server: tells a connection why it is refused or kicked, then disconnects it once the
        /// frame's messages have gone out.</summary>
        private void Refuse(ulong transportId, string reason)
        {
            if (!string.IsNullOrEmpty(reason)) QueueBytes(transportId, ReasonMessage(reason), NetworkDelivery.ReliableSequenced);
            if (!_pendingDisconnects.Contains(transportId)) _pendingDisconnects.Add(transportId);
        }

        private void DropOutbox(ulong transportId)
        {
            if (_outbox.Remove(transportId)) _outboxOrder.Remove(transportId);
            _pendingDisconnects.Remove(transportId);
        }

        private void ClearOutbox()
        {
            _outbox.Clear();
            _outboxOrder.Clear();
            _pendingDisconnects.Clear();
        }

        private void SendConnectionRequest()
        {
            var w = Begin(MessageType.ConnectionRequest);
            WriteBytes(w, NetworkConfig.ConnectionData ?? Array.Empty<byte>());
            QueueBytes(_transport.ServerClientId, End(w), NetworkDelivery.ReliableSequenced);
        }

        // ---- the end of the frame ----

        /// <summary>Sends everything queued this frame (variable changes last), then carries out the
        /// disconnects that waited for it.</summary>
        private void Flush()
        {
            if (_transport == null) return;
            QueueVariableChanges();
            foreach (var transportId in _outboxOrder.ToArray())
            {
                if (!_outbox.TryGetValue(transportId, out var list)) continue;
                ulong clientId = IsServer ? (_transportToClient.TryGetValue(transportId, out var c) ? c : ulong.MaxValue) : ServerClientId;
                var reliable = new MemoryStream();
                var unreliable = new MemoryStream();
                foreach (var message in list)
                {
                    byte[] bytes = message.Spawn != null ? SpawnMessage(message.Spawn, message.SpawnId, clientId)
                        : message.Approval ? ApprovedMessage(clientId)
                        : message.Bytes;
                    if (bytes == null) continue;
                    var batch = message.Reliable ? reliable : unreliable;
                    if (batch.Length > 0 && batch.Length + 4 + bytes.Length > MaxBatchBytes) SendBatch(transportId, batch, message.Reliable);
                    batch.Write(BitConverter.GetBytes(bytes.Length));
                    batch.Write(bytes);
                }
                SendBatch(transportId, reliable, true);
                SendBatch(transportId, unreliable, false);
                if (_transport == null) return;
            }
            _outbox.Clear();
            _outboxOrder.Clear();
            foreach (var transportId in _pendingDisconnects.ToArray())
            {
                try { _transport.DisconnectRemoteClient(transportId); }
                catch (Exception e) { Debug.LogException(e); }
            }
            _pendingDisconnects.Clear();
        }

        private void SendBatch(ulong transportId, MemoryStream batch, bool reliable)
        {
            if (batch.Length == 0) return;
            var bytes = batch.ToArray();
            batch.SetLength(0);
            // Whatever reliable delivery a message was queued with goes out in one
            // ReliableFragmentedSequenced batch, and UnreliableSequenced goes out as Unreliable.
            // The library's messaging system keeps a separate send queue for each delivery type.
            try { _transport.Send(transportId, new ArraySegment<byte>(bytes), reliable ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.Unreliable); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>The values written since the last frame go to the peers that should have them: from the
        /// server to every client that may read them (not back to an owner that wrote them), from an
        /// owning client to the server, which passes them on.</summary>
        private void QueueVariableChanges()
        {
            foreach (var no in SpawnedObjects.Values.ToArray())
            {
                for (int bi = 0; bi < no.SpawnedBehaviours.Count; bi++)
                {
                    var variables = no.SpawnedBehaviours[bi].Variables;
                    for (int vi = 0; vi < variables.Count; vi++)
                    {
                        var v = variables[vi];
                        if (!v.Dirty) continue;
                        v.Dirty = false;
                        bool ownerWrites = v.WritePerm == NetworkVariableWritePermission.Owner;
                        if (IsServer)
                        {
                            byte[] message = null;
                            foreach (var id in RemoteClients())
                            {
                                if ((ownerWrites && id == no.OwnerClientId) || !v.CanRead(id)) continue;
                                message ??= VariableMessage(no.NetworkObjectId, bi, vi, v);
                                QueueToClient(id, message, NetworkDelivery.ReliableSequenced);
                            }
                        }
                        else if (ownerWrites && no.OwnerClientId == LocalClientId)
                        {
                            QueueToClient(ServerClientId, VariableMessage(no.NetworkObjectId, bi, vi, v), NetworkDelivery.ReliableSequenced);
                        }
                    }
                }
            }
        }

        // ---- writing messages ----

        private static FastBufferWriter Begin(MessageType type)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            w.WriteValueSafe((byte)type);
            return w;
        }

        private static byte[] End(FastBufferWriter w)
        {
            var bytes = w.ToArray();
            w.Dispose();
            return bytes;
        }

        private static void WriteBytes(FastBufferWriter w, byte[] bytes)
        {
            w.WriteValueSafe(bytes.Length);
            w.WriteBytesSafe(bytes);
        }

        private static byte[] ReadBytes(FastBufferReader r)
        {
            r.ReadValueSafe(out int count);
            if (count < 0) return null;
            if (!r.TryBeginRead(count)) throw new OverflowException("Reading past the end of the buffer");
            var bytes = new byte[count];
            r.ReadBytesSafe(ref bytes, count);
            return bytes;
        }

        private static byte[] ReasonMessage(string reason)
        {
            var w = Begin(MessageType.DisconnectReason);
            w.WriteValueSafe(reason ?? string.Empty);
            return End(w);
        }

        private static byte[] ClientListMessage(MessageType type, ulong clientId)
        {
            var w = Begin(type);
            w.WriteValueSafe(clientId);
            return End(w);
        }

        private static byte[] ObjectMessage(MessageType type, ulong objectId, ulong value)
        {
            var w = Begin(type);
            w.WriteValueSafe(objectId);
            w.WriteValueSafe(value);
            return End(w);
        }

        private static byte[] FieldBytes(NetworkVariableBase v)
        {
            var w = new FastBufferWriter(16, Allocator.Temp, int.MaxValue);
            v.WriteField(w);
            return End(w);
        }

        /// <summary>
        /// A changed variable is sent as its whole value, written with WriteField and applied with
        /// ReadField. The library sends later changes of a spawned variable as deltas, with
        /// WriteDelta and ReadDelta.
        /// </summary>
        private static byte[] VariableMessage(ulong objectId, int behaviour, int variable, NetworkVariableBase v)
        {
            var w = Begin(MessageType.Variable);
            w.WriteValueSafe(objectId);
            w.WriteValueSafe((ushort)behaviour);
            w.WriteValueSafe((ushort)variable);
            WriteBytes(w, FieldBytes(v));
            return End(w);
        }

        /// <summary>An object as a client builds it: id, prefab hash, owner, place, and each behaviour's
        /// variables (those this client may not read are left out).</summary>
        private static void WriteObject(FastBufferWriter w, NetworkObject no, ulong clientId)
        {
            w.WriteValueSafe(no.NetworkObjectId);
            w.WriteValueSafe(no.GlobalObjectIdHash != 0 ? no.GlobalObjectIdHash : no.PrefabGlobalObjectIdHash);
            w.WriteValueSafe(no.OwnerClientId);
            w.WriteValueSafe(no.IsPlayerObject);
            w.WriteValueSafe(no.transform.position);
            w.WriteValueSafe(no.transform.rotation);
            w.WriteValueSafe(no.SpawnedBehaviours.Count);
            foreach (var b in no.SpawnedBehaviours)
            {
                w.WriteValueSafe(b.Variables.Count);
                foreach (var v in b.Variables)
                {
                    if (v.CanRead(clientId)) WriteBytes(w, FieldBytes(v));
                    else w.WriteValueSafe(-1);
                }
            }
        }

        private byte[] SpawnMessage(NetworkObject no, ulong objectId, ulong clientId)
        {
            if (!no.IsSpawned || no.NetworkObjectId != objectId || !UnityEngine.Object.IsAlive(no)) return null;
            var w = Begin(MessageType.CreateObject);
            WriteObject(w, no, clientId);
            return End(w);
        }

        private byte[] ApprovedMessage(ulong clientId)
        {
            if (!_clientToTransport.ContainsKey(clientId)) return null;
            var w = Begin(MessageType.ConnectionApproved);
            w.WriteValueSafe(clientId);
            w.WriteValueSafe(_connected.ToArray());
            var objects = SpawnedObjects.Values.Where(UnityEngine.Object.IsAlive).OrderBy(o => o.NetworkObjectId).ToArray();
            w.WriteValueSafe(objects.Length);
            foreach (var no in objects) WriteObject(w, no, clientId);
            return End(w);
        }

        // ---- receiving ----

        private void ReceiveBatch(ulong transportId, ArraySegment<byte> payload)
        {
            var transport = _transport;
            int pos = payload.Offset, end = payload.Offset + payload.Count;
            while (pos + 4 <= end && IsListening && ReferenceEquals(_transport, transport))
            {
                int length = BitConverter.ToInt32(payload.Array, pos);
                pos += 4;
                if (length < 1 || length > end - pos)
                {
                    Debug.LogWarning("[Netcode] Dropped a malformed batch from transport connection " + transportId + ".");
                    return;
                }
                var reader = new FastBufferReader(new ArraySegment<byte>(payload.Array, pos, length));
                pos += length;
                try { ReceiveMessage(transportId, reader); }
                catch (Exception e) { Debug.LogException(e); }
                finally { reader.Dispose(); }
            }
        }

        private void ReceiveMessage(ulong transportId, FastBufferReader r)
        {
            r.ReadValueSafe(out byte kind);
            var type = (MessageType)kind;
            if (IsServer)
            {
                if (!_transportToClient.TryGetValue(transportId, out var sender))
                {
                    if (type == MessageType.ConnectionRequest) ReceiveConnectionRequest(transportId, ReadBytes(r) ?? Array.Empty<byte>());
                    return;
                }
                switch (type)
                {
                    case MessageType.Variable: ReceiveVariable(r, sender); break;
                    case MessageType.ServerRpc: ReceiveServerRpc(r, sender); break;
                    case MessageType.Named: ReceiveNamed(r, sender); break;
                }
                return;
            }
            switch (type)
            {
                case MessageType.ConnectionApproved: ReceiveApproved(r); break;
                case MessageType.DisconnectReason:
                    r.ReadValueSafe(out string reason);
                    DisconnectReason = reason ?? string.Empty;
                    break;
                case MessageType.ClientConnected:
                    r.ReadValueSafe(out ulong joined);
                    if (!_connected.Contains(joined)) _connected.Add(joined);
                    break;
                case MessageType.ClientDisconnected:
                    r.ReadValueSafe(out ulong left);
                    _connected.Remove(left);
                    break;
                case MessageType.CreateObject: ReceiveObject(r); break;
                case MessageType.DestroyObject:
                    r.ReadValueSafe(out ulong gone);
                    if (SpawnedObjects.TryGetValue(gone, out var no)) Despawn(no, true);
                    break;
                case MessageType.ChangeOwner:
                    r.ReadValueSafe(out ulong objectId);
                    r.ReadValueSafe(out ulong owner);
                    if (SpawnedObjects.TryGetValue(objectId, out var owned)) owned.OwnerClientId = owner;
                    break;
                case MessageType.Variable: ReceiveVariable(r, ServerClientId); break;
                case MessageType.ClientRpc: ReceiveClientRpc(r); break;
                case MessageType.Named: ReceiveNamed(r, ServerClientId); break;
            }
        }

        /// <summary>Client: the server approved it: its id, who is connected and every spawned object;
        /// then the game hears that it is connected.</summary>
        private void ReceiveApproved(FastBufferReader r)
        {
            r.ReadValueSafe(out ulong clientId);
            r.ReadValueSafe(out ulong[] connected);
            LocalClientId = clientId;
            _connected.Clear();
            _connected.AddRange(connected);
            IsConnectedClient = true;
            r.ReadValueSafe(out int count);
            for (int i = 0; i < count && IsListening; i++) ReceiveObject(r);
            if (IsListening) Invoke(() => OnClientConnectedCallback?.Invoke(LocalClientId));
        }

        /// <summary>Client: builds a spawned object through the prefab handler of its hash, takes the values
        /// it came with (no change callbacks), then runs OnNetworkSpawn.</summary>
        private void ReceiveObject(FastBufferReader r)
        {
            r.ReadValueSafe(out ulong objectId);
            r.ReadValueSafe(out uint hash);
            r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out bool playerObject);
            r.ReadValueSafe(out Vector3 position);
            r.ReadValueSafe(out Quaternion rotation);
            r.ReadValueSafe(out int behaviourCount);
            var values = new List<byte[][]>();
            for (int bi = 0; bi < behaviourCount; bi++)
            {
                r.ReadValueSafe(out int variableCount);
                var fields = new byte[variableCount][];
                for (int vi = 0; vi < variableCount; vi++) fields[vi] = ReadBytes(r);
                values.Add(fields);
            }

            if (SpawnedObjects.ContainsKey(objectId)) return;
            if (!PrefabHandler.TryGetHandler(hash, out var handler))
            {
                Debug.LogError("[Netcode] Failed to create object locally. [globalObjectIdHash=" + hash + "]. NetworkPrefab could not be found. Is the prefab registered with NetworkManager?");
                return;
            }
            NetworkObject no = null;
            try { no = handler.Instantiate(owner, position, rotation); }
            catch (Exception e) { Debug.LogException(e); }
            if (no == null)
            {
                Debug.LogError("[Netcode] The prefab handler of " + hash + " returned no NetworkObject.");
                return;
            }
            if (no.GlobalObjectIdHash == 0) no.GlobalObjectIdHash = hash;
            if (no.SynchronizeTransform)
            {
                no.transform.position = position;
                no.transform.rotation = rotation;
            }
            no.Manager = this;
            no.NetworkObjectId = objectId;
            no.OwnerClientId = owner;
            no.IsPlayerObject = playerObject;
            no.IsSpawned = true;
            SpawnedObjects[objectId] = no;
            no.SpawnedBehaviours = no.Behaviours();
            foreach (var b in no.SpawnedBehaviours) b.BindVariables();
            for (int bi = 0; bi < Math.Min(values.Count, no.SpawnedBehaviours.Count); bi++)
            {
                var variables = no.SpawnedBehaviours[bi].Variables;
                for (int vi = 0; vi < Math.Min(values[bi].Length, variables.Count); vi++)
                {
                    if (values[bi][vi] != null) ReadField(variables[vi], values[bi][vi], false);
                    variables[vi].Dirty = false;
                }
            }
            foreach (var b in no.SpawnedBehaviours)
            {
                Invoke(b.OnNetworkSpawn);
                if (!no.IsSpawned) return;
            }
        }

        private static void ReadField(NetworkVariableBase v, byte[] bytes, bool notify)
        {
            var reader = new FastBufferReader(new ArraySegment<byte>(bytes));
            try { v.ReadField(reader, notify); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Dispose(); }
        }

        private NetworkBehaviour FindBehaviour(ulong objectId, int behaviour)
        {
            if (!SpawnedObjects.TryGetValue(objectId, out var no) || behaviour >= no.SpawnedBehaviours.Count) return null;
            return no.SpawnedBehaviours[behaviour];
        }

        /// <summary>A variable's new value: on a client from the server; on the server from the owning
        /// client of an owner-writable variable (anything else is refused), then passed on to the others.</summary>
        private void ReceiveVariable(FastBufferReader r, ulong sender)
        {
            r.ReadValueSafe(out ulong objectId);
            r.ReadValueSafe(out ushort behaviour);
            r.ReadValueSafe(out ushort variable);
            var bytes = ReadBytes(r);
            var b = FindBehaviour(objectId, behaviour);
            if (b == null || variable >= b.Variables.Count || bytes == null) return;
            var v = b.Variables[variable];
            if (IsServer)
            {
                if (v.WritePerm != NetworkVariableWritePermission.Owner || b.OwnerClientId != sender)
                {
                    Debug.LogWarning("[Netcode] Client " + sender + " wrote a variable of " + b.GetType().Name + " it may not write; the write is ignored.");
                    return;
                }
                ReadField(v, bytes, true);
            }
            else
            {
                ReadField(v, bytes, true);
                v.Dirty = false;
            }
        }

        private void ReceiveNamed(FastBufferReader r, ulong sender)
        {
            r.ReadValueSafe(out string name);
            var bytes = ReadBytes(r) ?? Array.Empty<byte>();
            CustomMessagingManager?.Receive(name, sender, new ArraySegment<byte>(bytes));
        }

        // ---- named messages ----

        /// <summary>Sends a named message's bytes to one client (from the server) or to the server (from a
        /// client). A peer's message to itself is not delivered.</summary>
        internal void SendNamed(string name, ulong clientId, byte[] bytes, NetworkDelivery delivery)
        {
            if (!IsListening || clientId == LocalClientId) return;
            if (!IsServer && clientId != ServerClientId)
            {
                Debug.LogWarning("[Netcode] A client can send named messages to the server only (not to client " + clientId + ").");
                return;
            }
            var w = Begin(MessageType.Named);
            w.WriteValueSafe(name ?? string.Empty);
            WriteBytes(w, bytes);
            QueueToClient(clientId, End(w), delivery);
        }

        // ---- RPCs ----

        /// <summary>A woven [Rpc] method was called on this peer: its arguments go to each target; a target
        /// that is this peer runs the body here and now. A client's call reaches other clients through the
        /// server.</summary>
        internal void SendRpc(NetworkBehaviour behaviour, RpcMethod rpc, object[] args)
        {
            var no = behaviour.NetworkObject;
            int index = no.SpawnedBehaviours.IndexOf(behaviour);
            if (index < 0)
            {
                Debug.LogError("[Netcode] " + rpc.Name + " was called on a behaviour its NetworkObject did not spawn with.");
                return;
            }
            var targets = Targets(behaviour, rpc, args);
            if (targets == null) return;
            var bytes = rpc.WriteArgs(args);
            bool local = false;
            var remote = new List<ulong>();
            foreach (var id in targets)
            {
                if (id == LocalClientId) local = true;
                else if (!remote.Contains(id)) remote.Add(id);
            }
            if (remote.Count > 0)
            {
                if (IsServer)
                {
                    var message = ClientRpcMessage(no.NetworkObjectId, index, rpc.Id, LocalClientId, bytes);
                    foreach (var id in remote) QueueToClient(id, message, rpc.Delivery);
                }
                else if (IsConnectedClient)
                {
                    var w = Begin(MessageType.ServerRpc);
                    w.WriteValueSafe(no.NetworkObjectId);
                    w.WriteValueSafe((ushort)index);
                    w.WriteValueSafe(rpc.Id);
                    w.WriteValueSafe(remote.ToArray());
                    WriteBytes(w, bytes);
                    QueueToClient(ServerClientId, End(w), rpc.Delivery);
                }
            }
            if (local) rpc.Invoke(behaviour, bytes, LocalClientId);
        }

        /// <summary>The client ids an RPC call goes to, from its SendTo (or its RpcParams' target).</summary>
        private IEnumerable<ulong> Targets(NetworkBehaviour behaviour, RpcMethod rpc, object[] args)
        {
            ulong owner = behaviour.OwnerClientId;
            var everyone = _connected.Contains(ServerClientId) ? _connected.ToArray() : _connected.Prepend(ServerClientId).ToArray();
            switch (rpc.Attribute.Target)
            {
                case SendTo.Server: return new[] { ServerClientId };
                case SendTo.NotServer: return _connected.Where(id => id != ServerClientId).ToArray();
                case SendTo.Owner: return new[] { owner };
                case SendTo.NotOwner: return everyone.Where(id => id != owner).ToArray();
                case SendTo.Me: return new[] { LocalClientId };
                case SendTo.NotMe: return everyone.Where(id => id != LocalClientId).ToArray();
                case SendTo.Everyone: return everyone;
                case SendTo.ClientsAndHost: return _connected.ToArray();
                case SendTo.SpecifiedInParams:
                    var target = rpc.Params(args).Send.Target;
                    if (target == null)
                    {
                        Debug.LogError("[Netcode] " + rpc.Name + " sends to SpecifiedInParams but its RpcParams name no target. The call is dropped.");
                        return null;
                    }
                    return target.ClientIds.ToArray();
            }
            return null;
        }

        private static byte[] ClientRpcMessage(ulong objectId, int behaviour, uint rpcId, ulong sender, byte[] args)
        {
            var w = Begin(MessageType.ClientRpc);
            w.WriteValueSafe(objectId);
            w.WriteValueSafe((ushort)behaviour);
            w.WriteValueSafe(rpcId);
            w.WriteValueSafe(sender);
            WriteBytes(w, args);
            return End(w);
        }

        /// <summary>Server: a client's RPC call: the server runs it when it is a target and passes it on to
        /// the other targets, with the caller as its sender.</summary>
        private void ReceiveServerRpc(FastBufferReader r, ulong sender)
        {
            r.ReadValueSafe(out ulong objectId);
            r.ReadValueSafe(out ushort behaviour);
            r.ReadValueSafe(out uint rpcId);
            r.ReadValueSafe(out ulong[] targets);
            var args = ReadBytes(r) ?? Array.Empty<byte>();
            var b = FindBehaviour(objectId, behaviour);
            var rpc = b != null ? RpcMethod.Find(b.GetType(), rpcId) : null;
            if (rpc == null)
            {
                Debug.LogWarning("[Netcode] Dropped an RPC from client " + sender + " for object " + objectId + ", which is not spawned here or has no such RPC.");
                return;
            }
            bool local = false;
            byte[] forward = null;
            foreach (var id in targets.Distinct())
            {
                if (id == LocalClientId) local = true;
                else if (id != sender && _clientToTransport.ContainsKey(id))
                {
                    forward ??= ClientRpcMessage(objectId, behaviour, rpcId, sender, args);
                    QueueToClient(id, forward, rpc.Delivery);
                }
            }
            if (local) rpc.Invoke(b, args, sender);
        }

        private void ReceiveClientRpc(FastBufferReader r)
        {
            r.ReadValueSafe(out ulong objectId);
            r.ReadValueSafe(out ushort behaviour);
            r.ReadValueSafe(out uint rpcId);
            r.ReadValueSafe(out ulong sender);
            var args = ReadBytes(r) ?? Array.Empty<byte>();
            var b = FindBehaviour(objectId, behaviour);
            var rpc = b != null ? RpcMethod.Find(b.GetType(), rpcId) : null;
            if (rpc == null)
            {
                Debug.LogWarning("[Netcode] Dropped an RPC for object " + objectId + ", which is not spawned here or has no such RPC.");
                return;
            }
            rpc.Invoke(b, args, sender);
        }
    }
}
