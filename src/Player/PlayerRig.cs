/*
 * Holds references to every part of the local player so other code reaches them through one
 * component. PlayerFactory calls Initialize once after building the parts; ResetTo dereferences
 * Motor, Look, Weapon, Inventory and Ads without null checks, so it needs Initialize to have run
 * first.
 */
using HeadPoper.Weapons;
using HeadPoper.Weapons.Pickups;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Container for the local player's sub-components, wired by PlayerFactory.
    /// </summary>
    public sealed class PlayerRig : MonoBehaviour
    {
        public PlayerInputReader Input { get; private set; }
        public PlayerMotor Motor { get; private set; }
        public PlayerLook Look { get; private set; }
        public ViewKick Kick { get; private set; }
        public Camera Camera { get; private set; }
        public PlayerCameraBinder CameraBinder { get; private set; }
        public Transform AimPivot { get; private set; } // weapon/viewmodel attach point
        public HitscanWeapon Weapon { get; private set; }
        public WeaponAds Ads { get; private set; }
        public WeaponInventory Inventory { get; private set; }
        public PickupInteractor Interactor { get; private set; }
        public PlayerHealth Health { get; private set; }
        /// <summary>
        /// Set only by Initialize, which creates the component itself rather than receiving it.
        /// </summary>
        public DeathCam DeathCam { get; private set; }

        /// <summary>The equipped-weapon viewmodel; null until one is equipped.</summary>
        public ViewmodelController Viewmodel { get; internal set; }

        /// <summary>
        /// Internal, so only code in the same assembly, such as PlayerFactory, can wire the rig.
        /// </summary>
        internal void Initialize(
            PlayerInputReader input, PlayerMotor motor, PlayerLook look, ViewKick kick, Camera cam,
            PlayerCameraBinder cameraBinder, Transform aimPivot, HitscanWeapon weapon, WeaponAds ads,
            WeaponInventory inventory, PickupInteractor interactor, PlayerHealth health)
        {
            Input = input;
            Motor = motor;
            Look = look;
            Kick = kick;
            Camera = cam;
            CameraBinder = cameraBinder;
            AimPivot = aimPivot;
            Weapon = weapon;
            Ads = ads;
            Inventory = inventory;
            Interactor = interactor;
            Health = health;
            // Configure runs after every property above is assigned, so the rig it receives is
            // complete.
            DeathCam = gameObject.AddComponent<DeathCam>();
            DeathCam.Configure(this);
        }

        /// <summary>
        /// Reset-to-spawn: teleport and cleared look/weapon state.
        /// </summary>
        public void ResetTo(Vector3 position, Quaternion rotation)
        {
            // Stop any death-cam playback first.
            if (DeathCam != null) DeathCam.Stop();
            // Teleport disables the controller while moving, so no collision sweep runs from the
            // old position, and clears velocity.
            Motor.Teleport(position);
            // Uses only the yaw of the spawn rotation; pitch goes level and recoil clears.
            Look.SetAngles(rotation.eulerAngles.y, 0f);
            Weapon.ResetState();
            Inventory.ResetToLoadout();
            Ads.ForceRelease();
        }
    }
}
