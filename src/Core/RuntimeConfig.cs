using UnityEngine;

namespace HeadPoper.Core
{
    public static class RuntimeConfig
    {
        /// <summary>
        /// -1 leaves the frame rate to the platform default. Together with a vSyncCount of 0,
        /// frames are not held for vertical sync.
        /// </summary>
        public const int TargetFrameRate = -1;
        public const int DefaultVSyncCount = 0;
        private static bool? _testMode;

        public static bool TestMode
        {
            get
            {
                // The command line is fixed for the process, so the first answer is cached.
                if (_testMode.HasValue)
                {
                    return _testMode.Value;
                }

                bool test = DetectTestMode();
                _testMode = test;
                return test;
            }
        }

        private static bool DetectTestMode()
        {
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                // "-hp-test" must match exactly. The other switches match by prefix, so any suffix
                // on them still counts.
                if (arg == "-hp-test" || arg.StartsWith("-hp-capture") || arg.StartsWith("-hp-mp-") || arg.StartsWith("-hp-relaytest"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Listener volume for the current run mode: under test it is
        /// forced to 0; only a player launch honors the given value.</summary>
        public static float ListenerVolume(float masterVolume) => TestMode ? 0f : masterVolume;

        public static void Apply()
        {
            // Test runs are muted; player launches keep the stored volume.
            AudioListener.volume = ListenerVolume(AudioListener.volume);
            // Test runs play in a small window instead of covering the display.
            if (TestMode && !Application.isBatchMode && Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                Screen.SetResolution(960, 540, FullScreenMode.Windowed);
            }

            // Keeps the game updating while the window is unfocused.
            Application.runInBackground = true;
            Application.targetFrameRate = TargetFrameRate;
            QualitySettings.vSyncCount = DefaultVSyncCount;
        }
    }
}
