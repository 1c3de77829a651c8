/*
 * Serializable description of one husk kind: health, speed and damage, the figure's proportions,
 * gait parameters and colours. The factory reads the shape fields to build hitboxes, meshes, arms
 * and the nav agent, and the spawner reads speed and speedJitter to set chase speed. The static
 * creators return the walker defaults or copies with runner and brute overrides; fields not set in
 * an override keep the default.
 */
using System;
using UnityEngine;

namespace HeadPoper.Targets.Husks
{
    // Stats, shape, gait and colours of one husk kind.
    [Serializable]
    public sealed class HuskVariant
    {
        /// <summary>
        /// Left at the enum's default for the walker; also appears in the spawned object's name.
        /// </summary>
        public HuskKind kind;

        [Header("Stats")]
        [Tooltip("Body hit points (weapon body damage, e.g. rifle 34; instant-kill weapons' headshots always kill).")]
        public float maxHealth = 100f;
        /// <summary>
        /// Also sets the nav agent's speed and, times six, its acceleration.
        /// </summary>
        [Tooltip("Base walk speed in m/s before per-husk jitter and wave scaling.")]
        public float speed = 2f;
        [Tooltip("Per-husk random speed variation (fraction, 0.15 = +/-15%).")]
        [Range(0f, 0.5f)]
        public float speedJitter = 0.15f;
        [Tooltip("Multiplier on the melee hit damage.")]
        public float damageMultiplier = 1f;
        [Tooltip("Highest the player's feet may stand above the husk's feet for a blow to land (metres): shoulder height plus a raised claw, minus the shins it rakes. Covers every cover / crate / container top a player can jump onto (<= 1.6 m), not 2 m platforms.")]
        public float reachHeight = 1.75f;

        [Header("Shape (metres)")]
        [Tooltip("Body capsule height (feet to shoulders).")]
        public float bodyHeight = 1.45f;
        public float bodyRadius = 0.28f;
        public float headDiameter = 0.3f;
        /// <summary>
        /// Vertical gap between body top and head bottom, part of HeadCenterHeight.
        /// </summary>
        public float neckGap = 0.02f;
        [Tooltip("Extra forward offset of the head (jutting neck).")]
        public float headForward = 0.06f;
        [Tooltip("Forward lean of the whole figure, degrees.")]
        public float hunchDegrees = 10f;
        /// <summary>
        /// Arm length and radius feed the arm mesh; the radius also sets how far the shoulders sit
        /// outside the body.
        /// </summary>
        public float armLength = 0.62f;
        public float armRadius = 0.065f;
        [Tooltip("Resting arm angle forward from hanging straight down, degrees.")]
        public float armForwardDegrees = 35f;

        [Header("Gait")]
        [Tooltip("Side-to-side roll amplitude, degrees.")]
        public float swayDegrees = 4f;
        [Tooltip("Gait cycles per second at base speed.")]
        public float swayFrequency = 1.6f;
        [Tooltip("Vertical bob amplitude, metres.")]
        public float bobHeight = 0.04f;
        [Tooltip("Fraction of speed lost at the slow point of each lurching step.")]
        [Range(0f, 0.8f)]
        public float lurch = 0.25f;

        [Header("Colours")]
        public Color bodyColor = new Color(0.45f, 0.52f, 0.4f);
        public Color headColor = new Color(0.8f, 0.86f, 0.52f);
        public Color armColor = new Color(0.38f, 0.45f, 0.34f);

        // Head centre above the feet: body top + neck gap + head radius.
        public float HeadCenterHeight => bodyHeight + neckGap + headDiameter * 0.5f;

        /// <summary>
        /// Every field at its declared default.
        /// </summary>
        public static HuskVariant CreateWalker() => new HuskVariant();

        /// <summary>
        /// Faster and more hunched than the walker, with less jitter and lurch; head centre 1.4 +
        /// 0.02 + 0.145 = 1.565 m.
        /// </summary>
        public static HuskVariant CreateRunner() => new HuskVariant
        {
            kind = HuskKind.Runner,
            speed = 4.5f,
            speedJitter = 0.1f,
            reachHeight = 1.7f,
            bodyHeight = 1.4f,
            bodyRadius = 0.24f,
            headDiameter = 0.29f,
            hunchDegrees = 17f,
            headForward = 0.08f,
            armForwardDegrees = 20f,
            swayDegrees = 2.5f,
            swayFrequency = 2.4f,
            bobHeight = 0.05f,
            lurch = 0.1f,
            bodyColor = new Color(0.8f, 0.14f, 0.12f),
            headColor = new Color(0.88f, 0.9f, 0.44f),
            armColor = new Color(0.62f, 0.11f, 0.1f)
        };

        /// <summary>
        /// Twice the walker's health, slower and heavier, hitting 1.5 times as hard with a longer
        /// reach; head centre 1.6 + 0.02 + 0.16 = 1.78 m.
        /// </summary>
        public static HuskVariant CreateBrute() => new HuskVariant
        {
            kind = HuskKind.Brute,
            maxHealth = 200f,
            speed = 1.7f,
            speedJitter = 0.1f,
            damageMultiplier = 1.5f,
            reachHeight = 1.9f,
            bodyHeight = 1.6f,
            bodyRadius = 0.4f,
            headDiameter = 0.32f,
            hunchDegrees = 8f,
            headForward = 0.05f,
            armLength = 0.75f,
            armRadius = 0.1f,
            armForwardDegrees = 25f,
            swayDegrees = 3f,
            swayFrequency = 1.1f,
            bobHeight = 0.05f,
            lurch = 0.3f,
            bodyColor = new Color(0.32f, 0.36f, 0.31f),
            headColor = new Color(0.74f, 0.8f, 0.56f),
            armColor = new Color(0.27f, 0.31f, 0.26f)
        };
    }
}
