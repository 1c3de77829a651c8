/*
 * Declares the contracts a weapon works through. These cover input, trigger, look sensitivity,
 * recoil and aim recoil receivers, loadout lookup, the carrier's movement, unlock checks, view
 * zoom and the spread context struct. Pickup interaction and spawning and the viewmodel muzzle
 * query are declared here as well.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HeadPoper.Weapons
{
    public enum WeaponSlot { Primary, Secondary }

    public interface IWeaponInput
    {
        bool AimHeld { get; }
        bool ReloadPressed { get; }

        int SlotPressed { get; }

        bool SwapPressed { get; }

        bool InteractPressed { get; }
    }

    public interface ILookSensitivity
    {
        float SensitivityMultiplier { get; set; }
    }
    public interface ITriggerSource
    {
        bool TriggerPressed { get; }
        bool TriggerHeld { get; }
    }
    public interface IRecoilReceiver
    {
        void AddRecoil(Vector2 degrees);
    }
    public interface IAimRecoilReceiver
    {
        void AddAimRecoil(Vector2 degrees, float recoveryRate);
    }
    public interface ILoadoutSource
    {
        string GetLoadoutWeapon(WeaponSlot slot);
    }

    public interface IWeaponCarrier
    {
        Vector3 Velocity { get; }

        bool IsGrounded { get; }

        float BaseSpeed { get; }

        /// <summary>
        /// SpeedMultiplier is the carrier's only settable member, and the only way this contract
        /// lets a holder change movement.
        /// </summary>
        float SpeedMultiplier { get; set; }

        bool IsSprinting { get; }

        float SprintBlend { get; }
    }

    public interface IWeaponUnlocks
    {
        bool IsWeaponUnlocked(string weaponId);

        bool AllowsPickupTrial(string weaponId);
    }

    /// <summary>
    /// A default SpreadContext has every number at zero and Airborne set to false.
    /// </summary>
    public struct SpreadContext
    {
        public float MoveFraction;
        public bool Airborne;
        public float AdsBlend;
        public float Sprint;
    }

    public interface IViewZoom
    {
        float Zoom { get; set; }
    }
}
namespace HeadPoper.Weapons.Pickups
{
    public interface IInteractable
    {
        Vector3 InteractPosition { get; }

        bool IsAvailable { get; }
        string GetPrompt(PickupInteractor by);

        bool CanInteract(PickupInteractor by);
        void Interact(PickupInteractor by);
    }

    public interface IPickupProvider
    {
        /// <summary>
        /// Omitted mag, reserve and respawnSeconds arrive as -1. The second overload takes an
        /// existing WeaponInstance and a dropped flag instead.
        /// </summary>
        WeaponPickup SpawnWeapon(string weaponId, Vector3 position, int mag = -1, int reserve = -1, float respawnSeconds = -1f);

        WeaponPickup SpawnWeapon(WeaponInstance instance, Vector3 position, bool dropped);

        /// <summary>
        /// When omitted, reserveFraction defaults to 0.5 and respawnSeconds to -1.
        /// </summary>
        AmmoPickup SpawnAmmo(Vector3 position, float reserveFraction = 0.5f, float respawnSeconds = -1f);

        void ClearDropped();

        void ResetPlaced();
    }
}
namespace HeadPoper.Weapons.Viewmodels
{
    public interface IMuzzleSource
    {
        bool TryGetTracerOrigin(out Vector3 origin);
    }
}
