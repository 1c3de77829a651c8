using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// One networked player, present on every machine. Holds the player's replicated state and
    /// the RPCs between the owner and the host.
    /// </summary>
    public sealed partial class NetPlayer : NetworkBehaviour
    {
        /// <summary>
        /// A read-only view of the same list, so it reflects later spawns and despawns.
        /// </summary>
        public static IReadOnlyList<NetPlayer> All => Players;
        static readonly List<NetPlayer> Players = new List<NetPlayer>(8);

        public static NetPlayer Local { get; private set; }
        public static event System.Action<NetPlayer> Spawned;
        public static event System.Action<NetPlayer> Despawned;

        public static NetPlayer Find(ulong clientId)
        {
            // Linear scan returning the first owner match, or null when the client has no player.
            for (int i = 0; i < Players.Count; i++) if (Players[i].OwnerClientId == clientId) return Players[i];
            return null;
        }

        /// <summary>
        /// FixedString32Bytes holds at most 29 bytes of UTF-8, which caps the name length.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> DisplayName =
            new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// FixedString512Bytes holds at most 509 bytes of UTF-8, which caps the title and finish
        /// list.
        /// </summary>
        public readonly NetworkVariable<FixedString512Bytes> Cosmetics =
            new NetworkVariable<FixedString512Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Every value here is written by the server only. Owners ask for changes through the RPCs
        /// below.
        /// </summary>
        public readonly NetworkVariable<bool> Ready = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<byte> ColorIndex = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<byte> Team = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> Kills = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> Deaths = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> HeadshotKills = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> Hits = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> HeadHits = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> Score = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<ushort> PingMs = new NetworkVariable<ushort>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<NetLinkPath> LinkPath =
            new NetworkVariable<NetLinkPath>(NetLinkPath.Unknown, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<float> Health = new NetworkVariable<float>(100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> Alive = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>The player's life counter. A change clears the pose buffer.</summary>
        public readonly NetworkVariable<ushort> Life = new NetworkVariable<ushort>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Host time the post-respawn protection ends, 0 when not protected.</summary>
        public readonly NetworkVariable<double> ProtectedUntil = new NetworkVariable<double>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Match id of the world this player is in. -1 is lobby / none.</summary>
        public readonly NetworkVariable<int> WorldMatch = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// False when there is no match state, and when WorldMatch still holds an earlier match's
        /// id.
        /// </summary>
        public bool InWorld => NetMatchState.Current != null && WorldMatch.Value == NetMatchState.Current.MatchId.Value;

        /// <summary>
        /// ProtectedUntil of 0 reads as unprotected as long as host time is above 0.
        /// </summary>
        public bool IsProtected => ProtectedUntil.Value > NetClock.HostNow;

        /// <summary>Revives this player holds.</summary>
        public readonly NetworkVariable<int> Revives = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Boss damage this player has dealt.</summary>
        public readonly NetworkVariable<int> BossDamage = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Downed timer end, in host time; 0 when alive.</summary>
        public readonly NetworkVariable<double> DownUntil = new NetworkVariable<double>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>0..255 progress of the revive being channelled on this player.</summary>
        public readonly NetworkVariable<byte> ReviveProgress = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// A dead player with no down timer is not down.
        /// </summary>
        public bool IsDown => !Alive.Value && DownUntil.Value > 0;

        /// <summary>Display name as a string — there is one conversion, here, not one per caller.</summary>
        public string Name => DisplayName.Value.ToString();

        public bool IsLocal => IsOwner;
        public bool IsHostPlayer => OwnerClientId == 0;

        /// <summary>The player's finish for <paramref name="weaponId"/>, read from the cosmetics
        /// value ("title|gun1=Ember;gun2=Rusted"), or null. Raw words; callers translate.</summary>
        public string FinishFor(string weaponId)
        {
            // Tolerant of a Cosmetics value that is empty or has no title prefix, so a
            // missing separator never throws away the gun finishes too.
            string all = Cosmetics.Value.ToString();
            // Without a '|' the whole value is read as the finish list, so a value with no title
            // still yields its finishes.
            int sep = all.IndexOf('|');
            string charms = sep >= 0 ? all.Substring(sep + 1) : all;
            string key = weaponId + "=";
            int at = charms.IndexOf(key, System.StringComparison.Ordinal);
            while (at > 0 && charms[at - 1] != ';') at = charms.IndexOf(key, at + 1, System.StringComparison.Ordinal);
            if (at < 0) return null;
            int from = at + key.Length;
            int next = charms.IndexOf(';', from);
            // The finish runs to the next ';' or to the end. "gun1=;..." returns an empty string,
            // not null.
            return next < 0 ? charms.Substring(from) : charms.Substring(from, next - from);
        }

        /// <summary>The title on the player's cosmetics, if any, or null.</summary>
        public string TitleId
        {
            get
            {
                string all = Cosmetics.Value.ToString();
                int sep = all.IndexOf('|');
                // With no '|' there is no title, even if the value is non-empty. An empty title
                // before '|' also reads as null.
                string title = sep >= 0 ? all.Substring(0, sep) : null;
                return string.IsNullOrEmpty(title) ? null : title;
            }
        }

        /// <summary>0..100 — percentage of hits that were headshots.</summary>
        public float HeadshotPercent => Hits.Value <= 0 ? 0 : 100f * HeadHits.Value / Hits.Value;

        /// <summary>Kill/death ratio. With no deaths it is just the kill count.</summary>
        public string KdText => Deaths.Value <= 0 ? Kills.Value.ToString("0.00") : ((float)Kills.Value / Deaths.Value).ToString("0.00");

        /// <summary>The avatar shown for this player, if any.</summary>
        public NetAvatar Avatar { get; internal set; }

        /// <summary>Recent poses of this player; cleared whenever Life changes.</summary>
        public PoseBuffer Poses { get; } = new PoseBuffer();

        /// <summary>
        /// Host-only: the last snapshot accepted from this player's owner.
        /// </summary>
        internal double LastAcceptedTime;
        internal Vector3 LastAcceptedPosition;
        internal bool HasAccepted;
        internal int SpeedStrikes;

        /// <summary>
        /// Host-only: host time this player is due to respawn, -1 when none is pending.
        /// </summary>
        internal double RespawnAt = -1;

        /// <summary>The join payload the host received for this player.</summary>
        internal JoinPayload JoinInfo;
        public override void OnNetworkSpawn()
        {
            // The guard keeps one entry per player if spawn runs twice.
            if (!Players.Contains(this)) Players.Add(this);
            if (IsOwner) Local = this;
            name = "NetPlayer_" + OwnerClientId;

            // Only these values raise the lobby event. Changes to health, hits or ping do not.
            DisplayName.OnValueChanged += Changed; Ready.OnValueChanged += Changed; Kills.OnValueChanged += Changed;
            Deaths.OnValueChanged += Changed; Score.OnValueChanged += Changed; ColorIndex.OnValueChanged += Changed;
            Team.OnValueChanged += Changed; WorldMatch.OnValueChanged += Changed;
            Life.OnValueChanged += OnLifeChanged;

            // Raised after registration, so handlers already see this player in All and, for the
            // owner, in Local.
            Spawned?.Invoke(this);
            NetEvents.RaiseLobbyChanged();
        }

        public override void OnNetworkDespawn()
        {
            Players.Remove(this);
            if (Local == this) Local = null;

            // Must mirror the subscriptions in OnNetworkSpawn exactly, or a despawned player keeps
            // raising events.
            DisplayName.OnValueChanged -= Changed; Ready.OnValueChanged -= Changed; Kills.OnValueChanged -= Changed;
            Deaths.OnValueChanged -= Changed; Score.OnValueChanged -= Changed; ColorIndex.OnValueChanged -= Changed;
            Team.OnValueChanged -= Changed; WorldMatch.OnValueChanged -= Changed;
            Life.OnValueChanged -= OnLifeChanged;

            // Raised after removal, so handlers no longer find this player in All or Find.
            Despawned?.Invoke(this);
            NetEvents.RaiseLobbyChanged();
        }

        void Changed<T>(T previous, T current) => NetEvents.RaiseLobbyChanged();

        /// <summary>
        /// Poses from the previous life are dropped so they never blend with the new one.
        /// </summary>
        void OnLifeChanged(ushort previous, ushort current) => Poses.Clear();

        // ----------------------------------------------------------------------------------
        // Sending — client to host.
        // ----------------------------------------------------------------------------------
        public void SendSnapshot(in PlayerSnapshot s) => SubmitSnapshotRpc(s);
        public void SendFire(in FireMessage m) => FireRpc(m);
        public void SendReady(bool ready) => SetReadyRpc(ready);

        [Rpc(SendTo.Server)]
        void SetReadyRpc(bool ready, RpcParams p = default)
        {
            // The RPC can be invoked on this object by any client. Requests from anyone but the
            // owner are dropped, so a client can only change its own player.
            if (p.Receive.SenderClientId != OwnerClientId) return;
            // Readiness only changes during the lobby phase. With no match state the request is
            // ignored.
            if (NetMatchState.Current != null && NetMatchState.Current.CurrentPhase == NetPhase.Lobby) Ready.Value = ready;
        }

        /// <summary>Tells the host the player is ready in the world of match <paramref name="matchId"/>.</summary>
        public void SendWorldReady(int matchId) => WorldReadyRpc(matchId);

        [Rpc(SendTo.Server)]
        void WorldReadyRpc(int matchId, RpcParams p = default)
        {
            if (p.Receive.SenderClientId != OwnerClientId) return;
            NetHost.Current?.OnWorldReady(this, matchId);
        }

        /// <summary>The player claims pad <paramref name="pad"/>.</summary>
        public void SendTakePad(int pad) => TakePadRpc(pad);

        [Rpc(SendTo.Server)]
        void TakePadRpc(int pad, RpcParams p = default)
        {
            if (p.Receive.SenderClientId != OwnerClientId) return;
            NetHost.Current?.TakePad(this, pad);
        }

        public void SendPing(double localTime, ushort lastRttMs) => PingRpc(localTime, lastRttMs);

        /// <summary>
        /// Unreliable delivery means a lost ping simply gets no pong, and the next ping takes its
        /// place.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        void PingRpc(double clientTime, ushort lastRttMs, RpcParams p = default)
        {
            if (p.Receive.SenderClientId != OwnerClientId) return;
            // Client id 0 is the host's own link, so its round trip is not published into PingMs.
            if (!IsHostPlayer) PingMs.Value = lastRttMs;
            // Echoing the client's own send time lets the client work out the round trip on its
            // own clock. The reply goes to the sender only.
            PongRpc(clientTime, NetClock.HostNow, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Unreliable)]
        void PongRpc(double clientTime, double hostTime, RpcParams p)
        {
            // The host machine is the clock reference, so it does not adjust its clock from its
            // own pong.
            if (IsServer) return;
            NetClock.OnPong(clientTime, hostTime);
        }

        // ----------------------------------------------------------------------------------
        // Sending — host to client.
        // ----------------------------------------------------------------------------------
        internal void BroadcastShotFx(in ShotFxMessage m, ulong[] targets) => ShotFxRpc(m, RpcTarget.Group(targets, RpcTargetUse.Temp));
        internal void BroadcastHit(in HitEventMessage m) => HitRpc(m);
        /// <summary>
        /// Goes to the owning client only.
        /// </summary>
        internal void SendShotAck(int shotId) => ShotAckRpc(shotId, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        internal void SendRespawn(Vector3 position, float yaw, ushort life) => RespawnRpc(position, yaw, life, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        internal void SendCorrection(Vector3 position) => CorrectionRpc(position, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));

        [Rpc(SendTo.SpecifiedInParams)]
        void ShotAckRpc(int shotId, RpcParams p)
        {
            // Dropped when no world is loaded on the receiving machine.
            NetWorld.Current?.OnShotAck(shotId);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void RespawnRpc(Vector3 position, float yaw, ushort life, RpcParams p)
        {
            NetWorld.Current?.OnLocalRespawn(position, yaw, life);
        }

        [Rpc(SendTo.SpecifiedInParams)]
        void CorrectionRpc(Vector3 position, RpcParams p)
        {
            NetWorld.Current?.OnCorrection(position);
        }

        /// <summary>Clears the static player registry and its listeners at startup, so nothing
        /// carries over from a previous play session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs before the first scene loads. This matters when statics survive between play
            // sessions without a domain reload.
            Players.Clear();
            Local = null;
            Spawned = null;
            Despawned = null;
        }
    }
}
