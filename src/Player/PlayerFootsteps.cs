using HeadPoper.Audio;
using HeadPoper.Feedback;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Distance-driven footstep pulse that blends walk to sprint cadence, driven by the motor's
    /// horizontal velocity while grounded. Its volume follows the feedback settings' foley volume.
    /// </summary>
    [RequireComponent(typeof(PlayerMotor))]
    public sealed class PlayerFootsteps : MonoBehaviour
    {
        [Tooltip("Metres per footstep while walking.")]
        [SerializeField] private float walkStride = 2.05f;

        [Tooltip("Metres per footstep at full sprint (shorter than walkStride x 1.5 so the cadence rises, not just the speed).")]
        [SerializeField] private float sprintStride = 1.8f;

        [SerializeField] private float walkVolume = 0.5f;
        [SerializeField] private float sprintVolume = 0.8f;

        [Tooltip("Slowest horizontal speed (m/s) that still makes steps.")]
        [SerializeField] private float minSpeed = 1.2f;

        private PlayerMotor _motor;
        private float _accum;
        private int _variation;

        /// <summary>Steps made so far.</summary>
        public int StepsPlayed { get; private set; }

        private void Awake()
        {
            _motor = GetComponent<PlayerMotor>();
        }

        private void Update()
        {
            Vector3 velocity = _motor.Velocity;
            // Only horizontal speed counts, so falling or jumping in place makes no steps.
            float horizontal = Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
            if (!_motor.IsGrounded || horizontal < minSpeed)
            {
                // Coming back to the ground starts a fresh step instead of owing one.
                _accum = Mathf.Min(_accum, walkStride * 0.5f);
                return;
            }

            float blend = _motor.SprintBlend;
            // Example: blend 0.5 gives a stride of 1.925 m.
            float stride = Mathf.Lerp(walkStride, sprintStride, blend);
            _accum += horizontal * Time.deltaTime;
            if (_accum < stride) return;
            // Subtracting instead of zeroing keeps the leftover distance, so the cadence stays
            // even. At most one step fires per frame.
            _accum -= stride;

            SfxPlayer sfx = SfxPlayer.Shared;
            // Without a shared player the stride is still consumed; the step is only silent.
            if (sfx == null) return;
            // Variation 0..3, advanced by 1 or 2 per step so the pattern doesn't sound mechanical.
            _variation = (_variation + 1 + Random.Range(0, 2)) & 3;
            // Falls back to 0.45 when no feedback settings exist.
            float feedbackVolume = FeedbackModule.Settings != null ? FeedbackModule.Settings.foleyVolume : 0.45f;
            sfx.Play2D(ProceduralSfx.BotStep(_variation), feedbackVolume * Mathf.Lerp(walkVolume, sprintVolume, blend));
            StepsPlayed++;
        }
    }
}
