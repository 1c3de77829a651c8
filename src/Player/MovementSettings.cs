/*
 * Plain serializable tuning values for the player: PlayerMotor reads the walk, acceleration, jump,
 * gravity and sprint numbers each Update, PlayerInputReader passes them into its sprint state, and
 * PlayerCameraBinder reads the FOV kick through the motor.
 */
using UnityEngine;

namespace HeadPoper.Player
{
    [System.Serializable]
    public sealed class MovementSettings
    {
        [Tooltip("Ground speed in m/s.")]
        public float walkSpeed = 5f;

        [Tooltip("m/s² toward wish velocity while grounded and pressing a direction.")]
        public float groundAcceleration = 70f;

        [Tooltip("m/s² toward zero while grounded with no input.")]
        public float groundDeceleration = 90f;

        [Tooltip("m/s² of air control.")]
        public float airAcceleration = 15f;

        public bool jumpEnabled = true;

        /// <summary>
        /// PlayerMotor turns this into a launch speed of sqrt(2 × gravity × height): with 22 and
        /// 1.0 that is about 6.63 m/s.
        /// </summary>
        [Tooltip("Apex height of a jump in metres.")]
        public float jumpHeight = 1.0f;

        [Tooltip("Gravity in m/s² (positive).")]
        public float gravity = 22f;

        [Tooltip("Small downward speed while grounded to keep the controller snapped to the floor.")]
        public float groundStickSpeed = 2f;

        [Header("Sprint")]
        public bool sprintEnabled = true;

        /// <summary>
        /// At full blend the defaults give 5 × 1.5 = 7.5 m/s; the motor lerps the multiplier by
        /// SprintBlend.
        /// </summary>
        [Tooltip("Sprint speed as a multiple of walk speed.")]
        public float sprintSpeedMultiplier = 1.5f;

        [Tooltip("Minimum forward component of the move input (0..1) for sprint to engage: 0.5 allows W and W+A/D diagonals, not pure strafing or backpedalling.")]
        [Range(0.1f, 1f)]
        public float sprintMinForwardInput = 0.5f;

        /// <summary>
        /// The motor floors this at 0.01 s before dividing by it.
        /// </summary>
        [Tooltip("Seconds for the sprint blend (FOV, pose, bob) to fully ramp in or out.")]
        public float sprintBlendTime = 0.18f;

        [Tooltip("Degrees added to a 70 degree vertical FOV at full sprint (scales with the user's FOV setting).")]
        public float sprintFovKick = 4.5f;
    }
}
