/*
 * Reads every game setting from hp.-prefixed PlayerPrefs into GameSettings at startup, and writes
 * them all back on Save. Load runs before the first scene and calls the legacy migration first, so
 * imported values are the ones read. It clamps enums and crosshair sizes into range, then sets the
 * listener volume and notifies listeners.
 */
using UnityEngine;

namespace HeadPoper.Core
{
    /// <summary>Persists GameSettings through Unity PlayerPrefs without changing gameplay state.</summary>
    public static class SettingsStore
    {
        private const string Prefix = "hp.";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Load()
        {
            // If the migration's own hook already ran, this returns at once; otherwise the
            // migration runs now, before any key below is read.
            LegacyDataMigration.EnsureRun();
            GameSettings.Sensitivity = PlayerPrefs.GetFloat(Prefix + "sens", GameSettings.DefaultSensitivity);
            GameSettings.VerticalFieldOfView = PlayerPrefs.GetFloat(Prefix + "fov", GameSettings.DefaultVerticalFov);
            GameSettings.MasterVolume = PlayerPrefs.GetFloat(Prefix + "vol", GameSettings.DefaultMasterVolume);
            GameSettings.MouseDpi = PlayerPrefs.GetInt(Prefix + "dpi", GameSettings.DefaultMouseDpi);
            GameSettings.SprintToggle = PlayerPrefs.GetInt(Prefix + "sprint.toggle", 0) != 0;
            GameSettings.ShowFps = PlayerPrefs.GetInt(Prefix + "fps.show", 0) != 0;
            // Enums are clamped rather than checked, e.g. a stored fps.pos of 7 becomes 4 and -3
            // becomes 0; the position defaults to 1.
            GameSettings.FpsPosition = (FpsPosition)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "fps.pos", 1), 0, 4);
            GameSettings.FpsDetail = (FpsDetail)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "fps.detail", 0), 0, 1);
            GameSettings.MonitorName = PlayerPrefs.GetString(Prefix + "mon.name", string.Empty);
            // -1 when no monitor index was ever saved.
            GameSettings.MonitorIndex = PlayerPrefs.GetInt(Prefix + "mon.index", -1);
            GameSettings.WindowMode = (WindowMode)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "winmode", 0),
                                                              0, 2);
            // Crosshair settings, falling back to the defaults.
            CrosshairConfig crosshair = GameSettings.Crosshair;
            // A fresh instance used only as the source of default values.
            var defaults = new CrosshairConfig();
            crosshair.Style = (CrosshairStyle)Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "xh.style",
                (int)defaults.Style), 0, 2);
            // Floats are clamped to the config's Min and Max constants; the outline thickness has
            // a floor of 0.
            crosshair.Size = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "xh.size", defaults.Size), CrosshairConfig.MinSize, CrosshairConfig.MaxSize);
            crosshair.Thickness = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "xh.thick", defaults.Thickness), CrosshairConfig.MinThickness, CrosshairConfig.MaxThickness);
            crosshair.Gap = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "xh.gap", defaults.Gap), CrosshairConfig.MinGap, CrosshairConfig.MaxGap);
            crosshair.Outline = PlayerPrefs.GetInt(Prefix + "xh.outline", defaults.Outline ? 1 : 0) != 0;
            crosshair.OutlineThickness = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "xh.outlineT",
                defaults.OutlineThickness), 0f, CrosshairConfig.MaxOutline);
            crosshair.Dynamic = PlayerPrefs.GetInt(Prefix + "xh.dynamic", defaults.Dynamic ? 1 : 0) != 0;
            // Stored without the leading '#', as Save writes it; an empty or unparsable value
            // leaves the current color in place.
            string hex = PlayerPrefs.GetString(Prefix + "xh.color", string.Empty);
            if (hex.Length > 0 && ColorUtility.TryParseHtmlString("#" + hex, out Color tint))
            {
                crosshair.Color = tint;
            }

            // In test mode this is 0 whatever volume is stored.
            AudioListener.volume = RuntimeConfig.ListenerVolume(GameSettings.MasterVolume);
            // Raised once, after every field is set.
            GameSettings.NotifyChanged();
        }

        public static void Save()
        {
            // Writes every key Load reads, then flushes once with PlayerPrefs.Save.
            PlayerPrefs.SetFloat(Prefix + "sens", GameSettings.Sensitivity);
            PlayerPrefs.SetFloat(Prefix + "fov", GameSettings.VerticalFieldOfView);
            PlayerPrefs.SetFloat(Prefix + "vol", GameSettings.MasterVolume);
            PlayerPrefs.SetInt(Prefix + "dpi", GameSettings.MouseDpi);
            PlayerPrefs.SetInt(Prefix + "sprint.toggle", GameSettings.SprintToggle ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "fps.show", GameSettings.ShowFps ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "fps.pos", (int)GameSettings.FpsPosition);
            PlayerPrefs.SetInt(Prefix + "fps.detail", (int)GameSettings.FpsDetail);
            PlayerPrefs.SetString(Prefix + "mon.name", GameSettings.MonitorName);
            PlayerPrefs.SetInt(Prefix + "mon.index", GameSettings.MonitorIndex);
            PlayerPrefs.SetInt(Prefix + "winmode", (int)GameSettings.WindowMode);
            CrosshairConfig crosshair = GameSettings.Crosshair;
            PlayerPrefs.SetInt(Prefix + "xh.style", (int)crosshair.Style);
            PlayerPrefs.SetFloat(Prefix + "xh.size", crosshair.Size);
            PlayerPrefs.SetFloat(Prefix + "xh.thick", crosshair.Thickness);
            PlayerPrefs.SetFloat(Prefix + "xh.gap", crosshair.Gap);
            PlayerPrefs.SetInt(Prefix + "xh.outline", crosshair.Outline ? 1 : 0);
            PlayerPrefs.SetFloat(Prefix + "xh.outlineT", crosshair.OutlineThickness);
            PlayerPrefs.SetInt(Prefix + "xh.dynamic", crosshair.Dynamic ? 1 : 0);
            // Eight hex digits RRGGBBAA with no '#', e.g. opaque red is FF0000FF.
            PlayerPrefs.SetString(Prefix + "xh.color", ColorUtility.ToHtmlStringRGBA(crosshair.Color));
            PlayerPrefs.Save();
        }
    }
}
