// Stand-in helper, not Unity API: the user's hands for the runner's input script. Every call queues a
// state event on the player's Keyboard or Mouse through InputSystem.QueueStateEvent, so it applies at the
// start of the next frame, as a real key or mouse would.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.StandIn
{
    public static class ScriptedInput
    {
        private static Keyboard _keyboard;
        private static Mouse _mouse;
        private static KeyboardState _keys;
        private static MouseState _mouseState;
        private static readonly List<Key> _tappedKeys = new List<Key>();
        private static int _tappedButtons;

        /// <summary>Key down on the next frame, up on the one after.</summary>
        public static void Press(Key key)
        {
            Hold(key);
            _tappedKeys.Add(key);
        }

        public static void Hold(Key key) => SetKey(key, true);

        public static void Release(Key key) => SetKey(key, false);

        /// <summary>Moves the mouse by delta pixels: the frame's delta and the position both follow.</summary>
        public static void MoveMouse(Vector2 delta)
        {
            Start();
            _mouseState.position += delta;
            QueueMouse(delta, Vector2.zero);
        }

        public static void SetMousePosition(Vector2 position)
        {
            Start();
            _mouseState.position = position;
            QueueMouse(Vector2.zero, Vector2.zero);
        }

        /// <summary>Button 0 is left, 1 right, 2 middle.</summary>
        public static void MouseButton(int button, bool down)
        {
            Start();
            int bit = Bit(button);
            _tappedButtons &= ~bit;
            _mouseState.buttons = (ushort)(down ? _mouseState.buttons | bit : _mouseState.buttons & ~bit);
            QueueMouse(Vector2.zero, Vector2.zero);
        }

        /// <summary>Button down on the next frame, up on the one after.</summary>
        public static void Click(int button)
        {
            MouseButton(button, true);
            _tappedButtons |= Bit(button);
        }

        /// <summary>Vertical scroll for one frame; positive is up (away from the user).</summary>
        public static void Scroll(float y)
        {
            Start();
            QueueMouse(Vector2.zero, new Vector2(0f, y));
        }

        /// <summary>After the frame's events applied: what Press and Click put down goes up for the next frame.</summary>
        internal static void AfterInputUpdate()
        {
            if (_tappedKeys.Count > 0)
            {
                foreach (var key in _tappedKeys) _keys.Set(key, false);
                _tappedKeys.Clear();
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(_keyboard, _keys);
            }
            if (_tappedButtons != 0)
            {
                _mouseState.buttons = (ushort)(_mouseState.buttons & ~_tappedButtons);
                _tappedButtons = 0;
                QueueMouse(Vector2.zero, Vector2.zero);
            }
        }

        private static void SetKey(Key key, bool down)
        {
            Start();
            _tappedKeys.RemoveAll(k => k == key);
            _keys.Set(key, down);
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(_keyboard, _keys);
        }

        private static void QueueMouse(Vector2 delta, Vector2 scroll)
        {
            var state = _mouseState;
            state.delta = delta;
            state.scroll = scroll;
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(_mouse, state);
        }

        private static int Bit(int button) =>
            button >= 0 && button <= 2 ? 1 << button : throw new ArgumentOutOfRangeException(nameof(button), "0 left, 1 right, 2 middle");

        /// <summary>The player's own devices: the first keyboard and mouse, whichever the game adds later.</summary>
        private static void Start()
        {
            if (_keyboard != null) return;
            foreach (var device in UnityEngine.InputSystem.InputSystem.Devices)
            {
                if (_keyboard == null && device is Keyboard k) _keyboard = k;
                if (_mouse == null && device is Mouse m) _mouse = m;
            }
            _mouseState.position = _mouse.State.position;
        }
    }
}
