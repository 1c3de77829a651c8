// Stand-in for Netcode's NetworkBehaviour (Unity.Netcode): a MonoBehaviour on a NetworkObject that
// learns when the object spawns and despawns and owns NetworkVariables. Its [Rpc] methods are sent:
// the post-compile step (stubs/Unity/NetcodeWeaver) moves each one's body to "<Name>__body" and makes
// the method call __SendRpc, which sends the arguments to the RPC's targets (see NetworkManager).
// Without that step an [Rpc] method simply runs its body where it is called.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private static readonly RpcTarget _unboundTarget = new RpcTarget();
        private NetworkObject _networkObject;
        internal readonly List<NetworkVariableBase> Variables = new List<NetworkVariableBase>();

        public NetworkObject NetworkObject
        {
            get
            {
                if (ReferenceEquals(_networkObject, null) && gameObject != null) _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkObject != null && NetworkObject.NetworkManager != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public RpcTarget RpcTarget => NetworkManager != null ? NetworkManager.RpcTarget : _unboundTarget;

        /// <summary>The entry that woven [Rpc] methods call in place of their body: checks that the call
        /// may be made, then hands it to the manager, which sends it to its targets and runs the body here
        /// when this peer is one of them.</summary>
        protected static void __SendRpc(NetworkBehaviour behaviour, RuntimeMethodHandle body, object[] args)
        {
            var rpc = RpcMethod.Get(body);
            var nm = behaviour.NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                Debug.LogError("[Netcode] Rpc methods can only be invoked after starting the NetworkManager! (" + rpc.Name + ")");
                return;
            }
            if (!behaviour.IsSpawned)
            {
                Debug.LogError("[Netcode] " + rpc.Name + " was called on " + behaviour.name + ", whose NetworkObject is not spawned. The call is dropped.");
                return;
            }
            if (rpc.Attribute.RequireOwnership && !behaviour.IsOwner)
            {
                Debug.LogError("[Netcode] Only the owner can invoke " + rpc.Name + " (RequireOwnership). The call is dropped.");
                return;
            }
            nm.SendRpc(behaviour, rpc, args);
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        /// <summary>Finds this behaviour's NetworkVariables and NetworkLists (in declaration order, base
        /// classes first) and binds them to it.</summary>
        internal void BindVariables()
        {
            Variables.Clear();
            var chain = new List<Type>();
            for (var t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(this) is NetworkVariableBase v)
                    {
                        v.Behaviour = this;
                        Variables.Add(v);
                    }
                }
            }
        }
    }
}
