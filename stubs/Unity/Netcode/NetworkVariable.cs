// Stand-in for Netcode's NetworkVariable and NetworkList (Unity.Netcode): values kept locally with
// Netcode's write permissions once spawned, OnValueChanged fired on the writer's side, and a dirty
// mark plus WriteField/ReadField for the manager to replicate them to the other peers (with the
// object's spawn, then each frame's changes at the end of the frame).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        internal readonly NetworkVariableReadPermission ReadPerm;
        internal readonly NetworkVariableWritePermission WritePerm;

        /// <summary>The behaviour that declares this variable; set when its object spawns.</summary>
        internal NetworkBehaviour Behaviour;

        /// <summary>Changed since the manager last replicated it.</summary>
        internal bool Dirty;

        internal NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        /// <summary>Before its object spawns anyone may write; afterwards the server, or the owner when the
        /// write permission says so.</summary>
        internal bool CanWriteHere()
        {
            if (Behaviour == null || !Behaviour.IsSpawned) return true;
            var nm = Behaviour.NetworkManager;
            if (nm == null) return true;
            return WritePerm == NetworkVariableWritePermission.Server ? nm.IsServer : Behaviour.OwnerClientId == nm.LocalClientId;
        }

        internal bool RefuseWrite()
        {
            if (CanWriteHere()) return false;
            Debug.LogError("[Netcode] Client " + Behaviour.NetworkManager.LocalClientId + " is not allowed to write to a " + GetType().Name
                + " of " + Behaviour.GetType().Name + " (write permission: " + WritePerm + "). The write is ignored.");
            return true;
        }

        /// <summary>The whole value, for the peers.</summary>
        internal abstract void WriteField(FastBufferWriter writer);

        /// <summary>Takes the value a peer sent; a change fires the callbacks as a local write would, unless
        /// it is the value that came with the object's spawn.</summary>
        internal abstract void ReadField(FastBufferReader reader, bool notify);

        /// <summary>Who may read it: everyone, or the object's owner (and the server).</summary>
        internal bool CanRead(ulong clientId) => ReadPerm == NetworkVariableReadPermission.Everyone || clientId == NetworkManager.ServerClientId
            || (Behaviour != null && Behaviour.OwnerClientId == clientId);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T _value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (RefuseWrite() || EqualityComparer<T>.Default.Equals(_value, value)) return;
                Set(value);
            }
        }

        private void Set(T value, bool notify = true)
        {
            var previous = _value;
            _value = value;
            Dirty = true;
            if (notify) OnValueChanged?.Invoke(previous, value);
        }

        internal override void WriteField(FastBufferWriter writer) => NetworkSerializer.Write(writer, _value);

        internal override void ReadField(FastBufferReader reader, bool notify)
        {
            var value = NetworkSerializer.Read<T>(reader);
            if (!EqualityComparer<T>.Default.Equals(_value, value)) Set(value, notify);
        }
    }

    public class NetworkList<T> : NetworkVariableBase where T : unmanaged, IEquatable<T>
    {
        private readonly List<T> _items = new List<T>();

        public NetworkList() : base(NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server) { }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                if (RefuseWrite()) return;
                _items[index] = value;
                Dirty = true;
            }
        }

        public void Add(T item)
        {
            if (RefuseWrite()) return;
            _items.Add(item);
            Dirty = true;
        }

        public void Clear()
        {
            if (RefuseWrite()) return;
            _items.Clear();
            Dirty = true;
        }

        internal override void WriteField(FastBufferWriter writer) => writer.WriteValueSafe(_items.ToArray());

        internal override void ReadField(FastBufferReader reader, bool notify)
        {
            reader.ReadValueSafe(out T[] items);
            _items.Clear();
            _items.AddRange(items);
            Dirty = true;
        }
    }
}
