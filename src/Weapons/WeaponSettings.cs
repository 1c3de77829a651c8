/*
 * Serialized tunables for the default loadout, reload triggers, per-mode reserve-ammo rationing,
 * pickup reach and placement, and the debug pickup keys. IsReserveFinite is the only logic;
 * WeaponModeBridge inverts its answer into the inventory's InfiniteReserve flag each time it
 * applies the ammo policy.
 */
using System;
using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// Weapon and pickup tunables, serialized so a tuning pass never touches code.
    /// The behaviour is fixed here; the numbers stay a later tuning pass's knobs.
    /// </summary>
    [Serializable]
    public sealed class WeaponSettings
    {
        [Header("Default loadout (used until a profile provides one; locked defaults fall back to any unlocked gun, else the slot stays empty)")]
        public string defaultPrimary = WeaponRoster.Rifle;
        /// <summary>
        /// Both defaults are WeaponRoster id strings, one per slot: Rifle builds a Primary and
        /// Nickel a Secondary.
        /// </summary>
        public string defaultSecondary = WeaponRoster.Nickel;

        [Header("Reload")]
        [Tooltip("Pulling the trigger on an empty magazine starts a reload.")]
        public bool autoReloadOnEmptyTrigger = true;

        [Tooltip("Firing the last round starts a reload straight away.")]
        public bool autoReloadWhenEmptied;

        [Header("Ammo policy")]
        [Tooltip("Modes (by IGameMode.Id) in which reserve ammo is finite. Every other mode has infinite reserve (still reloads).")]
        public string[] finiteReserveModes = { "waves" };

        [Header("Pickups")]
        [Tooltip("Metres from the eye within which a pickup can be used.")]
        public float interactRange = 2.4f;

        [Tooltip("Pickups this close can be used without looking at them.")]
        public float interactNearRadius = 1.1f;

        [Tooltip("Max angle (degrees) between aim and a pickup for look-at interaction.")]
        public float interactAngle = 25f;

        [Tooltip("Metres in front of the player where a dropped weapon lands.")]
        public float dropDistance = 1.2f;

        [Tooltip("Height above the floor pickups hover at.")]
        public float pickupHoverHeight = 0.7f;

        [Header("Debug")]
        [Tooltip("F10 spawns the next weapon pickup in front of the player, F11 an ammo pickup.")]
        public bool debugPickupKeys = true;

        /// <summary>Whether a mode id counts as finite-reserve: every "mp_" mode, plus the listed modes.</summary>
        public bool IsReserveFinite(string modeId)
        {
            // A null or empty id means infinite reserve; WeaponModeBridge passes null when no mode
            // is active.
            if (string.IsNullOrEmpty(modeId))
                return false;
            // The prefix rule runs before the list is read, so no "mp_" mode can be made infinite
            // through finiteReserveModes: an id such as mp_test is finite even with an empty list.
            if (modeId.StartsWith("mp_", StringComparison.Ordinal))
                return true;
            if (finiteReserveModes == null)
                return false;
            // Exact, case-sensitive match: with the default list, "waves" is finite but "Waves" is
            // not.
            for (int i = 0; i < finiteReserveModes.Length; i++)
                if (finiteReserveModes[i] == modeId) return true;
            return false;
        }
    }
}
