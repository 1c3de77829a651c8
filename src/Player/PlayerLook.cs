/*
 * Turns look deltas from PlayerInputReader into a yaw on the player root and a pitch on the aim
 * pivot, with a recoil vector layered on top. Update first decays recoil, then adds mouse motion
 * scaled by the GameSettings sensitivity, and Apply writes both rotations from the stored angles
 * plus recoil; the stored angles never include recoil, so as recoil fades the view returns to
 * where the player aimed.
 */
using HeadPoper.Core;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Mouse look: turns only while PlayerInputReader.ControlsActive is true, and adds
    /// decaying aim recoil on top of the controlled angles.
    /// </summary>
    public sealed class PlayerLook : MonoBehaviour, ILookSensitivity, IAimRecoilReceiver
    {
        public float SensitivityMultiplier { get; set; } = 1f;

        /// <summary>Clamp on accumulated aim recoil, degrees.</summary>
        [Tooltip("Clamp on accumulated aim recoil, degrees.")] [SerializeField] private float maxRecoil = 8f;

        [SerializeField] private float minPitch = -89f;
        [SerializeField] private float maxPitch = 89f;

        private PlayerInputReader _input;
        private Transform _pitchPivot;
        private float _yaw;
        private float _pitch;
        private Vector2 _recoil;
        private float _recoilRecovery;

        public float Yaw => _yaw;
        public float Pitch => _pitch;
        public Vector2 RecoilOffset => _recoil;

        public void Configure(PlayerInputReader input, Transform pitchPivot)
        {
            _input = input;
            _pitchPivot = pitchPivot;
            // Seeds yaw from the body's current world heading and levels the pitch.
            SetAngles(transform.eulerAngles.y, 0f);
        }

        public void SetAngles(float yaw, float pitch)
        {
            _yaw = yaw;
            _pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
            // Respawn/reset: recoil clears with the angles.
            _recoil = Vector2.zero;
            Apply();
        }

        /// <summary>
        /// Adds aim recoil on top of the controlled angles, recovered over a short exponential.
        /// </summary>
        public void AddAimRecoil(Vector2 degrees, float recoveryRate)
        {
            // Clamps the summed vector, not each axis: (6, 0) plus (0, 6) has length about 8.49
            // and is scaled back to 8.
            _recoil = Vector2.ClampMagnitude(_recoil + degrees, maxRecoil);
            // Each call replaces the recovery rate, so the most recent call sets how fast all
            // accumulated recoil fades.
            _recoilRecovery = Mathf.Max(0f, recoveryRate);
            Apply();
        }

        private void Update()
        {
            // Recoil decays regardless of whether controls are active.
            bool dirty = false;
            if (_recoil.x != 0f || _recoil.y != 0f)
            {
                // Frame-rate independent fade: with rate 10 and a 0.016 s frame the factor is
                // exp(-0.16), about 0.85.
                _recoil *= Mathf.Exp(-_recoilRecovery * Time.deltaTime);
                if (_recoil.sqrMagnitude < 1e-6f) _recoil = Vector2.zero;
                dirty = true;
            }

            if (_input != null && _input.ControlsActive)
            {
                Vector2 look = _input.LookDelta;
                if (look.x != 0f || look.y != 0f)
                {
                    float degreesPerCount = GameSettings.DegreesPerCountScaled * SensitivityMultiplier;
                    _yaw = Mathf.Repeat(_yaw + look.x * degreesPerCount, 360f);
                    // Mouse up subtracts pitch, and a negative X rotation tilts the view up.
                    _pitch = Mathf.Clamp(_pitch - look.y * degreesPerCount, minPitch, maxPitch);
                    dirty = true;
                }
            }

            if (dirty) Apply();
        }

        private void Apply()
        {
            transform.localRotation = Quaternion.Euler(0f, _yaw + _recoil.x, 0f);
            if (_pitchPivot != null)
            {
                float clampedPitch = Mathf.Clamp(_pitch - _recoil.y, minPitch, maxPitch);
                _pitchPivot.localRotation = Quaternion.Euler(clampedPitch, 0f, 0f);
            }
        }
    }
}
