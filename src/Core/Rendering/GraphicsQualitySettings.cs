/*
 * Keeps the chosen graphics tier in PlayerPrefs and switches Unity's Quality level whose name
 * matches the tier, then re-runs RuntimeConfig.Apply and raises Changed. LoadAndApply and Set both
 * end in Apply, the only method that changes Current apart from the reset hook.
 */
using System;
using UnityEngine;

namespace HeadPoper.Core.Rendering
{
    /// <summary>
    /// Persisted graphics tier (Settings → Graphics). Each tier selects the Quality
    /// level of the same name and re-applies the runtime configuration.
    /// </summary>
    public static class GraphicsQualitySettings
    {
        public const GraphicsQuality Default = GraphicsQuality.High;
        private const string PrefsKey = "hp.gfx.quality";

        public static GraphicsQuality Current { get; private set; } = GraphicsQuality.High;
        public static event Action<GraphicsQuality> Changed;

        /// <summary>Applies the persisted tier; an unset or unknown value falls back
        /// to Default.</summary>
        public static void LoadAndApply()
        {
            // A stored number that is not a defined tier, e.g. 99, fails IsDefined and falls back
            // to Default.
            int stored = PlayerPrefs.GetInt(PrefsKey, (int)Default);
            Apply(Enum.IsDefined(typeof(GraphicsQuality), stored) ? (GraphicsQuality)stored : Default);
        }

        public static void Set(GraphicsQuality quality)
        {
            // Persisted and flushed before applying, so the choice is stored even if a Changed
            // handler throws.
            PlayerPrefs.SetInt(PrefsKey, (int)quality);
            PlayerPrefs.Save();
            Apply(quality);
        }

        private static void Apply(GraphicsQuality quality)
        {
            Current = quality;
            int index = QualityLevelIndex(quality);

            // The switch is skipped when the level is already active; the true argument also
            // applies the expensive changes.
            if (index >= 0 && index != QualitySettings.GetQualityLevel())
            {
                QualitySettings.SetQualityLevel(index, true);
            }
            else if (index < 0)
            {
                Debug.LogWarning($"[HeadPoper] No Quality level named '{quality}'; run Tools/HeadPoper/Setup Render Pipeline.");
            }

            // Runs after the level switch, so RuntimeConfig's frame rate and vSync values take the
            // place of those carried by the new Quality level.
            RuntimeConfig.Apply();
            var changed = Changed;
            changed?.Invoke(quality);
        }

        public static int QualityLevelIndex(GraphicsQuality quality)
        {
            string name = quality.ToString();
            string[] names = QualitySettings.names;
            // Case-insensitive, and the first match wins; -1 when no level has the tier's name.
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        // Resets the statics on every domain load.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Current = Default;
            Changed = null;
        }
    }
}
