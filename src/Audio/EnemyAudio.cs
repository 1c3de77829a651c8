/*
 * Holds the tuning numbers for enemy audio and plays the player's own combat sounds.
 * EnemyAudioSettings groups per-kind voicing, distance and occlusion filtering, voice budget,
 * alert and spawn timing, and practice-bot footstep values. HuskAudio reads these values each
 * frame. HitSounds makes no sound until Configure hands it settings, because every handler returns
 * early while they are null. While enabled, it turns static game events into flat 2D clips or
 * positioned clips through the required SfxPlayer.
 */
using HeadPoper.Core;
using HeadPoper.Feedback;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Targets.Husks;
using UnityEngine;

namespace HeadPoper.Audio
{
    /// <summary>
    /// Enemy 3D audio tuning: per-kind voicing, the listener-side (player camera) spatial model,
    /// the voice budget, alerts/spawn cues, and the practice bots' footsteps.
    /// </summary>
    [System.Serializable]
    public sealed class EnemyAudioSettings
    {
        /// <summary>
        /// Runner and Brute get their own blocks, and every other kind falls back to the walker
        /// block.
        /// </summary>
        public EnemyKindAudio For(HuskKind kind)
        {
            switch (kind)
            {
                case HuskKind.Runner:
                    return runner;
                case HuskKind.Brute:
                    return brute;
                default:
                    return walker;
            }
        }

        // -- per-kind voicing: the flavour of each archetype --
        public EnemyKindAudio walker = new EnemyKindAudio
        {
            stepVolume = 0.55f, idleVolume = 0.75f, idle2Volume = 0.6f, windUpVolume = 0.95f, spawnVolume = 0.85f,
            stride = 1.43f, strideJitter = 0.30f, dragChance = 0.22f,
            idleMinInterval = 3f, idleMaxInterval = 7f, idle2Chance = 0.25f,
        };
        /// <summary>
        /// A runner's alertVolume is the one read by HuskAudio's runner-only shriek. The shriek
        /// fires within alertDistance with line of sight, or through cover only inside 0.4 of that
        /// distance (12 m at the default 30 m).
        /// </summary>
        public EnemyKindAudio runner = new EnemyKindAudio
        {
            stepVolume = 0.50f, idleVolume = 0.45f, idle2Volume = 0.4f, alertVolume = 1.0f, windUpVolume = 0.9f,
            strikeVolume = 0.75f, spawnVolume = 0.9f,
            stride = 1.29f, strideJitter = 0.08f, dragChance = 0f, pitchJitter = 0.09f,
            idleMinInterval = 1.8f, idleMaxInterval = 3.6f, idle2Chance = 0.35f,
        };
        /// <summary>
        /// Next stride is stride times (1 ± strideJitter). For the brute that is 1.598 to 1.802 m,
        /// and a zero dragChance never adds the 1.5x dragged-leg stretch. For the walker, 1.43 × (1
        /// ± 0.3) gives 1.0 to 1.86 m, stretched up to about 2.79 m on a drag.
        /// </summary>
        public EnemyKindAudio brute = new EnemyKindAudio
        {
            stepVolume = 1.0f, idleVolume = 0.95f, idle2Volume = 0.8f, windUpVolume = 1.0f, strikeVolume = 1.0f,
            deathVolume = 0.95f, spawnVolume = 1.0f,
            stride = 1.7f, strideJitter = 0.06f, dragChance = 0f, pitchJitter = 0.05f,
            idleMinInterval = 3.5f, idleMaxInterval = 6.5f, idle2Chance = 0.45f,
        };

        // -- listener-centred 3D model (the player is the audio source of truth) --
        [Header("Husk 3D")]
        [Tooltip("Metres: loud within this range.")] public float nearDistance = 5f;
        /// <summary>
        /// Voices and footsteps are not started at or beyond this distance. Distance divided by
        /// this value also drives the cutoff blend: at 22.5 m, t is 0.5 and the cutoff falls
        /// halfway from 22000 Hz to 5000 Hz, giving 13500 Hz.
        /// </summary>
        [Tooltip("Metres: silent (and culled) beyond this. Footsteps are clearly audible at ~25 m, spawn cues out to ~35 m.")]
        public float maxDistance = 45f;
        [Tooltip("Master gain on all husk sounds.")][Range(0f, 2f)] public float masterVolume = 1f;
        [Tooltip("Stereo spread in degrees (small = precise direction).")] public float spread = 12f;
        [Tooltip("Height above the feet the sources sit at.")] public float sourceHeight = 0.9f;
        [Tooltip("No footsteps below this measured speed (m/s).")] public float minMoveSpeed = 0.35f;

        // -- read physically: sound dies around walls, corners and into the distance --
        [Header("Distance / occlusion filtering")]
        public float nearCutoff = 22000f;
        public float farCutoff = 5000f;
        /// <summary>
        /// Occlusion blends from the distance cutoff toward this value, so a fully occluded husk
        /// sits at 900 Hz whatever its distance.
        /// </summary>
        [Tooltip("Low-pass cutoff (Hz) when fully behind cover.")] public float occludedCutoff = 900f;
        /// <summary>
        /// The volume multiplier is masterVolume × Lerp(1, occludedVolume, occlusion), so full
        /// cover halves every husk sound at the defaults.
        /// </summary>
        [Tooltip("Volume multiplier when fully behind cover.")][Range(0f, 1f)] public float occludedVolume = 0.5f;
        [Tooltip("Occlusion check rate per husk (Hz); checks are staggered, never per frame.")] public float occlusionRate = 3f;
        /// <summary>
        /// Occlusion moves toward its target by this value × dt each frame, so going from open to
        /// fully covered takes 0.25 s at 4.
        /// </summary>
        [Tooltip("Occlusion blend speed (1/s).")] public float occlusionBlend = 4f;
        /// <summary>
        /// Inside this range the occlusion target is set to zero without casting a line.
        /// </summary>
        [Tooltip("Husks nearer than this (m) are never treated as occluded.")] public float occlusionMinDistance = 2.5f;

        // -- voice budget keeps a big spawn/scream from becoming noise --
        [Header("Voice budget")]
        [Tooltip("Max simultaneous husk vocalisations (vocals, wind-ups, shrieks, deaths, spawn cues).")] public int maxVocalVoices = 6;
        [Tooltip("Only the nearest N husks make footsteps.")] public int maxFootstepSources = 8;
        [Tooltip("Budget/ranking refresh interval (s).")] public float directorInterval = 0.1f;
        /// <summary>
        /// An idle cue due beyond this distance is skipped, and the idle timer is simply re-rolled.
        /// </summary>
        [Tooltip("Idle vocals are skipped beyond this distance (m).")] public float idleVocalDistance = 30f;

        // -- alerts & spawns --
        [Header("Alerts and spawns")]
        [Tooltip("A runner shrieks once when it has line of sight within this distance (m).")] public float alertDistance = 30f;
        [Tooltip("Global minimum seconds between shrieks.")] public float shriekCooldown = 1.2f;
        [Tooltip("Min seconds between spawn cues of the same husk kind.")] public float spawnCueInterval = 0.4f;
        /// <summary>
        /// The death volume is multiplied by this on a headshot, so the brute's death is 0.95 ×
        /// 0.35 ≈ 0.33.
        /// </summary>
        [Tooltip("On a headshot the death sound is this loud and cut after deathCutSeconds (the head pop covers it).")]
        public float headshotDeathVolume = 0.35f;
        /// <summary>
        /// The cut is scheduled only when the quieted death cue actually won a voice slot.
        /// </summary>
        public float deathCutSeconds = 0.14f;

        // -- practice bots --
        [Header("Practice bot footsteps (strafe / peek)")]
        [Range(0f, 1f)] public float botStepVolume = 0.22f;
        [Tooltip("Soft pop-up blip when a practice bot appears.")][Range(0f, 1f)] public float botSpawnVolume = 0.12f;
        public float botStride = 1.6f;
        [Tooltip("Metres: bot footsteps fade out by here.")] public float botMaxDistance = 15f;
        public float botMinMoveSpeed = 0.5f;
    }

    /// <summary>
    /// Player-local combat SFX: the weapon's gunshot report, a headshot thwack, a body-hit crunch
    /// at the hit point, a tick when a target dies, and a hurt sound when the player takes damage.
    /// </summary>
    [RequireComponent(typeof(SfxPlayer))]
    public sealed class HitSounds : MonoBehaviour
    {
        /// <summary>
        /// Fetched only in Configure; RequireComponent guarantees the component exists.
        /// </summary>
        private SfxPlayer _player;
        private FeedbackSettings _settings;

        /// <summary>
        /// Calling this again just replaces the settings and refetches the player.
        /// </summary>
        public void Configure(FeedbackSettings settings)
        {
            _settings = settings;
            _player = GetComponent<SfxPlayer>();
            ProceduralSfx.Warmup();
            ProceduralSfx.WarmupWeapons();
            ProceduralSfx.WarmupEnemies();
        }

        /// <summary>
        /// TargetHit and HitPredicted share one handler. Each subscription is undone in OnDisable,
        /// otherwise the static events would keep calling a disabled or destroyed component.
        /// </summary>
        private void OnEnable()
        {
            GameEvents.ShotFired += OnShotFired;
            GameEvents.TargetHit += OnTargetHit;
            GameEvents.HitPredicted += OnTargetHit;
            GameEvents.TargetKilled += OnTargetKilled;
            GameEvents.PlayerDamaged += OnPlayerDamaged;
        }

        private void OnDisable()
        {
            GameEvents.ShotFired -= OnShotFired;
            GameEvents.TargetHit -= OnTargetHit;
            GameEvents.HitPredicted -= OnTargetHit;
            GameEvents.TargetKilled -= OnTargetKilled;
            GameEvents.PlayerDamaged -= OnPlayerDamaged;
        }

        /// <summary>
        /// The registry's viewmodel id, when present, selects both the clip and its loudness
        /// factor; otherwise the raw weapon id is used for both. The final volume is gunshotVolume
        /// × GunshotLoudness.
        /// </summary>
        private void OnShotFired(ShotInfo shot)
        {
            if (_settings == null) return;
            // Weapon-specific report: resolve the shot's weapon id to its viewmodel id when it has one.
            var gunshotId = HeadPoper.Weapons.WeaponRegistry.TryGet(shot.WeaponId, out var weapon) && !string.IsNullOrEmpty(weapon.viewmodelId)
                ? weapon.viewmodelId
                : shot.WeaponId;
            _player.Play2D(
                ProceduralSfx.GunshotFor(gunshotId),
                _settings.gunshotVolume * ProceduralSfx.GunshotLoudness(gunshotId));
        }

        /// <summary>
        /// A hit already presented by prediction returns without sound, so the prediction and the
        /// later confirmation do not play twice. Headshots play flat in 2D, while body hits sit at
        /// the hit point with the configured spatial blend.
        /// </summary>
        private void OnTargetHit(HitInfo hit)
        {
            if (_settings == null || hit.Presented) return; // predicted sound already in the ears
            if (hit.IsHeadshot)
            {
                _player.Play2D(ProceduralSfx.Headshot, _settings.headshotVolume);
            }
            else
            {
                _player.Play(ProceduralSfx.BodyHit, _settings.bodyHitVolume, _settings.bodyHitSpatialBlend, hit.Point);
            }
        }

        private void OnTargetKilled(Target target, bool wasHeadshot)
        {
            if (_settings == null) return;
            _player.Play2D(ProceduralSfx.KillTick, _settings.killTickVolume);
        }

        /// <summary>
        /// Neither the damage amount nor the source position changes the sound.
        /// </summary>
        private void OnPlayerDamaged(float amount, Vector3 fromPosition)
        {
            if (_settings == null) return;
            _player.Play2D(ProceduralSfx.PlayerHurt, _settings.playerHurtVolume);
        }
    }
}
