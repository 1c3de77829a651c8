using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Modes;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// The multiplayer ruleset as a mode: the score is the local player's server score, and the
    /// result sheet is a finish position plus the SERVER's verdict (`NetMatchState.Winner`).
    /// </summary>
    public sealed class NetMatchGameMode : GameModeBase, IRealtimeMode, IResultLineProvider
    {
        private readonly NetModeInfo _info;
        private readonly GameContext _ctx;

        public NetMatchGameMode(NetModeInfo info, GameContext ctx)
        {
            _info = info;
            _ctx = ctx;
        }

        public NetModeInfo Info => _info;
        public override string Id => _info.Id;
        public override string DisplayName => _info.DisplayName;
        public override string Description => _info.Description;
        public override bool IsScored => true;
        /// <summary>
        /// The wave shown is never below 1.
        /// </summary>
        public override string ResultsTitle => IsCoop
            ? "OVERRUN AT WAVE " + Mathf.Max(1, CoopWorld.OverrunWave)
            : "MATCH OVER";

        /// <summary>True while the match runs the cooperative waves mode.</summary>
        public static bool IsCoop => NetMatchState.Current != null && NetMatchState.Current.Mode == "mp_waves";

        public override EndBeatInfo DescribeEnd()
        {
            return IsCoop
                ? new EndBeatInfo("YOU WERE OVERRUN", "AT WAVE " + Mathf.Max(1, CoopWorld.OverrunWave),
                    EndBeatKind.Fail, -1)
                : base.DescribeEnd();
        }
        public override string ScoreLabel => _info.ScoreLabel;
        /// <summary>Authoritative wall clock (a late joiner reads the same number the server runs).</summary>
        public override float TimerSeconds
        {
            get
            {
                var m = NetMatchState.Current;
                // Returns -1 when there is no match state.
                return m != null ? m.SecondsLeft : -1f;
            }
        }

        /// <summary>Host ends the match for everyone; anyone else leaves theirs.</summary>
        public string LeaveLabel => NetSession.Current != null && NetSession.Current.IsHost ? "CLOSE LOBBY" : "LEAVE MATCH";
        public void Leave() => NetSession.Current?.Leave();

        public override void Enter(IModeHost host)
        {
            // The local spawner stays off and its enemies are cleared.
            if (_ctx.Spawner != null) { _ctx.Spawner.SpawningEnabled = false; _ctx.Spawner.DespawnAll(); }

            Entered = true;
            host.BeginSession();
        }

        /// <summary>True between Enter and Exit.</summary>
        public bool Entered { get; private set; }

        public override void Exit(IModeHost host)
        {
            Entered = false;
            if (_ctx.Spawner != null) { _ctx.Spawner.SpawningEnabled = true; }
        }

        public override int ComputeScore(SessionStats stats)
        {
            var me = NetPlayer.Local;
            // Falls back to the local kill count when there is no networked local player.
            return me != null ? me.Score.Value : stats.Kills;
        }

        public override string FormatScore(int score) => score.ToString();

        /// <summary>"2ND OF 5" — ranking by the SERVER's numbers, winner first; in coop the line
        /// is the wave reached.</summary>
        public string ResultLine
        {
            get
            {
                if (IsCoop) { return "WAVE " + Mathf.Max(1, CoopWorld.OverrunWave); }
                var ranked = Ranked();
                int place = ranked.IndexOf(NetPlayer.Local) + 1;
                // Shows "MATCH" when the local player is missing from the ranking.
                return place > 0 ? Ordinal(place) + " OF " + ranked.Count : "MATCH";
            }
        }

        /// <summary>Score ▼ → fewer deaths → more headshots → lower netcode id: the same order on every
        /// client. Coop ranks on kills first.</summary>
        public static List<NetPlayer> Ranked()
        {
            var list = new List<NetPlayer>(NetPlayer.All);
            bool coop = IsCoop;
            list.Sort((a, b) =>
            {
                // In coop, kills decide first. The remaining keys break ties in the same way as in
                // versus.
                if (coop && a.Kills.Value != b.Kills.Value) { return b.Kills.Value.CompareTo(a.Kills.Value); }
                int c = b.Score.Value.CompareTo(a.Score.Value);
                if (c != 0) { return c; }
                c = a.Deaths.Value.CompareTo(b.Deaths.Value);
                if (c != 0) { return c; }
                c = b.HeadshotKills.Value.CompareTo(a.HeadshotKills.Value);
                return c != 0 ? c : a.OwnerClientId.CompareTo(b.OwnerClientId);
            });
            // The server's declared winner leads the ladder.
            var match = NetMatchState.Current;
            // ulong.MaxValue means no winner has been declared. Otherwise the winner moves to the
            // front even if other players rank above on score.
            if (match != null && match.Winner.Value != ulong.MaxValue)
            {
                int i = list.FindIndex(p => p.OwnerClientId == match.Winner.Value);
                if (i > 0) { var w = list[i]; list.RemoveAt(i); list.Insert(0, w); }
            }
            return list;
        }

        public static string Ordinal(int n)
        {
            // 11, 12 and 13 (and 111, 112, and so on) take TH. Otherwise the last digit decides:
            // 21ST, 22ND, 23RD, 24TH.
            int m = n % 100;
            string suffix = m is >= 11 and <= 13 ? "TH"
                : (n % 10) switch { 1 => "ST", 2 => "ND", 3 => "RD", _ => "TH" };
            return n + suffix;
        }
    }
}
