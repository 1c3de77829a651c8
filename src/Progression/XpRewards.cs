/*
 * Turns gameplay events into profile XP. The module creates the component only when a
 * ProgressionService exists, and the component then subscribes to the static GameEvents and, if a
 * ModeManager was passed, to its SessionFinished event. Each handler calls ProgressionService to
 * record stats or award XP. Only shots and kills are checked against the session's paused and
 * ended state; wave, boss and session rewards are always granted.
 */
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Progression
{
    /// <summary>
    /// XP from play: shots, kills, wave clears and boss kills straight from GameEvents, session
    /// totals through the ModeManager. Everything counts as play — rewards are additive content,
    /// never a gate, and free/oneshot sessions earn too. Shots and kills count only while the
    /// session is neither paused nor ended.
    /// </summary>
    [GameModule(Order = 200)]
    public sealed class XpRewardsModule : IGameModule
    {
        public void Install(GameContext context)
        {
            var service = ProgressionService.Current;
            // Without a service nothing is created. ModeManager.Current may be null, in which case
            // Accepting is always true and there are no streak or session-end awards.
            if (service == null) return;
            context.CreateSystemObject("XpRewards").AddComponent<XpRewards>()
                .Configure(service, ModeManager.Current);
        }
    }

    public sealed class XpRewards : MonoBehaviour
    {
        private ProgressionService _service;
        private ModeManager _modes;
        private ProgressionSettings _s;

        public void Configure(ProgressionService service, ModeManager modes)
        {
            _service = service;
            _modes = modes;
            _s = service.Settings;
            GameEvents.ShotFired += OnShotFired;
            GameEvents.TargetKilled += OnTargetKilled;
            GameEvents.WaveCleared += OnWaveCleared;
            GameEvents.BossDefeated += OnBossDefeated;
            if (_modes != null) _modes.SessionFinished += OnSessionFinished;
        }

        /// <summary>
        /// Both OnDisable and OnDestroy call Unsubscribe, so it can run twice. Removing a C# event
        /// handler that is not attached does nothing, so the second call is harmless.
        /// </summary>
        private void OnDisable() { Unsubscribe(); }

        private void OnDestroy() { Unsubscribe(); }

        private void Unsubscribe()
        {
            GameEvents.ShotFired -= OnShotFired;
            GameEvents.TargetKilled -= OnTargetKilled;
            GameEvents.WaveCleared -= OnWaveCleared;
            GameEvents.BossDefeated -= OnBossDefeated;
            if (_modes != null) _modes.SessionFinished -= OnSessionFinished;
        }

        /// <summary>
        /// A null ModeManager counts as accepting, so shots and kills are still recorded outside a
        /// managed session.
        /// </summary>
        private bool Accepting => _modes == null || (!_modes.IsPaused && !_modes.SessionEnded);

        private void OnShotFired(ShotInfo shot)
        {
            if (!Accepting) return;
            _service.RecordShot();
        }

        private void OnTargetKilled(Target target, bool wasHeadshot)
        {
            if (!Accepting) return;
            _service.RecordKill(wasHeadshot);
            _service.AwardXp(_s.killXp, "kill");
            if (!wasHeadshot) return;
            _service.AwardXp(_s.headshotKillBonusXp, "headshot");
            if (_modes == null || _s.streakMilestones == null || _s.streakMilestoneXp == null) return;
            int streak = _modes.Stats.CurrentStreak;
            // The two arrays pair up by index, and only the shorter length is used. The first
            // exact match wins: with milestones {5, 10}, XP {50, 100} and a streak of 10, the kill
            // awards 100.
            int n = Mathf.Min(_s.streakMilestones.Length, _s.streakMilestoneXp.Length);
            for (int i = 0; i < n; i++)
            {
                if (_s.streakMilestones[i] != streak) continue;
                _service.AwardXp(_s.streakMilestoneXp[i], "streak");
                break;
            }
        }

        private void OnBossDefeated(BossKillInfo info)
        {
            // A zero or negative bonus awards nothing.
            if (info.XpBonus > 0) _service.AwardXp(info.XpBonus, "boss");
        }

        private void OnWaveCleared(int wave)
        {
            // Pay grows with the wave number and the minimum is one wave: at 20 XP per wave, wave
            // 3 gives 60, and wave 0 still gives 20.
            _service.AwardXp(_s.waveClearXpPerWave * Mathf.Max(1, wave), "wave");
        }

        private void OnSessionFinished(SessionResult result)
        {
            _service.AwardXp(_s.sessionEndXp, "session");
            if (result != null && result.NewBest) _service.AwardXp(_s.newBestXp, "best");
            // The profile is what most hurts to lose; session end is a natural save point.
            _service.SaveIfDirty();
        }
    }
}
