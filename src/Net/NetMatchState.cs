/*
 * Holds the match settings and timing in network variables that every peer replicates, and exposes
 * the spawned instance through a static. On spawn it publishes itself, hooks change callbacks so
 * that edits to the phase and most settings raise the lobby-changed event, and notifies the
 * session. On despawn it removes the same handlers. Read-only properties turn the fixed strings
 * into strings and compute the remaining time from the host clock.
 */
using HeadPoper;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Authoritative match state, mirrored to every peer.
    /// </summary>
    public sealed class NetMatchState : NetworkBehaviour
    {
        /// <summary>
        /// Set on spawn and cleared on despawn only while it still points here, so an older
        /// instance's despawn cannot wipe a newer instance's reference.
        /// </summary>
        public static NetMatchState Current { get; private set; }

        public readonly NetworkVariable<NetPhase> Phase =
            new NetworkVariable<NetPhase>(NetPhase.Lobby);
        public readonly NetworkVariable<FixedString32Bytes> ModeId =
            new NetworkVariable<FixedString32Bytes>("mp_ffa");
        public readonly NetworkVariable<FixedString32Bytes> ArenaId =
            new NetworkVariable<FixedString32Bytes>();
        public readonly NetworkVariable<byte> MaxPlayers = new NetworkVariable<byte>(8);
        public readonly NetworkVariable<short> ScoreLimit = new NetworkVariable<short>(25);
        public readonly NetworkVariable<short> TimeLimit = new NetworkVariable<short>(600); // seconds
        public readonly NetworkVariable<int> MatchId = new NetworkVariable<int>();
        public readonly NetworkVariable<double> MatchStart = new NetworkVariable<double>();
        public readonly NetworkVariable<double> MatchEnd = new NetworkVariable<double>();
        public readonly NetworkVariable<double> ResultsUntil = new NetworkVariable<double>();
        /// <summary>
        /// Starts at ulong.MaxValue rather than 0, because 0 is a valid client id in Netcode.
        /// </summary>
        public readonly NetworkVariable<ulong> Winner =
            new NetworkVariable<ulong>(ulong.MaxValue);
        public readonly NetworkVariable<FixedString64Bytes> JoinCode =
            new NetworkVariable<FixedString64Bytes>();
        public readonly NetworkVariable<FixedString32Bytes> TransportName =
            new NetworkVariable<FixedString32Bytes>();
        public readonly NetworkVariable<FixedString32Bytes> HostVersion =
            new NetworkVariable<FixedString32Bytes>();
        public readonly NetworkVariable<uint> PadsAvailable =
            new NetworkVariable<uint>(uint.MaxValue);
        public NetworkList<int> ModeValues;

        public NetPhase CurrentPhase => Phase.Value;
        public string Mode => ModeId.Value.ToString();
        public string Arena => ArenaId.Value.ToString();
        /// <summary>
        /// Returns -1 while MatchEnd is unset (0 or less), otherwise clamps at 0: with MatchEnd 700
        /// and HostNow 640.5 it gives 59.5, and with HostNow 710 it gives 0.
        /// </summary>
        public float SecondsLeft => MatchEnd.Value > 0
            ? Mathf.Max(0f, (float)(MatchEnd.Value - NetClock.HostNow))
            : -1f;

        void Awake()
        {
            // The list is created in Awake so it exists before the object spawns and Netcode
            // starts syncing it.
            ModeValues = new NetworkList<int>();
        }

        public override void OnNetworkSpawn()
        {
            Current = this;
            // Only these eight variables raise the lobby event. MatchId, the timestamps,
            // ResultsUntil, TransportName, HostVersion, PadsAvailable and ModeValues change
            // silently.
            Phase.OnValueChanged += OnPhaseChanged;
            ModeId.OnValueChanged += Changed<FixedString32Bytes>;
            ArenaId.OnValueChanged += Changed<FixedString32Bytes>;
            MaxPlayers.OnValueChanged += Changed<byte>;
            ScoreLimit.OnValueChanged += Changed<short>;
            TimeLimit.OnValueChanged += Changed<short>;
            Winner.OnValueChanged += Changed<ulong>;
            JoinCode.OnValueChanged += Changed<FixedString64Bytes>;
            // Raised once here so listeners refresh for values already present at spawn.
            NetEvents.RaiseLobbyChanged();
            NetSession.Current?.OnMatchStateSpawned(this);
        }

        public override void OnNetworkDespawn()
        {
            Phase.OnValueChanged -= OnPhaseChanged;
            // Removal works because Changed<T> for the same type argument and target yields an
            // equal delegate.
            ModeId.OnValueChanged -= Changed<FixedString32Bytes>;
            ArenaId.OnValueChanged -= Changed<FixedString32Bytes>;
            MaxPlayers.OnValueChanged -= Changed<byte>;
            ScoreLimit.OnValueChanged -= Changed<short>;
            TimeLimit.OnValueChanged -= Changed<short>;
            Winner.OnValueChanged -= Changed<ulong>;
            JoinCode.OnValueChanged -= Changed<FixedString64Bytes>;
            if (Current == this) Current = null;
        }

        void OnPhaseChanged(NetPhase previous, NetPhase current)
        {
            // logged on every peer, not just on the host
            NetLog.Test("phase " + previous + "->" + current + " match=" + MatchId.Value);
            NetEvents.RaiseLobbyChanged();
        }

        /// <summary>
        /// The values are ignored, since listeners read the state back through Current.
        /// </summary>
        void Changed<T>(T previous, T current) => NetEvents.RaiseLobbyChanged();

        // statics must not survive the play session in the editor
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Current = null;
    }
}
