using System;

namespace HeadPoper.Modes
{
    // Raw counts for a session (or a segment of one, e.g. the waves game mode).
    // The accessors below derive the display stats from them so the end panel and
    // the on-screen counters never disagree.
    public sealed class SessionStats
    {
        private float _startTime;
        private float _endTime;
        private float _ttkSum;

        // Bumped on every mutation so observers can refresh lazily instead of polling.
        public int Version { get; private set; }

        public int Shots { get; private set; }
        public int ShotsOnTarget { get; private set; }
        public int Hits { get; private set; }
        public int Headshots { get; private set; }

        // Confirmed kills; the streak counts consecutive headshot kills.
        public int Kills { get; private set; }
        public int HeadshotKills { get; private set; }
        public int CurrentStreak { get; private set; }
        public int BestStreak { get; private set; }

        public bool ClockStarted { get; private set; }
        public bool ClockRunning { get; private set; }

        /// <summary>
        /// The ratio uses shots on target, not Hits, and is 0 before any shot. For example, 7 of 10
        /// shots on target gives 70.
        /// </summary>
        public float AccuracyPercent => Shots > 0 ? 100f * ShotsOnTarget / Shots : 0f;
        /// <summary>
        /// The rate is over kills, not hits, so body hits on a target that later dies to a headshot
        /// don't lower it. For example, 3 headshot kills of 4 kills gives 75.
        /// </summary>
        public float HeadshotPercent => Kills > 0 ? 100f * HeadshotKills / Kills : 0f;
        public float AverageTimeToKill => Kills > 0 ? _ttkSum / Kills : 0f;

        // Elapsed is the run's length — call it only after the clock has stopped
        // (or read it while running for a live timer).
        public float Elapsed(float now) => ClockStarted ? (ClockRunning ? now : _endTime) - _startTime : 0f;

        public float KillsPerMinute(float now)
        {
            float elapsed = Elapsed(now);
            // Under one second of run time this returns 0, so a kill in the first frames can't
            // show a huge rate. For example, 12 kills in 90 s gives 8.
            return elapsed >= 1f ? Kills * 60f / elapsed : 0f;
        }

        public void Reset()
        {
            // Version is bumped, not zeroed, so observers holding the old value still see the
            // reset as a change.
            Shots = ShotsOnTarget = Hits = Headshots = Kills = HeadshotKills = CurrentStreak = BestStreak = 0;
            _ttkSum = 0f;
            _startTime = _endTime = 0f;
            ClockStarted = ClockRunning = false;
            Version++;
        }

        // Idempotent: once started, the clock keeps its original start time
        // (a stopped clock stays stopped until Reset).
        public void StartClock(float now)
        {
            if (ClockStarted)
            {
                return;
            }

            ClockStarted = ClockRunning = true;
            _startTime = now;
            Version++;
        }

        public void StopClock(float now)
        {
            // Stopping a clock that never started or is already stopped does nothing, so the first
            // stop time is the one kept.
            if (!ClockRunning)
            {
                return;
            }

            ClockRunning = false;
            _endTime = now;
            Version++;
        }

        public void RecordShot(bool hitTarget)
        {
            Shots++;
            if (hitTarget)
            {
                ShotsOnTarget++;
            }
            else
            {
                // Any shot off target ends the headshot streak, even before a kill.
                CurrentStreak = 0;
            }

            Version++;
        }

        public void RecordHit(bool headshot)
        {
            Hits++;
            if (headshot)
            {
                Headshots++;
            }
            else
            {
                CurrentStreak = 0;
            }

            Version++;
        }

        public void RecordKill(bool headshot, float timeToKill)
        {
            Kills++;
            // A negative time counts as zero but still adds a kill, so it pulls the average down.
            _ttkSum += timeToKill < 0f ? 0f : timeToKill;

            if (headshot)
            {
                HeadshotKills++;
                CurrentStreak++;
                if (CurrentStreak > BestStreak)
                {
                    BestStreak = CurrentStreak;
                }
            }
            else
            {
                CurrentStreak = 0;
            }

            Version++;
        }
    }
}
