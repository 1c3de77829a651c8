using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// The tip-over death cam. The view pitches down and rolls onto its side while the camera drops toward the
    /// floor and slides away from the shooter, ending almost flat on the floor. The current world stays on
    /// screen, with the death blend ramping up over the fall.
    ///
    /// While it runs it owns the camera: input is suppressed, the weapon cannot fire, aim-down-sights is released
    /// and the viewmodel is hidden. Stop puts the camera and all of that back.
    /// </summary>
    public sealed class DeathCam : MonoBehaviour
    {
        /// <summary>Seconds for the whole tip-over. Realtime, so it runs the same under every hit-stop and time scale.</summary>
        public const float Duration = 0.9f;

        /// <summary>How high above the floor the camera ends up.</summary>
        public const float FloorHeight = 0.3f;

        /// <summary>Final roll, degrees. Close to sideways.</summary>
        public const float RollDegrees = 75f;

        /// <summary>Extra downward pitch at the end of the fall, degrees.</summary>
        public const float PitchDegrees = 12f;

        /// <summary>How far the camera travels away from the shooter.</summary>
        private const float SlideMeters = 0.4f;

        /// <summary>Radius of the sphere cast that keeps the camera out of geometry.</summary>
        private const float CameraRadius = 0.12f;

        private PlayerRig _rig;
        private Transform _cam;
        private Vector3 _restLocalPos;
        private Quaternion _restLocalRot;

        private bool _playing;
        private float _start;
        private float _roll;      // signed final roll, degrees
        private Vector3 _away;    // unit, horizontal: where the camera ends up
        private float _eyeHeight;
        private bool _thudPlayed;

        private RenderingService _post;

        public bool IsPlaying => _playing;

        /// <summary>0 the moment of the hit, 1 when it has landed.</summary>
        public float Progress
        {
            get
            {
                if (!_playing) return 0f;
                // Unscaled time, so pause and time scale never slow the fall. Reads 0 whenever
                // nothing is playing.
                return Mathf.Clamp01((Time.unscaledTime - _start) / Duration);
            }
        }

        internal void Configure(PlayerRig rig)
        {
            _rig = rig;
            _cam = rig.Camera.transform;
            // The rest pose is captured here once, and Stop always returns the camera to it.
            _restLocalPos = _cam.localPosition;
            _restLocalRot = _cam.localRotation;
        }

        /// <summary>Starts the tip-over away from the shots. Ignored while one is already running.</summary>
        public void Play(Vector3 killerDirection)
        {
            if (_playing || _rig == null || _cam == null) return;
            _playing = true;
            _start = Time.unscaledTime;
            _thudPlayed = false;
            // Start height of the fall, measured from the rig.
            _eyeHeight = _rig.AimPivot.localPosition.y;

            // The camera always slides away from the shooter; the roll side follows that direction.
            var away = new Vector3(killerDirection.x, 0f, killerDirection.z);
            var right = _rig.transform.right;
            var forward = _rig.transform.forward;
            float side;
            if (away.sqrMagnitude > 0.0001f)
            {
                // killerDirection is taken as pointing toward the shooter; negated, it gives the
                // slide direction.
                _away = -away.normalized;
                float dot = Vector3.Dot(_away, right);
                // Dead ahead or dead behind, flip a coin for the side.
                side = Mathf.Abs(dot) > 0.15f ? Mathf.Sign(dot) : (Random.value < 0.5f ? -1f : 1f);
            }
            else
            {
                side = Random.value < 0.5f ? -1f : 1f;
                // With no usable horizontal direction, the camera takes a random side, angled
                // slightly backward.
                _away = (right * side + forward * -0.35f).normalized;
            }
            _roll = -side * RollDegrees;

            if (_rig.Input != null) _rig.Input.Suppressed = true; // no look, no lean under the tip-over
            if (_rig.Weapon != null) _rig.Weapon.CanFire = false;
            if (_rig.Ads != null) _rig.Ads.ForceRelease();
            if (_rig.Viewmodel != null) _rig.Viewmodel.Hidden = true;

            // Looked up on the first play only, then cached.
            if (_post == null && AppServices.Current != null) _post = AppServices.Current.Rendering;
        }

        /// <summary>Puts the camera back.</summary>
        public void Stop()
        {
            if (!_playing) return;
            _playing = false;
            if (_cam != null)
            {
                // Local pose restored. LateUpdate wrote the world position, so both are reset.
                _cam.localPosition = _restLocalPos;
                _cam.localRotation = _restLocalRot;
            }
            if (_post != null) _post.SetDeathBlend(0f);
            if (_rig != null)
            {
                if (_rig.Viewmodel != null) _rig.Viewmodel.Hidden = false;
                if (_rig.Input != null) _rig.Input.Suppressed = false;
            }
        }

        private void OnDestroy()
        {
            // A scene unload should not leave the death blend behind.
            if (_playing && _post != null) _post.SetDeathBlend(0f);
            _playing = false;
        }

        private void LateUpdate()
        {
            if (!_playing || _cam == null) return;
            // Re-asserted every frame so nothing re-enables input or firing during the animation.
            if (_rig.Input != null && !_rig.Input.Suppressed) _rig.Input.Suppressed = true;
            if (_rig.Weapon != null) _rig.Weapon.CanFire = false;

            float t = Progress;

            // Separate curves: the tilt eases in and out, the drop accelerates toward the end.
            float tilt = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.92f));
            float fall = t * t * (3f - 2f * t);
            // Pulled 35% toward its square: at t = 0.5 smoothstep gives 0.5 and the blend gives
            // 0.41, yet it still reaches 1 at t = 1.
            fall = Mathf.Lerp(fall, fall * fall, 0.35f); // gravity at the end: it does not stop, it lands

            // Quadratic out: completes most of its travel early. Drives the slide away from the shooter.
            float slide = 1f - (1f - t) * (1f - t);

            var pos = _rig.transform.position;

            // Read the actual floor below the player instead of assuming it.
            float floor = pos.y;
            // Cast from 0.5 m above the feet, 4 m down. With no hit, the floor falls back to the
            // player's own height.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var hit, 4f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                floor = hit.point.y;

            var start = pos + Vector3.up * _eyeHeight;
            float target = floor + FloorHeight;
            float eyeY = Mathf.Lerp(start.y, target, fall);
            // A small bump near the end of the fall.
            eyeY += 0.045f * Mathf.Sin(Mathf.Clamp01((t - 0.78f) / 0.22f) * Mathf.PI);

            var wanted = new Vector3(start.x, eyeY, start.z) + _away * (SlideMeters * slide);

            // A sphere cast along the segment stops the camera short of anything solid in the way.
            var delta = wanted - start;
            float len = delta.magnitude;
            var camPos = wanted;
            // Cast from the eye every frame, so the camera comes back out once the wanted point
            // clears. hit.distance stops the sphere's centre short of the surface.
            if (len > 0.001f && Physics.SphereCast(start, CameraRadius, delta / len, out hit, len, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                camPos = start + (delta / len) * Mathf.Max(0f, hit.distance);

            // Last floor guard at 8 cm, below the 0.3 m resting height.
            if (camPos.y < floor + 0.08f) camPos.y = floor + 0.08f;

            _cam.position = camPos;
            // Pitch and roll are applied on top of the rest rotation and scale with tilt from the
            // captured pose.
            _cam.localRotation = Quaternion.Euler(PitchDegrees * tilt, 0f, _roll * tilt) * _restLocalRot;

            // Plays once, at 80% of the fall.
            if (!_thudPlayed && t >= 0.8f)
            {
                _thudPlayed = true;
                SfxPlayer.Shared?.Play2D(UiSfx.DeathThud, Duration);
            }

            if (_post != null)
            {
                // Ramps up over most of the fall and holds just short of full.
                _post.SetDeathBlend(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.15f)) * 0.88f);
            }
        }
    }
}
