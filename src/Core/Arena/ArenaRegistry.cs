/*
 * Keeps arena definitions in registration order and finds them by exact, case-sensitive id using a
 * linear scan. Register refuses entries without an id or a layout, gives a missing theme a default
 * one, overwrites any entry with the same id in place, and raises Changed after each accepted
 * call. GetOrDefault falls back from the requested id to "yard" and then to the first entry,
 * returning null only when the list is empty.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// The level roster: a list of arena definitions by id, with a "Changed" event so
    /// menus can refresh.
    /// </summary>
    public sealed class ArenaRegistry
    {
        public const string DefaultId = "yard";

        private readonly List<ArenaDefinition> _arenas = new List<ArenaDefinition>(8);

        /// <summary>
        /// Returns the live list behind a read-only view, so holders see later registrations;
        /// subscribe to Changed to learn when they happen.
        /// </summary>
        public IReadOnlyList<ArenaDefinition> All { get { return _arenas; } }
        public event Action Changed;

        /// <summary>Registry pre-filled with the built-in arenas.</summary>
        public static ArenaRegistry CreateDefault()
        {
            var registry = new ArenaRegistry();
            registry.Register(BuiltInArenas.Yard());
            registry.Register(BuiltInArenas.Rooftop());
            registry.Register(BuiltInArenas.Alley());
            registry.Register(BuiltInArenas.Courtyard());
            registry.Register(BuiltInArenas.Depot());
            registry.Register(BuiltInArenas.DefenseCanal());
            registry.Register(BuiltInArenas.DefenseQuarry());
            return registry;
        }

        /// <summary>Adds the definition, or replaces the entry with the same id. Null-safe.</summary>
        public void Register(ArenaDefinition definition)
        {
            if (definition == null || string.IsNullOrEmpty(definition.id) || definition.layout == null)
            {
                Debug.LogError("[HeadPoper] ArenaRegistry: an arena needs an id and a layout.");
                return;
            }
            // The theme is filled in before storing, so readers of a registered definition never
            // get a null theme.
            if (definition.theme == null) definition.theme = new ArenaTheme();

            int index = IndexOf(definition.id);
            // Replacing keeps the old slot, so All keeps its order when an existing id is
            // registered again.
            if (index >= 0) _arenas[index] = definition;
            else _arenas.Add(definition);
            Changed?.Invoke();
        }

        public bool TryGet(string id, out ArenaDefinition definition)
        {
            int index = IndexOf(id);
            definition = index >= 0 ? _arenas[index] : null;
            return definition != null;
        }

        /// <summary>Requested arena, else the default one, else the first registered.</summary>
        public ArenaDefinition GetOrDefault(string id)
        {
            if (TryGet(id, out ArenaDefinition found)) return found;
            if (TryGet(DefaultId, out found)) return found;
            return _arenas.Count > 0 ? _arenas[0] : null;
        }

        public int IndexOf(string id)
        {
            // Null or empty ids match nothing, so GetOrDefault(null) goes straight to the
            // fallbacks.
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < _arenas.Count; i++)
            {
                if (string.Equals(_arenas[i].id, id, StringComparison.Ordinal)) return i;
            }
            return -1;
        }
    }
}
