/*
 * Builds pickup objects in the world and keeps them in two lists: placed pickups, which
 * ResetPlaced can bring back, and player drops, which ClearDropped removes. Configure must run
 * first, because every spawn reads its settings, material library, parent and floor mask; it also
 * makes this instance the static Current. Each spawn goes through CreateRoot, which snaps to the
 * floor and lifts the root by the hover height. It then builds cube parts under a Visual child and
 * adds and configures the pickup component.
 */
using System.Collections.Generic;
using UnityEngine;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Weapons.Viewmodels;

namespace HeadPoper.Weapons.Pickups
{
    /// <summary>
    /// Drops in the world. Builds weapon and ammo pickups, places them on the floor, and keeps
    /// track of the placed ones and the dropped ones separately.
    /// </summary>
    public sealed class PickupSpawner : MonoBehaviour, IPickupProvider
    {
        public static PickupSpawner Current { get; private set; }

        void OnDestroy()
        {
            // Cleared only if this instance still holds it, so destroying an older spawner leaves
            // a newer one in place.
            if (Current == this) Current = null;
        }

        public void Configure(WeaponSettings settings, MaterialLibrary materials, Transform root)
        {
            _settings = settings ?? new WeaponSettings();
            _materials = materials;
            _root = root;
            _floorMask = LayerMask.GetMask("Default");
            Current = this;
        }

        /// <summary>
        /// Ammo arguments below 0 keep the pickup copy's own ammo, and the default respawn of -1
        /// means the pickup is destroyed when taken. Example: mag 50 with a magSize of 30 stores
        /// 30, while reserve is not capped.
        /// </summary>
        public WeaponPickup SpawnWeapon(string weaponId, Vector3 position, int mag = -1, int reserve = -1, float respawnSeconds = -1f)
        {
            WeaponDefinition definition;
            if (!WeaponRegistry.TryGet(weaponId, out definition))
            {
                Debug.LogError("[HeadPoper] Cannot spawn pickup for unknown weapon '" + weaponId + "'.");
                return null;
            }

            // The pickup starts from a fresh pickup copy of the definition; a mag or reserve of 0
            // or more replaces its ammo.
            WeaponInstance instance = WeaponInstance.CreatePickup(definition);
            if (mag >= 0) instance.Mag = Mathf.Min(mag, definition.magSize);
            if (reserve >= 0) instance.Reserve = reserve;
            WeaponPickup pickup = CreateWeapon(instance, position);
            pickup.RespawnSeconds = respawnSeconds;
            _placed.Add(pickup);
            return pickup;
        }

        public WeaponPickup SpawnWeapon(WeaponInstance instance, Vector3 position, bool dropped)
        {
            if (instance == null) return null;

            // Only the definition of the given instance is used. Mag and reserve come from a fresh
            // CreatePickup copy, and RespawnSeconds stays at its default.
            WeaponInstance placed = WeaponInstance.CreatePickup(instance.Definition);
            WeaponPickup pickup = CreateWeapon(placed, position);
            pickup.IsDropped = dropped;
            (dropped ? _dropped : _placed).Add(pickup);
            return pickup;
        }

        public AmmoPickup SpawnAmmo(Vector3 position, float reserveFraction = 0.5f, float respawnSeconds = -1f)
        {
            Transform visual;
            GameObject root = CreateRoot("AmmoPickup", position, out visual);

            BuildCrate(visual);

            AmmoPickup pickup = root.AddComponent<AmmoPickup>();
            pickup.Configure(reserveFraction, visual);
            pickup.RespawnSeconds = respawnSeconds;
            // Set after the crate parts exist, so the recursive call covers them too.
            Layers.SetLayerRecursively(root, Layers.Debris);
            _placed.Add(pickup);
            return pickup;
        }

        public void ClearDropped()
        {
            // Entries already destroyed, such as a dropped gun that was taken and does not
            // respawn, compare equal to null and are skipped.
            for (int i = 0; i < _dropped.Count; i++)
                if (_dropped[i] != null) Destroy(_dropped[i].gameObject);
            _dropped.Clear();
        }

        // Brings every placed pickup back to available, dropping entries already destroyed.
        public void ResetPlaced()
        {
            // Walks backward so RemoveAt does not shift entries that are still to be visited.
            for (int i = _placed.Count - 1; i >= 0; i--)
            {
                if (_placed[i] == null) { _placed.RemoveAt(i); continue; }
                // Restore does nothing for a pickup that is already available. A hidden one has
                // its timer cleared and is shown and registered again.
                _placed[i].Restore();
            }
        }

        public void ClearAll()
        {
            ClearDropped();
            for (int i = 0; i < _placed.Count; i++)
                if (_placed[i] != null) Destroy(_placed[i].gameObject);
            _placed.Clear();
        }

        WeaponPickup CreateWeapon(WeaponInstance instance, Vector3 position)
        {
            Transform visual;
            GameObject root = CreateRoot("WeaponPickup_" + instance.Id, position, out visual);

            // The model is built under the Visual child that PickupBase bobs and spins.
            // viewmodelId falls back to the weapon id.
            GunModels.BuildPickup(instance.Definition.viewmodelId ?? instance.Id, visual, _materials).transform.localScale = Vector3.one * 1.4f;
            // The pad goes on the root, not on Visual, so it stays still while the gun moves.
            BuildGlowRing(root.transform, instance.Definition);

            WeaponPickup pickup = root.AddComponent<WeaponPickup>();
            pickup.Configure(instance, visual);
            Layers.SetLayerRecursively(root, Layers.Debris);
            return pickup;
        }

        readonly List<PickupBase> _placed = new List<PickupBase>(16);
        readonly List<PickupBase> _dropped = new List<PickupBase>(8);
        WeaponSettings _settings;
        MaterialLibrary _materials;
        Transform _root;
        int _floorMask;
        Mesh _cube;

        void BuildCrate(Transform visual)
        {
            Piece(visual, _materials.Get(new Color(0.3f, 0.36f, 0.22f), 0.15f, 0f), Vector3.zero, new Vector3(0.36f, 0.22f, 0.24f));
            Piece(visual, _materials.Get(new Color(1f, 0.8f, 0.2f), 0.3f, 0f), Vector3.zero, new Vector3(0.37f, 0.05f, 0.25f));
        }

        // A flat pad under the weapon, brighter for primaries.
        void BuildGlowRing(Transform parent, WeaponDefinition definition)
        {
            Color tone = definition.slot == WeaponSlot.Primary ? new Color(0.95f, 0.95f, 1f) : new Color(0.6f, 0.65f, 0.75f);
            // The root sits pickupHoverHeight above the floor point, so this offset puts the thin
            // pad 0.01 above the floor. With a hover of 0.5 its local y is -0.49.
            Piece(parent, _materials.Get(tone, 0.1f, 0f), new Vector3(0f, -_settings.pickupHoverHeight + 0.01f, 0f), new Vector3(0.6f, 0.01f, 0.6f));
        }

        void Piece(Transform parent, Material material, Vector3 localPosition, Vector3 scale)
        {
            // A primitive cube is made once only to borrow its mesh and is then destroyed, so all
            // parts share one mesh and get no collider.
            if (_cube == null)
            {
                GameObject proto = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cube = proto.GetComponent<MeshFilter>().sharedMesh;
                DestroyImmediate(proto);
            }
            GameObject part = new GameObject("Part");
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = _cube;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        GameObject CreateRoot(string objectName, Vector3 position, out Transform visual)
        {
            Vector3 spawn = position;
            RaycastHit hit;
            // The ray starts 1.5 above the requested point and reaches 6 down, so floors from 1.5
            // above to 4.5 below are found. On a miss the point is used as given.
            if (Physics.Raycast(position + Vector3.up * 1.5f, Vector3.down, out hit, 6f, _floorMask, QueryTriggerInteraction.Ignore))
                spawn = hit.point;

            GameObject root = new GameObject(objectName);
            root.transform.SetParent(_root, false);
            root.transform.position = spawn + Vector3.up * _settings.pickupHoverHeight;

            visual = new GameObject("Visual").transform;
            visual.SetParent(root.transform, false);
            return root;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Current = null; }
    }
}
