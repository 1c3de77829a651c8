// Stand-in for Unity's Input System devices (UnityEngine.InputSystem): real, a Keyboard and a Mouse whose
// state is what the state events queued before the frame left it. The device that last got an event
// (or was last added) is the current one.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> _buttons = new List<ButtonControl>();

        internal InputDevice(string name) : base(name) { }

        internal abstract bool Accepts(object state);

        internal abstract void Write(object state);

        internal abstract void MakeCurrent();

        /// <summary>Start of an input update: what only lasts a frame (deltas) goes back to zero.</summary>
        internal virtual void BeginUpdate() { }

        internal override float Magnitude => 0f;

        internal void Apply(object state)
        {
            var before = new bool[_buttons.Count];
            for (int i = 0; i < before.Length; i++) before[i] = _buttons[i].isPressed;
            Write(state);
            for (int i = 0; i < before.Length; i++) _buttons[i].Track(before[i]);
            MakeCurrent();
        }

        internal T Button<T>(T button) where T : ButtonControl
        {
            _buttons.Add(button);
            return Add(button);
        }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard _current;
        /// <summary>Control names by Unity's path names, aliases included ("1" for Digit1, "leftWindows" for leftMeta).</summary>
        private static readonly Dictionary<string, Key> _names = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);
        private readonly KeyControl[] _keys = new KeyControl[128];
        private KeyboardState _state;

        static Keyboard()
        {
            // Declaration order, so a key's own name comes before its aliases.
            foreach (var f in typeof(Key).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var key = (Key)f.GetValue(null);
                if (key == Key.None) continue;
                var name = f.Name.StartsWith("Digit", StringComparison.Ordinal) ? f.Name.Substring(5) : char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1);
                _names.TryAdd(name, key);
            }
        }

        internal Keyboard() : base("Keyboard")
        {
            foreach (var pair in _names)
            {
                var key = pair.Value;
                if (_keys[(int)key] == null) _keys[(int)key] = Button(new KeyControl(pair.Key, () => _state.IsSet(key)));
            }
        }

        public static Keyboard current
        {
            get { InputSystem.Start(); return _current; }
        }

        public KeyControl this[Key key] =>
            key > Key.None && (int)key < _keys.Length && _keys[(int)key] != null ? _keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));

        /// <summary>
        /// Only these key properties exist in this stub; Unity's Keyboard has one for every key, so
        /// other keys must be reached through the indexer here.
        /// </summary>
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl bKey => this[Key.B];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];

        internal override InputControl Child(string name) => _names.TryGetValue(name, out var key) ? _keys[(int)key] : null;

        internal override bool Accepts(object state) => state is KeyboardState;

        internal override void Write(object state) => _state = (KeyboardState)state;

        internal override void MakeCurrent() => _current = this;
    }

    public class Mouse : InputDevice
    {
        private static Mouse _current;
        private MouseState _state;

        internal Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position", () => _state.position));
            delta = Add(new Vector2Control("delta", () => _state.delta));
            scroll = Add(new Vector2Control("scroll", () => _state.scroll));
            leftButton = Button(new ButtonControl("leftButton", () => (_state.buttons & 1) != 0));
            rightButton = Button(new ButtonControl("rightButton", () => (_state.buttons & 2) != 0));
            middleButton = Button(new ButtonControl("middleButton", () => (_state.buttons & 4) != 0));
        }

        public static Mouse current
        {
            get { InputSystem.Start(); return _current; }
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        /// <summary>
        /// This stub's Mouse has only left, right and middle buttons; Unity's also has backButton
        /// and forwardButton.
        /// </summary>
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        /// <summary>The state the device holds now, deltas as added up this frame.</summary>
        internal MouseState State => _state;

        internal override bool Accepts(object state) => state is MouseState;

        internal override void Write(object state)
        {
            var s = (MouseState)state;
            s.delta += _state.delta;
            s.scroll += _state.scroll;
            _state = s;
        }

        internal override void BeginUpdate()
        {
            _state.delta = Vector2.zero;
            _state.scroll = Vector2.zero;
        }

        internal override void MakeCurrent() => _current = this;
    }
}
