// Stand-in for Netcode's NetworkObject (Unity.Netcode): the identity of a replicated GameObject.
// The server spawns it (with an owner, maybe as a player object), which runs OnNetworkSpawn on its
// NetworkBehaviours here and, once the manager's messages arrive, on every client, where the prefab
// handler of its hash builds it; despawning or destroying it runs OnNetworkDespawn everywhere. The
// prefab hash fields are written by the game through reflection, as Netcode gives them no setter.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        internal uint PrefabGlobalObjectIdHash;

        internal NetworkManager Manager;

        /// <summary>The behaviours that were told of the spawn, to be told of the despawn.</summary>
        internal List<NetworkBehaviour> SpawnedBehaviours = new List<NetworkBehaviour>();

        public bool SynchronizeTransform { get; set; } = true;
        public bool AutoObjectParentSync { get; set; } = true;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsPlayerObject { get; internal set; }

        public NetworkManager NetworkManager => Manager != null ? Manager : NetworkManager.Singleton;

        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        public void Spawn(bool destroyWithScene = false) => SpawnOnServer(NetworkManager.ServerClientId, false);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnOnServer(clientId, false);

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnOnServer(clientId, true);

        private void SpawnOnServer(ulong owner, bool playerObject)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
            nm.Spawn(this, owner, playerObject);
        }

        public void Despawn(bool destroy = true)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects.");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            nm.Despawn(this, destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can change ownership.");
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            nm.ChangeOwnership(this, newOwnerClientId);
        }

        /// <summary>The NetworkBehaviours this object carries: its own and its children's, up to any
        /// child that has a NetworkObject of its own.</summary>
        internal List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (ReferenceEquals(b.NetworkObject, this)) list.Add(b);
            }
            return list;
        }

        /// <summary>Destroying a spawned object despawns it.</summary>
        internal override void OnRemoved()
        {
            if (IsSpawned && Manager != null) Manager.Despawn(this, false);
        }
    }
}
