/*
 * Holds player settings in static fields behind properties that clamp the value, ignore writes
 * that change nothing, and raise Changed. Changed is the single signal listeners watch for any
 * settings edit. The monitor choice is stored in plain properties that raise no notification, and
 * the volume setter also pushes its value to AudioListener. There are two reset paths:
 * ResetToDefaults for the player, and ResetStatics for play start.
 */
using System;
using UnityEngine;

namespace HeadPoper.Core
{
    public static class GameSettings
    {
        /// <summary>
        /// Degrees of turn per mouse count at sensitivity 1; DegreesPerCountScaled multiplies it by
        /// the current sensitivity.
        /// </summary>
        public const float DegreesPerCount = 0.022f;
        public const float DefaultSensitivity = 1f;
        public const float MinSensitivity = 0.01f;
        public const float MaxSensitivity = 20f;
        public const float DefaultVerticalFov = 70f;
        public const float MinVerticalFov = 40f;
        public const float MaxVerticalFov = 110f;
        public const float DefaultMasterVolume = 0.8f;
        public const int DefaultMouseDpi = 800;
        public const int MinMouseDpi = 100;
        public const int MaxMouseDpi = 32000;

        static float _sensitivity = DefaultSensitivity;
        static float _verticalFov = DefaultVerticalFov;
        static float _masterVolume = DefaultMasterVolume;
        static int _mouseDpi = DefaultMouseDpi;
        static WindowMode _windowMode = WindowMode.Fullscreen;
        /// <summary>
        /// Saved monitor name and index, which DisplayService reads at startup. Empty and -1 mean
        /// no saved monitor, and writing them raises no Changed.
        /// </summary>
        public static string MonitorName { get; set; } = string.Empty;
        public static int MonitorIndex { get; set; } = -1;
        static bool _sprintToggle;
        static bool _fpsShow;
        static FpsPosition _fpsPosition = FpsPosition.TopRight;
        static FpsDetail _fpsDetail = FpsDetail.FpsOnly;

        public static WindowMode WindowMode
        {
            get => _windowMode;
            // Compares before assigning, so writing the current value raises nothing; the other
            // setters follow the same rule.
            set
            {
                if (value == _windowMode) return;
                _windowMode = value;
                Changed?.Invoke();
            }
        }

        public static bool SprintToggle
        {
            get => _sprintToggle;
            set
            {
                if (value == _sprintToggle) return;
                _sprintToggle = value;
                Changed?.Invoke();
            }
        }

        public static bool ShowFps
        {
            get => _fpsShow;
            set
            {
                if (value == _fpsShow) return;
                _fpsShow = value;
                Changed?.Invoke();
            }
        }

        public static FpsPosition FpsPosition
        {
            get => _fpsPosition;
            set
            {
                if (value == _fpsPosition) return;
                _fpsPosition = value;
                Changed?.Invoke();
            }
        }

        public static FpsDetail FpsDetail
        {
            get => _fpsDetail;
            set
            {
                if (value == _fpsDetail) return;
                _fpsDetail = value;
                Changed?.Invoke();
            }
        }

        public static float MasterVolume
        {
            get => _masterVolume;
            set
            {
                // The value is clamped to 0..1 first. Approximately then ignores writes that round
                // to the current value, so the listener volume and Changed are touched only on a
                // real change.
                var clamped = Mathf.Clamp01(value);
                if (Mathf.Approximately(clamped, _masterVolume)) return;
                _masterVolume = clamped;
                AudioListener.volume = RuntimeConfig.ListenerVolume(clamped);
                Changed?.Invoke();
            }
        }

        public static int MouseDpi
        {
            get => _mouseDpi;
            set
            {
                // Out-of-range DPI is clamped, so 50 becomes 100.
                var clamped = Mathf.Clamp(value, MinMouseDpi, MaxMouseDpi);
                if (clamped == _mouseDpi) return;
                _mouseDpi = clamped;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// cm/360 is the hand-travel standard for cross-player sensitivity comparison.
        /// Relates the look gain to the physical mouse.
        /// </summary>
        public static float CmPer360(float sensitivity, int dpi)
        {
            // Worked example at sensitivity 1 and 800 DPI: 360 / 0.022 is about 16364 counts,
            // divided by 800 is about 20.45 inches, times 2.54 is about 51.95 cm. A zero
            // sensitivity or DPI is floored, which avoids division by zero.
            return (360f / (Mathf.Max(0.0001f, sensitivity) * DegreesPerCount))
                   / Mathf.Max(1, dpi) * 2.54f;
        }

        /// <summary>
        /// Raises Changed without altering anything, for state that these setters do not cover.
        /// </summary>
        public static void NotifyChanged()
        {
            Changed?.Invoke();
        }

        public static event Action Changed;

        public static float Sensitivity
        {
            get => _sensitivity;
            set
            {
                float clamped = Mathf.Clamp(value, MinSensitivity, MaxSensitivity);
                if (Mathf.Approximately(clamped, _sensitivity)) return;
                _sensitivity = clamped;
                Changed?.Invoke();
            }
        }

        public static float VerticalFieldOfView
        {
            get => _verticalFov;
            set
            {
                float clamped = Mathf.Clamp(value, MinVerticalFov, MaxVerticalFov);
                if (Mathf.Approximately(clamped, _verticalFov)) return;
                _verticalFov = clamped;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Sensitivity 2 gives 0.044 degrees per count.
        /// </summary>
        public static float DegreesPerCountScaled => _sensitivity * DegreesPerCount;

        public static CrosshairConfig Crosshair { get; } = new CrosshairConfig();

        /// <summary>
        /// Writes the fields directly and raises Changed once at the end. WindowMode, MonitorName
        /// and MonitorIndex are left as they are.
        /// </summary>
        public static void ResetToDefaults()
        {
            _sensitivity = DefaultSensitivity;
            _verticalFov = DefaultVerticalFov;
            _masterVolume = DefaultMasterVolume;
            _mouseDpi = DefaultMouseDpi;
            _sprintToggle = false;
            _fpsShow = false;
            _fpsPosition = FpsPosition.TopRight;
            _fpsDetail = FpsDetail.FpsOnly;
            AudioListener.volume = RuntimeConfig.ListenerVolume(_masterVolume);
            Crosshair.ResetToDefaults();
            Changed?.Invoke();
        }

        /// <summary>
        /// Changed is cleared first, so restoring the defaults here notifies nobody. Unlike
        /// ResetToDefaults, this also resets the window mode and monitor, and it does not set
        /// AudioListener.volume.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Changed = null;
            _sensitivity = DefaultSensitivity;
            _verticalFov = DefaultVerticalFov;
            _masterVolume = DefaultMasterVolume;
            _mouseDpi = DefaultMouseDpi;
            _sprintToggle = false;
            _fpsShow = false;
            _fpsPosition = FpsPosition.TopRight;
            _fpsDetail = FpsDetail.FpsOnly;
            _windowMode = HeadPoper.Core.WindowMode.Fullscreen;
            MonitorName = string.Empty;
            MonitorIndex = -1;
            Crosshair.ResetToDefaults();
        }
    }
}
