/*
 * Serializable bag of tuning values read by the bot behaviours, with three shared static presets.
 * Normal is a plain default instance. Easy and Hard use object initializers that override only
 * some fields, so the fields they leave out (strafeSpeed, strafeAcceleration, stopDuration,
 * crouchDepth, crouchSpeed, peekSpeed, wideSwingSpeedFactor) keep their declared defaults in all
 * three presets. The presets are static readonly, which fixes only the reference: editing a
 * preset's fields changes it for every holder, and Clone lets callers avoid that.
 */
using System;
using UnityEngine;

namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// Every tuning knob of the bot behaviours, shared by all bots of a spawner. Built-in presets:
    /// <see cref="Easy"/> is the calm feel, <see cref="Normal"/> the default, and
    /// <see cref="Hard"/> the aggressive, fast one.
    /// </summary>
    [Serializable]
    public sealed class BotBehaviourSettings
    {
        /// <summary>Easy preset: slower, calmer bots that mostly sit in the open.</summary>
        public static readonly BotBehaviourSettings Easy = new BotBehaviourSettings
        {
            staticWeight = 5f,
            strafeWeight = 2f,
            peekWeight = 1.5f,
            strafeSpeedMultiplier = 0.6f,
            strafeLaneHalfWidth = new FloatRange(0.8f, 1.4f),
            stopChance = 0.4f,
            reversalInterval = new FloatRange(0.6f, 1.6f),
            crouchChance = 0.1f,
            peekSpeedMultiplier = 0.7f,
            peekHoldTime = new FloatRange(0.8f, 1.4f),
            peekHiddenTime = new FloatRange(0.8f, 2.2f),
            wideSwingChance = 0.3f,
        };

        /// <summary>The default settings.</summary>
        public static readonly BotBehaviourSettings Normal = new BotBehaviourSettings();

        /// <summary>Hard preset: frequent direction changes, short peeks, aggressive.</summary>
        public static readonly BotBehaviourSettings Hard = new BotBehaviourSettings
        {
            staticWeight = 1f,
            strafeWeight = 5f,
            peekWeight = 4f,
            strafeSpeedMultiplier = 1.15f,
            strafeLaneHalfWidth = new FloatRange(1.5f, 2f),
            stopChance = 0.15f,
            reversalInterval = new FloatRange(0.3f, 0.9f),
            crouchChance = 0.4f,
            peekSpeedMultiplier = 1.25f,
            peekHoldTime = new FloatRange(0.35f, 0.7f),
            peekHiddenTime = new FloatRange(0.4f, 1.2f),
            wideSwingChance = 0.6f,
        };

        [Header("Mix (relative weights)")]
        [Tooltip("Weight of static bots (open spawn points).")]
        public float staticWeight = 3f;
        [Tooltip("Weight of strafing bots (open spawn points).")]
        public float strafeWeight = 4f;
        [Tooltip("Weight of peeking bots (cover spawn points). Zero turns peek points into static bots.")]
        public float peekWeight = 3f;

        [Header("Strafe")]
        [Tooltip("Strafe speed (m/s) before the multiplier; roughly the player's walk speed.")]
        public float strafeSpeed = 4.5f;
        /// <summary>
        /// Easy and Hard change only this multiplier, never the base strafe speed.
        /// </summary>
        [Tooltip("Multiplier on strafe speed.")]
        public float strafeSpeedMultiplier = 1f;
        [Tooltip("Lane half width, metres to each side of the spawn point (clamped by the point's own lane and geometry).")]
        public FloatRange strafeLaneHalfWidth = new FloatRange(1f, 2f);
        /// <summary>
        /// No preset overrides this, so all three share 70 m/s^2.
        /// </summary>
        [Tooltip("Strafe acceleration/deceleration in m/s^2 (high = near-instant direction changes).")]
        public float strafeAcceleration = 70f;
        [Tooltip("Seconds between random direction changes.")]
        public FloatRange reversalInterval = new FloatRange(0.3f, 1.2f);
        [Tooltip("Chance a direction change becomes a brief stop (the counter-strafe window).")]
        [Range(0f, 1f)]
        public float stopChance = 0.25f;
        [Tooltip("Duration of a stop in seconds.")]
        public FloatRange stopDuration = new FloatRange(0.2f, 0.5f);
        [Tooltip("Chance a stop is also a crouch (head drops).")]
        [Range(0f, 1f)]
        public float crouchChance = 0.30f;
        [Tooltip("How far the head drops while crouched (metres).")]
        public float crouchDepth = 0.40f;
        [Tooltip("Crouch transition speed (1/s).")]
        public float crouchSpeed = 8f;

        [Header("Peek")]
        [Tooltip("Multiplier on peek step speed.")]
        public float peekSpeedMultiplier = 1f;
        /// <summary>
        /// PeekBehaviour multiplies this by peekSpeedMultiplier and, for a wide swing, by
        /// wideSwingSpeedFactor. With defaults, a wide swing moves at 8 × 1 × 1.3 = 10.4 m/s, and
        /// Hard's shoulder peek moves at 8 × 1.25 = 10 m/s.
        /// </summary>
        [Tooltip("Step-out/step-back speed (m/s) before the multiplier.")]
        public float peekSpeed = 8f;
        /// <summary>
        /// Sampled afresh for each hidden spell; the first wait after Begin is further scaled by a
        /// random factor between 0.4 and 1.0.
        /// </summary>
        [Tooltip("Seconds hidden between peeks.")]
        public FloatRange peekHiddenTime = new FloatRange(0.6f, 1.8f);
        /// <summary>
        /// Sampled once the step-out reaches its target offset, then counted down before stepping
        /// back.
        /// </summary>
        [Tooltip("Seconds held exposed.")]
        public FloatRange peekHoldTime = new FloatRange(0.4f, 1f);
        /// <summary>
        /// Compared against a uniform NextDouble draw, so 0 never swings wide and 1 always does. A
        /// wide swing steps to the full clear distance, and a shoulder peek steps to the lesser of
        /// the spawn point's shoulder distance and that clear distance.
        /// </summary>
        [Tooltip("Chance a peek is a wide swing (fully exposed, faster) rather than a shoulder peek.")]
        [Range(0f, 1f)]
        public float wideSwingChance = 0.45f;
        [Tooltip("Speed factor applied to wide swings.")]
        public float wideSwingSpeedFactor = 1.3f;

        /// <summary>Returns a shallow copy of these settings.</summary>
        public BotBehaviourSettings Clone()
        {
            // MemberwiseClone copies every field into a new instance, so changing value-type
            // fields on the clone leaves the source preset untouched.
            return (BotBehaviourSettings)MemberwiseClone();
        }
    }
}
