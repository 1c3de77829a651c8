using System;
using UnityEngine;

namespace HeadPoper.Net
{
    public static class NetClock
    {
        public const float SendRate = 30f;
        /// <summary>
        /// Render delay is the worst recent snapshot age plus this margin, clamped to
        /// MinDelay..MaxDelay.
        /// </summary>
        public const float InterpBuffer = 0.07f;   // extra delay beyond jitter
        public const float MinDelay = 0.08f;
        public const float MaxDelay = 0.6f;
        public const float MaxRewind = 1.0f;

        static double _offset;
        static bool _synced;
        static float _bestRtt = float.MaxValue;
        static float _bestRttAge;
        static float _maxAge;
        static float _maxAgeWindowStart;
        static float _windowMaxAge;
        static float _delay = 0.1f;

        public static bool Synced => _synced;
        public static double LocalNow => Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Until the first pong the offset is zero, so HostNow equals LocalNow.
        /// </summary>
        public static double HostNow => LocalNow + _offset;

        public static float Rtt { get; private set; }
        public static float SmoothedRtt { get; private set; }
        public static float RenderDelay => _delay;
        /// <summary>
        /// Rendering lags host time by the delay, so the snapshots on both sides of the render time
        /// have usually arrived.
        /// </summary>
        public static double RenderTime => HostNow - _delay;

        /// <summary>Server and listen host: local time IS host time.</summary>
        public static void BecomeHost()
        { Reset(); _synced = true; }

        public static void Reset()
        {
            _offset = 0; _synced = false; _bestRtt = float.MaxValue; _bestRttAge = 0f;
            Rtt = SmoothedRtt = 0f; _delay = 0.1f; _maxAge = _windowMaxAge = 0f;
            _maxAgeWindowStart = Time.unscaledTime;
        }

        public static void OnPong(double sentLocal, double hostTime)
        {
            var now = LocalNow;
            float r = (float)(now - sentLocal);
            // Negative round trips and ones over 5 s are discarded as unusable.
            if (r < 0f || r > 5f) return;
            Rtt = r;
            SmoothedRtt = SmoothedRtt <= 0f ? r : Mathf.Lerp(SmoothedRtt, r, 0.15f);
            // Assumes a symmetric path, with the host stamping halfway. Sent at 10.0, answered at
            // 10.2 with host 50.0 gives 50.1 - 10.2 = 39.9.
            var m = hostTime + r * 0.5 - now;
            _bestRttAge += 1f;
            // Take any sample comparable to our best, even when worse, and any sample once the best one has gone stale.
            bool acceptable = r <= _bestRtt * 1.2f || _bestRttAge > 20f;
            if (!_synced)
            {
                // First answer is taken as-is so the clock is usable at once; later samples refine it.
                _offset = m;
                _synced = true;
                _bestRtt = r;
                _bestRttAge = 0f;
            }
            else if (acceptable)
            {
                if (r < _bestRtt || _bestRttAge > 20f) { _bestRtt = r; _bestRttAge = 0f; }
                double err = m - _offset;
                // An error over 0.25 s is taken whole. A smaller error moves the offset 20% of the
                // way.
                _offset += Math.Abs(err) > 0.25 ? err : err * 0.2; // snap on real drift, smooth the rest
            }
        }

        /// <summary>How old (seen by us) a remote snapshot was when it arrived.</summary>
        public static void ObserveSnapshot(double sampleTime)
        {
            float age = (float)(HostNow - sampleTime);
            // Offset error can make a sample look younger than now, so the age is clamped at zero.
            if (age < 0) age = 0;
            if (age > _windowMaxAge) _windowMaxAge = age;
            if (age > _maxAge) _maxAge = age;
        }

        /// <summary>Call per rendered frame. Smooth the target so a late packet eats buffer instead of aiming the camera at the past.</summary>
        public static void Tick(float unscaledDelta)
        {
            float now = Time.unscaledTime;
            // Every 1.5 s the last window's peak replaces _maxAge. A spike therefore keeps the
            // delay raised for one to two windows.
            if (now - _maxAgeWindowStart > 1.5f) { _maxAge = _windowMaxAge; _windowMaxAge = 0f; _maxAgeWindowStart = now; }
            // A worst age of 0.05 s targets 0.12 s. With no samples the target is 0.07, raised to
            // 0.08.
            float target = Mathf.Clamp(_maxAge + InterpBuffer, MinDelay, MaxDelay);
            // Grow fast (protect against jitter), shrink slowly.
            float rate = target > _delay ? 0.6f : 0.05f;
            _delay = Mathf.MoveTowards(_delay, target, rate * unscaledDelta);
        }
    }
}
