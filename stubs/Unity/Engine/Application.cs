// Stand-in for Unity's Application and Debug, and the project settings they read
// (ProjectSettings.json beside src/, copied next to the program).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        private static string _persistentDataPath;

        public static string productName => ProjectSettings.Current.productName;
        public static string companyName => ProjectSettings.Current.companyName;
        public static string version => ProjectSettings.Current.version;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed to LinuxPlayer whatever system the program runs on, whereas Unity reports the
        /// platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>Where a Linux player keeps its data; the host may point it elsewhere (see run/).</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    _persistentDataPath = Path.Combine(config, "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            internal set => _persistentDataPath = value;
        }

        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);

        /// <summary>As a player build lays it out: &lt;folder of the program&gt;/&lt;Name&gt;_Data.</summary>
        public static string dataPath =>
            Path.Combine(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "Player") + "_Data");

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => Engine.RequestQuit(exitCode);

        /// <summary>
        /// Only logs the address here; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        private static readonly object _lock = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }

        private static void Write(LogType type, object message)
        {
            string text, stack = string.Empty;
            if (message is Exception e)
            {
                text = e.GetType().Name + ": " + e.Message;
                stack = e.StackTrace ?? string.Empty;
            }
            else
            {
                text = message?.ToString() ?? "Null";
            }
            lock (_lock)
            {
                string prefix = type == LogType.Log ? string.Empty : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
                Console.Out.WriteLine(prefix + text + (stack.Length > 0 ? "\n" + stack : string.Empty));
                Console.Out.Flush();
            }
            Application.RaiseLog(text, stack, type);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>What Unity's project settings would give: names, version, layers and quality levels.</summary>
    public sealed class ProjectSettings
    {
        public string productName { get; set; } = "Game";
        public string companyName { get; set; } = "DefaultCompany";
        public string version { get; set; } = "0.1";
        public List<string> layers { get; set; } = new List<string> { "Default" };
        public List<string> qualityLevels { get; set; } = new List<string> { "Default" };
        public int defaultQualityLevel { get; set; }

        private static ProjectSettings _current;

        public static ProjectSettings Current
        {
            get
            {
                if (_current != null) return _current;
                string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings.json");
                _current = File.Exists(path) ? JsonSerializer.Deserialize<ProjectSettings>(File.ReadAllText(path)) : new ProjectSettings();
                return _current;
            }
        }
    }
}
