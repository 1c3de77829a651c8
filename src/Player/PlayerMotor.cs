using HeadPoper.Core;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Player
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerMotor : MonoBehaviour, IWeaponCarrier
    {
        [SerializeField] private MovementSettings settings = new MovementSettings();

        private CharacterController _controller;
        private PlayerInputReader _input;
        private Vector3 _horizontalVelocity;
        private float _verticalVelocity;

        public MovementSettings Settings => settings;
        /// <summary>
        /// Horizontal velocity is not reduced by collisions, so this can exceed the real motion,
        /// for example when walking into a wall.
        /// </summary>
        public Vector3 Velocity => _horizontalVelocity + Vector3.up * _verticalVelocity;
        public bool IsGrounded => _controller != null && _controller.isGrounded;

        public float BaseSpeed => settings.walkSpeed;
        public float SpeedMultiplier { get; set; } = 1f;

        /// <summary>True while the shared sprint state is active (see PlayerInputReader.SprintActive).</summary>
        public bool IsSprinting { get; private set; }

        /// <summary>
        /// Smoothed 0..1 blend toward sprint pace and pose. Eased over
        /// MovementSettings.sprintBlendTime so speed, FOV kick and weapon bob all ramp together.
        /// </summary>
        public float SprintBlend { get; private set; }

        /// <summary>Pluggable stamina for sprint; null = unlimited.</summary>
        public ISprintLimiter SprintLimiter
        {
            // The limiter lives on the reader's sprint state. Before Configure, reads give null
            // and writes are dropped.
            get => _input != null ? _input.Sprint.Limiter : null;
            set { if (_input != null) _input.Sprint.Limiter = value; }
        }

        /// <summary>
        /// Horizontal ground distance covered, and the part of it covered while sprinting.
        /// The caller resets both; nothing inside resets them.
        /// </summary>
        public float DistanceTravelled { get; private set; }
        public float SprintDistance { get; private set; }

        public void ResetDistances()
        {
            DistanceTravelled = 0f;
            SprintDistance = 0f;
        }

        public void Configure(MovementSettings movementSettings, PlayerInputReader input)
        {
            settings = movementSettings;
            _input = input;
            _controller = GetComponent<CharacterController>();
        }

        /// <summary>
        /// Spawn placement and reset: moves the player with the controller disabled and
        /// clears all momentum.
        /// </summary>
        public void Teleport(Vector3 position)
        {
            // The controller is disabled during the move so it does not override the direct
            // position change.
            _controller.enabled = false;
            transform.position = position;
            _controller.enabled = true;
            _horizontalVelocity = Vector3.zero;
            _verticalVelocity = 0f;
        }

        /// <summary>
        /// Adds a velocity change: the horizontal part always, the vertical part only when
        /// upward, on top of any non-negative vertical speed.
        /// </summary>
        public void AddImpulse(Vector3 velocityChange)
        {
            _horizontalVelocity += new Vector3(velocityChange.x, 0f, velocityChange.z);
            // An upward push first cancels any fall: falling at -5 with +6 gives +6, not +1.
            // Downward components are ignored.
            if (velocityChange.y > 0f) _verticalVelocity = Mathf.Max(_verticalVelocity, 0f) + velocityChange.y;
        }

        private void UpdateSprint(float dt)
        {
            bool active = _input.SprintActive;
            if (active != IsSprinting)
            {
                IsSprinting = active;
                GameEvents.RaiseSprintChanged(active);
            }
            // The 0.01 s floor avoids dividing by zero. At 0.18 s and 60 fps the blend moves about
            // 0.09 per frame, full in about 11 frames.
            float seconds = Mathf.Max(0.01f, settings.sprintBlendTime);
            SprintBlend = Mathf.MoveTowards(SprintBlend, active ? 1f : 0f, dt / seconds);
        }

        /// <summary>
        /// Disabling the motor must not leave a stale "sprinting" flag; settle it immediately.
        /// </summary>
        private void OnDisable()
        {
            // Only acts when sprinting was on, so the event is not raised twice.
            if (!IsSprinting) return;
            IsSprinting = false;
            SprintBlend = 0f;
            GameEvents.RaiseSprintChanged(false);
        }

        private void Update()
        {
            if (_input == null) return;
            float dt = Time.deltaTime;
            Vector2 move = _input.Move;

            // Sprint state updates before speed, so this frame's pace uses the new blend.
            UpdateSprint(dt);

            // Sprint eases the pace in over the same blend that drives FOV and pose.
            float speed = settings.walkSpeed * SpeedMultiplier
                * Mathf.Lerp(1f, settings.sprintSpeedMultiplier, SprintBlend);
            // The axes come from this transform, which carries only yaw. Pitch lives on AimPivot,
            // so looking up or down never slows forward movement.
            Vector3 wishDirection = (transform.right * move.x) + (transform.forward * move.y);
            Vector3 wishVelocity = wishDirection * speed;

            bool grounded = _controller.isGrounded;
            float acceleration = grounded
                ? (move.sqrMagnitude > 0f ? settings.groundAcceleration : settings.groundDeceleration)
                : settings.airAcceleration;

            _horizontalVelocity = Vector3.MoveTowards(_horizontalVelocity, wishVelocity, acceleration * dt);

            if (grounded)
            {
                // Only downward speed is replaced. A jump or upward impulse still on the ground is
                // not cancelled.
                if (_verticalVelocity < 0f) _verticalVelocity = -settings.groundStickSpeed;
                if (settings.jumpEnabled && _input.JumpPressed)
                    _verticalVelocity = Mathf.Sqrt(2f * settings.gravity * settings.jumpHeight);
            }

            // Applied after the stick speed, so a grounded player keeps pushing into the floor at
            // about 2 + 22 x dt m/s. This keeps isGrounded true on the next Move.
            _verticalVelocity -= settings.gravity * dt;

            Vector3 before = transform.position;
            CollisionFlags flags = _controller.Move((_horizontalVelocity + Vector3.up * _verticalVelocity) * dt);
            Vector3 travelled = transform.position - before;
            // Distance comes from the actual displacement, so blocked movement and vertical motion
            // are not counted.
            travelled.y = 0f;
            float ground = travelled.magnitude;
            DistanceTravelled += ground;
            if (IsSprinting) SprintDistance += ground;

            // Hitting a ceiling ends upward speed, so the player falls at once instead of pressing
            // into it.
            if ((flags & CollisionFlags.Above) != 0 && _verticalVelocity > 0f)
                _verticalVelocity = 0f;
        }
    }
}
