// Stand-in for Unity's Time. Frames follow the clock, or step by captureDeltaTime as fast as they
// can; while stepping, realtimeSinceStartup follows the stepped (unscaled) time, so a 60 s run takes
// little real time.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _lastReal, _unscaled, _scaled;

        public static float timeScale { get; set; } = 1f;
        public static float captureDeltaTime { get; set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static float time => (float)_scaled;
        public static double timeAsDouble => _scaled;
        public static float unscaledTime => (float)_unscaled;
        /// <summary>
        /// Never resets here, unlike Unity, where it restarts when a scene loads; fixedTime below
        /// likewise follows time instead of advancing in fixedDeltaTime steps.
        /// </summary>
        public static float timeSinceLevelLoad => (float)_scaled;
        public static float fixedTime => (float)_scaled;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => captureDeltaTime > 0f ? _unscaled : _clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            double now = _clock.Elapsed.TotalSeconds;
            double real = now - _lastReal;
            _lastReal = now;
            if (frameCount == 0) real = 0;
            unscaledDeltaTime = captureDeltaTime > 0f ? captureDeltaTime : (float)real;
            deltaTime = Mathf.Min(unscaledDeltaTime, maximumDeltaTime) * timeScale;
            smoothDeltaTime = frameCount == 0 ? deltaTime : Mathf.Lerp(smoothDeltaTime, deltaTime, 0.2f);
            _unscaled += unscaledDeltaTime;
            _scaled += deltaTime;
            frameCount++;
        }
    }
}
