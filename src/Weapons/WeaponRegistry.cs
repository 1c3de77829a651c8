/*
 * Keeps a process-wide map from weapon id to definition, plus a list that preserves registration
 * order. Both are filled lazily from WeaponRoster.CreateDefaults on the first lookup, listing or
 * registration. Register puts a definition with an existing id in place of the old entry.
 * ResetStatics empties both collections and the flag when Unity registers subsystems, so each play
 * session starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// Session-lifetime weapon database: id → <see cref="WeaponDefinition"/>, with the
    /// default roster registered on first access.
    /// </summary>
    public static class WeaponRegistry
    {
        public static IReadOnlyList<WeaponDefinition> All
        {
            get
            {
                EnsureDefaults();
                // Hands back the live list, so definitions registered later show up through a
                // reference that is already held.
                return Ordered;
            }
        }

        public static void Register(WeaponDefinition definition)
        {
            if (definition == null || string.IsNullOrEmpty(definition.id))
            {
                Debug.LogError("[HeadPoper] WeaponRegistry: definition without an id ignored.");
                return;
            }

            // Defaults load first, so a custom definition with a default id replaces the default
            // instead of being overwritten when the roster loads afterwards.
            EnsureDefaults();
            if (ById.TryGetValue(definition.id, out var previous))
            {
                // The replaced entry leaves the ordered list and the new one is appended, so a
                // re-registered id moves to the end of All.
                Ordered.Remove(previous);
            }

            ById[definition.id] = definition;
            Ordered.Add(definition);
        }

        public static bool TryGet(string id, out WeaponDefinition definition)
        {
            EnsureDefaults();
            // Null or empty ids short-circuit here, since Dictionary lookups throw on a null key.
            if (string.IsNullOrEmpty(id))
            {
                definition = null;
                return false;
            }

            return ById.TryGetValue(id, out definition);
        }

        public static WeaponDefinition Get(string id)
        {
            if (TryGet(id, out var definition))
            {
                return definition;
            }

            // Only Get logs a miss; TryGet and Contains stay silent.
            Debug.LogError($"[HeadPoper] WeaponRegistry: unknown weapon id '{id}'.");
            return null;
        }

        public static bool Contains(string id) => TryGet(id, out _);

        /// <summary>Ensures the default roster is present without depending on script execution order.</summary>
        public static void EnsureRegistered()
        {
            EnsureDefaults();
        }

        private static void EnsureDefaults()
        {
            if (_defaultsRegistered)
            {
                return;
            }

            _defaultsRegistered = true;
            foreach (var definition in WeaponRoster.CreateDefaults())
            {
                ById[definition.id] = definition;
                Ordered.Add(definition);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ById.Clear();
            Ordered.Clear();
            _defaultsRegistered = false;
        }

        private static readonly Dictionary<string, WeaponDefinition> ById = new Dictionary<string, WeaponDefinition>(16);
        private static readonly List<WeaponDefinition> Ordered = new List<WeaponDefinition>(16);
        private static bool _defaultsRegistered;
    }
}
