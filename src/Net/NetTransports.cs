/*
 * Finds every concrete transport provider in its assembly by reflection and creates one instance
 * of each on first access. It caches them with LAN first and the rest in ordinal name order.
 * Lookups by type, by name or for online use all read that cache, and a reset at subsystem
 * registration clears it and the shared root so each play session discovers again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>Discovers every transport implementation in the assembly once.</summary>
    public static class NetTransports
    {
        public const string LanName = "LAN";

        /// <summary>
        /// Parent for transport objects that providers create, such as the LAN transport.
        /// </summary>
        public static Transform Root { get; internal set; }

        private static List<INetTransportProvider> _all;

        /// <summary>LAN first, then online transports by name.</summary>
        public static IReadOnlyList<INetTransportProvider> All => _all ?? (_all = Discover());

        public static LanTransportProvider Lan
        {
            get
            {
                // Null when no LAN provider was created.
                foreach (var p in All) { if (p is LanTransportProvider l) { return l; } }
                return null;
            }
        }

        /// <summary>Every transport that reaches OTHER PEOPLE (the discovery tabs), in display order.</summary>
        public static List<INetTransportProvider> Online()
        {
            var result = new List<INetTransportProvider>(2);
            foreach (var p in All) { if (!(p is LanTransportProvider)) { result.Add(p); } }
            return result;
        }

        public static INetTransportProvider Find(string name)
        {
            // Name matching ignores case.
            foreach (var p in All) { if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) { return p; } }
            return null;
        }

        private static List<INetTransportProvider> Discover()
        {
            var list = new List<INetTransportProvider>(4);
            foreach (var t in typeof(INetTransportProvider).Assembly.GetTypes())
            {
                if (t.IsAbstract || t.IsInterface || !typeof(INetTransportProvider).IsAssignableFrom(t)
                    || t.GetConstructor(Type.EmptyTypes) == null) { continue; }
                try { list.Add((INetTransportProvider)Activator.CreateInstance(t)); }
                catch (Exception e) { Debug.LogException(e); }
            }

            // Ordinal comparison keeps the order independent of culture.
            list.Sort((a, b) =>
            {
                bool la = a is LanTransportProvider, lb = b is LanTransportProvider;
                if (la != lb) { return la ? -1 : 1; }
                return string.CompareOrdinal(a.Name, b.Name);
            });
            var names = new List<string>(list.Count);
            foreach (var p in list) { names.Add(p.Name); }
            Debug.Log("[HeadPoper] Net transports: " + string.Join(", ", names));
            return list;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _all = null;
            Root = null;
        }
    }
}
