// Stand-in for Unity's InputAction (UnityEngine.InputSystem): real, an action reads the controls its
// binding paths ("<Keyboard>/w", "<Mouse>/scroll/y") name on every device of that layout; a button is
// pressed if any bound control is, a value is the most actuated control's, and a 2DVector composite
// combines its Up/Down/Left/Right parts into a normalized vector. Disabled actions read as idle.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputAction : IDisposable
    {
        internal sealed class Binding
        {
            public string path;              // null for a composite
            public string composite;
            public readonly List<(string part, string path)> parts = new List<(string, string)>();
            public List<InputControl> controls;
            public Dictionary<string, List<InputControl>> partControls;
        }

        private readonly List<Binding> _bindings = new List<Binding>();
        private int _resolvedVersion = -1;
        private readonly string _name;
        private bool _enabled;

        /// <summary>
        /// type, interactions, processors and expectedControlType are ignored in this stub; Unity's
        /// InputAction uses them to shape values and decide when it triggers.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            _name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new Binding { path = binding });
        }


        public void Enable() => _enabled = true;

        public void Disable() => _enabled = false;

        public void Dispose()
        {
            _enabled = false;
            _bindings.Clear();
            _resolvedVersion = -1;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!_enabled) return default;
            object value;
            if (typeof(TValue) == typeof(Vector2)) value = ReadVector2();
            else if (typeof(TValue) == typeof(float)) value = ReadFloat();
            else throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{_name}'");
            return (TValue)value;
        }

        public bool IsPressed() => _enabled && Actuation() >= 0.5f;

        public bool WasPressedThisFrame()
        {
            if (!_enabled) return false;
            foreach (var c in Controls())
            {
                // Only button controls count in this stub, each by its own press this update;
                // Unity's WasPressedThisFrame follows the action crossing its press point, which
                // an axis can do too.
                if (c is ButtonControl b && b.wasPressedThisFrame) return true;
            }
            return false;
        }

        internal Binding AddComposite(string composite)
        {
            var b = new Binding { composite = composite };
            _bindings.Add(b);
            _resolvedVersion = -1;
            return b;
        }

        internal void AddPart(Binding composite, string part, string path)
        {
            composite.parts.Add((part, path));
            _resolvedVersion = -1;
        }

        // ---- reading ----

        private float Actuation()
        {
            Resolve();
            float best = 0f;
            foreach (var b in _bindings)
            {
                float m = b.composite != null ? CompositeValue(b).magnitude : Max(b.controls);
                if (m > best) best = m;
            }
            return best;
        }

        private Vector2 ReadVector2()
        {
            Resolve();
            Vector2 best = Vector2.zero;
            foreach (var b in _bindings)
            {
                Vector2 v = b.composite != null ? CompositeValue(b) : Vector2.zero;
                if (b.composite == null)
                {
                    foreach (var c in b.controls)
                    {
                        var cv = c is Vector2Control v2 ? v2.ReadValue() : new Vector2(c is AxisControl a ? a.ReadValue() : 0f, 0f);
                        if (cv.sqrMagnitude > v.sqrMagnitude) v = cv;
                    }
                }
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            return best;
        }

        private float ReadFloat()
        {
            Resolve();
            float best = 0f;
            foreach (var b in _bindings)
            {
                float f = b.composite != null ? CompositeValue(b).magnitude : 0f;
                if (b.composite == null)
                {
                    foreach (var c in b.controls)
                    {
                        float cf = c is AxisControl a ? a.ReadValue() : c.Magnitude;
                        if (Math.Abs(cf) > Math.Abs(f)) f = cf;
                    }
                }
                if (Math.Abs(f) > Math.Abs(best)) best = f;
            }
            return best;
        }

        private static float Max(List<InputControl> controls)
        {
            float best = 0f;
            foreach (var c in controls) best = Math.Max(best, c.Magnitude);
            return best;
        }

        private static Vector2 CompositeValue(Binding b)
        {
            float Part(string part) => b.partControls.TryGetValue(part, out var list) ? Max(list) : 0f;
            var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
            return v.sqrMagnitude > 0f ? v.normalized : v;
        }

        private IEnumerable<InputControl> Controls()
        {
            Resolve();
            foreach (var b in _bindings)
            {
                if (b.composite == null)
                {
                    foreach (var c in b.controls) yield return c;
                }
                else
                {
                    foreach (var list in b.partControls.Values)
                    {
                        foreach (var c in list) yield return c;
                    }
                }
            }
        }

        // ---- binding paths ----

        private void Resolve()
        {
            if (_resolvedVersion == InputSystem.DevicesVersion) return;
            foreach (var b in _bindings)
            {
                if (b.composite == null)
                {
                    b.controls = Lookup(b.path);
                    continue;
                }
                var kind = b.composite.ToLowerInvariant();
                // Only 2DVector and Dpad composites resolve in this stub; Unity also has others,
                // such as 1DAxis.
                if (kind != "2dvector" && kind != "dpad") throw new NotSupportedException($"Composite '{b.composite}' in action '{_name}'");
                b.partControls = new Dictionary<string, List<InputControl>>(StringComparer.OrdinalIgnoreCase);
                foreach (var (part, path) in b.parts)
                {
                    if (!b.partControls.TryGetValue(part, out var list)) b.partControls[part] = list = new List<InputControl>();
                    list.AddRange(Lookup(path));
                }
            }
            _resolvedVersion = InputSystem.DevicesVersion;
        }

        /// <summary>The controls a path like "&lt;Mouse&gt;/scroll/y" names, on every device of that layout.</summary>
        private static List<InputControl> Lookup(string path)
        {
            var found = new List<InputControl>();
            int close = path.IndexOf('>');
            if (!path.StartsWith("<") || close < 0) throw new NotSupportedException($"Binding path '{path}'");
            var layout = path.Substring(1, close - 1);
            var rest = path.Substring(close + 1);
            foreach (var device in InputSystem.Devices)
            {
                // Here a layout matches only the device's own class name; in Unity a base layout,
                // such as <Pointer> for a Mouse, matches too.
                if (!string.Equals(device.GetType().Name, layout, StringComparison.OrdinalIgnoreCase)) continue;
                var control = device.Find(rest);
                if (control != null) found.Add(control);
            }
            return found;
        }
    }

    public static class InputActionSetupExtensions
    {
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite) =>
            new CompositeSyntax(action, action.AddComposite(composite));

        public struct CompositeSyntax
        {
            private readonly InputAction _action;
            private readonly InputAction.Binding _binding;

            internal CompositeSyntax(InputAction action, InputAction.Binding binding)
            {
                _action = action;
                _binding = binding;
            }

            public CompositeSyntax With(string name, string binding)
            {
                _action.AddPart(_binding, name, binding);
                return this;
            }
        }
    }
}
