using Unity.Netcode;

namespace HeadPoper.Net
{
    /// <summary>
    /// The gameplay traffic of a player: poses and trigger pulls from the owner to the host, and
    /// the host's shot effects and hit verdicts back out.
    /// </summary>
    public sealed partial class NetPlayer
    {
        // ----------------------------------------------------------------------------------
        // Owner to host.
        // ----------------------------------------------------------------------------------

        /// <summary>
        /// Unreliable: 30 a second, each one superseding the last, so a lost pose is simply
        /// skipped.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        void SubmitSnapshotRpc(PlayerSnapshot s, RpcParams p = default)
        {
            if (p.Receive.SenderClientId != OwnerClientId) return;
            NetHost host = NetHost.Current;
            // The host may rewrite the time of the snapshot it accepts. A rejected one is neither
            // recorded nor relayed.
            if (host == null || !host.AcceptSnapshot(this, ref s)) return;
            // The host renders remote players too, so their arrival age feeds its render delay.
            // Its own player's poses arrive with no delay and are not observed.
            if (!IsOwner) NetClock.ObserveSnapshot(s.Time);
            Poses.Add(s);
            // The owner already knows where it is, and the host has just recorded it.
            if (host.RelayTargets(OwnerClientId, out ulong[] targets)) PoseRpc(s, RpcTarget.Group(targets, RpcTargetUse.Temp));
        }

        /// <summary>
        /// The host's accepted pose, relayed to the other clients.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Unreliable)]
        void PoseRpc(PlayerSnapshot s, RpcParams p)
        {
            // The host recorded the pose when it accepted it.
            if (IsServer) return;
            NetClock.ObserveSnapshot(s.Time);
            Poses.Add(s);
        }

        [Rpc(SendTo.Server)]
        void FireRpc(FireMessage m, RpcParams p = default)
        {
            // A client can only fire as its own player.
            if (p.Receive.SenderClientId != OwnerClientId) return;
            NetHost.Current?.ResolveFire(this, m);
        }

        // ----------------------------------------------------------------------------------
        // Host to clients.
        // ----------------------------------------------------------------------------------

        /// <summary>
        /// Unreliable: only tracers and sound ride on it, so a lost one costs nothing but the
        /// picture.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Unreliable)]
        void ShotFxRpc(ShotFxMessage m, RpcParams p)
        {
            NetWorld.Current?.OnRemoteShot(m);
        }

        /// <summary>
        /// Every machine hears every verdict, the host included, so kill feeds agree everywhere.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void HitRpc(HitEventMessage m)
        {
            NetWorld.OnHitEvent(m);
        }
    }
}
