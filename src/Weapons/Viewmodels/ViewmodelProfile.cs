/*
 * Holds one weapon's viewmodel tuning, serialized so it can be edited in the Unity inspector, and
 * computes the aimed pose from part of it. AdsPose reads only the sight points, hasSightLine,
 * sightHeight and adsDistance; the remaining fields are plain data for other code to read.
 */
using System;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// Per-weapon presentation tuning: where the gun rests and where it sits when
    /// aimed, recoil displacement, muzzle flash, action and reload motion, and the
    /// reload/action animations.
    /// </summary>
    [Serializable]
    public sealed class ViewmodelProfile
    {
        [Tooltip("Rear sight point (notch centre at the ear tops / optic eyepiece centre), gun space. Set by GunModels.")]
        public Vector3 rearSight;
        [Tooltip("Front sight point (front post tip / optic reticle centre), gun space. Set by GunModels.")]
        public Vector3 frontSight;
        [Tooltip("True when rearSight/frontSight define the sight line; otherwise ADS uses sightHeight.")]
        public bool hasSightLine;

        /// <summary>
        /// Gun-space transform placing the front and rear sights on the camera axis
        /// at adsDistance; without a sight line it drops the gun by sightHeight.
        /// </summary>
        public void AdsPose(out Vector3 position, out Quaternion rotation)
        {
            // A sight line shorter than 1e-4 m (squared length under 1e-8) has no usable
            // direction, so the pose falls back to the sightHeight drop instead of normalizing a
            // near-zero vector.
            if (!hasSightLine || (frontSight - rearSight).sqrMagnitude < 1e-8f)
            {
                // With the defaults this gives (0, -0.06, 0.20): the point sightHeight above the
                // gun origin lands on the camera axis, adsDistance ahead.
                position = new Vector3(0f, -sightHeight, adsDistance);
                rotation = Quaternion.identity;
                return;
            }

            // Turns the rear-to-front direction onto +Z, so after rotation both sights share the
            // same x and y.
            rotation = Quaternion.FromToRotation((frontSight - rearSight).normalized,
                Vector3.forward);
            Vector3 front = rotation * frontSight;
            // Cancelling the rotated front sight's x and y puts both sights on the camera axis; z
            // is set straight to adsDistance, not offset by the sight's depth. Example: rear (0,
            // 0.05, 0) and front (0, 0.05, 0.3) give identity rotation and position (0, -0.05,
            // 0.20).
            position = new Vector3(-front.x, -front.y, adsDistance);
        }

        [Tooltip("Gun origin in camera space at the hip.")]
        public Vector3 hipPosition = new Vector3(0.10f, -0.11f, 0.22f);
        [Tooltip("Slight inward cant at the hip (degrees).")]
        public Vector3 hipEuler = new Vector3(0f, -2f, 0f);

        [Tooltip("Height of the sight line above the gun origin; ADS places it on the screen centre.")]
        public float sightHeight = 0.06f;
        [Tooltip("Gun origin distance in front of the eye when aimed.")]
        public float adsDistance = 0.20f;
        [Tooltip("Viewmodel camera FOV while aimed (hip uses the controller's base FOV).")]
        public float adsFieldOfView = 44f;

        [Header("Recoil (peak displacement)")]
        public float kickBack = 0.035f;
        public float kickUp = 0.008f;
        [Tooltip("Muzzle-up rotation, degrees.")]
        public float kickPitch = 5f;
        public float kickRoll = 2f;
        public float kickYaw = 1f;
        [Tooltip("Recoil multiplier while aimed.")]
        public float adsKickScale = 0.45f;

        [Header("Effects")]
        public float flashScale = 1f;
        public Color flashColor = new Color(1f, 0.78f, 0.45f);
        [Tooltip("Slide/pump/bolt travel in metres.")]
        public float actionTravel = 0.03f;
        [Tooltip("Roll (degrees) the gun tilts to during a reload.")]
        public float reloadRoll = 28f;
        [Tooltip("Scales sway and bob (heavy guns move less but lag more).")]
        public float swayScale = 1f;

        [Header("Animation")]
        public ReloadAnimation reload;
        public ActionAnimation action;
    }
}
