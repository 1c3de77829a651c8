/*
 * Builds every gameplay input action in code, with fixed keyboard and mouse bindings, and exposes
 * each one as a read-only property. The constructor also collects all the actions into one private
 * array. Enable, Disable and Dispose each walk that same array, so the whole set changes state
 * together. Callers read values or button presses from the properties, and they need to call
 * Enable before any action reports input.
 */
using System;
using UnityEngine.InputSystem;

namespace HeadPoper.Core.Input
{
    /// <summary>
    /// Code-built action set for movement, look, combat, weapon and meta actions; all actions
    /// are enabled, disabled and disposed together.
    /// </summary>
    public sealed class GameInput : IDisposable
    {
        /// <summary>
        /// This is the single list that Enable, Disable and Dispose iterate; any action missing
        /// from it would never be enabled, disabled or disposed by this class.
        /// </summary>
        private readonly InputAction[] _all;

        public InputAction Move { get; }
        public InputAction Look { get; }
        public InputAction Fire { get; }
        public InputAction Jump { get; }
        public InputAction Pause { get; }
        public InputAction Restart { get; }
        // Weapon actions.
        public InputAction Aim { get; }
        public InputAction Reload { get; }
        public InputAction SlotPrimary { get; }
        public InputAction SlotSecondary { get; }
        public InputAction SwapWeapon { get; }
        public InputAction SwapScroll { get; }
        // Interact uses E because Space is Jump.
        public InputAction Interact { get; }
        public InputAction Sprint { get; }

        public GameInput()
        {
            // A Value action with a 2DVector composite combines the four keys into one Vector2.
            // With the composite's default mode, holding W and D together yields a diagonal of
            // length 1, not (1,1).
            Move = new InputAction("Move", InputActionType.Value, expectedControlType: "Vector2");
            Move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");

            // Mouse delta is the pointer movement since the last update, so Look gives a per-frame
            // offset rather than an absolute position.
            Look = new InputAction("Look", InputActionType.Value, "<Mouse>/delta", expectedControlType: "Vector2");
            Fire = new InputAction("Fire", InputActionType.Button, "<Mouse>/leftButton");
            Jump = new InputAction("Jump", InputActionType.Button, "<Keyboard>/space");
            Pause = new InputAction("Pause", InputActionType.Button, "<Keyboard>/escape");
            Restart = new InputAction("Restart", InputActionType.Button, "<Keyboard>/backspace");
            Aim = new InputAction("Aim", InputActionType.Button, "<Mouse>/rightButton");
            Reload = new InputAction("Reload", InputActionType.Button, "<Keyboard>/r");
            SlotPrimary = new InputAction("SlotPrimary", InputActionType.Button, "<Keyboard>/1");
            SlotSecondary = new InputAction("SlotSecondary", InputActionType.Button, "<Keyboard>/2");
            SwapWeapon = new InputAction("SwapWeapon", InputActionType.Button, "<Keyboard>/q");
            // Only the vertical scroll component is bound, read as a float axis. Its sign gives
            // the scroll direction, and it reads 0 when the wheel is idle.
            SwapScroll = new InputAction("SwapScroll", InputActionType.Value,
                "<Mouse>/scroll/y", expectedControlType: "Axis");
            Interact = new InputAction("Interact", InputActionType.Button, "<Keyboard>/e");
            Sprint = new InputAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");

            // Every property assigned above must also be added here, or the enable and dispose
            // loops will skip it.
            _all = new[] { Move, Look, Fire, Jump, Pause, Restart,
                           Aim, Reload, SlotPrimary, SlotSecondary, SwapWeapon, SwapScroll, Interact, Sprint };
        }

        public void Enable()
        {
            foreach (var action in _all)
            {
                action.Enable();
            }
        }

        public void Disable()
        {
            foreach (var action in _all)
            {
                action.Disable();
            }
        }

        public void Dispose()
        {
            foreach (var action in _all)
            {
                action.Dispose();
            }
        }
    }
}
