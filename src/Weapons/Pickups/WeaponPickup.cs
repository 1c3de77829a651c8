using UnityEngine;

namespace HeadPoper.Weapons.Pickups
{
    /// <summary>
    /// A gun lying on the floor, ready for whoever stands close enough to take it.
    ///
    /// The taker gets a fresh pickup copy of the weapon; this instance is only a template, and
    /// is rebuilt with its original ammo when the pickup respawns.
    /// </summary>
    public sealed class WeaponPickup : PickupBase
    {
        WeaponInstance _instance;
        int _initialMag;
        /// <summary>
        /// Ammo captured at Configure. OnRestored rebuilds the template with it.
        /// </summary>
        int _initialReserve;

        // Built once per configure rather than on every GetPrompt call.
        string _promptTake, _promptTrial, _promptLocked, _promptAmmo, _promptFull;

        public WeaponDefinition Definition { get { return _instance != null ? _instance.Definition : null; } }
        public WeaponInstance Instance { get { return _instance; } }

        /// <summary>
        /// The instance must not be null. Its ammo and definition are read straight away.
        /// </summary>
        public void Configure(WeaponInstance instance, Transform visual)
        {
            _instance = instance;
            _initialMag = instance.Mag;
            _initialReserve = instance.Reserve;

            string displayName = instance.Definition.displayName.ToUpperInvariant();
            _promptTake = "[E]  TAKE " + displayName;
            _promptTrial = "[E]  TRY " + displayName + "  (LOCKED - THIS RUN ONLY)";
            _promptLocked = displayName + "  -  LOCKED";
            _promptAmmo = "[E]  TAKE " + displayName + " AMMO";
            _promptFull = displayName + "  -  AMMO FULL";

            SetVisual(visual);
        }

        public override string GetPrompt(PickupInteractor by)
        {
            if (_instance == null || by == null) return string.Empty;
            bool trial;
            if (!by.Inventory.CanTake(_instance.Definition, out trial)) return _promptLocked;
            string take = trial ? _promptTrial : _promptTake;

            // Names the gun that would be swapped out, but only when the primary slot already
            // holds a pickup weapon.
            WeaponInstance current = by.Inventory.GetSlot(WeaponSlot.Primary);
            if (current != null && current.IsPickup)
                return take + "  (REPLACES " + current.Definition.displayName.ToUpperInvariant() + ")";
            return take;
        }

        public override bool CanInteract(PickupInteractor by)
        {
            // Only the yes or no of CanTake decides here.
            return _instance != null && by != null && by.Inventory.CanTake(_instance.Definition, out _);
        }

        public override void Interact(PickupInteractor by)
        {
            if (!CanInteract(by)) return;

            WeaponInstance previous = by.Inventory.Give(WeaponInstance.CreatePickup(_instance.Definition));
            // The swapped-out gun goes to the floor in front of the player unless drops are off.
            if (previous != null && by.DropOnSwap && by.Provider != null)
                by.Provider.SpawnWeapon(previous, by.DropPosition, true);
            Consume();
        }

        protected override void OnRestored()
        {
            // Runs from Restore before the pickup reappears, so the respawned gun shows its
            // original ammo.
            _instance = new WeaponInstance(_instance.Definition, _initialMag, _initialReserve, false, false);
        }
    }
}
