/*
 * Moves the game window between monitors and switches it between windowed, borderless and
 * exclusive fullscreen. Refresh copies the engine's display layout into a shared list and builds a
 * matching list of labels. SelectDisplay and SelectMode write the choice to GameSettings, save it,
 * and hand the switch to a coroutine that runs on a hidden, persistent runner object. ApplyRoutine
 * shrinks and centers the window before moving it, then applies the fullscreen mode over several
 * frames, and holds IsBusy true the whole time so new requests are ignored. At startup the saved
 * monitor and mode are restored after a short delay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Core
{
    public static class DisplayService
    {
        const int WindowedWidth = 1600;
        const int WindowedHeight = 900;
        const float StartupDelay = 0.3f;

        /// <summary>
        /// Layout and Labels are cleared and filled together, so Labels[i] always describes
        /// Layout[i].
        /// </summary>
        static readonly List<DisplayInfo> Layout = new List<DisplayInfo>(8);
        static readonly List<string> Labels = new List<string>(8);
        static Runner _runner;

        /// <summary>
        /// Raised at the end of each ApplyRoutine, after IsBusy has been cleared.
        /// </summary>
        public static event System.Action Applied;
        /// <summary>
        /// True from the moment a switch is started until ApplyRoutine ends; SelectDisplay and
        /// SelectMode return early while it is set.
        /// </summary>
        public static bool IsBusy { get; private set; }

        public static bool Supported => string.IsNullOrEmpty(UnsupportedReason);

        /// <summary>
        /// An empty string means supported. The editor check runs first, so the editor reports its
        /// own message even in batch mode.
        /// </summary>
        public static string UnsupportedReason
        {
            get
            {
                if (Application.isEditor) return "Monitor selection is only available in builds.";
                if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                    return "Monitor selection is unavailable without a window.";
                if (Application.platform == RuntimePlatform.LinuxPlayer && HasArg("-force-wayland"))
                    return "Wayland does not let apps move windows. Run without -force-wayland (X11/XWayland).";
                return string.Empty;
            }
        }

        public static bool SupportsExclusive =>
            Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor;

        public static int Count => Layout.Count;

        /// <summary>
        /// Both lists are cleared before the support check, so on an unsupported setup Count is 0
        /// and every Label returns the unknown text.
        /// </summary>
        public static void Refresh()
        {
            Layout.Clear();
            Labels.Clear();
            if (!Supported) return;

            Screen.GetDisplayLayout(Layout);
            for (var i = 0; i < Layout.Count; i++)
            {
                var info = Layout[i];
                // Labels are 1-based: a display at index 1 with a blank name and a size of
                // 2560x1440 reads "2: Display 2 (2560x1440)".
                var name = string.IsNullOrWhiteSpace(info.name) ? $"Display {i + 1}" : info.name;
                Labels.Add($"{i + 1}: {name} ({info.width}x{info.height})");
            }
        }

        public static string Label(int index)
        {
            return index >= 0 && index < Labels.Count ? Labels[index] : "Unknown display";
        }

        /// <summary>
        /// Returns -1 when no layout has been read or when the window's display matches no entry
        /// (see IndexOf).
        /// </summary>
        public static int CurrentIndex =>
            Layout.Count == 0 ? -1 : IndexOf(Screen.mainWindowDisplayInfo);

        /// <summary>
        /// Invalid indices and calls made during a switch are ignored silently. The name is stored
        /// next to the index so ResolveSaved can find the monitor by name later; a null name is
        /// saved as empty, which makes startup fall back to the index.
        /// </summary>
        public static void SelectDisplay(int index)
        {
            if (!Supported || IsBusy || index < 0 || index >= Layout.Count) return;

            GameSettings.MonitorName = Layout[index].name ?? string.Empty;
            GameSettings.MonitorIndex = index;
            Start(Layout[index], GameSettings.WindowMode);
            SettingsStore.Save();
        }

        /// <summary>
        /// The mode is saved even when monitor selection is unsupported, so the choice persists and
        /// only the switch itself is skipped. The layout is read again so the current display is
        /// matched against fresh data.
        /// </summary>
        public static void SelectMode(WindowMode mode)
        {
            if (IsBusy) return;
            if (mode == WindowMode.Exclusive && !SupportsExclusive) mode = WindowMode.Fullscreen;

            GameSettings.WindowMode = mode;
            SettingsStore.Save();
            if (!Supported) return;

            Refresh();
            var index = CurrentIndex;
            if (index >= 0) Start(Layout[index], mode);
        }

        public static FullScreenMode ToEngineMode(WindowMode mode)
        {
            switch (mode)
            {
                case WindowMode.Exclusive: return FullScreenMode.ExclusiveFullScreen;
                case WindowMode.Windowed: return FullScreenMode.Windowed;
                default: return FullScreenMode.FullScreenWindow;
            }
        }

        /// <summary>
        /// Looks for an exact DisplayInfo match first. If there is none, it takes the first entry
        /// with the same work-area position and width, so an entry can still match when its other
        /// fields differ from the live info.
        /// </summary>
        static int IndexOf(DisplayInfo info)
        {
            for (var i = 0; i < Layout.Count; i++)
            {
                if (Layout[i].Equals(info)) return i;
            }
            for (var i = 0; i < Layout.Count; i++)
            {
                if (Layout[i].workArea.position == info.workArea.position &&
                    Layout[i].width == info.width) return i;
            }
            return -1;
        }

        /// <summary>
        /// With no saved name, returns the saved index if it is in range. Otherwise it picks a
        /// display by name and prefers the one at the saved index: with names A, B, A and saved
        /// index 2 it returns 2, and with saved index 1 it returns 0. Returns -1 when nothing
        /// matches.
        /// </summary>
        static int ResolveSaved()
        {
            var name = GameSettings.MonitorName;
            if (string.IsNullOrEmpty(name))
            {
                var index = GameSettings.MonitorIndex;
                return index >= 0 && index < Layout.Count ? index : -1;
            }

            var fallback = -1;
            for (var i = 0; i < Layout.Count; i++)
            {
                if (Layout[i].name != name) continue;
                if (i == GameSettings.MonitorIndex) return i;
                if (fallback < 0) fallback = i;
            }
            return fallback;
        }

        static void Start(DisplayInfo target, WindowMode mode)
        {
            // In test mode nothing moves and IsBusy stays false.
            if (RuntimeConfig.TestMode) return;

            EnsureRunner();
            // Set before the coroutine starts, so a second request in the same frame is rejected.
            IsBusy = true;
            _runner.StartCoroutine(ApplyRoutine(target, mode));
        }

        static IEnumerator ApplyRoutine(DisplayInfo target, WindowMode mode)
        {
            var onTarget = target.Equals(Screen.mainWindowDisplayInfo);
            var wasWindowed = Screen.fullScreenMode == FullScreenMode.Windowed;
            // The window goes through the windowed move when it is on another display, or whenever
            // windowed mode is requested; in the second case it is also recentered on its current
            // display.
            if (!onTarget || mode == WindowMode.Windowed)
            {
                int width = Screen.width, height = Screen.height;
                // The current size is kept only if the window is already windowed and fits on the
                // target.
                if (!wasWindowed || width > target.width || height > target.height)
                {
                    // The size is capped at 1600x900 and at 90% of the target: a 1920x1080 target
                    // gives 1600x900, and a 1366x768 target gives 1229x691.
                    width = Mathf.Min(WindowedWidth, target.width * 9 / 10);
                    height = Mathf.Min(WindowedHeight, target.height * 9 / 10);
                    Screen.SetResolution(width, height, FullScreenMode.Windowed);
                    // Waits two frames after the resize before the window is moved.
                    yield return null;
                    yield return null;
                }

                // Centers the window on the target: a 1600x900 window on a 1920x1080 display gives
                // an offset of (160, 90). The offset is clamped at zero if the window is larger
                // than the target.
                var offset = new Vector2Int(
                    Mathf.Max(0, (target.width - width) / 2),
                    Mathf.Max(0, (target.height - height) / 2));
                // The returned operation may be null; when it is not, the coroutine waits for it
                // before continuing.
                var move = Screen.MoveMainWindowTo(ref target, offset);
                if (move != null) yield return move;
                yield return null;
            }

            if (mode != WindowMode.Windowed)
            {
                // Fullscreen modes use the target's full resolution and refresh rate once the
                // window is on that display.
                Screen.SetResolution(target.width, target.height, ToEngineMode(mode),
                    target.refreshRate);
                yield return null;
                yield return null;
            }

            IsBusy = false;
            Applied?.Invoke();
        }

        /// <summary>
        /// Waits StartupDelay in real time, unaffected by time scale, before reading the layout.
        /// When no saved monitor resolves, the window's current display is used and counts as
        /// already on target, so only a mode mismatch triggers a switch.
        /// </summary>
        static IEnumerator StartupRoutine()
        {
            if (RuntimeConfig.TestMode) yield break;
            yield return new WaitForSecondsRealtime(StartupDelay);

            Refresh();
            if (Layout.Count == 0) yield break;

            var saved = ResolveSaved();
            var target = saved >= 0 ? Layout[saved] : Screen.mainWindowDisplayInfo;
            var onTarget = saved < 0 || target.Equals(Screen.mainWindowDisplayInfo);
            var mode = GameSettings.WindowMode;
            if (mode == WindowMode.Exclusive && !SupportsExclusive) mode = WindowMode.Fullscreen;
            var modeMatches = Screen.fullScreenMode == ToEngineMode(mode);
            if (onTarget && modeMatches) yield break;

            // ApplyRoutine runs inline here instead of through Start, so IsBusy is set by hand;
            // ApplyRoutine clears it when it finishes.
            IsBusy = true;
            yield return ApplyRoutine(target, mode);
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case.
        /// </summary>
        static bool HasArg(string arg)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], arg, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the coroutine host on first use; it is hidden, never saved, and survives scene
        /// loads.
        /// </summary>
        static void EnsureRunner()
        {
            if (_runner != null) return;
            var go = new GameObject("DisplayService") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so state left from an
        /// earlier play session in the same domain is cleared before ApplySavedAtStartup runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _runner = null;
            Applied = null;
            IsBusy = false;
            Layout.Clear();
            Labels.Clear();
        }

        /// <summary>
        /// Uses the default load type, which runs after the first scene has loaded, and starts the
        /// restore only when monitor selection is supported.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void ApplySavedAtStartup()
        {
            if (!Supported) return;
            EnsureRunner();
            _runner.StartCoroutine(StartupRoutine());
        }

        /// <summary>
        /// Empty component that exists only to host StartCoroutine.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
        }
    }
}
