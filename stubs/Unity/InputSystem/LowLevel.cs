// Stand-in for Unity's Input System state structs (UnityEngine.InputSystem.LowLevel): a whole device state
// as a state event carries it; default(...) is every key and button up.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    public struct KeyboardState
    {
        private ulong _low, _high;

        public KeyboardState(params Key[] pressedKeys)
        {
            _low = _high = 0;
            if (pressedKeys == null) return;
            foreach (var key in pressedKeys) Set(key, true);
        }

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            if (bit <= 0 || bit >= 128) throw new ArgumentOutOfRangeException(nameof(key));
            ulong mask = 1UL << (bit & 63);
            if (bit < 64) _low = state ? _low | mask : _low & ~mask;
            else _high = state ? _high | mask : _high & ~mask;
        }

        internal bool IsSet(Key key)
        {
            int bit = (int)key;
            if (bit <= 0 || bit >= 128) return false;
            return ((bit < 64 ? _low : _high) & (1UL << (bit & 63))) != 0;
        }
    }

    /// <summary>Buttons: bit 0 left, 1 right, 2 middle. Delta and scroll add up over the events of a frame.</summary>
    public struct MouseState
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
    }
}
