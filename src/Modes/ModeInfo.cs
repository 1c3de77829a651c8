/*
 * Holds the tuning values for modes, the fixed metadata of each mode, and a static catalog of that
 * metadata. Register keeps the catalog unique by Id and sorted by Order, and raises Changed after
 * each accepted registration. The catalog's list and event are cleared at subsystem registration,
 * so static state doesn't carry over between play sessions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Modes
{
    /// <summary>
    /// Defaults are 60 s per timed run, 2 points per headshot kill and 1 per body kill, all read by
    /// TimedMode.
    /// </summary>
    public sealed class ModeSettings
    {
        public float timedDurationSeconds = 60f;
        public int headshotKillPoints = 2;
        public int bodyKillPoints = 1;
    }

    public sealed class ModeInfo
    {
        public ModeInfo(string id, string displayName, string description, int order, bool hidden = false)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            Order = order;
            Hidden = hidden;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public int Order { get; }
        public bool Hidden { get; }
    }

    public static class ModeCatalog
    {
        static readonly List<ModeInfo> Modes = new List<ModeInfo>(8);

        public static IReadOnlyList<ModeInfo> All => Modes;

        public static event System.Action Changed;

        public static void Register(ModeInfo info)
        {
            // Null entries and entries without an Id are ignored, and no Changed event is raised
            // for them.
            if (info == null || string.IsNullOrEmpty(info.Id)) return;
            for (int i = 0; i < Modes.Count; i++)
                if (Modes[i].Id == info.Id) { Modes.RemoveAt(i); break; }
            int at = Modes.Count;
            while (at > 0 && Modes[at - 1].Order > info.Order) at--;
            Modes.Insert(at, info);
            Changed?.Invoke();
        }

        public static bool TryGet(string id, out ModeInfo info)
        {
            for (int i = 0; i < Modes.Count; i++)
                if (Modes[i].Id == id) { info = Modes[i]; return true; }
            info = null;
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Modes.Clear();
            Changed = null;
        }
    }
}
