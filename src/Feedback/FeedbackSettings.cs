/*
 * Holds every tuning value for the feedback components as serializable fields: audio voices and
 * volumes, head-pop physics, body collapse timing, particle counts and colours, and camera punch
 * angles. The fields carry no validation; consumers clamp some of them, for example DeathEffects
 * raises maxHeads to at least 1 and collapseDuration to at least 0.01 seconds.
 */
using UnityEngine;

namespace HeadPoper.Feedback
{
    /// <summary>
    /// The whole kill-feedback feel lives here so it can be tuned in one place.
    /// </summary>
    [System.Serializable]
    public sealed class FeedbackSettings
    {
        [Header("Audio")]
        [Tooltip("Number of pooled AudioSources (max simultaneous sounds).")]
        public int audioVoices = 16;
        [Tooltip("Random pitch variation (fraction, 0.03 = +/-3%) to avoid listening fatigue.")]
        public float pitchJitter = 0.03f;
        [Range(0f, 1f)] public float gunshotVolume = 0.42f;
        [Range(0f, 1f)] [Tooltip("Reload / swap / bolt / pump clicks.")]
        public float foleyVolume = 0.45f;
        [Range(0f, 1f)] public float headshotVolume = 0.9f;
        [Range(0f, 1f)] public float bodyHitVolume = 0.6f;
        [Range(0f, 1f)] public float killTickVolume = 0.32f;
        [Range(0f, 1f)] public float playerHurtVolume = 0.85f;
        [Range(0f, 1f)][Tooltip("0 = 2D, 1 = fully positional. Headshot and gunshot are always 2D.")]
        public float bodyHitSpatialBlend = 0.35f;

        [Header("Head pop")]
        [Tooltip("Speed (m/s) added along the shot direction.")]
        public float headForwardSpeed = 5.5f;
        [Tooltip("Speed (m/s) added straight up.")]
        public float headUpSpeed = 3.6f;
        [Tooltip("Random extra velocity (m/s) for variety.")]
        public float headVelocityJitter = 0.9f;
        [Tooltip("Random angular velocity magnitude (rad/s).")]
        public float headSpin = 18f;
        public float headMass = 0.5f;
        /// <summary>
        /// Bounciness combines with Maximum and friction with Average against whatever the head
        /// touches.
        /// </summary>
        [Range(0f, 1f)] public float headBounciness = 0.45f;
        [Range(0f, 1f)] public float headFriction = 0.5f;
        [Tooltip("Seconds a popped head lives before being destroyed.")]
        public float headLifetime = 2.5f;
        [Tooltip("Seconds at the end of the lifetime spent shrinking to nothing.")]
        public float headShrinkDuration = 0.45f;
        [Tooltip("Oldest heads are removed beyond this count.")]
        public int maxHeads = 12;

        [Header("Body collapse")]
        [Tooltip("Seconds for a dead bot's body to squash into the floor.")]
        public float collapseDuration = 0.16f;
        [Tooltip("Degrees the body tips away from the shot while collapsing.")]
        public float collapseTiltDegrees = 28f;
        [Tooltip("Peak sideways bulge while squashing (fraction of width).")]
        public float collapseBulge = 0.25f;

        [Header("Particles")]
        public int headChunkCount = 18;
        public int headPuffCount = 6;
        public int bodyPuffCount = 7;
        public int dustCount = 4;
        public int sparkCount = 4;
        [Tooltip("Blend from accent colour to white for headshot chunks.")]
        public Color headFlashColor = new Color(1f, 1f, 0.92f, 1f);
        public Color bodyPuffColor = new Color(0.55f, 0.42f, 0.36f, 0.75f);
        public Color dustColor = new Color(0.62f, 0.62f, 0.62f, 0.6f);
        public Color sparkColor = new Color(1f, 0.9f, 0.65f, 1f);

        [Header("Camera punch (degrees, visual only)")]
        [Tooltip("Extra pitch punch per shot on top of weapon recoil.")]
        public float shotPunchPitch = 0.12f;
        [Tooltip("Pitch punch on a headshot kill.")]
        public float headshotPunchPitch = 0.35f;
        [Tooltip("Random yaw punch magnitude on a headshot kill.")]
        public float headshotPunchYaw = 0.12f;
        [Tooltip("Pitch kick when the player is hit (negative = view dips).")]
        public float damagePunchPitch = -1.4f;
        [Tooltip("Yaw kick away from the attacker when the player is hit.")]
        public float damagePunchYaw = 1.1f;
    }
}
