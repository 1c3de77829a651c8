/*
 * Ground pickup that refills reserve ammo. Its prompt and its take check both depend on whether
 * the interactor's inventory needs ammo, and taking it consumes the pickup only when some ammo was
 * actually added.
 */
using UnityEngine;

namespace HeadPoper.Weapons.Pickups
{
    /// <summary>
    /// Tops off the taker's reserve ammo from the ground.
    /// </summary>
    public sealed class AmmoPickup : PickupBase
    {
        const string PromptTake = "[E]  TAKE AMMO";
        const string PromptFull = "AMMO FULL";

        public float ReserveFraction { get; private set; } = 0.5f;

        public void Configure(float reserveFraction, Transform visual)
        {
            // A negative fraction becomes 0; no upper bound is applied here.
            ReserveFraction = Mathf.Max(0f, reserveFraction);
            SetVisual(visual);
        }

        public override string GetPrompt(PickupInteractor by) { return CanInteract(by) ? PromptTake : PromptFull; }
        public override bool CanInteract(PickupInteractor by) { return by != null && by.Inventory.NeedsAmmo(); }

        public override void Interact(PickupInteractor by)
        {
            if (!CanInteract(by)) return;

            // Only used up when it actually restored something.
            if (by.Inventory.AddReserveAmmo(ReserveFraction) > 0) Consume();
        }
    }
}
