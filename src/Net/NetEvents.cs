/*
 * A static event hub through which networking code tells presentation about kills, shield-absorbed
 * shots, lobby changes, the end-of-match summary, and the local player's death and respawn. Each
 * Raise method invokes its event inside Safe, so a subscriber's exception is logged instead of
 * reaching the caller. Because these are multicast delegates, a throwing handler still stops the
 * later handlers of that event for that raise. The subscriptions are static and last until
 * ResetStatics clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>Host-confirmed kill. Presentation only.</summary>
    public readonly struct NetKill
    {
        public readonly ulong Killer;
        public readonly ulong Victim;
        public readonly bool Headshot;
        public readonly byte Weapon;
        public NetKill(ulong killer, ulong victim, bool headshot, byte weapon)
        { Killer = killer; Victim = victim; Headshot = headshot; Weapon = weapon; }
    }

    /// <summary>A shot absorbed by a remote player's shield, so the shooter knows it was not a body hit.</summary>
    public readonly struct NetShieldHit
    {
        public readonly ulong Victim;
        public readonly Vector3 Point;
        public readonly bool Head;
        public NetShieldHit(ulong victim, Vector3 point, bool head) { Victim = victim; Point = point; Head = head; }
    }

    /// <summary>Built when the match ends and handed to every member, so each machine builds the result screen locally.</summary>
    public sealed class NetMatchSummary
    {
        public string ModeId;
        public string ArenaId;
        public int Placement;
        public int Players;
        public int Kills;
        public int Deaths;
        public int HeadshotKills;
        public int Hits;
        public int HeadHits;
        public bool Won;
        public float Seconds;
        /// <summary>
        /// Standings starts as an empty list rather than null, so readers can iterate it without a
        /// null check.
        /// </summary>
        public List<ulong> Standings = new List<ulong>();
    }

    public static class NetEvents
    {
        public static event Action<NetKill> Kill;
        public static event Action LobbyChanged;
        public static event Action<NetMatchSummary> MatchFinished;
        public static event Action<ulong, bool> LocalDied;   // killer, headshot
        public static event Action LocalRespawned;
        public static event Action<NetShieldHit> ShieldHit;

        public static void RaiseKill(NetKill k) => Safe(() => Kill?.Invoke(k));
        public static void RaiseLobbyChanged() => Safe(() => LobbyChanged?.Invoke());
        public static void RaiseMatchFinished(NetMatchSummary s) => Safe(() => MatchFinished?.Invoke(s));
        public static void RaiseLocalDied(ulong killer, bool headshot) => Safe(() => LocalDied?.Invoke(killer, headshot));
        public static void RaiseLocalRespawned() => Safe(() => LocalRespawned?.Invoke());
        public static void RaiseShieldHit(NetShieldHit h) => Safe(() => ShieldHit?.Invoke(h));

        static void Safe(Action a)
        {
            // Catching here keeps a presentation error from breaking the network code that raised
            // the event.
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// This runs when play mode starts, before any scene loads, so handlers left over from an
        /// earlier play session are dropped even when statics survive because domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Kill = null; LobbyChanged = null; MatchFinished = null; LocalDied = null; LocalRespawned = null; ShieldHit = null;
        }
    }
}
