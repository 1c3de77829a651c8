/*
 * Holds the viewmodel values every weapon shares, serialized for the Unity inspector. It has no
 * methods, so all behaviour lives in the code that reads it, while per-weapon values such as
 * swayScale sit in ViewmodelProfile.
 */
using System;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// Viewmodel parameters shared by all weapons: field of view and clip planes,
    /// view-kick and sway spring stiffness/damping, sway and bob amplitudes, sprint
    /// pose and muzzle flash.
    /// </summary>
    [Serializable]
    public sealed class ViewmodelSettings
    {
        [Tooltip("Viewmodel camera vertical FOV at the hip, independent of the world FOV setting.")]
        public float fieldOfView = 56f;
        /// <summary>
        /// At 0.01 m the near plane is far inside the 0.16 m eyepiece distance, so aimed optics
        /// stay in front of it.
        /// </summary>
        [Tooltip("Overlay camera near plane. The eyepiece sits ~0.16 m from the eye when aimed; parts closer than this are behind the eye.")]
        public float nearClip = 0.01f;
        /// <summary>
        /// 2 m leaves close to double the 1.1 m longest muzzle reach while keeping the depth range
        /// short.
        /// </summary>
        [Tooltip("Overlay camera far plane: kept tight (the longest gun's muzzle is ~1.1 m out at the hip) for depth precision.")]
        public float farClip = 2f;

        [Header("Springs")]
        public float recoilStiffness = 260f;
        /// <summary>
        /// Range only limits the inspector slider; values assigned from code are not clamped by it.
        /// </summary>
        [Range(0.1f, 1.5f)] public float recoilDamping = 0.55f;
        public float swayStiffness = 95f;
        [Range(0.1f, 1.5f)] public float swayDamping = 0.72f;

        [Header("Look sway (per degree of view rotation)")]
        public float swayPosition = 0.0035f;
        public float swayRotation = 1.3f;
        public float maxSwayDegrees = 6f;
        public float maxSwayOffset = 0.03f;

        [Header("Movement")]
        [Tooltip("Metres of travel per full bob cycle (two steps).")]
        public float bobStride = 1.7f;
        public float bobHorizontal = 0.0085f;
        public float bobVertical = 0.0075f;
        public float bobRollDegrees = 0.8f;
        [Tooltip("Roll (degrees) when strafing at full speed.")]
        public float strafeRollDegrees = 2.5f;
        [Tooltip("Sway/bob multiplier while aimed (low so the sights track the point of aim closely).")]
        public float adsMotionScale = 0.08f;
        public float landKickPerMetrePerSecond = 0.0035f;
        public float jumpLift = 0.012f;

        [Header("Sprint pose")]
        [Tooltip("Bob cycles per metre at full sprint, as a multiple of walking (with the 1.5x speed this makes the bob about 1.9x faster).")]
        public float sprintBobRate = 1.25f;
        [Tooltip("Bob amplitude at full sprint, as a multiple of walking.")]
        public float sprintBobAmplitude = 1.7f;
        [Tooltip("Offset (viewmodel space, metres) at full sprint: gun dropped and pulled in toward the body.")]
        public Vector3 sprintPosition = new Vector3(0.03f, -0.045f, -0.02f);
        [Tooltip("Rotation (degrees) at full sprint: muzzle dipped, canted and angled across.")]
        public Vector3 sprintEuler = new Vector3(9f, -22f, -10f);
        [Tooltip("Fraction of the sprint pose kept while reloading so reload animations stay readable.")]
        [Range(0f, 1f)] public float sprintPoseWhileReloading = 0.4f;

        [Tooltip("Idle breathing amplitude (metres).")]
        public float breathe = 0.0011f;
        [Header("Muzzle flash")]
        public float flashDuration = 0.045f;
        public float flashLightIntensity = 3.2f;
        public float flashLightRange = 7f;
    }

}
