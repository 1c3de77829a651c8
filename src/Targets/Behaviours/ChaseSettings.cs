/*
 * Serializable tuning for ChaseBehaviour. Navigation values set how often the NavMesh destination
 * is refreshed and how the husk turns, attack values set the range, timing and damage of each
 * blow, and the pose angles drive the arm and lean animation through wind-up and strike.
 */
using System;
using UnityEngine;

namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// Every tuning knob of the chase-and-attack behaviour, shared by all husks of a spawner.
    /// </summary>
    [Serializable]
    public sealed class ChaseSettings
    {
        [Header("Navigation")]
        [Tooltip("Seconds between destination refreshes while chasing.")]
        public float repathInterval = 0.25f;

        /// <summary>
        /// Only single player and legacy targeting use this. With a target registry the behaviour
        /// uses a fixed 0.75 m threshold and also waits for the interval to run out.
        /// </summary>
        [Tooltip("Refresh early when the player moved this far (metres) from the last destination.")]
        public float repathDistance = 0.75f;

        [Tooltip("Turn rate in degrees per second.")]
        public float turnSpeed = 420f;

        [Tooltip("Within this distance (metres) the husk faces the player instead of its path.")]
        public float faceTargetDistance = 4f;

        [Header("Attack")]
        [Tooltip("Flat distance (metres) at which a husk stops and starts its attack.")]
        public float meleeRange = 1.3f;

        /// <summary>
        /// Checked against the flat distance on the tick the wind-up ends, so with defaults a
        /// player up to 1.3 + 0.45 = 1.75 m away is still hit.
        /// </summary>
        [Tooltip("Extra reach (metres) when the blow lands, so a strafing player can still be clipped.")]
        public float hitReachSlack = 0.45f;

        [Tooltip("Max vertical offset (metres) of the player's feet BELOW the husk's for an attack (upward reach is per variant: HuskVariant.reachHeight).")]
        public float maxHeightDifference = 1.2f;

        [Tooltip("Telegraph: seconds the arms rise before the blow lands.")]
        public float windUpSeconds = 0.4f;

        [Tooltip("Seconds after a blow before the next wind-up may start.")]
        public float attackCooldown = 1f;

        [Tooltip("Damage of one blow before the variant multiplier.")]
        public float damage = 20f;

        [Header("Attack pose (degrees)")]
        public float windUpArmDegrees = 130f;
        public float strikeArmDegrees = 10f;
        [Tooltip("Rig lean during the wind-up (negative = rear back).")]
        public float windUpLeanDegrees = -9f;
        [Tooltip("Rig lean as the blow lands.")]
        public float strikeLeanDegrees = 14f;
        /// <summary>
        /// The swing shares the recovery timer, so once attackCooldown runs out the husk winds up
        /// again or resumes chasing, whether or not this much time has passed.
        /// </summary>
        [Tooltip("Seconds of the recovery spent in the fast strike swing.")]
        public float strikeSeconds = 0.12f;
    }
}
