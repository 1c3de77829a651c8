using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// One copy of a weapon a player carries: its definition plus its own ammo. Swapping or
    /// dropping a weapon only changes which instance is active — ammo stays put.
    /// </summary>
    public sealed class WeaponInstance
    {
        public WeaponInstance(WeaponDefinition definition, int mag, int reserve, bool isTrial = false, bool isPickup = false)
        {
            Definition = definition;
            // The definition must be non-null here. Mag is clamped to 0..magSize and reserve
            // floored at 0 only at construction; the Mag and Reserve setters do not clamp, so
            // callers keep those ranges.
            Mag = Mathf.Clamp(mag, 0, definition.magSize);
            Reserve = Mathf.Max(0, reserve);
            IsTrial = isTrial;
            IsPickup = isPickup;
        }

        public WeaponDefinition Definition { get; }
        public string Id => Definition.id;

        public int Mag { get; set; }
        public int Reserve { get; set; }

        /// <summary>A locked weapon borrowed for one life (launches / ads); reverts at round end.</summary>
        public bool IsTrial { get; }

        /// <summary>An enemy drop: expires after magSize kills.</summary>
        public bool IsPickup { get; }

        public static WeaponInstance CreatePickup(WeaponDefinition definition)
        {
            // Pickups start with a full magazine and no reserve, and the inventory's ammo top-up
            // skips them, so they never gain rounds.
            return new WeaponInstance(definition, definition.magSize, 0, isPickup: true);
        }

        public static WeaponInstance CreateFull(WeaponDefinition definition, bool isTrial = false)
        {
            // Reserve starts at startingReserve, not maxReserve.
            return new WeaponInstance(definition, definition.magSize, definition.startingReserve, isTrial);
        }

        public override string ToString() => $"{Definition.id} {Mag}/{Reserve}";
    }
}
