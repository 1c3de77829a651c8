/*
 * Defines the objectives a challenge spec combines. ChallengeMode resets each at Enter, feeds it
 * shot, hit and kill events while running, and calls Evaluate after every update. The run ends on
 * the first Failed result, or once every goal reports Complete. Constraints (IsConstraint true)
 * report Pending until they fail and never complete a run. Some objectives keep counters or flags
 * from events; others read ChallengeRun values the mode refreshes each tick.
 */
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Modes.Challenges
{
    /// <summary>
    /// One part of a challenge. Composable: a preset is a goal plus any list of
    /// these, built through <see cref="ChallengeSpec"/> factories. Objectives
    /// watch the run and can fail it; they never own timers or spawn anything.
    /// </summary>
    public abstract class ChallengeObjective
    {
        /// <summary>Constraint or limit rather than a goal.</summary>
        public virtual bool IsConstraint { get { return false; } }

        /// <summary>Why the run failed, once this objective reports it.</summary>
        public string FailReason { get; protected set; }

        /// <summary>
        /// Overrides that keep counters or flags call base first, so an old fail reason never
        /// carries into a new run.
        /// </summary>
        public virtual void Reset()
        {
            FailReason = null;
        }

        /// <summary>
        /// Event hooks default to no-ops; objectives that rely only on ChallengeRun values leave
        /// them alone.
        /// </summary>
        public virtual void OnShot(ChallengeRun run, in ShotInfo shot)
        {
        }

        public virtual void OnHit(ChallengeRun run, in HitInfo hit)
        {
        }

        public virtual void OnKill(ChallengeRun run, in KillInfo kill)
        {
        }

        /// <summary>
        /// Called after every update while running; set FailReason before returning Failed, because
        /// the mode reads it straight away.
        /// </summary>
        public abstract ObjectiveState Evaluate(ChallengeRun run);

        public abstract string Describe();

        /// <summary>Live counter text ("7 / 20"), or null when there is none.</summary>
        public virtual string ProgressText(ChallengeRun run)
        {
            return null;
        }

        /// <summary>0..1 for a progress bar; negative when there is no natural bar.</summary>
        public virtual float ProgressFraction(ChallengeRun run)
        {
            return -1f;
        }
    }

    /// <summary>Goal: a number of qualifying kills.</summary>
    public sealed class KillCountObjective : ChallengeObjective
    {
        public int Count { get; }
        public bool HeadshotsOnly { get; }
        public float MinDistance { get; }
        public int Counted { get; private set; }

        public KillCountObjective(int count, bool headshotsOnly = false, float minDistance = 0f)
        {
            // Clamped to at least 1, e.g. 0 becomes 1, which also keeps ProgressFraction from
            // dividing by zero.
            Count = Mathf.Max(1, count);
            HeadshotsOnly = headshotsOnly;
            MinDistance = minDistance;
        }

        public override string Describe()
        {
            var kind = HeadshotsOnly ? "headshot kills" : "kills";
            var range = MinDistance > 0f ? " beyond " + Mathf.RoundToInt(MinDistance) + "m" : string.Empty;
            return "Get " + Count + " " + kind + range;
        }

        public override void Reset()
        {
            base.Reset();
            Counted = 0;
        }

        /// <summary>
        /// Both filters must pass; a kill exactly at MinDistance counts.
        /// </summary>
        public override void OnKill(ChallengeRun run, in KillInfo kill)
        {
            if (HeadshotsOnly && !kill.Headshot)
            {
                return;
            }
            if (kill.Distance < MinDistance)
            {
                return;
            }
            Counted++;
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            return Counted >= Count ? ObjectiveState.Complete : ObjectiveState.Pending;
        }

        public override string ProgressText(ChallengeRun run)
        {
            // Caps the shown count, so 23 kills against 20 reads "20/20".
            return Mathf.Min(Counted, Count) + "/" + Count;
        }

        public override float ProgressFraction(ChallengeRun run)
        {
            return Mathf.Clamp01(Counted / (float)Count);
        }
    }

    /// <summary>Goal: a chain of headshot kills with no miss in between.</summary>
    public sealed class StreakObjective : ChallengeObjective
    {
        public int Length { get; }

        public StreakObjective(int length)
        {
            Length = Mathf.Max(1, length);
        }

        public override string Describe()
        {
            return "Chain " + Length + " headshot kills without a miss";
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            // Streaks are counted by ChallengeRun, not here, so Reset leaves nothing of its own to
            // clear.
            return run.BestStreak >= Length ? ObjectiveState.Complete : ObjectiveState.Pending;
        }

        public override string ProgressText(ChallengeRun run)
        {
            // For example, best 3, current 1 and length 5 read "3/5  (streak 1)".
            return Mathf.Min(run.BestStreak, Length) + "/" + Length + "  (streak " + run.Streak + ")";
        }

        public override float ProgressFraction(ChallengeRun run)
        {
            return Mathf.Clamp01(run.BestStreak / (float)Length);
        }
    }

    /// <summary>Goal: clear a number of whole waves.</summary>
    public sealed class SurviveWavesObjective : ChallengeObjective
    {
        public int Waves { get; }

        public SurviveWavesObjective(int waves)
        {
            Waves = Mathf.Max(1, waves);
        }

        public override string Describe()
        {
            return "Survive " + Waves + (Waves == 1 ? " wave" : " waves");
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            return run.WavesCleared >= Waves ? ObjectiveState.Complete : ObjectiveState.Pending;
        }

        public override string ProgressText(ChallengeRun run)
        {
            // Shows the wave in progress: 2 of 5 cleared reads "Wave 3/5", and it stays at 5 once
            // all are cleared.
            return "Wave " + Mathf.Min(run.WavesCleared + 1, Waves) + "/" + Waves;
        }

        public override float ProgressFraction(ChallengeRun run)
        {
            return Mathf.Clamp01(run.WavesCleared / (float)Waves);
        }
    }

    /// <summary>
    /// The clock. A constraint fails the run when it runs out; a goal completes
    /// when the time elapses.
    /// </summary>
    public sealed class TimeLimitObjective : ChallengeObjective
    {
        public float Seconds { get; }

        /// <summary>True when reaching the end of the time is itself the goal.</summary>
        public bool EndsRun { get; }

        /// <summary>
        /// With EndsRun the clock is a goal that completes the run; otherwise it is a constraint
        /// that fails it.
        /// </summary>
        public override bool IsConstraint { get { return !EndsRun; } }

        public TimeLimitObjective(float seconds, bool endsRun = false)
        {
            // At least one second, e.g. 0.5 becomes 1.
            Seconds = Mathf.Max(1f, seconds);
            EndsRun = endsRun;
        }

        public override string Describe()
        {
            return Mathf.RoundToInt(Seconds) + " seconds";
        }

        /// <summary>
        /// ChallengeMode shows this as its timer while running, clamped at zero.
        /// </summary>
        public float Remaining(ChallengeRun run)
        {
            return Mathf.Max(0f, Seconds - run.Elapsed);
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            // Still within the limit, e.g. 59.9 s against 60, so nothing happens yet.
            if (run.Elapsed < Seconds)
            {
                return ObjectiveState.Pending;
            }
            if (EndsRun)
            {
                return ObjectiveState.Complete;
            }
            FailReason = "Out of time";
            return ObjectiveState.Failed;
        }

        public override float ProgressFraction(ChallengeRun run)
        {
            return Mathf.Clamp01(run.Elapsed / Seconds);
        }
    }

    /// <summary>Constraint: fails on the first miss.</summary>
    public sealed class NoMissObjective : ChallengeObjective
    {
        private bool _missed;

        public override bool IsConstraint { get { return true; } }

        public override void Reset()
        {
            base.Reset();
            _missed = false;
        }

        public override void OnShot(ChallengeRun run, in ShotInfo shot)
        {
            // A shot with no pellet on target is a miss; the flag stays set until Reset.
            if (shot.PelletsOnTarget <= 0)
            {
                _missed = true;
            }
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            if (!_missed)
            {
                return ObjectiveState.Pending;
            }
            FailReason = "You missed a shot";
            return ObjectiveState.Failed;
        }

        public override string Describe()
        {
            return "No misses";
        }
    }

    /// <summary>Constraint: fails on the first body (non-head) hit.</summary>
    public sealed class NoBodyShotsObjective : ChallengeObjective
    {
        private bool _bodyShot;

        public override bool IsConstraint { get { return true; } }

        public override void Reset()
        {
            base.Reset();
            _bodyShot = false;
        }

        public override void OnHit(ChallengeRun run, in HitInfo hit)
        {
            // Any non-head hit sets the flag for the rest of the run.
            if (!hit.IsHeadshot)
            {
                _bodyShot = true;
            }
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            if (!_bodyShot)
            {
                return ObjectiveState.Pending;
            }
            FailReason = "You hit a body";
            return ObjectiveState.Failed;
        }

        public override string Describe()
        {
            return "No body shots";
        }
    }

    /// <summary>Constraint: fails when accuracy falls under a threshold (after a few shots).</summary>
    public sealed class MinAccuracyObjective : ChallengeObjective
    {
        public float Percent { get; }
        public int GraceShots { get; }

        public override bool IsConstraint { get { return true; } }

        public MinAccuracyObjective(float percent, int graceShots = 8)
        {
            Percent = percent;
            // Before GraceShots shots it never fails. For example, with 70% and 8 grace shots, 6
            // hits from 10 shots (60%) fails the run.
            GraceShots = Mathf.Max(1, graceShots);
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            if (run.Shots < GraceShots || run.AccuracyPercent >= Percent)
            {
                return ObjectiveState.Pending;
            }
            FailReason = "Accuracy fell to " + Mathf.RoundToInt(run.AccuracyPercent) + "% (needs " + Mathf.RoundToInt(Percent) + "%)";
            return ObjectiveState.Failed;
        }

        public override string Describe()
        {
            return Mathf.RoundToInt(Percent) + "%+ accuracy";
        }
    }

    /// <summary>Constraint: fails when a target survives longer than the limit.</summary>
    public sealed class MaxTargetAgeObjective : ChallengeObjective
    {
        public float Seconds { get; }

        public override bool IsConstraint { get { return true; } }

        public MaxTargetAgeObjective(float seconds)
        {
            // At least 0.2 s, e.g. 0.1 becomes 0.2.
            Seconds = Mathf.Max(0.2f, seconds);
        }

        public override ObjectiveState Evaluate(ChallengeRun run)
        {
            // Reads the age the mode refreshes each tick; an age exactly equal to the limit still
            // passes.
            if (run.OldestTargetAge <= Seconds)
            {
                return ObjectiveState.Pending;
            }
            FailReason = "A target got away";
            return ObjectiveState.Failed;
        }

        public override string Describe()
        {
            return "Targets escape after " + Seconds.ToString("0.#") + "s";
        }
    }
}
