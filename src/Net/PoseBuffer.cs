using System;
using UnityEngine;

namespace HeadPoper.Net {
    /// <summary>
    /// Ring buffer of authoritative poses for one body, sampled at any time
    /// with interpolation between neighbors and short extrapolation past the
    /// newest sample.
    /// </summary>
    public sealed class PoseBuffer {
        public const int Capacity = 64;
        private readonly PlayerSnapshot[] _items = new PlayerSnapshot[Capacity];
        private int _start, _count;

        public int Count => _count;
        public bool IsEmpty => _count == 0;
        /// <summary>
        /// Precondition: not empty. With _count 0 and _start 0 the index is -1.
        /// </summary>
        public PlayerSnapshot Latest => _items[(_start + _count - 1) % Capacity];
        public PlayerSnapshot Oldest => _items[_start];

        private PlayerSnapshot At(int i) => _items[(_start + i) % Capacity];

        public void Clear() { _start = 0; _count = 0; }

        /// <summary>Appends a pose; out-of-order/duplicate times and stale
        /// pre-respawn lives (liveness wraps) are rejected. A life-boundary
        /// snapshot resets the window. Returns false when rejected.</summary>
        public bool Add(in PlayerSnapshot s) {
            if (_count > 0) {
                var last = Latest;
                // Liveness wraps: judge "newer" by signed distance so the
                // 65535 → 0 rollover keeps accepting (and resets history).
                if (s.Life != last.Life) {
                    // Signed 16-bit distance: Life 0 after 65535 gives (short)1, which is newer.
                    // 65535 after 0 gives -1, which is rejected. A life more than 32767 ahead
                    // reads as older.
                    if (!IsNewerLife(s.Life, last.Life)) return false;   // late pre-respawn packet
                    // Dropping the old life's history keeps Sample from ever blending across a
                    // respawn.
                    Clear();
                }
                else if (s.Time <= last.Time) return false;
            }
            // When full, the oldest slot is overwritten, so the buffer always holds the newest 64
            // poses.
            if (_count == Capacity) { _start = (_start + 1) % Capacity; _count--; }
            _items[(_start + _count) % Capacity] = s;
            _count++;
            return true;
        }

        /// <summary>Signed "a is newer than b" for the wrapping 16-bit
        /// liveness counter.</summary>
        public static bool IsNewerLife(ushort a, ushort b) => unchecked((short)(a - b)) > 0;

        /// <summary>Pose at `time`: clamped at the oldest sample, interpolated
        /// between neighbors, and linearly extrapolated beyond the newest
        /// sample by at most `maxExtrapolation`. False when empty.</summary>
        public bool Sample(double time, out PlayerSnapshot pose, float maxExtrapolation = 0.1f) {
            pose = default;
            if (_count == 0) return false;

            var oldest = At(0);
            // A single sample is returned for any time. Times at or before the oldest clamp to it.
            if (time <= oldest.Time || _count == 1) { pose = time <= oldest.Time ? oldest : Latest; if (_count == 1) pose = oldest; return true; }

            var latest = Latest;
            if (time >= latest.Time) {           // no sample yet → predict past the end
                var prev = At(_count - 2);
                double span = latest.Time - prev.Time;
                double over = Math.Min(time - latest.Time, maxExtrapolation);
                // Example: prev at 1.00, latest at 1.10, time 1.15 gives over 0.05, span 0.10 and
                // t 1.5. over is capped at maxExtrapolation. With a span of 1e-4 or less the pose
                // holds at latest.
                pose = span > 1e-4 && over > 0 ? PlayerSnapshot.Lerp(prev, latest, (float)(1.0 + over / span)) : latest;
                // Stamped with the requested time even when the pose is held, not predicted.
                pose.Time = time;
                return true;
            }

            // Binary search for the last sample at or before `time`.
            int lo = 0, hi = _count - 1;
            // Invariant: At(lo).Time <= time < At(hi).Time. The checks above guarantee that for lo
            // 0 and hi _count-1.
            while (hi - lo > 1) {
                int m = (lo + hi) >> 1;
                if (At(m).Time <= time) lo = m; else hi = m;
            }
            var a = At(lo); var b = At(hi);
            double d = b.Time - a.Time;
            // Add keeps times strictly increasing, but a gap of 1e-6 or less snaps to b rather
            // than dividing by it.
            float t = d > 1e-6 ? (float)((time - a.Time) / d) : 1f;
            pose = PlayerSnapshot.Lerp(a, b, t);
            return true;
        }
    }
}
