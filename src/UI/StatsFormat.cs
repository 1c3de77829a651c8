/*
 * Turns stored stat numbers and ids into strings for the stats screens. Numbers use the invariant
 * culture. Mode, arena, weapon and record ids are looked up in their catalogs or registries, and
 * enemy keys go through a fixed table. A failed lookup shows the raw id, and empty input shows the
 * shared dash. Loadout and RecordContext build on the single-name helpers.
 */
using System.Globalization;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Modes;
using HeadPoper.Stats;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.UI
{
    /// <summary>
    /// How raw persisted / session numbers read on screen.
    /// </summary>
    public static class StatsFormat
    {
        /// <summary>
        /// Placeholder shown for unset, empty or non-positive input across these helpers.
        /// </summary>
        private const string Dash = "—";

        /// <summary>
        /// The invariant culture keeps grouping and decimal marks the same on every device, so
        /// 1234567 through Int reads "1,234,567".
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static string Int(long v) => v.ToString("#,0", C);

        /// <summary>
        /// "—" when <paramref name="any"/> is false, otherwise the value as a percentage.
        /// </summary>
        public static string Pct(float v, bool any = true)
            => any ? v.ToString("0.#", C) + "%" : Dash;

        /// <summary>
        /// A whole of zero or less returns the dash instead of dividing. Otherwise StatBlock.Pct's
        /// float goes to the overload above with any forced true.
        /// </summary>
        public static string Pct(int part, int whole)
            => whole <= 0 ? Dash : Pct(StatBlock.Pct(part, whole), true);

        public static string Distance(double metres)
        {
            // From 1000 m up, shows kilometres with one decimal, so 1530 gives "1.5 km". Below
            // that, rounds to whole metres, so 999.6 gives "1000 m".
            if (metres >= 1000d) return (metres / 1000d).ToString("0.0", C) + " km";
            return System.Math.Round(metres) + " m";
        }

        public static string Damage(double v)
        {
            // From 100000 up, shows whole thousands with a k suffix, so 123456 gives "123k".
            // Smaller values are rounded and grouped by Int.
            if (v >= 100000d) return (v / 1000d).ToString("0", C) + "k";
            return Int((long)System.Math.Round(v));
        }

        /// <summary>"Mar 14" from a unix-seconds stamp; "—" for 0 / not set.</summary>
        public static string Date(long unix)
        {
            if (unix <= 0) return Dash;
            // Converts to the device's local time zone, so the shown day can differ from the UTC
            // day of the stamp.
            var dt = System.DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().DateTime;
            return dt.ToString("MMM d", C);
        }

        public static string Timestamp(long unix)
        {
            if (unix <= 0) return Dash;
            var dt = System.DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().DateTime;
            return dt.ToString("MMM d  HH:mm", C);
        }

        public static string ModeName(string id)
        {
            if (string.IsNullOrEmpty(id)) return Dash;
            // "challenge" is answered before the catalog lookup, so ModeCatalog is never asked for
            // it.
            if (id == "challenge") return "Challenge";
            return ModeCatalog.TryGet(id, out var m) ? m.DisplayName : id;
        }

        public static string ArenaName(string id)
        {
            if (string.IsNullOrEmpty(id)) return Dash;
            var a = AppServices.Current;
            // A missing AppServices instance or arena service falls back to the raw id instead of
            // throwing.
            return a != null && a.Arenas != null && a.Arenas.TryGet(id, out var def)
                ? def.displayName
                : id;
        }

        public static string WeaponName(string id)
        {
            if (string.IsNullOrEmpty(id)) return Dash;
            return WeaponRegistry.TryGet(id, out var w) ? w.displayName : id;
        }

        public static string Loadout(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return Dash;
            // Each comma-separated id resolves on its own, so "a,b" becomes "NameA + NameB". An
            // empty piece becomes the dash.
            var parts = csv.Split(',');
            for (var i = 0; i < parts.Length; i++) parts[i] = WeaponName(parts[i]);
            return string.Join(" + ", parts);
        }

        public static string EnemyName(string key)
        {
            // Any key not listed, including null, is returned unchanged.
            switch (key)
            {
                case "walker": return "Walker";
                case "runner": return "Runner";
                case "brute": return "Brute";
                case "bot": return "Training dummy";
                case "boss_bloater": return "The Bloater";
                case "boss_hurler": return "The Hurler";
                case "boss_shrieker": return "The Shrieker";
                case "boss_warden": return "The Warden";
                default: return key;
            }
        }

        /// <summary>
        /// Date, mode, arena and weapon a record was set with, joined by " · ".
        /// </summary>
        public static string RecordContext(RecordEntry e)
        {
            if (e == null || !e.set) return "Not set yet";
            // A set record with no date reads "Before tracking" rather than the dash.
            var s = e.date > 0 ? Date(e.date) : "Before tracking";
            if (!string.IsNullOrEmpty(e.mode)) s += "  ·  " + ModeName(e.mode);
            if (!string.IsNullOrEmpty(e.arena)) s += "  ·  " + ArenaName(e.arena);
            if (!string.IsNullOrEmpty(e.weapon)) s += "  ·  " + WeaponName(e.weapon);
            return s;
        }

        public static string RecordValue(string id, float value)
        {
            // Ids missing from RecordCatalog fall back to plain one-decimal formatting.
            if (!RecordCatalog.TryGet(id, out var def)) return value.ToString("0.#", C);
            return def.FormatValue(value);
        }

        public static string RecordName(string id)
            => RecordCatalog.TryGet(id, out var def) ? def.Name : id;

        public static Color AccuracyColor => new Color(0.32f, 0.82f, 1f, 1f);
    }
}
