/*
 * Defines the weapon ids, which of them count as handguns, and one factory per weapon that builds
 * a WeaponDefinition from literal tuning numbers. CreateDefaults calls all ten factories and
 * returns them as one list for registration. IsHandgun decides from HandgunOrder alone and never
 * reads the definitions. The five ids in HandgunOrder are exactly the five whose factories set
 * WeaponSlot.Secondary, so the two views agree only while both are edited together. Each factory
 * call allocates a new object, including any recoil-pattern array, so a caller can alter what it
 * gets without affecting later calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// The designed arsenal: primaries Marksman / Hornet / Breaker / Longshot / Triplet and
    /// handguns Judge / Nickel / Volley / Stinger plus the Tap-9.
    /// Every value here is a default a later tuning pass may retune — tuning wants one readable table.
    /// </summary>
    public static class WeaponRoster
    {
        /// <summary>
        /// The string values, not the constant names, are the weapon keys: every factory uses one
        /// as both id and viewmodelId, and WeaponSettings stores them as default loadout entries,
        /// so changing a value renames the weapon wherever these strings are compared. Ids differ
        /// from display names; this one builds the Tap-9, a Secondary semi-auto with 12 rounds and
        /// 48 starting reserve.
        /// </summary>
        public const string Pistol = "pistol";
        /// <summary>
        /// Marksman, a Primary semi-auto with zero move and air inaccuracy and a 20-round magazine,
        /// with reserve starting at four magazines (80) and capped at eight (160).
        /// </summary>
        public const string Rifle = "rifle";
        /// <summary>
        /// Hornet, a Primary automatic without instant head kills (headDamage 55, bodyDamage 20).
        /// Its 30 rounds at a 0.075 fireInterval give 30 × 0.075 = 2.25 in that field's unit. Its
        /// eight-step aim recoil pattern is the longest here.
        /// </summary>
        public const string Smg = "smg";
        /// <summary>
        /// Triplet, the only FireMode.Burst weapon. burstCount 3 matches the three steps of its aim
        /// recoil pattern, and its 24-round magazine holds 24 / 3 = 8 full bursts. Its maxReserve
        /// of 168 is the one maxReserve that is not double its startingReserve.
        /// </summary>
        public const string Burst = "burst";
        /// <summary>
        /// Longshot, the only FireMode.Bolt and the only AdsMode.Scope weapon: five rounds, 90 body
        /// damage, zero spreadPerShot and maxSpread, with unscopedSpread 4 and boltUnscopes set
        /// alongside a 4× zoom.
        /// </summary>
        public const string Sniper = "sniper";
        /// <summary>
        /// Breaker, the only factory setting PerRound reload and pellets. Ten pellets at 35 body
        /// damage total 350 if every pellet lands, and 0.35 + 6 × 0.48 = 3.23 for the start plus
        /// six rounds sits near its 3.2 reloadTime.
        /// </summary>
        public const string Shotgun = "shotgun";
        /// <summary>
        /// Judge, a Secondary six-round semi-auto with instant head kills, the heaviest handgun
        /// body damage (60) and the longest handgun recoveryTime (0.55).
        /// </summary>
        public const string Revolver = "revolver";
        /// <summary>
        /// Nickel, the default secondary in WeaponSettings: headDamage 100 with headInstantKill
        /// off, bodyDamage 20 and a five-round magazine.
        /// </summary>
        public const string Nickel = "nickel";
        /// <summary>
        /// Volley, a Secondary semi-auto with instant head kills and 22 body damage; its reserve
        /// starts at three magazines (60) rather than four.
        /// </summary>
        public const string Volley = "volley";
        /// <summary>
        /// Stinger, the only Secondary automatic: instant head kills, the lowest body damage here
        /// (14), a six-step aim recoil pattern and three magazines of starting reserve.
        /// </summary>
        public const string Stinger = "stinger";

        /// <summary>Handguns in menu order; every weapon not listed here is a primary.</summary>
        public static readonly string[] HandgunOrder = { Nickel, Revolver, Pistol, Volley, Stinger };

        /// <summary>
        /// Membership comes only from HandgunOrder, never from a definition's slot. An id added
        /// there returns true even if its factory says Primary, and any id not in it returns false,
        /// unregistered ones included.
        /// </summary>
        public static bool IsHandgun(string id)
        {
            // Linear scan over five entries with string ==, an ordinal, case-sensitive comparison,
            // so "Pistol" does not match.
            for (int i = 0; i < HandgunOrder.Length; i++)
                if (HandgunOrder[i] == id) return true;
            // Null and empty ids end here, since no entry is null or empty.
            return false;
        }

        /// <summary>The designed arsenal, ready to hand to WeaponRegistry.Register.</summary>
        public static List<WeaponDefinition> CreateDefaults()
        {
            // Ten definitions in roster order, which differs from HandgunOrder's menu order. A new
            // factory is left out of the defaults until it is listed here too. The list is rebuilt
            // on each call, so each caller receives its own definitions and arrays.
            return new List<WeaponDefinition>
            {
                CreatePistol(), CreateRifle(), CreateSmg(), CreateBurst(), CreateSniper(),
                CreateShotgun(), CreateRevolver(), CreateNickel(), CreateVolley(), CreateStinger()
            };
        }

        /// <summary>The Tap-9: accurate and quick to draw.</summary>
        public static WeaponDefinition CreatePistol() => new WeaponDefinition
        {
            id = Pistol, displayName = "Tap-9", viewmodelId = Pistol, slot = WeaponSlot.Secondary,
            fireMode = FireMode.Semi, fireInterval = 0.13f, magSize = 12, startingReserve = 48, maxReserve = 96, reloadTime = 1.3f,
            headInstantKill = true, bodyDamage = 25, range = 200, firstShotSpread = 0,
            spreadPerShot = 0.9f, maxSpread = 4.5f, recoveryTime = 0.28f,
            moveInaccuracy = 0.6f, airInaccuracy = 2.5f,
            recoilPitch = 0.8f, recoilYawJitter = 0.3f,
            adsMode = AdsMode.None, moveSpeedMultiplier = 1.05f, swapTime = 0.25f,
            sprintOutTime = 0.15f
        };

        /// <summary>Marksman: zero-spread precision rifle, head-kills.</summary>
        public static WeaponDefinition CreateRifle() => new WeaponDefinition
        {
            id = Rifle, displayName = "Marksman", viewmodelId = Rifle, slot = WeaponSlot.Primary,
            fireMode = FireMode.Semi, fireInterval = 0.15f, inputBufferTime = 0.08f,
            magSize = 20, startingReserve = 80, maxReserve = 160, reloadTime = 1.8f,
            headInstantKill = true, bodyDamage = 34, range = 250, firstShotSpread = 0,
            hipSpread = 0.9f,
            spreadPerShot = 0.8f, maxSpread = 4f, recoveryTime = 0.3f,
            moveInaccuracy = 0f, airInaccuracy = 0f,
            recoilPitch = 0.9f, recoilYawJitter = 0.25f,
            adsMode = AdsMode.Zoom, adsZoom = 1.6f, adsSensitivityMultiplier = 0.625f, adsTime = 0.13f,
            adsSpreadMultiplier = 0.8f, adsMoveSpeedMultiplier = 0.85f,
            moveSpeedMultiplier = 1f, swapTime = 0.4f,
            sprintOutTime = 0.18f
        };

        /// <summary>Hornet: hipfire sharpshooter with a trained recoil pattern and a mild ADS zoom.</summary>
        public static WeaponDefinition CreateSmg() => new WeaponDefinition
        {
            id = Smg, displayName = "Hornet", viewmodelId = Smg, slot = WeaponSlot.Primary,
            fireMode = FireMode.Auto, fireInterval = 0.075f, inputBufferTime = 0.05f,
            magSize = 30, startingReserve = 120, maxReserve = 240, reloadTime = 2.0f,
            headInstantKill = false, headDamage = 55, bodyDamage = 20, range = 120, firstShotSpread = 0,
            hipSpread = 1.6f,
            spreadPerShot = 0.35f, maxSpread = 3.5f, recoveryTime = 0.25f,
            moveInaccuracy = 0.4f, airInaccuracy = 2f,
            recoilPitch = 0.35f, recoilYawJitter = 0.2f,
            aimRecoilPattern = new[]
            {
                new Vector2(0f, 0.22f), new Vector2(0.04f, 0.26f), new Vector2(-0.05f, 0.30f), new Vector2(0.08f, 0.32f),
                new Vector2(-0.10f, 0.30f), new Vector2(0.12f, 0.26f), new Vector2(-0.14f, 0.22f), new Vector2(0.10f, 0.18f)
            },
            aimRecoilRecovery = 7f,
            adsMode = AdsMode.Zoom, adsZoom = 1.25f, adsSensitivityMultiplier = 0.8f, adsTime = 0.1f,
            adsSpreadMultiplier = 0.7f, adsMoveSpeedMultiplier = 0.85f,
            moveSpeedMultiplier = 1.12f, swapTime = 0.3f,
            sprintOutTime = 0.15f
        };

        /// <summary>Triplet: burst rifle — three rounds on one trigger pull, steady recoil, mild zoom.</summary>
        public static WeaponDefinition CreateBurst() => new WeaponDefinition
        {
            id = Burst, displayName = "Triplet", viewmodelId = Burst, slot = WeaponSlot.Primary,
            fireMode = FireMode.Burst, burstCount = 3, burstInterval = 0.065f, fireInterval = 0.32f,
            magSize = 24, startingReserve = 96, maxReserve = 168, reloadTime = 2.0f,
            headInstantKill = true, bodyDamage = 30, range = 220, firstShotSpread = 0,
            hipSpread = 1.0f,
            spreadPerShot = 0.55f, maxSpread = 3f, recoveryTime = 0.32f,
            moveInaccuracy = 0.5f, airInaccuracy = 3f,
            recoilPitch = 0.6f, recoilYawJitter = 0.25f,
            aimRecoilPattern = new[]
            {
                new Vector2(0f, 0.15f), new Vector2(0.05f, 0.20f), new Vector2(-0.05f, 0.25f)
            },
            aimRecoilRecovery = 8f,
            adsMode = AdsMode.Zoom, adsZoom = 1.5f, adsSensitivityMultiplier = 0.667f, adsTime = 0.13f,
            adsSpreadMultiplier = 0.7f, adsMoveSpeedMultiplier = 0.8f,
            moveSpeedMultiplier = 0.97f, swapTime = 0.4f,
            sprintOutTime = 0.17f
        };

        /// <summary>Longshot: bolt-action scoped rifle, inaccurate unscoped; head kill always.</summary>
        public static WeaponDefinition CreateSniper() => new WeaponDefinition
        {
            id = Sniper, displayName = "Longshot", viewmodelId = Sniper, slot = WeaponSlot.Primary,
            fireMode = FireMode.Bolt, fireInterval = 1.2f, inputBufferTime = 0.1f,
            magSize = 5, startingReserve = 20, maxReserve = 40, reloadTime = 3.0f,
            headInstantKill = true, bodyDamage = 90, range = 400, firstShotSpread = 0,
            spreadPerShot = 0, maxSpread = 0, recoveryTime = 0.3f,
            moveInaccuracy = 1.5f, airInaccuracy = 5f,
            recoilPitch = 3.0f, recoilYawJitter = 0.4f,
            adsMode = AdsMode.Scope, adsZoom = 4f, adsSensitivityMultiplier = 0.25f, adsTime = 0.18f,
            adsSpreadMultiplier = 0.25f, adsMoveSpeedMultiplier = 0.6f,
            unscopedSpread = 4f, boltUnscopes = true,
            moveSpeedMultiplier = 0.88f, swapTime = 0.6f,
            sprintOutTime = 0.2f
        };

        /// <summary>Breaker: pellet shotgun loaded round by round — close-range teeth, slow everywhere else.</summary>
        public static WeaponDefinition CreateShotgun() => new WeaponDefinition
        {
            id = Shotgun, displayName = "Breaker", viewmodelId = Shotgun, slot = WeaponSlot.Primary,
            fireMode = FireMode.Semi, fireInterval = 0.7f, inputBufferTime = 0.12f,
            magSize = 6, startingReserve = 24, maxReserve = 48, reloadTime = 3.2f,
            reloadStyle = ReloadStyle.PerRound, reloadStartTime = 0.35f, reloadRoundTime = 0.48f,
            headInstantKill = false, headDamage = 60, bodyDamage = 35, range = 60,
            pellets = 10, pelletSpread = 2.8f, firstShotSpread = 0,
            spreadPerShot = 0.5f, maxSpread = 2f, recoveryTime = 0.5f,
            moveInaccuracy = 0.5f, airInaccuracy = 1f,
            recoilPitch = 2.5f, recoilYawJitter = 0.6f,
            adsMode = AdsMode.None, moveSpeedMultiplier = 0.95f, swapTime = 0.45f,
            sprintOutTime = 0.19f
        };

        /// <summary>Judge: slow, hard-hitting revolver with a mild zoom.</summary>
        public static WeaponDefinition CreateRevolver() => new WeaponDefinition
        {
            id = Revolver, displayName = "Judge", viewmodelId = Revolver, slot = WeaponSlot.Secondary,
            fireMode = FireMode.Semi, fireInterval = 0.5f, inputBufferTime = 0.1f,
            magSize = 6, startingReserve = 24, maxReserve = 48, reloadTime = 2.2f,
            headInstantKill = true, bodyDamage = 60, range = 220, firstShotSpread = 0,
            spreadPerShot = 2f, maxSpread = 5f, recoveryTime = 0.55f,
            moveInaccuracy = 1f, airInaccuracy = 3f,
            recoilPitch = 2.2f, recoilYawJitter = 0.5f,
            adsMode = AdsMode.Zoom, adsZoom = 1.2f, adsSensitivityMultiplier = 0.83f, adsTime = 0.12f,
            adsSpreadMultiplier = 0.7f, adsMoveSpeedMultiplier = 0.85f,
            moveSpeedMultiplier = 1f, swapTime = 0.35f,
            sprintOutTime = 0.16f
        };

        /// <summary>Nickel: no instant head kill, but heavy fixed head damage and light body damage.</summary>
        public static WeaponDefinition CreateNickel() => new WeaponDefinition
        {
            id = Nickel, displayName = "Nickel", viewmodelId = Nickel, slot = WeaponSlot.Secondary,
            fireMode = FireMode.Semi, fireInterval = 0.5f, inputBufferTime = 0.1f,
            magSize = 5, startingReserve = 20, maxReserve = 40, reloadTime = 1.9f,
            headInstantKill = false, headDamage = 100, bodyDamage = 20, range = 160, firstShotSpread = 0,
            spreadPerShot = 1.4f, maxSpread = 4f, recoveryTime = 0.45f,
            moveInaccuracy = 0.8f, airInaccuracy = 2.5f,
            recoilPitch = 1.3f, recoilYawJitter = 0.35f,
            adsMode = AdsMode.Zoom, adsZoom = 1.15f, adsSensitivityMultiplier = 0.87f, adsTime = 0.1f,
            adsSpreadMultiplier = 0.7f, adsMoveSpeedMultiplier = 0.9f,
            moveSpeedMultiplier = 1.04f, swapTime = 0.3f,
            sprintOutTime = 0.15f
        };

        /// <summary>Volley: a pure marksman pistol — accurate, head-kills, nothing to learn.</summary>
        public static WeaponDefinition CreateVolley() => new WeaponDefinition
        {
            id = Volley, displayName = "Volley", viewmodelId = Volley, slot = WeaponSlot.Secondary,
            fireMode = FireMode.Semi, fireInterval = 0.12f,
            magSize = 20, startingReserve = 60, maxReserve = 120, reloadTime = 1.6f,
            headInstantKill = true, bodyDamage = 22, range = 200, firstShotSpread = 0,
            spreadPerShot = 0.8f, maxSpread = 4.2f, recoveryTime = 0.27f,
            moveInaccuracy = 0.6f, airInaccuracy = 2.5f,
            recoilPitch = 0.75f, recoilYawJitter = 0.3f,
            adsMode = AdsMode.Zoom, adsZoom = 1.2f, adsSensitivityMultiplier = 0.83f, adsTime = 0.1f,
            adsSpreadMultiplier = 0.75f, adsMoveSpeedMultiplier = 0.9f,
            moveSpeedMultiplier = 1.04f, swapTime = 0.27f,
            sprintOutTime = 0.15f
        };

        /// <summary>Stinger: auto with a real vertical pattern — head-kills, spray control to learn, aimable.</summary>
        public static WeaponDefinition CreateStinger() => new WeaponDefinition
        {
            id = Stinger, displayName = "Stinger", viewmodelId = Stinger, slot = WeaponSlot.Secondary,
            fireMode = FireMode.Auto, fireInterval = 0.09f, inputBufferTime = 0.05f,
            magSize = 30, startingReserve = 90, maxReserve = 180, reloadTime = 1.9f,
            headInstantKill = true, bodyDamage = 14, range = 140, firstShotSpread = 0,
            hipSpread = 1.2f,
            spreadPerShot = 0.4f, maxSpread = 3.4f, recoveryTime = 0.24f,
            moveInaccuracy = 0.5f, airInaccuracy = 2f,
            recoilPitch = 0.45f, recoilYawJitter = 0.25f,
            aimRecoilPattern = new[]
            {
                new Vector2(0f, 0.18f), new Vector2(0.04f, 0.22f), new Vector2(-0.05f, 0.25f),
                new Vector2(0.07f, 0.26f), new Vector2(-0.08f, 0.24f), new Vector2(0.09f, 0.20f)
            },
            aimRecoilRecovery = 7f,
            adsMode = AdsMode.Zoom, adsZoom = 1.2f, adsSensitivityMultiplier = 0.83f, adsTime = 0.1f,
            adsSpreadMultiplier = 0.7f, adsMoveSpeedMultiplier = 0.88f,
            moveSpeedMultiplier = 1.06f, swapTime = 0.28f,
            sprintOutTime = 0.15f
        };
    }
}
