/*
 * Holds the tuning for one weapon as serializable fields and derives a few runtime values from
 * them. The helpers read only these fields and their arguments. DamageFor turns a hit zone into
 * per-ray damage. RecoveryTimeAt and AdsFactor blend hip values toward aimed values by an ADS
 * blend in 0..1, and CycleTime and ReloadDurationFor turn the timing fields into seconds. The ADS
 * blending applies only when adsMode is not None; otherwise hip values pass through unchanged.
 * Clone gives a per-player copy whose recoil pattern array is not shared with the source.
 */
using System;
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// One weapon: firing rules, ammo, damage, bloom and recoil. Plain data, editable in
    /// the per-weapon inspectors; registered in <see cref="WeaponRegistry"/>.
    /// </summary>
    [Serializable]
    public sealed class WeaponDefinition
    {
        // ------------------------------------------------------------------
        // Identity

        [Header("Identity")]
        [Tooltip("Stable id used by loadouts, unlocks, pickups and stats (e.g. \"rifle\").")]
        public string id;
        public string displayName;

        [Tooltip("Visual model key for viewmodels/pickups.")]
        public string viewmodelId;

        public WeaponSlot slot;

        // ------------------------------------------------------------------
        // Firing

        [Header("Firing")]
        public FireMode fireMode;

        [Tooltip("Minimum seconds between trigger shots (auto: between rounds; burst: after the last round; bolt: cycle time).")]
        public float fireInterval = 0.15f;

        [Tooltip("Burst mode: rounds per trigger press.")]
        public int burstCount = 3;

        [Tooltip("Burst mode: seconds between rounds inside a burst.")]
        public float burstInterval = 0.065f;

        [Tooltip("Seconds a press during the cooldown is remembered and fired once ready (0 = drop early presses).")]
        public float inputBufferTime = 0.08f;

        // ------------------------------------------------------------------
        // Ammo

        [Header("Ammo")]
        public int magSize = 20;

        [Tooltip("Reserve rounds when the weapon is first issued (ignored while the mode grants infinite reserve).")]
        public int startingReserve = 80;

        [Tooltip("Cap for reserve rounds (ammo pickups fill up to this).")]
        public int maxReserve = 160;

        public ReloadStyle reloadStyle;

        [Tooltip("Magazine: total reload seconds. PerRound: unused (see the two fields below).")]
        public float reloadTime = 1.8f;

        [Tooltip("PerRound: seconds before the first round goes in.")]
        public float reloadStartTime = 0.35f;

        [Tooltip("PerRound: seconds per round inserted.")]
        public float reloadRoundTime = 0.45f;

        // ------------------------------------------------------------------
        // Damage

        [Header("Damage")]
        [Tooltip("Head damage per ray when not instant kill.")]
        public float headDamage = 100f;

        [Tooltip("Headshots kill outright regardless of target HP (brutes included).")]
        public bool headInstantKill = true;

        [Tooltip("Body damage per ray, scaled by the hitbox's multiplier.")]
        public float bodyDamage = 34f;

        [Tooltip("Hitscan range in metres.")]
        public float range = 250f;

        [Tooltip("Rays per shot (shotgun pellets). Hits on one target are summed into a single TargetHit.")]
        public int pellets = 1;

        [Tooltip("Cone half-angle (degrees) each pellet scatters around the shot direction.")]
        public float pelletSpread;

        /// <summary>
        /// Clamps non-positive pellet counts to one, so a value of 0 or -2 still fires a single
        /// ray, while pellets itself is left as authored.
        /// </summary>
        public int PelletCount => pellets < 1 ? 1 : pellets;

        /// <summary>
        /// Damage for one ray landing on <paramref name="zone"/>. Hitbox multipliers
        /// (foot/hand = 0) and the head-damage path all live here.
        /// </summary>
        public float DamageFor(HitZone zone, float bodyMultiplier = 1f)
        {
            // The head check comes first, so bodyMultiplier never affects head damage; a hitbox
            // multiplier of 0 zeroes only body hits.
            if (zone == HitZone.Head)
            {
                // Positive infinity exceeds any finite hit points, which is how the instant kill
                // ignores target HP; with headInstantKill off, headDamage is returned flat, e.g.
                // 100.
                return headInstantKill ? float.PositiveInfinity : headDamage;
            }

            // Body hits scale linearly: the default 34 with a 0.5 multiplier gives 17, and a
            // multiplier of 0 gives 0.
            return bodyDamage * bodyMultiplier;
        }

        // ------------------------------------------------------------------
        // Spread (degrees, cone half-angle)

        [Header("Spread (degrees, cone half-angle)")]
        [Tooltip("Spread of a rested, standing, fully aimed shot. 0 = pixel-perfect aimed first shot (the core rule).")]
        public float firstShotSpread;

        [Tooltip("Extra base spread when firing from the hip; fades out with the ADS blend (0 at full aim). 0 = accurate from the hip (pistols).")]
        public float hipSpread;

        [Tooltip("Bloom added by each shot.")]
        public float spreadPerShot = 0.8f;

        [Tooltip("Upper bound on accumulated bloom.")]
        public float maxSpread = 4f;

        [Tooltip("Seconds without firing for bloom to return to zero.")]
        public float recoveryTime = 0.3f;

        [Tooltip("Extra spread at full walk speed (scales linearly with horizontal speed).")]
        public float moveInaccuracy;

        [Tooltip("Extra spread while airborne.")]
        public float airInaccuracy;

        // ------------------------------------------------------------------
        // Recoil (camera kick, visual only, per shot; aim unaffected)

        [Header("Recoil")]
        [Tooltip("Visual-only camera kick per shot, degrees (aim unaffected).")]
        public float recoilPitch = 0.9f;

        [Tooltip("Visual-only random yaw kick per shot, degrees.")]
        public float recoilYawJitter = 0.25f;

        [Tooltip("Aim-moving recoil per consecutive shot (x = yaw right, y = pitch up), degrees. The last entry repeats; empty = none. The index resets after recoveryTime without firing.")]
        public Vector2[] aimRecoilPattern = Array.Empty<Vector2>();

        [Tooltip("Rate (1/s) at which aim recoil returns to the original aim point.")]
        public float aimRecoilRecovery = 8f;

        // ------------------------------------------------------------------
        // Aim down sights

        [Header("Aim down sights")]
        public AdsMode adsMode;

        [Tooltip("Magnification while fully aimed (1.25 = 25% zoom). FOV is derived from the player's base FOV.")]
        public float adsZoom = 1.25f;

        [Tooltip("Look sensitivity multiplier while fully aimed.")]
        public float adsSensitivityMultiplier = 0.8f;

        [Tooltip("Seconds to go fully in/out of aim.")]
        public float adsTime = 0.12f;

        [Tooltip("Spread multiplier while fully aimed (bloom, base and movement).")]
        public float adsSpreadMultiplier = 0.7f;

        [Tooltip("Bloom added per shot while fully aimed, as a fraction of spreadPerShot.")]
        public float adsBloomMultiplier = 0.5f;

        [Tooltip("Camera and aim recoil while fully aimed, as a fraction of the hip values.")]
        public float adsRecoilMultiplier = 0.5f;

        [Tooltip("Bloom recovery time while fully aimed, as a fraction of recoveryTime (lower = faster reset).")]
        public float adsRecoveryMultiplier = 0.65f;

        [Tooltip("Crosshair opacity while aimed (0 = hidden: the sights / reticle are the aim point). Fades over the first 60% of the aim blend.")]
        public float adsCrosshairAlpha;

        [Tooltip("Move speed multiplier while fully aimed (on top of moveSpeedMultiplier).")]
        public float adsMoveSpeedMultiplier = 0.8f;

        [Tooltip("Scope only: extra spread when not scoped in (fades out as the scope comes up).")]
        public float unscopedSpread;

        [Tooltip("Whether ADS is allowed while reloading.")]
        public bool adsWhileReloading;

        [Tooltip("Bolt only: the scope drops while the bolt cycles.")]
        public bool boltUnscopes = true;

        /// <summary>
        /// Gates both ADS blends below: with AdsMode.None, RecoveryTimeAt and AdsFactor ignore the
        /// blend and return the hip values.
        /// </summary>
        public bool HasAds => adsMode != AdsMode.None;
        public bool IsScoped => adsMode == AdsMode.Scope;

        // ------------------------------------------------------------------
        // Handling

        [Header("Handling")]
        [Tooltip("Walk speed multiplier while this weapon is equipped.")]
        public float moveSpeedMultiplier = 1f;

        [Tooltip("Seconds after drawing this weapon before it can fire.")]
        public float swapTime = 0.35f;

        [Tooltip("Sprint-out delay: seconds between pressing fire / aim while sprinting and the shot / ADS actually starting (the sprint is cancelled first).")]
        public float sprintOutTime = 0.18f;

        /// <summary>Recovery time right now, faster while aimed (hipfire recovery applies at blend 0).</summary>
        public float RecoveryTimeAt(float adsBlend)
        {
            // Linear blend with clamping: at the defaults (0.3 s, multiplier 0.65), a half blend
            // gives 0.3 × Lerp(1, 0.65, 0.5) = 0.3 × 0.825 = 0.2475 s, and a full blend gives
            // 0.195 s. Blends outside 0..1 are clamped, so 1.4 behaves like 1.
            return HasAds
                ? recoveryTime * Mathf.Lerp(1f, adsRecoveryMultiplier, Mathf.Clamp01(adsBlend))
                : recoveryTime;
        }

        /// <summary>
        /// Generic hip-to-aimed scaling for any value and multiplier pair, with the same shape as
        /// RecoveryTimeAt. For example, hip 0.8 with multiplier 0.5 gives 0.8 at blend 0, 0.6 at
        /// blend 0.5 and 0.4 at blend 1. Weapons without ADS get hipValue back regardless of the
        /// blend.
        /// </summary>
        public float AdsFactor(float hipValue, float adsMultiplier, float adsBlend)
        {
            return HasAds ? hipValue * Mathf.Lerp(1f, adsMultiplier, Mathf.Clamp01(adsBlend)) : hipValue;
        }

        /// <summary>Seconds a trigger press occupies the gun (used for the input buffer).</summary>
        public float CycleTime
            => fireMode == FireMode.Burst ? Mathf.Max(1, burstCount - 1) * burstInterval + fireInterval : fireInterval;

        /// <summary>Total reload duration when topping up with <paramref name="rounds"/> rounds.</summary>
        public float ReloadDurationFor(int rounds)
        {
            // Any style other than PerRound ignores rounds and returns reloadTime. PerRound
            // charges at least one round: with the defaults, topping up 3 rounds takes 0.35 + 3 ×
            // 0.45 = 1.7 s, and 0 rounds still costs 0.35 + 0.45 = 0.8 s.
            return reloadStyle != ReloadStyle.PerRound
                ? reloadTime
                : reloadStartTime + Mathf.Max(1, rounds) * reloadRoundTime;
        }

        /// <summary>Independent copy (own recoil pattern array) for per-player tuning.</summary>
        public WeaponDefinition Clone()
        {
            // MemberwiseClone copies every field shallowly; value fields and strings need nothing
            // more, but the array reference would still be shared, so it is replaced next.
            var copy = (WeaponDefinition)MemberwiseClone();
            // A fresh array means tuning the copy's recoil pattern leaves the registered
            // definition untouched; a null pattern becomes an empty one, which the tooltip treats
            // as no aim recoil.
            copy.aimRecoilPattern = aimRecoilPattern != null ? (Vector2[])aimRecoilPattern.Clone() : Array.Empty<Vector2>();
            return copy;
        }

        /// <summary>
        /// Returns only the id, so logs and debug views show e.g. "rifle", or null when no id is
        /// set.
        /// </summary>
        public override string ToString() => id;
    }
}
