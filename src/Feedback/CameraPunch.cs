using HeadPoper.Core;
using HeadPoper.Player;
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Feedback
{
    /// <summary>
    /// Small pitch punch per shot fired, yaw+pitch punch on headshot kills and
    /// a pitch+away-yaw punch when the player is hit. All punches go through
    /// <see cref="ViewKick"/>.
    /// </summary>
    public sealed class CameraPunch : MonoBehaviour
    {
        private FeedbackSettings _settings;
        private ViewKick _kick;

        public void Configure(FeedbackSettings settings, ViewKick kick)
        {
            _settings = settings;
            _kick = kick;
        }

        private void OnEnable()
        {
            GameEvents.ShotFired += OnShotFired;
            GameEvents.TargetKilled += OnTargetKilled;
            GameEvents.PlayerDamaged += OnPlayerDamaged;
        }

        private void OnDisable()
        {
            GameEvents.ShotFired -= OnShotFired;
            GameEvents.TargetKilled -= OnTargetKilled;
            GameEvents.PlayerDamaged -= OnPlayerDamaged;
        }

        private void OnShotFired(ShotInfo shot)
        {
            // A zero pitch skips the kick call entirely. The Vector2 is (yaw, pitch).
            if (_kick == null || _settings == null || _settings.shotPunchPitch == 0f) return;
            _kick.AddKick(new Vector2(0f, _settings.shotPunchPitch));
        }

        private void OnTargetKilled(Target target, bool wasHeadshot)
        {
            // Only headshot kills punch. Body kills get no camera reaction here.
            if (!wasHeadshot || _kick == null || _settings == null) return;

            // The yaw sign is a coin flip on each headshot, while the pitch is always the
            // configured value.
            float yaw = (Random.value < 0.5f ? -1f : 1f) * _settings.headshotPunchYaw;
            _kick.AddKick(new Vector2(yaw, _settings.headshotPunchPitch));
        }

        private void OnPlayerDamaged(float amount, Vector3 fromPosition)
        {
            if (_kick == null || _settings == null) return;

            // Yaw away from the attacker; pick a random side when the source is
            // (nearly) dead ahead/behind in the camera's horizontal plane.
            Vector3 local = _kick.transform.InverseTransformPoint(fromPosition);
            // A positive local x means the source is to the right, so the yaw goes negative, away
            // from it. The ±0.05 band is a dead zone where the side is chosen at random.
            float away = local.x > 0.05f ? -1f : local.x < -0.05f ? 1f : (Random.value < 0.5f ? -1f : 1f);
            _kick.AddKick(new Vector2(away * _settings.damagePunchYaw, _settings.damagePunchPitch));
        }
    }
}
