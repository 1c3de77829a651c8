using System;
using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// A player's loadout: primary and secondary slots, each an independent
    /// <see cref="WeaponInstance"/>. Routes slot / swap input, hands the active instance to
    /// <see cref="HitscanWeapon"/>, and applies drag-to-replace.
    /// </summary>
    public sealed class WeaponInventory : MonoBehaviour
    {
        public const int SlotCount = 2;

        public HitscanWeapon Weapon => _weapon;
        public WeaponSettings Settings => _settings;
        public IWeaponUnlocks Unlocks => _unlocks;

        /// <summary>
        /// Indexed by (int)WeaponSlot. The code treats 0 as Primary and 1 as Secondary, the handgun
        /// slot.
        /// </summary>
        private readonly WeaponInstance[] _slots = new WeaponInstance[SlotCount];
        private WeaponSettings _settings;
        private HitscanWeapon _weapon;
        private IWeaponInput _input;
        private ILoadoutSource _loadout;
        private IWeaponUnlocks _unlocks;
        /// <summary>
        /// -1 means nothing equipped: Active returns null, while ActiveSlot still reports Primary.
        /// </summary>
        private int _active = -1;
        private float _spentTimer;

        public event Action Changed;

        public WeaponInstance Active => _active < 0 ? null : _slots[_active];
        public WeaponSlot ActiveSlot => _active == 1 ? WeaponSlot.Secondary : WeaponSlot.Primary;

        /// <summary>Marksman: magazines never run out (while it lasts).</summary>
        public bool InfiniteReserve
        {
            // The flag lives on the weapon: with no weapon it reads false and writes are dropped.
            get => _weapon != null && _weapon.InfiniteReserve;
            set
            {
                if (_weapon != null)
                {
                    _weapon.InfiniteReserve = value;
                }
            }
        }

        public WeaponInstance GetSlot(WeaponSlot slot) => _slots[(int)slot];

        public void Configure(WeaponSettings settings, HitscanWeapon weapon, IWeaponInput input)
        {
            _settings = settings ?? new WeaponSettings();
            _weapon = weapon;
            _input = input;
        }

        /// <summary>Where the primary weapon comes from at round start (configured too late for Awake).</summary>
        public void SetLoadoutSource(ILoadoutSource source)
        {
            _loadout = source;
        }

        public void SetUnlocks(IWeaponUnlocks unlocks)
        {
            _unlocks = unlocks;
        }

        /// <summary>Swaps the input source (bots run their own brain).</summary>
        public void SetInput(IWeaponInput input)
        {
            _input = input;
        }

        /// <summary>Unlocked per the player's profile; no provider means everything is unlocked.</summary>
        public bool IsUnlocked(string weaponId) => _unlocks == null || _unlocks.IsWeaponUnlocked(weaponId);

        /// <summary>
        /// The "Weapon test" scenario's hardcoded weapon. While set, every round issues this
        /// exact weapon with a full magazine and infinite reserve (the test scene's Weapon
        /// dropdown) — the loadout config is ignored.
        /// </summary>
        public string ForcedWeaponId { get; set; }

        /// <summary>Weapon rules group start: both slots wiped, then the equipped handgun with full ammo and the primary empty.</summary>
        public void ResetToLoadout()
        {
            if (!string.IsNullOrEmpty(ForcedWeaponId)
                && WeaponRegistry.TryGet(ForcedWeaponId, out var forced))
            {
                var forcedSlot = (int)forced.slot;
                // The forced weapon replaces both slots and is issued as a trial when locked.
                _slots[0] = _slots[1] = null;
                _slots[forcedSlot] = WeaponInstance.CreateFull(forced, isTrial: !IsUnlocked(forced.id));
                _active = -1;
                EquipSlot(forcedSlot, instant: true);
                return;
            }

            var handgun = ResolveHandgun();
            _slots[0] = null;
            _slots[1] = handgun != null ? WeaponInstance.CreateFull(handgun) : null;
            // Clears a leftover pickup grace timer from the previous round.
            _spentTimer = 0f;
            _active = -1;
            // With no handgun resolved, the empty primary slot is equipped and Equip receives a
            // null instance.
            EquipSlot(_slots[1] != null ? (int)WeaponSlot.Secondary : (int)WeaponSlot.Primary, instant: true);
        }

        /// <summary>Pickup: fills the handgun's slot when the player spawned without one. True when taken.</summary>
        public bool FillEmptySlot(WeaponDefinition definition)
        {
            // Only handguns can fill an empty slot, and never while a forced test weapon is set.
            if (definition == null || !string.IsNullOrEmpty(ForcedWeaponId) || !WeaponRoster.IsHandgun(definition.id))
            {
                return false;
            }

            var slot = (int)definition.slot;
            if (_slots[slot] != null)
            {
                return false;
            }

            _slots[slot] = WeaponInstance.CreateFull(definition);
            // Equips at once only when nothing usable is in hand; otherwise it just notifies and
            // the current weapon stays drawn.
            if (_active < 0 || _slots[_active] == null)
            {
                EquipSlot(slot, instant: true);
            }
            else
            {
                Changed?.Invoke();
            }

            return true;
        }

        public bool Select(WeaponSlot slot, bool instant = false)
        {
            var index = (int)slot;
            // Empty slots and the already active slot return false without re-equipping.
            if (_slots[index] == null || index == _active)
            {
                return false;
            }

            EquipSlot(index, instant);
            return true;
        }

        public bool SwapToOther()
        {
            // From Secondary, or with nothing active (-1), this goes to Primary.
            return Select(_active == 0 ? WeaponSlot.Secondary : WeaponSlot.Primary);
        }

        /// <summary>
        /// Whether <paramref name="definition"/> could ever be taken (drag or pickup): false
        /// blocks the drag entirely (no definition, a forced test weapon is set, or locked with no
        /// pickup trial allowed). A locked weapon the unlocks lend for this run comes as a trial.
        /// </summary>
        public bool CanTake(WeaponDefinition definition, out bool asTrial)
        {
            asTrial = false;
            if (definition == null || !string.IsNullOrEmpty(ForcedWeaponId)) return false;
            if (IsUnlocked(definition.id)) return true;
            // IsUnlocked is true without an unlocks provider, so one is set here.
            asTrial = _unlocks.AllowsPickupTrial(definition.id);
            return asTrial;
        }

        /// <summary>
        /// Puts the incoming instance into its slot (drag-to-replace); returns what was there before (null if nothing to keep).
        /// </summary>
        public WeaponInstance Give(WeaponInstance incoming)
        {
            if (incoming == null)
            {
                return null;
            }

            // Pickups always go into Primary whatever their definition's slot. The replaced
            // instance is returned for the caller to handle.
            var slot = (int)(incoming.IsPickup ? WeaponSlot.Primary : incoming.Definition.slot);
            var previous = _slots[slot];
            _slots[slot] = incoming;
            EquipSlot(slot, instant: false);
            return previous;
        }

        /// <summary>
        /// Adds reserve to every owned weapon, rounded up per weapon (`ceil(max * fraction)`) and
        /// capped at <c>maxReserve</c> (the same math as the mag/reserve splits and the scoreboard).
        /// Returns the rounds actually added.
        /// </summary>
        public int AddReserveAmmo(float fractionOfMax)
        {
            var added = 0;
            for (var i = 0; i < SlotCount; i++)
            {
                var instance = _slots[i];
                if (instance == null || instance.IsPickup)
                {
                    continue;
                }

                var max = instance.Definition.maxReserve;
                // A negative fraction adds nothing. Example: maxReserve 160 at 0.25 gives 40, and
                // at 0.01 gives ceil(1.6) = 2. Reserve 150 plus 40 is capped at 160, so 10 is
                // counted.
                var extra = Mathf.CeilToInt(max * Mathf.Max(0f, fractionOfMax));
                var next = Mathf.Min(max, instance.Reserve + extra);
                if (next > instance.Reserve)
                {
                    added += next - instance.Reserve;
                    instance.Reserve = next;
                }
            }

            if (added > 0)
            {
                // Requires Configure to have supplied a weapon.
                _weapon.RefreshAmmo();
                Changed?.Invoke();
            }

            return added;
        }

        /// <summary>True if any owned weapon is below its reserve cap (i.e. an ammo pickup would do something).</summary>
        public bool NeedsAmmo()
        {
            // Infinite reserve means pickups are never needed, even below the cap.
            if (InfiniteReserve)
            {
                return false;
            }

            for (var i = 0; i < SlotCount; i++)
            {
                var instance = _slots[i];
                if (instance != null && !instance.IsPickup && instance.Reserve < instance.Definition.maxReserve)
                {
                    return true;
                }
            }

            return false;
        }

        private void Update()
        {
            if (_input == null || _weapon == null)
            {
                return;
            }

            // A dropped weapon unequips the moment its last round is spent — no idling on an
            // empty magazine. A short grace window lets back-to-back kills keep it alive.
            var pickup = _slots[(int)WeaponSlot.Primary];
            if (pickup != null && pickup.IsPickup && pickup.Mag <= 0)
            {
                _spentTimer += Time.deltaTime;
                // Grace window of 0.3 s of accumulated frame time. Any frame with rounds in the
                // magazine, or no pickup in Primary, restarts it.
                if (_spentTimer >= 0.3f)
                {
                    DiscardPickup();
                }
            }
            else
            {
                _spentTimer = 0f;
            }

            var slotKey = _input.SlotPressed;
            // A slot key wins over a swap press in the same frame. Negative or out-of-range values
            // fall through to the swap check.
            if (slotKey >= 0 && slotKey < SlotCount)
            {
                Select((WeaponSlot)slotKey);
            }
            else if (_input.SwapPressed)
            {
                SwapToOther();
            }

            if (_input.ReloadPressed)
            {
                // Runs after any slot change this frame, so it acts on the newly equipped weapon.
                _weapon.TryReload();
            }
        }

        private void DiscardPickup()
        {
            _spentTimer = 0f;
            _slots[(int)WeaponSlot.Primary] = null;
            // Falls back to the secondary only when the pickup was in hand. With no secondary,
            // _active stays 0 on an empty slot and Active yields null.
            if (_active == 0 && _slots[(int)WeaponSlot.Secondary] != null)
            {
                EquipSlot((int)WeaponSlot.Secondary, instant: false);
            }
            else
            {
                Changed?.Invoke();
            }
        }

        private void EquipSlot(int index, bool instant)
        {
            // Set before Equip so Changed handlers and the weapon see the new slot.
            _active = index;
            _weapon.Equip(_slots[index], instant);
            Changed?.Invoke();
        }

        /// <summary>The loadout secondary when it's a handgun (unlock permitting), else the last unlocked handgun in roster order, else nickel.</summary>
        private WeaponDefinition ResolveHandgun()
        {
            var chosen = _loadout?.GetLoadoutWeapon(WeaponSlot.Secondary);
            if (UsableHandgun(chosen, out var definition))
            {
                return definition;
            }

            var order = WeaponRoster.HandgunOrder;
            // Walks backwards, so the last unlocked handgun in roster order wins.
            for (var i = order.Length - 1; i >= 0; i--)
            {
                if (UsableHandgun(order[i], out definition))
                {
                    return definition;
                }
            }

            // Final fallback, taken whether or not it is unlocked; null if it is not registered.
            return WeaponRegistry.TryGet("nickel", out var nickel) ? nickel : null;
        }

        private bool UsableHandgun(string id, out WeaponDefinition definition)
        {
            definition = null;
            // Rejects non-handguns, locked ids and ids missing from the registry.
            if (!WeaponRoster.IsHandgun(id) || !IsUnlocked(id) || !WeaponRegistry.TryGet(id, out var found))
            {
                return false;
            }

            definition = found;
            return true;
        }
    }
}
