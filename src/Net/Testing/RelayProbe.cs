/*
 * A network test object that measures round trips and collects text reports from clients. Build
 * creates a persistent GameObject whose NetworkObject gets a fixed value written into its private
 * global and prefab hash fields by reflection. Register adds a prefab handler for that value, so
 * each peer builds spawned copies in code. PingRpc runs on the server and echoes the sequence
 * number and send time back to the sender through PongRpc. ReportRpc hands each client's report to
 * server listeners along with the sender's id.
 */
using UnityEngine;
using Unity.Netcode;

namespace HeadPoper.Net.Testing
{
    public sealed class RelayProbe : NetworkBehaviour
    {
        public const uint Hash = 1213223504u;
        public static NetworkObject Build()
        {
            var go = new GameObject(nameof(RelayProbe));
            Object.DontDestroyOnLoad(go);
            var no = go.AddComponent<NetworkObject>();
            // A field the reflection lookup didn't find is null and is skipped here.
            GlobalHash?.SetValue(no, Hash);
            PrefabHash?.SetValue(no, Hash);
            // The probe carries no position, so its transform isn't synchronized.
            no.SynchronizeTransform = false;
            go.AddComponent<RelayProbe>();
            return no;
        }
        public static bool Register(NetworkManager nm)
        {
            // Without the hash field, built objects can't carry the handler's hash, so
            // registration is refused and reports false.
            if (GlobalHash == null) return false;
            nm.PrefabHandler.AddHandler(Hash, new Handler());
            return true;
        }
        sealed class Handler : INetworkPrefabInstanceHandler
        {
            public NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
                => Build();
            public void Destroy(NetworkObject networkObject)
            {
                // Handles an already destroyed or null object by doing nothing.
                if (networkObject != null) Object.Destroy(networkObject.gameObject);
            }
        }

        static readonly System.Reflection.FieldInfo GlobalHash = typeof(NetworkObject).GetField("GlobalObjectIdHash",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        static readonly System.Reflection.FieldInfo PrefabHash = typeof(NetworkObject).GetField("PrefabGlobalObjectIdHash",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Only the server can write the counter, and every peer can read it.
        /// </summary>
        public readonly NetworkVariable<int> Counter =
            new NetworkVariable<int>(0, readPerm: NetworkVariableReadPermission.Everyone,
                                       writePerm: NetworkVariableWritePermission.Server);

        public static RelayProbe Instance { get; private set; }

        public event System.Action<int, double> Pong;
        public event System.Action<ulong, string> Report;

        public override void OnNetworkSpawn() { Instance = this; }
        /// <summary>
        /// Cleared only if this is still the current instance, so a newer spawn's reference is
        /// kept.
        /// </summary>
        public override void OnNetworkDespawn() { if (Instance == this) Instance = null; }

        [Rpc(SendTo.Server)]
        public void PingRpc(int seq, double sentAt, RpcParams rpc = default)
        {
            // The pong goes only to the client that sent the ping, through a target meant for this
            // single send.
            PongRpc(seq, sentAt, RpcTarget.Single(rpc.Receive.SenderClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void PongRpc(int seq, double sentAt, RpcParams rpc)
        {
            Pong?.Invoke(seq, sentAt);
        }

        [Rpc(SendTo.Server)]
        public void ReportRpc(string report, RpcParams rpc = default)
        {
            Report?.Invoke(rpc.Receive.SenderClientId, report);
        }
    }
}
