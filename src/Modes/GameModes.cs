/*
 * Defines the shared base for game modes and three concrete modes. Each mode reacts to shot, hit
 * and kill callbacks from an IModeHost, decides when the host's session begins and ends, and turns
 * the host's SessionStats into a score. The base supplies empty hooks, an unscored default, kills
 * as the score and a neutral end description, so each mode overrides only what it changes. Free
 * practice starts a session on a shot and never ends it. The timed mode starts a countdown on the
 * first shot and ends the session from Tick. One shot ends the run on a miss or a body hit.
 */
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Targets;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HeadPoper.Modes
{
    public abstract class GameModeBase : IGameMode
    {
        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract string Description { get; }

        public virtual bool IsScored => false;
        public virtual string ResultsTitle => "RESULTS";
        public virtual string ScoreLabel => "SCORE";

        /// <summary>
        /// A negative value means the mode has no countdown; only TimedMode overrides it here.
        /// </summary>
        public virtual float TimerSeconds => -1f;
        /// <summary>
        /// Subtitle is left null, and ModeManager.EndSession fills a null subtitle with the score
        /// label and the formatted score.
        /// </summary>
        public virtual EndBeatInfo DescribeEnd()
            => new EndBeatInfo(ResultsTitle, null, EndBeatKind.Neutral);

        public virtual void Enter(IModeHost host) { }
        public virtual void Exit(IModeHost host) { }
        public virtual void Tick(IModeHost host) { }

        public virtual void OnShotFired(IModeHost host, in ShotInfo shot) { }
        public virtual void OnTargetHit(IModeHost host, in HitInfo hit) { }
        public virtual void OnTargetKilled(IModeHost host, Target target, bool wasHeadshot) { }

        /// <summary>
        /// Default score is the kill count, but the host only computes a score when IsScored is
        /// true.
        /// </summary>
        public virtual int ComputeScore(SessionStats stats) => stats.Kills;

        public virtual string FormatScore(int score) => score.ToString();
    }

    public sealed class FreePracticeMode : GameModeBase
    {
        public static readonly ModeInfo Info =
            new ModeInfo("free", "Free Practice", "Endless. No pressure.", 10);

        public override string Id => Info.Id;
        public override string DisplayName => Info.DisplayName;
        public override string Description => Info.Description;

        /// <summary>
        /// Every shot calls BeginSession, and the host ignores the call while a session is running
        /// or after it ended, so only the first shot starts the clock.
        /// </summary>
        public override void OnShotFired(IModeHost host, in ShotInfo shot) => host.BeginSession();
    }

    public sealed class TimedMode : GameModeBase
    {
        public static readonly ModeInfo Info =
            new ModeInfo("timed", "Timed 60s", "Score as much as you can before time runs out.", 20);

        public override string Id => Info.Id;
        public override string DisplayName => Info.DisplayName;
        public override string Description => Info.Description;

        public override bool IsScored => true;
        public override string ResultsTitle => "TIME'S UP";

        /// <summary>
        /// The same instance as ModeManager.Settings, which passes it in when it builds the mode
        /// list.
        /// </summary>
        readonly ModeSettings _settings;
        /// <summary>
        /// Host time from the last Tick or shot, cached because TimerSeconds has no host to read
        /// the time from.
        /// </summary>
        float _lastNow;
        /// <summary>
        /// Stays negative until the first shot, which is how the code tells that the countdown has
        /// not started.
        /// </summary>
        float _endTime = -1f;

        public TimedMode(ModeSettings settings)
        {
            _settings = settings;
        }

        public override void Enter(IModeHost host)
        {
            // Resetting on Enter makes a restarted run show the full duration again until the next
            // first shot.
            _endTime = -1f;
            _lastNow = host.Now;
        }

        public override void OnShotFired(IModeHost host, in ShotInfo shot)
        {
            // Only the first shot sets the end; for example, a first shot at time 12.5 with the 60
            // s default gives an end of 72.5, and later shots leave it unchanged.
            if (_endTime >= 0f) return;
            host.BeginSession();
            _lastNow = host.Now;
            _endTime = _lastNow + _settings.timedDurationSeconds;
        }

        /// <summary>
        /// Before the first shot this shows the full duration; afterwards it shows the remaining
        /// time, clamped at zero, so an end of 72.5 with a last time of 70 gives 2.5.
        /// </summary>
        public override float TimerSeconds
            => _endTime < 0f ? _settings.timedDurationSeconds : Mathf.Max(0f, _endTime - _lastNow);

        public override void Tick(IModeHost host)
        {
            _lastNow = host.Now;
            // Ends once host time reaches the end; ModeManager stops calling Tick after the
            // session has ended.
            if (_endTime >= 0f && _lastNow >= _endTime)
                host.EndSession();
        }

        /// <summary>
        /// Headshot kills earn headshot points and the remaining kills earn body points, so 5 kills
        /// with 3 headshots under the defaults of 2 and 1 give 3*2 + 2*1 = 8.
        /// </summary>
        public override int ComputeScore(SessionStats stats)
            => stats.HeadshotKills * _settings.headshotKillPoints +
               (stats.Kills - stats.HeadshotKills) * _settings.bodyKillPoints;
    }

    public sealed class OneShotMode : GameModeBase
    {
        public static readonly ModeInfo Info =
            new ModeInfo("oneshot", "One Shot", "One miss or body shot ends the run. Score is your headshot streak.", 30);

        public override string Id => Info.Id;
        public override string DisplayName => Info.DisplayName;
        public override string Description => Info.Description;

        public override bool IsScored => true;
        public override string ResultsTitle => "RUN OVER";
        public override string ScoreLabel => "STREAK";

        public override EndBeatInfo DescribeEnd()
            => new EndBeatInfo(ResultsTitle, null, EndBeatKind.Fail);

        public override void OnShotFired(IModeHost host, in ShotInfo shot)
        {
            // The session is started before the miss check, so a first shot that hits nothing both
            // starts and ends the run.
            host.BeginSession();
            if (!shot.HitTarget) host.EndSession();
        }

        public override void OnTargetHit(IModeHost host, in HitInfo hit)
        {
            // Any hit that is not a headshot ends the run, and headshots leave it going.
            if (!hit.IsHeadshot) host.EndSession();
        }

        /// <summary>
        /// Score is the best headshot streak recorded in SessionStats, not the kill count.
        /// </summary>
        public override int ComputeScore(SessionStats stats) => stats.BestStreak;
    }

    /// <summary>
    /// Immutable end-of-run description passed to EndBeatStarted listeners; Stars defaults to -1
    /// when not given.
    /// </summary>
    public readonly struct EndBeatInfo
    {
        public readonly string Title;
        public readonly string Subtitle;
        public readonly EndBeatKind Kind;
        public readonly int Stars;

        public EndBeatInfo(string title, string subtitle, EndBeatKind kind, int stars = -1)
        {
            Title = title;
            Subtitle = subtitle;
            Kind = kind;
            Stars = stars;
        }
    }
}
