// Stand-in for Unity's Input System controls (UnityEngine.InputSystem, .Controls): real, each control
// reads its device's state as applied at the start of the frame; buttons remember the update they went
// down or up in.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> _children = new List<InputControl>();

        internal InputControl(string name) { this.name = name; }

        public string name { get; internal set; }

        /// <summary>How far the control is actuated: 0 at rest.</summary>
        internal abstract float Magnitude { get; }

        internal T Add<T>(T child) where T : InputControl
        {
            _children.Add(child);
            return child;
        }

        /// <summary>The child at a path of names ("scroll/y"), names compared as Unity does, ignoring case.</summary>
        internal InputControl Find(string path)
        {
            InputControl at = this;
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                at = at.Child(part);
                if (at == null) return null;
            }
            return at;
        }

        internal virtual InputControl Child(string name) =>
            _children.Find(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name) : base(name) { }

        public TValue value => ReadValue();

        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private readonly Func<float> _read;

        internal AxisControl(string name, Func<float> read) : base(name) { _read = read; }

        public override float ReadValue() => _read();

        internal override float Magnitude => Math.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        private const float PressPoint = 0.5f;
        private int _pressedAt = -1, _releasedAt = -1;

        internal ButtonControl(string name, Func<bool> read) : base(name, () => read() ? 1f : 0f) { }

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => _pressedAt == InputSystem.UpdateCount;
        public bool wasReleasedThisFrame => _releasedAt == InputSystem.UpdateCount;

        /// <summary>Called by the device around each state event it applies.</summary>
        internal void Track(bool before)
        {
            bool now = isPressed;
            if (now && !before) _pressedAt = InputSystem.UpdateCount;
            else if (!now && before) _releasedAt = InputSystem.UpdateCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, Func<bool> read) : base(name, read) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> _read;

        internal Vector2Control(string name, Func<Vector2> read) : base(name)
        {
            _read = read;
            // The axes, for binding paths such as "<Mouse>/scroll/y".
            Add(new AxisControl("x", () => _read().x));
            Add(new AxisControl("y", () => _read().y));
        }

        public override Vector2 ReadValue() => _read();

        internal override float Magnitude => ReadValue().magnitude;
    }
}
