using HeadPoper.Core;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Keeps the player camera's vertical FOV synced to <see cref="GameSettings"/> and
    /// applies ADS zoom as a temporary override.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class PlayerCameraBinder : MonoBehaviour, IViewZoom
    {
        /// <summary>Ads FOV multiplier (1 = off). Optical zoom: narrows the vertical FOV.</summary>
        public float Zoom
        {
            get => _zoom;
            set
            {
                // Values below 1 clamp to 1, so zoom can only narrow the view. Near-equal values
                // are ignored to avoid re-applying the projection.
                float z = Mathf.Max(1f, value);
                if (Mathf.Approximately(z, _zoom)) return;
                _zoom = z;
                Apply();
            }
        }

        public float CurrentFieldOfView => _camera != null ? _camera.fieldOfView : GameSettings.VerticalFieldOfView;

        /// <summary>
        /// The FOV an optical zoom of <paramref name="zoom"/> produces over a base vertical FOV.
        /// Camera.aspect stays fixed through a fov change, so the horizontal span of the view
        /// shrinks by the same factor.
        /// </summary>
        public static float ZoomedFov(float baseFov, float zoom)
        {
            // A zoom at or just above 1 returns the base FOV untouched, skipping the trig round
            // trip.
            if (zoom <= 1.0001f) return baseFov;
            // Worked example: base 70 with zoom 2 gives tan(35) = 0.700, halved to 0.350, atan =
            // 19.3, so the FOV is about 38.6.
            float TanHalf = Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) / zoom;
            return 2f * Mathf.Atan(TanHalf) * Mathf.Rad2Deg;
        }

        private Camera _camera;
        private float _zoom = 1f;

        // Sprint FOV kick, fed from the motor's sprint blend in LateUpdate.
        private PlayerMotor _motor;
        private float _appliedSprint;

        /// <summary>
        /// Wires the sprint FOV source; the projection re-derives only when the sprint blend changes.
        /// </summary>
        public void SetSprintSource(PlayerMotor motor)
        {
            _motor = motor;
        }

        private void LateUpdate()
        {
            float s = _motor != null ? _motor.SprintBlend : 0f;
            // Re-applies only when the blend moves, not every frame.
            if (Mathf.Approximately(s, _appliedSprint)) return;
            _appliedSprint = s;
            Apply();
        }

        private void Awake()
        {
            _camera = GetComponent<Camera>();
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps the settings event from
            // calling a disabled or destroyed binder.
            GameSettings.Changed += Apply;
            Apply();
        }

        private void OnDisable() => GameSettings.Changed -= Apply;

        private void Apply()
        {
            if (_camera == null) return;
            float baseFov = GameSettings.VerticalFieldOfView;
            float fov = ZoomedFov(baseFov, _zoom);
            if (_appliedSprint > 0f && _motor != null)
            {
                // Sprint FOV kick: scales with the user's FOV setting and with the sprint blend,
                // and fades out while zoomed.
                float zoomOut = Mathf.Clamp01(1f - (_zoom - 1f) * 4f);
                // Example: a 4.5 kick at a 90 degree setting and full blend adds 4.5 x 90/70,
                // about 5.8 degrees.
                fov += _motor.Settings.sprintFovKick * (baseFov / GameSettings.DefaultVerticalFov) * _appliedSprint * zoomOut;
            }
            // Sprint kick plus a wide user setting can push past 130, so it is capped.
            _camera.fieldOfView = Mathf.Min(fov, 130f);
        }
    }
}
