/*
 * Reads the aim input each frame and decides whether to aim: the aim button must be held, the
 * weapon must allow firing, and it must not block ADS. It then moves a 0–1 blend toward that goal
 * at a rate of 1/adsTime per second. Apply pushes values derived from the blend: AdsBlend to the
 * weapon, which uses it for spread and recoil, plus zoom, look sensitivity and carrier move speed.
 * Update does nothing until Configure supplies a weapon. The early execution order runs this
 * before default-order scripts, so the weapon reads this frame's blend.
 */
using UnityEngine;
using HeadPoper.Core;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// Owns the aim-down-sights blend: the hold-to-aim decision, a
    /// <see cref="WeaponDefinition.adsTime"/>-paced blend, and the derived crosshair /
    /// zoom / sensitivity / move-speed multipliers pushed to <see cref="IViewZoom"/>,
    /// <see cref="ILookSensitivity"/> and <see cref="IWeaponCarrier"/>.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class WeaponAds : MonoBehaviour
    {
        /// <summary>Blend at which the crosshair fade completes.</summary>
        public const float CrosshairFadeBlend = 0.6f;

        private HitscanWeapon _weapon;
        private IWeaponInput _input;
        private IViewZoom _zoom;
        private ILookSensitivity _look;
        private IWeaponCarrier _carrier;
        private bool _aiming;
        private float _blend;

        public bool IsAiming => _aiming;
        /// <summary>0 hip-fire, 1 fully aimed; moved with the weapon's adsTime.</summary>
        public float Blend => _blend;
        public float CurrentZoom { get; private set; } = 1f;

        /// <summary>Crosshair transparency for the current ADS state (1 = fully visible hip, fading while aiming in).</summary>
        public float CrosshairAlpha
        {
            get
            {
                WeaponDefinition def = _weapon != null ? _weapon.Definition : null;
                if (def == null || !def.HasAds) return 1f;
                float t = Mathf.Clamp01(_blend / CrosshairFadeBlend);
                // Smoothstep over the first 60% of the blend: at blend 0.3, t is 0.5 and the eased
                // value is 0.5, so alpha sits halfway between 1 and adsCrosshairAlpha.
                return Mathf.Lerp(1f, Mathf.Clamp01(def.adsCrosshairAlpha), t * t * (3f - 2f * t));
            }
        }
        /// <summary>True when a scoped optic is nearly fully aimed.</summary>
        public bool IsScoped => _blend >= 0.9f && _weapon != null
            && _weapon.Definition != null && _weapon.Definition.IsScoped;

        public void Configure(HitscanWeapon weapon, IWeaponInput input, IViewZoom zoom,
            ILookSensitivity look, IWeaponCarrier carrier)
        {
            _weapon = weapon;
            _input = input;
            _zoom = zoom;
            _look = look;
            _carrier = carrier;
            // The subscription lets a weapon swap snap back to hip; OnDestroy removes it. Apply
            // pushes the initial hip values right away.
            _weapon.Equipped += OnEquipped;
            Apply();
        }

        public void SetInput(IWeaponInput input) => _input = input;

        /// <summary>Snap back to hip zoom/sensitivity/speed.</summary>
        public void ForceRelease()
        {
            // Zeroing the blend before Apply makes zoom, sensitivity and speed jump straight to
            // hip values instead of easing out.
            _blend = 0f;
            SetAiming(false);
            Apply();
        }

        private void OnDestroy()
        {
            if (_weapon != null) _weapon.Equipped -= OnEquipped;
        }

        private void OnEquipped(WeaponInstance instance) => ForceRelease();

        private void Update()
        {
            if (_weapon == null) return;
            WeaponDefinition def = _weapon.Definition;

            // Aiming drops as soon as the weapon blocks ADS, for example while drawing, reloading
            // or cycling a bolt.
            bool wantAim = def != null && _input != null && _input.AimHeld
                && _weapon.CanFire && !_weapon.BlocksAds;
            SetAiming(wantAim);

            float target = wantAim ? 1f : 0f;
            if (_blend != target)
            {
                float time = def != null ? def.adsTime : 0f;
                // With adsTime 0.25 and a 0.02 s frame, each step is 0.08, so a full aim-in takes
                // 0.25 s. A zero or negative time snaps to the target.
                _blend = time <= 0f ? target : Mathf.MoveTowards(_blend, target, Time.deltaTime / time);
            }
            Apply();
        }

        private void SetAiming(bool aiming)
        {
            // The event fires only when the aiming state changes, not every frame.
            if (aiming == _aiming) return;
            _aiming = aiming;
            GameEvents.RaiseAdsChanged(aiming);
        }

        private void Apply()
        {
            WeaponDefinition def = _weapon != null ? _weapon.Definition : null;
            float eased = _blend * _blend * (3f - 2f * _blend); // smoothstep
            bool adsCapable = def != null && def.HasAds;
            // Weapons without ADS report 0, so spread and recoil keep their hip values.
            if (_weapon != null) _weapon.AdsBlend = adsCapable ? _blend : 0f;
            // The Max keeps a configured zoom below 1 from zooming out.
            CurrentZoom = adsCapable ? Mathf.Lerp(1f, Mathf.Max(1f, def.adsZoom), eased) : 1f;
            if (_zoom != null) _zoom.Zoom = CurrentZoom;
            if (_look != null)
                _look.SensitivityMultiplier = adsCapable ? Mathf.Lerp(1f, def.adsSensitivityMultiplier, eased) : 1f;
            if (_carrier != null)
            {
                float speed = def != null ? def.moveSpeedMultiplier : 1f;
                // The weapon's base move multiplier applies even at hip; aiming scales it further.
                if (adsCapable) speed *= Mathf.Lerp(1f, def.adsMoveSpeedMultiplier, eased);
                _carrier.SpeedMultiplier = speed;
            }
        }
    }
}
