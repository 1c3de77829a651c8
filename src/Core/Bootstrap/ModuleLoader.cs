/*
 * Finds concrete implementations of IGameModule and IPersistentModule by scanning the assembly
 * that declares each interface, orders them, and installs them. Each type list is built lazily on
 * first access and cached in a static field; ResetStatics clears both caches at subsystem
 * registration so the next access rescans. Discover makes new instances from the cached world list
 * on every call, so each session's InstallAll gets fresh modules. The bootstrapper calls
 * InstallPersistent once during boot. Both install paths log an exception from one module and
 * carry on with the rest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HeadPoper.Core.Bootstrap
{
    /// <summary>
    /// Discovers <see cref="IGameModule"/> implementations by assembly scan so
    /// new systems plug in without editing a central list.
    /// </summary>
    public static class ModuleLoader
    {
        /// <summary>
        /// Null until the first read of WorldModuleTypes, then holds the sorted scan result.
        /// </summary>
        private static List<Type> _worldTypes;
        private static List<Type> _persistentTypes;

        /// <summary>World modules, sorted by <see cref="GameModuleAttribute.Order"/>.</summary>
        public static IReadOnlyList<Type> WorldModuleTypes =>
            _worldTypes ?? (_worldTypes = FindTypes(typeof(IGameModule)));

        public static IReadOnlyList<Type> PersistentModuleTypes =>
            _persistentTypes ?? (_persistentTypes = FindTypes(typeof(IPersistentModule)));

        /// <summary>Creates one instance of each world module type.</summary>
        public static List<IGameModule> Discover()
        {
            // Only instantiation happens here. The reflection scan runs at most once per cache
            // lifetime.
            var types = WorldModuleTypes;
            var modules = new List<IGameModule>(types.Count);

            for (int i = 0; i < types.Count; i++)
            {
                modules.Add((IGameModule)Activator.CreateInstance(types[i]));
            }

            return modules;
        }

        public static void InstallAll(GameContext context)
        {
            // A module that throws part-way through Install stays partly installed. Later modules
            // are still installed.
            foreach (var module in Discover())
            {
                try
                {
                    module.Install(context);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static void InstallPersistent(AppServices app)
        {
            var types = PersistentModuleTypes;

            for (int i = 0; i < types.Count; i++)
            {
                try
                {
                    ((IPersistentModule)Activator.CreateInstance(types[i])).Install(app);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static List<Type> FindTypes(Type moduleType)
        {
            // Order and full name travel with each type so the sort below needs no second
            // reflection lookup.
            var found = new List<(int order, string name, Type type)>();

            foreach (var type in moduleType.Assembly.GetTypes())
            {
                if (type.IsAbstract || type.IsInterface || !moduleType.IsAssignableFrom(type))
                {
                    continue;
                }

                // Activator.CreateInstance needs a public parameterless constructor, which is the
                // only kind GetConstructor(Type.EmptyTypes) finds.
                if (type.GetConstructor(Type.EmptyTypes) == null)
                {
                    Debug.LogWarning(
                        $"[HeadPoper] Module {type.FullName} has no parameterless constructor; skipped.");
                    continue;
                }

                var attribute = type.GetCustomAttribute<GameModuleAttribute>();
                // A type without GameModuleAttribute sorts as order 0.
                found.Add((attribute?.Order ?? 0, type.FullName, type));
            }

            // Ascending order first, then ordinal full name, so ties do not depend on GetTypes
            // order: order -10 runs before 0, and two order-0 types run A.X before B.Y.
            found.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : string.CompareOrdinal(a.name, b.name));

            var types = new List<Type>(found.Count);
            foreach (var entry in found)
            {
                types.Add(entry.type);
            }

            return types;
        }

        /// <summary>
        /// Statics can survive between play sessions when domain reload is off, so this forces a
        /// rescan.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _worldTypes = null;
            _persistentTypes = null;
        }
    }
}
