/*
 * Scores free-for-all matches on the host. Kills go through the base scoring, which sets a
 * killer's score to their kill count. The match ends as soon as a killer reaches the score limit,
 * or, once host time passes the match end, with the top-ranked player as winner.
 */
namespace HeadPoper.Net
{
    /// <summary>
    /// Everyone for themselves. First to the kill limit wins; if the clock runs out the highest score wins (fewest deaths,
    /// then headshots).
    /// </summary>
    public sealed class FfaMode : NetMode
    {
        public const string ModeIdValue = "mp_ffa";

        public static readonly NetModeInfo ModeInfo = new NetModeInfo(
            ModeIdValue, "Free For All", "Everyone for themselves. First to the kill limit wins.", true, false,
            () => new FfaMode());

        public override NetModeInfo Info => ModeInfo;

        public override void OnKill(NetPlayer killer, NetPlayer victim, bool headshot)
        {
            base.OnKill(killer, victim, headshot);
            int limit = Host.State.ScoreLimit.Value;
            // A limit of zero or less turns off the kill finish, and a suicide or a kill with no
            // killer never ends the match.
            if (killer != null && killer != victim && limit > 0 && killer.Score.Value >= limit) Host.EndMatch(killer.OwnerClientId);
        }

        readonly System.Collections.Generic.List<NetPlayer> _ranked = new System.Collections.Generic.List<NetPlayer>(8);

        public override void Tick(double now)
        {
            var state = Host.State;
            // A MatchEnd of zero or less means there is no clock.
            if (state.MatchEnd.Value <= 0 || now < state.MatchEnd.Value) return;
            _ranked.Clear();
            _ranked.AddRange(NetPlayer.All);
            Rank(_ranked);
            // With no players, ulong.MaxValue is passed as the winner id.
            Host.EndMatch(_ranked.Count > 0 ? _ranked[0].OwnerClientId : ulong.MaxValue);
        }
    }
}
