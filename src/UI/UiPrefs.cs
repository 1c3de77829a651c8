using UnityEngine;
using HeadPoper.Core.Rendering;

namespace HeadPoper.UI
{
    /// <summary>
    /// Player-chosen UI knobs: volumes, display options and the last launcher selection, persisted in
    /// PlayerPrefs under the <c>hp.ui.</c> prefix.
    /// </summary>
    public static class UiPrefs
    {
        const string Prefix = "hp.ui.";

        /// <summary>Accepted FPS caps; the first entry (0) means no cap.</summary>
        public static readonly int[] FpsCaps = { 0, 60, 120, 144, 165, 240, 360 };

        // --- persisted state ---
        static float _sfx = 1f;
        static float _ui  = 0.8f;
        static bool _vsync;
        static int _fpsCap;
        static bool _showStats = true;
        static bool _loaded;

        // --- accessors: write-through, so a slider needs no explicit save step ---

        /// <summary>Raised after any value changes.</summary>
        public static event System.Action Changed;

        /// <summary>0..1 scale applied on top of <see cref="HeadPoper.Core.GameSettings.MasterVolume"/>, so the two
        /// sliders are independent: lowering SFX does not stomp the master and vice versa.</summary>
        public static float SfxVolume
        {
            get => _sfx;
            // The value is clamped before comparing, so 1.5 is stored as 1.
            set => SetField(ref _sfx, Mathf.Clamp01(value), ApplyAudio);
        }

        /// <summary>0..1 volume for UI sounds.</summary>
        public static float UiVolume
        {
            get => _ui;
            // No apply step; UI volume is only read through UiVolumeScaled.
            set => SetField(ref _ui, Mathf.Clamp01(value), null);
        }

        /// <summary>Master volume scaled by <see cref="UiVolume"/>: the level a UI cue is played at.</summary>
        public static float UiVolumeScaled => HeadPoper.Core.GameSettings.MasterVolume * _ui;

        public static bool VSync
        {
            get => _vsync;
            set
            {
                if (_vsync == value) return;
                _vsync = value;
                ApplyVideo();
                Changed?.Invoke();
            }
        }

        public static int FpsCap
        {
            get => _fpsCap;
            set
            {
                // Negative values become 0, meaning uncapped. Any non-negative value is accepted,
                // not only those listed in FpsCaps.
                int cap = Mathf.Max(0, value);
                if (_fpsCap == cap) return;
                _fpsCap = cap;
                ApplyVideo();
                Changed?.Invoke();
            }
        }

        public static bool ShowStatsPanel
        {
            get => _showStats;
            set
            {
                if (_showStats == value) return;
                _showStats = value;
                Changed?.Invoke();
            }
        }

        // --- launcher memory: the last selection rides along in the same store, so old saves load as "no selection"

        public static string LastModeId { get; set; }
        /// <summary>
        /// Setting these raises no Changed event, and they reach PlayerPrefs only on Save.
        /// </summary>
        public static string LastArenaId { get; set; }

        public static void Load()
        {
            // Subscribes only once, so Load can run again to re-read prefs without doubling the
            // handlers.
            if (!_loaded)
            {
                _loaded = true;
                // Master volume is owned by GameSettings: follow it rather than restating it here
                HeadPoper.Core.GameSettings.Changed += ApplyAudio;
                GraphicsQualitySettings.Changed += OnQualityChanged;
            }

            // Keys and defaults must match Save and the field initializers. The clamps guard
            // against out-of-range stored values.
            _sfx       = Mathf.Clamp01(PlayerPrefs.GetFloat("hp.ui.sfx", 1f));
            _ui        = Mathf.Clamp01(PlayerPrefs.GetFloat("hp.ui.vol", 0.8f));
            _vsync     = PlayerPrefs.GetInt("hp.ui.vsync", 0) != 0;
            _fpsCap    = Mathf.Max(0, PlayerPrefs.GetInt("hp.ui.fps", 0));
            _showStats = PlayerPrefs.GetInt("hp.ui.stats", 1) != 0;
            // Save writes null as an empty string, which reads back here as null.
            LastModeId  = NullIfEmpty(PlayerPrefs.GetString("hp.ui.mode", string.Empty));
            LastArenaId = NullIfEmpty(PlayerPrefs.GetString("hp.ui.arena", string.Empty));

            // Load applies the values but raises no Changed event.
            ApplyAudio();
            ApplyVideo();
        }

        /// <summary>
        /// Setters change only memory; nothing reaches PlayerPrefs until this runs.
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.SetFloat("hp.ui.sfx", _sfx);
            PlayerPrefs.SetFloat("hp.ui.vol", _ui);
            PlayerPrefs.SetInt("hp.ui.vsync", _vsync ? 1 : 0);
            PlayerPrefs.SetInt("hp.ui.fps", _fpsCap);
            PlayerPrefs.SetInt("hp.ui.stats", _showStats ? 1 : 0);
            PlayerPrefs.SetString("hp.ui.mode", LastModeId ?? string.Empty);
            PlayerPrefs.SetString("hp.ui.arena", LastArenaId ?? string.Empty);
            PlayerPrefs.Save();
        }

        /// <summary>Back to the factory values for volumes and display options.</summary>
        public static void ResetToDefaults()
        {
            // Leaves LastModeId and LastArenaId untouched and saves nothing.
            _sfx = 1f;
            _ui = 0.8f;
            _vsync = false;
            _fpsCap = 0;
            _showStats = true;
            ApplyAudio();
            ApplyVideo();
            Changed?.Invoke();
        }

        // --- plumbing ---

        static void SetField(ref float field, float value, System.Action apply)
        {
            // Values that differ only by float noise raise no Changed event.
            if (Mathf.Approximately(field, value)) return;
            field = value;
            apply?.Invoke();
            Changed?.Invoke();
        }

        static void ApplyAudio()
        {
            // Master 0.5 and SFX 0.8 pass 0.4 to ListenerVolume.
            AudioListener.volume = HeadPoper.Core.RuntimeConfig.ListenerVolume(HeadPoper.Core.GameSettings.MasterVolume * _sfx);
        }

        static void OnQualityChanged(GraphicsQuality _) => ApplyVideo();

        static void ApplyVideo()
        {
            // Test mode keeps its own frame policy: vSync off and 120 fps.
            bool test = HeadPoper.Core.RuntimeConfig.TestMode;

            // vSync wins over an explicit cap: Unity ignores targetFrameRate while vSync is on.
            QualitySettings.vSyncCount = !_vsync || test ? 0 : 1;
            // Test mode gives 120. vSync on or cap 0 gives -1, the platform default; a cap of 144
            // gives 144.
            Application.targetFrameRate =
                test ? 120 : _vsync || _fpsCap <= 0 ? -1 : _fpsCap;
        }

        static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        // Statics survive entering play mode when domain reload is disabled, so reset them here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Drops subscribers left from the previous play session, and lets the next Load
            // subscribe again.
            Changed = null;
            _loaded = false;
            _sfx = 1f;
            _ui = 0.8f;
            _vsync = false;
            _fpsCap = 0;
            _showStats = true;
            LastModeId = null;
            LastArenaId = null;
        }
    }
}
