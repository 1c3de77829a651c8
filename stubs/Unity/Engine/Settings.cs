// Stand-in for Unity's player settings and services: LayerMask and QualitySettings (from the project
// settings), Screen (one display, a window of 1920x1080), Cursor, SystemInfo (a graphics device, as a
// player with a window has), Resources (no assets: Load finds nothing), ScriptableObject, GUIUtility
// and the low-level PlayerLoop that scripts may add systems to.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        public static int NameToLayer(string layerName)
        {
            var layers = ProjectSettings.Current.layers;
            for (int i = 0; i < layers.Count; i++)
            {
                if (!string.IsNullOrEmpty(layers[i]) && layers[i] == layerName) return i;
            }
            return -1;
        }

        public static string LayerToName(int layer)
        {
            var layers = ProjectSettings.Current.layers;
            return layer >= 0 && layer < layers.Count ? layers[layer] : string.Empty;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        private static int _level = -1;

        public static string[] names => ProjectSettings.Current.qualityLevels.ToArray();
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// Fixed at Linear in this stub, unlike Unity, which reports the color space chosen in the
        /// project's player settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int GetQualityLevel() => _level < 0 ? ProjectSettings.Current.defaultQualityLevel : _level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < ProjectSettings.Current.qualityLevels.Count) _level = index;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public string name;
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;

        public bool Equals(DisplayInfo other) => name == other.name && width == other.width && height == other.height && workArea.Equals(other.workArea);
    }

    public struct RectInt : IEquatable<RectInt>
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2Int position => new Vector2Int(x, y);
        public bool Equals(RectInt o) => x == o.x && y == o.y && width == o.width && height == o.height;
    }

    public static class Screen
    {
        private static readonly DisplayInfo _display = new DisplayInfo
        {
            name = "Display 1",
            width = 1920,
            height = 1080,
            refreshRate = new RefreshRate { numerator = 60, denominator = 1 },
            workArea = new RectInt(0, 0, 1920, 1080),
        };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static DisplayInfo mainWindowDisplayInfo => _display;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // Takes effect at once here, whereas Unity applies a new resolution at the end of the
            // current frame.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        /// <summary>
        /// The preferred refresh rate is dropped in this stub, unlike Unity, which requests it.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) =>
            SetResolution(width, height, fullscreenMode);

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(_display);
        }

        /// <summary>
        /// Moves nothing here and returns an operation already done, unlike Unity, which moves the
        /// main window to that display.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position) => new DoneOperation();

        private sealed class DoneOperation : AsyncOperation
        {
            public DoneOperation() { Complete(); }
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Vulkan in this stub, unlike Unity, which reports the graphics API the player
        /// actually runs on.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here; Unity also runs its Awake and OnEnable messages.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept in memory in this stub, unlike Unity, which reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct EarlyUpdate { }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public PlayerLoopSystem.UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
    }

    /// <summary>The loop's phases that scripts add systems to; Engine runs each phase's systems in its place.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Holds only two phases here, unlike Unity's default loop, which has many more.
        /// </summary>
        private static PlayerLoopSystem _loop = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.EarlyUpdate) },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PostLateUpdate) },
            },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => _loop;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => _loop = loop;

        internal static void Run(Type phase)
        {
            foreach (var system in _loop.subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                if (system.type != phase || system.subSystemList == null) continue;
                // Runs just the delegates one level under the phase, unlike Unity, which also runs
                // systems nested deeper.
                foreach (var sub in system.subSystemList) sub.updateDelegate?.Invoke();
            }
        }
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
