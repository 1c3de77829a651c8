/*
 * Wires the weapon feature into a game context. The app-level install fills the weapon registry.
 * The per-context install points the player's inventory at a loadout source and seeds it, builds
 * the held-gun viewmodel under the camera, and creates a pickup spawner plus the components that
 * react to restarts and unlocks. SessionLoadoutSource picks each slot from the session request
 * before the profile. WeaponModeBridge keeps the infinite-reserve flag in step with the current
 * mode.
 */
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using HeadPoper.Player;
using HeadPoper.Progression;
using HeadPoper.Weapons.Pickups;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// Weapon feature: loadout seeding, the viewmodel layer and the pickup/drop system.
    /// One shared inventory seeds each mode's start.
    /// </summary>
    [GameModule(Order = 120)]
    public sealed class WeaponsModule : IGameModule, IPersistentModule
    {
        public void Install(AppServices app)
        {
            // Runs at app level so the WeaponRegistry lookups in loadout resolution, unlock
            // handling and debug spawning find definitions.
            WeaponRegistry.EnsureRegistered();
        }

        public void Install(GameContext context)
        {
            PlayerRig rig = context.Player;
            // Without an inventory nothing below is built: no viewmodel, pickups, bridge or debug
            // keys.
            if (rig == null || rig.Inventory == null)
            {
                Debug.LogError("[HeadPoper] Weapons module needs a player with a WeaponInventory; not installed.");
                return;
            }

            WeaponSettings settings = rig.Weapon.Settings;
            WeaponInventory inventory = rig.Inventory;

            // Loadout resolution behind the inventory's seams: the session request wins, the
            // profile next. The resolver probes ModeManager lazily — it may be null or exist
            // without a request, and every gap falls through to the profile.
            ProgressionService current = ProgressionService.Current;
            // The as-cast yields null when the context's modes object is not a ModeManager;
            // SessionLoadoutSource and WeaponModeBridge both handle a null manager.
            ModeManager modes = context.Modes as ModeManager;
            inventory.SetLoadoutSource(new SessionLoadoutSource(modes, context, current));
            if (current != null)
                inventory.SetUnlocks(current);
            // Called after the source and unlocks are set, so the reset seeds from them rather
            // than from whatever the inventory held before.
            inventory.ResetToLoadout();

            // Held-gun stage under the camera, on the viewmodel layer.
            GameObject viewmodelObject = new GameObject("Viewmodel");
            // With worldPositionStays false, the new object keeps a zero local position and
            // rotation, so it sits at the camera and turns with it.
            viewmodelObject.transform.SetParent(rig.Camera.transform, false);
            ViewmodelController viewmodel = viewmodelObject.AddComponent<ViewmodelController>();
            viewmodel.Configure(rig.Weapon, rig.Ads, rig.Motor, rig.AimPivot, rig.Camera,
                context.Materials, context.App != null ? context.App.Rendering : null, Layers.Viewmodel, null);
            rig.Viewmodel = viewmodel;

            Transform parent = new GameObject("Pickups").transform;
            parent.SetParent(context.WorldRoot, false);

            GameObject controller = context.CreateSystemObject("Weapons");
            PickupSpawner pickups = controller.AddComponent<PickupSpawner>();
            pickups.Configure(settings, context.Materials, parent);
            // The spawner also serves as the interactor's provider, so the interactor and the
            // bridge work on the same pickups.
            rig.Interactor.Provider = pickups;

            controller.AddComponent<WeaponModeBridge>()
                .Configure(settings, inventory, pickups, modes);

            if (settings.debugPickupKeys)
                controller.AddComponent<WeaponDebugKeys>().Configure(pickups, rig.Interactor);
        }
    }

    /// <summary>
    /// Seeds a run's loadout behind the single-writer inventory seam: the active session
    /// request's loadout when one is present, else the profile. The request is probed lazily.
    /// </summary>
    public sealed class SessionLoadoutSource : ILoadoutSource
    {
        private readonly ModeManager _modes;
        private readonly GameContext _context;
        private readonly ILoadoutSource _profile;

        public SessionLoadoutSource(ModeManager modes, GameContext context, ILoadoutSource profile)
        {
            _modes = modes;
            _context = context;
            _profile = profile;
        }

        public string GetLoadoutWeapon(WeaponSlot slot)
        {
            // The mode manager's request is tried first. If it is missing or has no Loadout, the
            // ?? falls to the context's request; if both are null, loadout is null.
            System.Collections.Generic.IReadOnlyList<string> loadout =
                (_modes != null ? _modes.Request : null)?.Loadout ?? _context?.Request?.Loadout;
            if (loadout != null)
            {
                for (int i = 0; i < loadout.Count; i++)
                {
                    // The first listed id that is registered and belongs to the requested slot
                    // wins. Unknown ids and weapons of the other slot are skipped, so a list of
                    // only primaries yields no secondary here.
                    if (WeaponRegistry.TryGet(loadout[i], out WeaponDefinition weapon) && weapon.slot == slot)
                        return weapon.id;
                }
            }
            // Reached when no request list names a weapon for the slot; a null profile gives null.
            return _profile?.GetLoadoutWeapon(slot);
        }
    }

    /// <summary>Applies the active mode's ammo policy, unlock fills and pickup-world lifecycle.</summary>
    public sealed class WeaponModeBridge : MonoBehaviour
    {
        private WeaponSettings _settings;
        private WeaponInventory _inventory;
        private Pickups.IPickupProvider _pickups;
        private ModeManager _modes;

        public void Configure(WeaponSettings settings, WeaponInventory inventory,
            Pickups.IPickupProvider pickups, ModeManager modes)
        {
            _settings = settings;
            _inventory = inventory;
            _pickups = pickups;
            _modes = modes;

            // These handlers are removed in OnDisable. The policy is applied once now so the flag
            // matches the mode already running.
            if (_modes != null)
                _modes.Restarted += OnRestarted;
            GameEvents.ItemUnlocked += OnItemUnlocked;
            ApplyAmmoPolicy();
        }

        private void OnDisable()
        {
            if (_modes != null)
                _modes.Restarted -= OnRestarted;
            GameEvents.ItemUnlocked -= OnItemUnlocked;
        }

        private void OnItemUnlocked(UnlockKind kind, string id)
        {
            if (kind != UnlockKind.Weapon || _inventory == null || !WeaponRegistry.TryGet(id, out WeaponDefinition def))
                return;
            // Ammo is refreshed only when FillEmptySlot reports that a slot was filled; an unlock
            // for an occupied slot changes nothing.
            if (_inventory.FillEmptySlot(def))
                _inventory.Weapon.RefreshAmmo();
        }

        private void OnRestarted()
        {
            if (_pickups != null)
            {
                // Dropped pickups are cleared and placed ones reset, then the policy is reapplied
                // for whichever mode is current after the restart.
                _pickups.ClearDropped();
                _pickups.ResetPlaced();
            }
            ApplyAmmoPolicy();
        }

        // The loadout arrives through the inventory's own source; this bridge keeps
        // only the reserve-ammo policy.
        private void ApplyAmmoPolicy()
        {
            // With no manager or no active mode the id is null, which IsReserveFinite treats as
            // infinite reserve.
            string modeId = _modes != null && _modes.HasMode ? _modes.CurrentMode.Id : null;
            _inventory.InfiniteReserve = !_settings.IsReserveFinite(modeId);
        }
    }

    /// <summary>Debug pickup spawners on F10/F11.</summary>
    public sealed class WeaponDebugKeys : MonoBehaviour
    {
        private Pickups.IPickupProvider _pickups;
        private Pickups.PickupInteractor _interactor;
        private int _next;

        public void Configure(Pickups.IPickupProvider pickups, Pickups.PickupInteractor interactor)
        {
            _pickups = pickups;
            _interactor = interactor;
        }

        private void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || _pickups == null || _interactor == null)
                return;
            if (keyboard.f10Key.wasPressedThisFrame)
            {
                System.Collections.Generic.IReadOnlyList<WeaponDefinition> all = WeaponRegistry.All;
                // The modulo cycles through the registry: with ten registered weapons, the
                // eleventh press spawns index 0 again.
                WeaponDefinition def = all[_next % all.Count];
                _next++;
                _pickups.SpawnWeapon(def.id, _interactor.DropPosition, -1, -1, -1f);
            }
            else if (keyboard.f11Key.wasPressedThisFrame)
            {
                // Only one key is handled per frame; F10 takes precedence when both are pressed.
                _pickups.SpawnAmmo(_interactor.DropPosition, 0.5f, -1f);
            }
        }
    }
}
