/*
 * Runs the wave-mode pickup economy: fixed pads placed per arena, plus drops from killed husks.
 * Configure supplies the settings, provider, inventory, navmesh, arena and random source, and
 * OnEnter then builds the pads from a baked layout or a generated one, snaps them to the navmesh
 * and fills each one through the provider. A cleared wave schedules a restock, which Update
 * performs after padRestockDelay; it refills only the pads whose pickup is gone. A husk kill first
 * rolls for a weapon drop, and otherwise for an ammo drop whose chance falls as carried reserves
 * fill up. Drops expire after dropLifetime, the oldest is destroyed once there are more than
 * maxDrops, and OnExit and OnDestroy destroy everything that was spawned.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Navigation;
using HeadPoper.Targets.Husks;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Pickups;
using UnityEngine;

namespace HeadPoper.Modes.Waves
{
    // Pickup economy tunables. The pad layout itself lives in WavePickupLayouts
    // (per-arena tables, with the generated layout as a fallback for arenas
    // without any).
    [Serializable]
    public sealed class WavePickupSettings
    {
        /// <summary>
        /// The ammo drop chance once the reserve fill reaches ammoDropFillCap; it is the other end
        /// of the interpolation that starts at ammoDropChanceEmpty.
        /// </summary>
        [Range(0f, 1f)] public float ammoDropChanceFull;

        [Header("Fixed pads")]
        [Tooltip("Seconds after a wave is cleared before consumed pads come back (a refill during the intermission).")]
        public float padRestockDelay = 2f;
        [Tooltip("Reserve fraction an ammo pad gives each carried weapon.")]
        [Range(0f, 1f)] public float padAmmoFraction = 0.4f;

        [Header("Husk drops")]
        [Tooltip("Reserve fraction an ammo drop gives each carried weapon.")]
        [Range(0f, 1f)] public float dropAmmoFraction = 0.25f;
        [Tooltip("Ammo drop chance per kill with empty reserves, falling linearly to " +
            "ammoDropChanceFull at ammoDropFillCap. A weapon starts at 50% reserve, so " +
            "drops are rare early and a careless spray gets squeezed (never starved).")]
        [Range(0f, 1f)] public float ammoDropChanceEmpty = 0.10f;
        /// <summary>
        /// OnHuskKilled divides the fill by this value, so the inspector range keeps it off zero;
        /// any fill at or above it gets ammoDropChanceFull.
        /// </summary>
        [Tooltip("Reserve fill (carried reserve / max reserve) from which the drop chance " +
            "is ammoDropChanceFull.")]
        [Range(0.1f, 1f)] public float ammoDropFillCap = 0.7f;
        /// <summary>
        /// Scales both the weapon-drop roll and the ammo-drop chance in OnHuskKilled.
        /// </summary>
        [Tooltip("Multiplier on drop chances for brutes.")]
        public float bruteMultiplier = 2.5f;
        [Tooltip("Chance a kill drops a weapon (rare).")]
        [Range(0f, 1f)] public float weaponDropChance = 0.012f;

        [Header("Weapon offers")]
        [Tooltip("Chance an offered weapon is a locked one (a this-run-only trial).")]
        [Range(0f, 1f)] public float trialChance = 0.15f;
        [Tooltip("Fraction of the starting reserve a dropped weapon carries " +
            "(pads hand out the full starting reserve).")]
        [Range(0f, 1f)] public float dropWeaponReserveFraction = 0.5f;

        [Header("Drops")]
        [Tooltip("Seconds an unclaimed drop stays.")]
        public float dropLifetime = 30f;
        /// <summary>
        /// AddDrop treats values below 1 as 1, and entries whose pickup is already gone still count
        /// until Update prunes them.
        /// </summary>
        [Tooltip("Most drops in the world at once (the oldest vanishes first).")]
        public int maxDrops = 5;
    }

    // One fixed pad: a spot near the spawn plus what it dispenses.
    public readonly struct PadSpec
    {
        /// <summary>
        /// Only the ground-plane position is stored; OnEnter takes the height from the arena floor.
        /// </summary>
        public readonly float X;
        public readonly float Z;
        /// <summary>
        /// True for an ammo pad, false for a weapon pad.
        /// </summary>
        public readonly bool Ammo;

        public PadSpec(float x, float z, bool ammo)
        {
            X = x;
            Z = z;
            Ammo = ammo;
        }
    }

    // Wave-mode pad layouts per arena: two weapon pads and three ammo pads.
    // Arenas without a layout here use the generated fallback below.
    public static class WavePickupLayouts
    {
        /// <summary>
        /// Each baked table lists the two weapon pads first and the three ammo pads after them, in
        /// the same order Generate produces; an unknown or null id returns false with a null array.
        /// </summary>
        public static bool TryGet(string arenaId, out PadSpec[] pads)
        {
            switch (arenaId)
            {
                case "yard":
                    pads = new[]
                    {
                        new PadSpec(-12f, -9f, false),
                        new PadSpec(12f, -9f, false),
                        new PadSpec(-5f, -13f, true),
                        new PadSpec(5f, -13f, true),
                        new PadSpec(0f, 3.5f, true),
                    };
                    return true;

                case "rooftop":
                    pads = new[]
                    {
                        new PadSpec(-9f, -8f, false),
                        new PadSpec(9f, -8f, false),
                        new PadSpec(-4f, -6f, true),
                        new PadSpec(4f, -6f, true),
                        new PadSpec(0f, 4f, true),
                    };
                    return true;

                case "alley":
                    pads = new[]
                    {
                        new PadSpec(-11f, -18.5f, false),
                        new PadSpec(11f, -18.5f, false),
                        new PadSpec(-4f, -21f, true),
                        new PadSpec(4f, -21f, true),
                        new PadSpec(0f, -3f, true),
                    };
                    return true;

                case "courtyard":
                    pads = new[]
                    {
                        new PadSpec(-15f, -12f, false),
                        new PadSpec(15f, -12f, false),
                        new PadSpec(-5f, -19f, true),
                        new PadSpec(5f, -19f, true),
                        new PadSpec(0f, 7f, true),
                    };
                    return true;

                case "depot":
                    pads = new[]
                    {
                        new PadSpec(-16f, -20f, false),
                        new PadSpec(16f, -19f, false),
                        new PadSpec(-4f, -23f, true),
                        new PadSpec(4f, -23f, true),
                        new PadSpec(0f, 1f, true),
                    };
                    return true;

                default:
                    pads = null;
                    return false;
            }
        }

        // Fallback for an arena without a baked layout: generated from the arena's
        // own spawn facing (fwd/right rotate with the arena) and clamped into the
        // floor. Weapon pads flank the spawn, ammo behind it with one in front.
        public static PadSpec[] Generate(ArenaInfo arena)
        {
            Vector3 spawn = arena.PlayerSpawnPosition;
            Vector3 forward = arena.PlayerSpawnRotation * Vector3.forward;
            Vector3 right = arena.PlayerSpawnRotation * Vector3.right;
            Bounds bounds = arena.InnerBounds;

            // The offsets are in the spawn's own frame, so they turn with its rotation; for a
            // spawn at the origin facing +z, the first pad lands at (-7, 0, 3).
            Vector3[] offsets =
            {
                -right * 7f + forward * 3f,       // weapon pad, front-left
                right * 7f + forward * 3f,        // weapon pad, front-right
                -right * 3.5f - forward * 2f,     // ammo, behind, left
                right * 3.5f - forward * 2f,      // ammo, behind, right
                forward * 9f,                     // ammo, front
            };

            PadSpec[] pads = new PadSpec[offsets.Length];
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 position = spawn + offsets[i];
                // Keeps each pad 1.5 units inside the inner bounds on x and z; with bounds from -5
                // to 5 on x, that first pad moves to x = -3.5. The height is dropped, because
                // PadSpec holds only x and z.
                position.x = Mathf.Clamp(position.x, bounds.min.x + 1.5f, bounds.max.x - 1.5f);
                position.z = Mathf.Clamp(position.z, bounds.min.z + 1.5f, bounds.max.z - 1.5f);
                // Indices 2 and up are ammo pads, matching the offset order above.
                pads[i] = new PadSpec(position.x, position.z, i >= 2);
            }

            return pads;
        }
    }

    // Wave-mode ammo and weapon economy: a fixed set of pads per arena (cleared
    // waves restock the consumed ones) plus husk drops. Talks to the rest of the
    // game through the provider/inventory contracts. Driven by WavesMode.
    public sealed class WavePickups : MonoBehaviour
    {
        /// <summary>
        /// The pads stay for the whole run; each entry keeps its spot and the pickup currently on
        /// it, if any.
        /// </summary>
        private readonly List<Pad> _pads = new List<Pad>(8);
        /// <summary>
        /// Drops are kept in spawn order, oldest first, and AddDrop relies on this when it trims.
        /// </summary>
        private readonly List<Drop> _drops = new List<Drop>(8);
        /// <summary>
        /// PickWeapon reuses this list and clears it on each call.
        /// </summary>
        private readonly List<WeaponDefinition> _scratch = new List<WeaponDefinition>(8);

        private WavePickupSettings _s;
        private IPickupProvider _provider;
        private WeaponInventory _inventory;
        private ArenaNavMesh _navMesh;
        private ArenaInfo _arena;
        private System.Random _rng;
        private bool _active;
        /// <summary>
        /// The Time.time at which the pending restock runs; -1 means no restock is pending.
        /// </summary>
        private float _restockAt = -1f;

        public WavePickupSettings Settings => _s;
        public bool IsActive => _active;
        public int PadCount => _pads.Count;

        /// <summary>
        /// Counts the pads holding a pickup that reports itself available; empty pads and
        /// unavailable pickups are left out.
        /// </summary>
        public int LivePadCount
        {
            get
            {
                int live = 0;
                for (int i = 0; i < _pads.Count; i++)
                {
                    if (_pads[i].Pickup != null && _pads[i].Pickup.IsAvailable)
                    {
                        live++;
                    }
                }

                return live;
            }
        }

        /// <summary>
        /// Counts the drops whose pickup object still exists; Unity's == null is also true for
        /// destroyed objects.
        /// </summary>
        public int LiveDropCount
        {
            get
            {
                int live = 0;
                for (int i = 0; i < _drops.Count; i++)
                {
                    if (_drops[i].Pickup != null)
                    {
                        live++;
                    }
                }

                return live;
            }
        }

        /// <summary>
        /// Must run before OnEnter, which reads the arena and the navmesh. Only the provider and
        /// inventory decide whether the mode activates, and a null rng is replaced by a new
        /// unseeded one.
        /// </summary>
        public void Configure(
            WavePickupSettings settings,
            IPickupProvider provider,
            WeaponInventory inventory,
            ArenaNavMesh navMesh,
            ArenaInfo arena,
            System.Random rng)
        {
            _s = settings;
            _provider = provider;
            _inventory = inventory;
            _navMesh = navMesh;
            _arena = arena;
            _rng = rng ?? new System.Random();
        }

        // ---------------------------------------------------------------------- life cycle

        public void OnEnter()
        {
            // Clearing first means that entering again does not leave the previous run's pickups
            // in the world.
            Clear();
            // Without a provider or an inventory, the pad setup below is skipped, and Update, husk
            // kills and wave clears then do nothing.
            _active = _provider != null && _inventory != null;
            if (!_active)
            {
                return;
            }

            // The arena's own layout wins; the generated one covers arenas
            // without any.
            PadSpec[] padSpecs;
            // A missing definition passes null, which no baked table matches, so the generated
            // layout is used.
            string arenaId = _arena.Definition != null ? _arena.Definition.id : null;
            if (!WavePickupLayouts.TryGet(arenaId, out padSpecs))
            {
                padSpecs = WavePickupLayouts.Generate(_arena);
            }

            for (int i = 0; i < padSpecs.Length; i++)
            {
                // Pads start at the floor height of the inner bounds and move to the navmesh point
                // when TrySnap succeeds; without a navmesh they stay at the floor height.
                Vector3 position = new Vector3(
                    padSpecs[i].X, _arena.InnerBounds.min.y, padSpecs[i].Z);
                if (_navMesh != null && _navMesh.TrySnap(position, out Vector3 snapped))
                {
                    position = snapped;
                }

                var pad = new Pad
                {
                    Spec = padSpecs[i],
                    Position = position,
                };
                _pads.Add(pad);
                // Fill runs as each pad is added, so every pad starts stocked unless no weapon can
                // be picked for it.
                Fill(pad);
            }
        }

        public void OnExit()
        {
            Clear();
            _active = false;
        }

        // Consumed pads come back during the intermission.
        public void OnWaveCleared()
        {
            if (_active)
            {
                // A second clear before the restock fires pushes the restock later instead of
                // stacking a second one.
                _restockAt = Time.time + _s.padRestockDelay;
            }
        }

        // ---------------------------------------------------------------------- husk drops

        public void OnHuskKilled(Husk husk, bool wasHeadshot)
        {
            if (!_active || husk == null)
            {
                return;
            }

            // Brutes scale both rolls by bruteMultiplier; a husk with no variant counts as a
            // normal husk.
            float m = husk.Variant != null && husk.Variant.kind == HuskKind.Brute
                ? _s.bruteMultiplier : 1f;
            Vector3 at = husk.transform.position;

            // The weapon roll comes first, and a weapon drop ends the method, so a single kill
            // never yields both kinds of drop. With the defaults a brute has 0.012 × 2.5 = 0.03.
            if (Roll(_s.weaponDropChance * m))
            {
                SpawnWeaponDrop(at);
                return;
            }

            // Only carried weapons' empty reserve motivates an ammo drop, and only
            // as much as that shortfall: the chance scales with the carried-reserve
            // fill (carried reserve / max reserve; full reserve = no drops at all).
            float fill = ReserveFill();
            // When reserves are effectively full or infinite, or when no weapon is counted, there
            // is no ammo drop at all.
            if (fill >= 0.999f)
            {
                return;
            }

            // Interpolates from the empty chance at fill 0 to the full chance at the fill cap, and
            // stays flat beyond the cap. With fill 0.35, cap 0.7 and a full chance of 0.02, t is
            // 0.5 and the chance is 0.06, or 0.15 for a brute.
            float ammoChance = Mathf.Lerp(
                               _s.ammoDropChanceEmpty, _s.ammoDropChanceFull,
                               Mathf.Clamp01(fill / _s.ammoDropFillCap))
                           * m;
            if (Roll(ammoChance))
            {
                SpawnAmmoDrop(at);
            }
        }

        /// <summary>
        /// Returns null when there is no provider; otherwise it returns whatever the provider gives
        /// back, and AddDrop ignores a null result.
        /// </summary>
        public AmmoPickup SpawnAmmoDrop(Vector3 position)
        {
            if (_provider == null)
            {
                return null;
            }

            AmmoPickup pickup = _provider.SpawnAmmo(position, _s.dropAmmoFraction);
            AddDrop(pickup);
            return pickup;
        }

        /// <summary>
        /// Returns null when no weapon can be picked or there is no provider; unlike the id
        /// overload the pads use, this drop is spawned from a pickup instance.
        /// </summary>
        public WeaponPickup SpawnWeaponDrop(Vector3 position)
        {
            WeaponDefinition def = PickWeapon();
            if (def == null || _provider == null)
            {
                return null;
            }

            WeaponPickup pickup = _provider.SpawnWeapon(
                WeaponInstance.CreatePickup(def), position, true);
            AddDrop(pickup);
            return pickup;
        }

        // Refill every consumed pad with a fresh random offer.
        public void Restock()
        {
            // Only pads whose pickup is gone get refilled; a pickup that is still standing keeps
            // its current offer.
            for (int i = 0; i < _pads.Count; i++)
            {
                if (_pads[i].Pickup == null)
                {
                    Fill(_pads[i]);
                }
            }
        }

        // Combined reserve fill of the carried weapons, 0..1; 1 when nothing carried
        // has a reserve or the reserve is infinite, so no ammo drops spawn then.
        public float ReserveFill()
        {
            // An infinite reserve reads as full, which blocks ammo drops.
            if (_inventory.InfiniteReserve)
            {
                return 1f;
            }

            int reserve = 0;
            int max = 0;
            // Only the first two slots are summed, and instances flagged IsPickup are skipped.
            for (int i = 0; i < 2; i++)
            {
                WeaponInstance instance = _inventory.GetSlot((WeaponSlot)i);
                if (instance != null && !instance.IsPickup)
                {
                    reserve += instance.Reserve;
                    max += instance.Definition.maxReserve;
                }
            }

            // Example: reserves of 60 of 120 and 10 of 40 give 70 / 160 ≈ 0.44; with no counted
            // weapon, max is 0 and the result is 1.
            return max > 0 ? Mathf.Clamp01(reserve / (float)max) : 1f;
        }

        // ---------------------------------------------------------------------- update

        private void Update()
        {
            if (!_active)
            {
                return;
            }

            float now = Time.time;

            if (_restockAt >= 0f && now >= _restockAt)
            {
                _restockAt = -1f;
                Restock();
            }

            // Walks the list backwards so that RemoveAt does not skip the next entry. Entries
            // whose pickup is already gone are pruned, and expired drops are destroyed here.
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                Drop drop = _drops[i];
                if (drop.Pickup == null)
                {
                    _drops.RemoveAt(i);
                    continue;
                }

                if (now >= drop.ExpiresAt)
                {
                    Destroy(drop.Pickup.gameObject);
                    _drops.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------------------- spawning

        private void Fill(Pad pad)
        {
            // Ammo pads give padAmmoFraction, while husk drops give dropAmmoFraction.
            if (pad.Spec.Ammo)
            {
                pad.Pickup = _provider.SpawnAmmo(pad.Position, _s.padAmmoFraction);
                return;
            }

            WeaponDefinition def = PickWeapon();
            // When no weapon qualifies, the pad stays empty and the next Restock tries again.
            if (def != null)
            {
                pad.Pickup = _provider.SpawnWeapon(def.id, pad.Position);
            }
        }

        // Adds a drop and trims the oldest once over the cap.
        private void AddDrop(PickupBase pickup)
        {
            if (pickup == null)
            {
                return;
            }

            // Removes entries from the front, the oldest first, until there is room; with maxDrops
            // 5 and five entries, adding a sixth destroys the first. Entries whose pickup is
            // already gone are simply removed.
            while (_drops.Count >= Mathf.Max(1, _s.maxDrops))
            {
                if (_drops[0].Pickup != null)
                {
                    Destroy(_drops[0].Pickup.gameObject);
                }

                _drops.RemoveAt(0);
            }

            _drops.Add(new Drop
            {
                Pickup = pickup,
                ExpiresAt = Time.time + _s.dropLifetime,
            });
        }

        /// <summary>
        /// Destroys every pad and drop pickup still present, empties both lists and cancels any
        /// pending restock; the next OnEnter rebuilds the pads.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < _pads.Count; i++)
            {
                if (_pads[i].Pickup != null)
                {
                    Destroy(_pads[i].Pickup.gameObject);
                }
            }

            for (int i = 0; i < _drops.Count; i++)
            {
                if (_drops[i].Pickup != null)
                {
                    Destroy(_drops[i].Pickup.gameObject);
                }
            }

            _pads.Clear();
            _drops.Clear();
            _restockAt = -1f;
        }

        private bool Roll(float chance)
        {
            // A chance of 0 or less never succeeds, and because NextDouble is always below 1, a
            // chance of 1 or more always does.
            return chance > 0f && _rng.NextDouble() < chance;
        }

        private WeaponDefinition PickWeapon()
        {
            IReadOnlyList<WeaponDefinition> all = WeaponRegistry.All;
            _scratch.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                // Handguns are never offered, and neither is the weapon that IsCarried matches.
                if (!WeaponRoster.IsHandgun(all[i].id) && !IsCarried(all[i].id))
                {
                    _scratch.Add(all[i]);
                }
            }

            // Carrying everything: offer duplicates.
            if (_scratch.Count == 0)
            {
                // When that filter leaves nothing, every non-handgun qualifies again; the result
                // is null only when the registry holds no non-handgun at all.
                for (int i = 0; i < all.Count; i++)
                {
                    if (!WeaponRoster.IsHandgun(all[i].id))
                    {
                        _scratch.Add(all[i]);
                    }
                }
            }

            return _scratch.Count > 0 ? _scratch[_rng.Next(_scratch.Count)] : null;
        }

        // Is the weapon already offered (pad) in the primary slot?
        private bool IsCarried(string weaponId)
        {
            // Only the primary slot is checked, and only an instance flagged IsPickup with the
            // same id counts as a match.
            WeaponInstance primary = _inventory.GetSlot(WeaponSlot.Primary);
            return primary != null && primary.IsPickup && primary.Id == weaponId;
        }

        private void OnDestroy()
        {
            // Destroying the component also removes the pickups it spawned.
            Clear();
        }

        /// <summary>
        /// Pad is a class so that Fill can set Pickup on the entry held in the list; Drop is a
        /// struct and is only read from its list.
        /// </summary>
        private sealed class Pad
        {
            public PadSpec Spec;
            public Vector3 Position;
            public PickupBase Pickup;
        }

        private struct Drop
        {
            public PickupBase Pickup;
            public float ExpiresAt;
        }
    }
}
