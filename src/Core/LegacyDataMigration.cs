/*
 * Copies a player's data from the sibling folder named after the legacy product into the current
 * persistent data folder, and imports the legacy PlayerPrefs into the current store, once per
 * install. EnsureRun gates the work by a per-process flag, the run mode, a command-line switch and
 * the platform. Run then checks the completion marker, copies missing profile files, and reads the
 * legacy prefs through ReadWindowsPrefs (registry) or ReadLinuxPrefs (XML file), writing them back
 * through PlayerPrefs. The marker is written only after both steps finish, so a run that throws is
 * retried on the next launch, and the copy step skips files already present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

namespace HeadPoper.Core
{
    /// <summary>
    /// One-time migration of the data stored under the legacy product name into
    /// the current persistent data location. Copies the profile files (<c>profile.json</c>
    /// and its siblings) that do not exist yet, and imports the legacy PlayerPrefs.
    /// Nothing under the old root is deleted.
    /// </summary>
    public static class LegacyDataMigration
    {
        /// <summary>Product name the legacy data was stored under.</summary>
        public const string LegacyProductName = "HeadPoper";

        /// <summary>Completion marker inside the migrated prefs (never in the legacy
        /// store, which stays untouched).</summary>
        public const string MarkerKey = "hp.migrated.headpoper";

        /// <summary>
        /// Search pattern stem: every file in the legacy folder whose name begins with this text is
        /// copied, e.g. profile.json or profile.json.bak.
        /// </summary>
        private const string ProfilePrefix = "profile.json";
        /// <summary>
        /// Per-process guard: EnsureRun is reached both from its own loader hook and from
        /// SettingsStore.Load, and only the first call does anything.
        /// </summary>
        private static bool _ran;

        /// <summary>Loader entry: runs once, before any scene's SettingsStore.Load,
        /// so the migrated values are exactly what get read.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void EnsureRun()
        {
            if (_ran)
            {
                return;
            }

            // Set before the mode checks, so a skipped run is not re-evaluated on the second call.
            _ran = true;
            if (Application.isEditor || RuntimeConfig.TestMode || HasArg("-profilePath"))
            {
                return; // editor, test and custom-profile runs never touch real player data
            }

            // Only the Windows and Linux player builds are handled, matching the two PlayerPrefs
            // backends read below.
            if (Application.platform != RuntimePlatform.LinuxPlayer && Application.platform != RuntimePlatform.WindowsPlayer)
            {
                return;
            }

            // Any exception ends the migration before the marker is written, so the next launch
            // tries again.
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[HeadPoper] Migration: failed (" + ex.Message + "); the old data is untouched.");
            }
        }

        private static void Run()
        {
            // Already migrated.
            if (PlayerPrefs.GetInt(MarkerKey, 0) != 0)
            {
                return;
            }

            string currentDir = Path.GetFullPath(Application.persistentDataPath);
            string parent = Path.GetDirectoryName(currentDir);
            // A root directory has no parent, and a current folder already named HeadPoper would
            // make source and target the same folder.
            if (parent == null || string.Equals(Path.GetFileName(currentDir), LegacyProductName, StringComparison.Ordinal))
            {
                return; // already running under the legacy name
            }

            // The legacy folder is a sibling of the current one, e.g. .../Studio/NewGame gives
            // .../Studio/HeadPoper.
            string legacyDir = Path.Combine(parent, LegacyProductName);
            int profileFiles = 0;
            if (Directory.Exists(legacyDir))
            {
                // The target folder is created in case the current build has not written anything
                // yet.
                Directory.CreateDirectory(currentDir);
                foreach (string file in Directory.GetFiles(legacyDir, ProfilePrefix + "*"))
                {
                    string name = Path.GetFileName(file);
                    string target = Path.Combine(currentDir, name);
                    // Files already in the current folder win; overwrite false is a second guard,
                    // and the copy keeps the source's modification time.
                    if (!File.Exists(target))
                    {
                        File.Copy(file, target, false);
                        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
                        profileFiles++;
                    }
                }
            }

            // Windows prefs live in the registry under the company name and legacy product; Linux
            // prefs live in a prefs file inside the legacy folder, which ReadLinuxPrefs treats as
            // empty when it is missing.
            var legacyPrefs = Application.platform == RuntimePlatform.WindowsPlayer
                ?
                ReadWindowsPrefs(@"Software\" + Application.companyName + @"\" + LegacyProductName)
                : ReadLinuxPrefs(Path.Combine(legacyDir, "prefs"));
            int settings = 0;
            foreach (KeyValuePair<string, object> pair in legacyPrefs)
            {
                if (pair.Key == MarkerKey)
                {
                    // a legacy marker is never copied in
                    continue;
                }

                // Keys with the hp. prefix replace current values; any other key is written only
                // when the current store lacks it.
                if (!pair.Key.StartsWith("hp.", StringComparison.Ordinal) && PlayerPrefs.HasKey(pair.Key))
                {
                    continue; // existing non-game keys are never overwritten
                }

                switch (pair.Value)
                {
                    case int i:
                        PlayerPrefs.SetInt(pair.Key, i);
                        break;
                    case float f:
                        PlayerPrefs.SetFloat(pair.Key, f);
                        break;
                    case string s:
                        PlayerPrefs.SetString(pair.Key, s);
                        break;
                    default:
                        continue; // other value types are skipped
                }
                // Counts only values actually written, for the log line.
                settings++;
            }

            // Written last and flushed with the imported values in one Save, marking the migration
            // done even when nothing was found.
            PlayerPrefs.SetInt(MarkerKey, 1);
            PlayerPrefs.Save();
            Debug.Log("[HeadPoper] Migration: copied " + profileFiles + " profile file(s) and " + settings + " setting(s) from '"
                      + LegacyProductName + "'.");
        }

        // ---- Unity PlayerPrefs storage formats ----

        private static Dictionary<string, object> ReadLinuxPrefs(string path)
        {
            // Maps name to a value boxed as int, float or string; a missing file yields an empty
            // map.
            var result = new Dictionary<string, object>();
            if (!File.Exists(path))
            {
                return result;
            }

            var document = new XmlDocument();
            // With no resolver, loading fetches no external resources the XML refers to.
            document.XmlResolver = null;
            document.Load(path);
            // Each pref element carries name and type attributes, with the value as its text.
            XmlNodeList nodes = document.SelectNodes("/unity_prefs/pref");
            if (nodes == null)
            {
                return result;
            }

            foreach (XmlNode node in nodes)
            {
                string name = node.Attributes?["name"]?.Value;
                string type = node.Attributes?["type"]?.Value;
                string inner = node.InnerText ?? string.Empty;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                try
                {
                    // Numbers are parsed with the invariant culture, and string values are Base64
                    // of UTF-8 bytes. Any other type falls through and is left out, and a repeated
                    // name keeps its last value.
                    switch (type)
                    {
                        case "int":
                            result[name] = int.Parse(inner, CultureInfo.InvariantCulture);
                            break;
                        case "float":
                            result[name] = float.Parse(inner, CultureInfo.InvariantCulture);
                            break;
                        case "string":
                            result[name] = Encoding.UTF8.GetString(Convert.FromBase64String(inner));
                            break;
                    }
                }
                catch (FormatException)
                {
                    // one unreadable entry never sinks the rest
                }
            }

            return result;
        }

        /// <summary>The Windows backend appends a "_h" + hash suffix to key names and
        /// a trailing zero to string values.</summary>
        private static readonly Regex HashSuffix = new Regex("_h[0-9]+$");

        private const int KeyRead = 0x00020019;
        private const int ErrorSuccess = 0;
        private const int ErrorNoMoreItems = 259;
        private const int RegBinary = 3;
        private const int RegDword = 4;
        private const int RegQword = 11;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyExW(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumValueW(IntPtr hKey, int index, StringBuilder name, ref int nameLength, IntPtr reserved,
                                                out int type, byte[] data, ref int dataLength);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        private static Dictionary<string, object> ReadWindowsPrefs(string subKey)
        {
            // Enumerates the values of the legacy key by index until ErrorNoMoreItems, with a cap
            // of 100000 indices, and maps each one back to a pref name and a boxed value.
            var result = new Dictionary<string, object>();
            // Opened for reading only; a failed open means there is no store to import.
            if (RegOpenKeyExW(new IntPtr(unchecked((int)0x80000001)), subKey, 0, KeyRead, out IntPtr hKey) != ErrorSuccess)
            {
                return result; // no such store: nothing ever saved there
            }

            try
            {
                // Buffers are reused for every call: names up to 16384 characters, data up to
                // 65536 bytes.
                var name = new StringBuilder(16384);
                var data = new byte[65536];
                for (int index = 0; index < 100000; index++)
                {
                    // Both lengths are in/out, so they are reset to the buffer sizes before each
                    // call, because the call overwrites them with the sizes it returned.
                    int nameLength = name.Capacity;
                    int dataLength = data.Length;
                    name.Length = 0;
                    int status = RegEnumValueW(hKey, index, name, ref nameLength, IntPtr.Zero, out int type, data, ref dataLength);
                    if (status == ErrorNoMoreItems)
                    {
                        break;
                    }

                    if (status != ErrorSuccess)
                    {
                        // An entry that fails, for example one larger than the buffers, is skipped
                        // and the walk goes on with the next index.
                        continue;
                    }

                    // Min guards against a reported length beyond what the builder holds; after
                    // the suffix is stripped, hp.sens_h12345 becomes hp.sens.
                    string real = HashSuffix.Replace(name.ToString(0, Math.Min(nameLength, name.Length)), string.Empty);
                    if (real.Length == 0)
                    {
                        continue;
                    }

                    if (type == RegBinary)
                    {
                        int end = dataLength;
                        // All trailing zero bytes are trimmed before decoding, e.g. the four bytes
                        // a, b, c, 0 leave end = 3 and the string abc.
                        while (end > 0 && data[end - 1] == 0)
                        {
                            end--;
                        }

                        result[real] = Encoding.UTF8.GetString(data, 0, end);
                    }
                    else if ((type == RegDword || type == RegQword) && dataLength == 4)
                    {
                        // A 4-byte value is read as an int pref.
                        result[real] = BitConverter.ToInt32(data, 0);
                    }
                    else if ((type == RegDword || type == RegQword) && dataLength == 8)
                    {
                        // An 8-byte value is read as a double and narrowed to float; other types
                        // and sizes are left out.
                        result[real] = (float)BitConverter.ToDouble(data, 0);
                    }
                }
            }
            finally
            {
                // The key is closed on every path, including exceptions.
                RegCloseKey(hKey);
            }

            return result;
        }

        /// <summary>
        /// Matches a whole argument exactly, ignoring case, so a form with an attached value does
        /// not count.
        /// </summary>
        private static bool HasArg(string name)
        {
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
