using HeadPoper.Core;
using HeadPoper.Core.Input;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>Clears menu-click intents before any consumer polls in the same frame.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class PlayerInputReader : MonoBehaviour, ITriggerSource, IWeaponInput
    {
        /// <summary>
        /// Optional scripted source. When set, the reader drives its intents from it
        /// instead of the device bindings. Null in real play.
        /// </summary>
        public IScriptedInput Scripted { get; set; }

        /// <summary>A fire click while the cursor is unlocked requests pointer lock.</summary>
        public bool AllowClickToLock { get; set; } = true;

        /// <summary>
        /// True while the cursor lock holds (or a scripted source drives the reader) and the
        /// reader is not suppressed: the only state in which intents are produced.
        /// </summary>
        public bool ControlsActive { get; private set; }
        public Vector2 Move { get; private set; }
        public Vector2 LookDelta { get; private set; }
        public bool FirePressed { get; private set; }
        public bool FireHeld { get; private set; }
        public bool JumpPressed { get; private set; }
        public bool AimHeld { get; private set; }
        public bool ReloadPressed { get; private set; }
        /// <summary>
        /// -1 means no slot was chosen this frame.
        /// </summary>
        public int SlotPressed { get; private set; } = -1;
        public bool SwapPressed { get; private set; }
        public bool InteractPressed { get; private set; }

        bool ITriggerSource.TriggerPressed => FirePressed;
        bool ITriggerSource.TriggerHeld => FireHeld;

        public bool SuppressPause { get; set; }

        /// <summary>Shared sprint state; PlayerMotor reads SprintActive for its blend.</summary>
        public SprintState Sprint => _sprint;
        public bool SprintActive => _sprint.Active;

        /// <summary>
        /// While true, every device intent above reads as released. Turning it on clears
        /// the state immediately, not at the next Update.
        /// </summary>
        public bool Suppressed
        {
            get => _suppressed;
            set
            {
                // Clears only on the change to suppressed. Setting true again, or setting false,
                // leaves the state alone.
                if (value && !_suppressed) ClearState();
                _suppressed = value;
            }
        }

        /// <summary>Back to neutral: no axis, no held key, and any queued press forgotten.</summary>
        public void ClearState()
        {
            _sprint.Reset();
            ControlsActive = false;
            Move = Vector2.zero;
            LookDelta = Vector2.zero;
            FirePressed = false;
            FireHeld = false;
            _fireArmed = false;
            JumpPressed = false;
            AimHeld = false;
            ReloadPressed = false;
            SlotPressed = -1;
            SwapPressed = false;
            InteractPressed = false;
        }

        private GameInput _input;
        private bool _suppressed;
        /// <summary>
        /// Defaults apply until Configure runs, and whenever Configure is given null.
        /// </summary>
        private MovementSettings _movement = new MovementSettings();
        private readonly SprintState _sprint = new SprintState();

        public void Configure(GameInput input, MovementSettings movement = null)
        {
            _input = input;
            _movement = movement ?? new MovementSettings();
        }

        // Latch set on a fire press and cleared once fire is released.
        private bool _fireArmed;

        /// <summary>
        /// The execution order of -100 runs this before default-order components. The motor, look
        /// and weapon then read this frame's intents, not last frame's.
        /// </summary>
        private void Update()
        {
            if (_input == null) return;
            // Poll first so the lock state read below is current.
            CursorLock.Poll();
            bool Locked = CursorLock.IsLocked;
            if (_input.Pause.WasPressedThisFrame() && !SuppressPause)
            {
                // Release the cursor before raising the pause request.
                if (Locked) CursorLock.Unlock();
                GameEvents.RaisePauseRequested();
            }
            else if (!Locked && AllowClickToLock && _input.Fire.WasPressedThisFrame())
            {
                // A fire click while unlocked requests pointer lock; controls resume once the lock holds.
                CursorLock.Lock();
            }
            // The lock must hold both at frame start and now. A pause unlock this frame stops
            // controls at once, while a new lock takes effect from the next frame.
            ControlsActive = (Locked && CursorLock.IsLocked || Scripted != null) && !Suppressed;
            if (ControlsActive && Scripted != null)
            {
                IScriptedInput S = Scripted;
                // Clamping keeps diagonals at walk pace: (1, 1) becomes about (0.707, 0.707).
                Move = Vector2.ClampMagnitude(S.Move, 1f);
                LookDelta = Vector2.zero;
                bool FireEdgeS = S.FirePressed;
                if (FireEdgeS) _fireArmed = true;
                // The latch drops only when the script neither holds nor presses fire this frame.
                if (!S.FireHeld && !FireEdgeS) _fireArmed = false;
                bool FireOutS, FireHeldOutS, AimOutS;
                // Scripted input gets no sprint press edge and no toggle mode, so it can only hold
                // to sprint.
                _sprint.Update(Time.deltaTime, _movement, true, S.SprintHeld, false,
                    false, Move, FireEdgeS, _fireArmed,
                    S.AimHeld, out FireOutS, out FireHeldOutS, out AimOutS);
                FirePressed = FireOutS;
                FireHeld = FireHeldOutS;
                AimHeld = AimOutS;
                JumpPressed = S.JumpPressed;
                ReloadPressed = S.ReloadPressed;
                SlotPressed = S.SlotPressed;
                SwapPressed = false;
                InteractPressed = false;
                return;
            }
            if (ControlsActive)
            {
                Move = Vector2.ClampMagnitude(_input.Move.ReadValue<Vector2>(), 1f);
                LookDelta = _input.Look.ReadValue<Vector2>();
                bool FireEdge = _input.Fire.WasPressedThisFrame();
                if (FireEdge) _fireArmed = true;
                if (!_input.Fire.IsPressed()) _fireArmed = false;
                bool FireOut, FireHeldOut, AimOut;
                _sprint.Update(Time.deltaTime, _movement, true,
                    _input.Sprint.IsPressed(), _input.Sprint.WasPressedThisFrame(),
                    HeadPoper.Core.GameSettings.SprintToggle, Move, FireEdge, _fireArmed,
                    _input.Aim.IsPressed(), out FireOut, out FireHeldOut, out AimOut);
                FirePressed = FireOut;
                FireHeld = FireHeldOut;
                JumpPressed = _input.Jump.WasPressedThisFrame();
                AimHeld = AimOut;
                ReloadPressed = _input.Reload.WasPressedThisFrame();
                SlotPressed =
                    _input.SlotPrimary.WasPressedThisFrame() ? 0 :
                    _input.SlotSecondary.WasPressedThisFrame() ? 1 : -1;
                SwapPressed = _input.SwapWeapon.WasPressedThisFrame()
                    || _input.SwapScroll.ReadValue<float>() != 0f;
                InteractPressed = _input.Interact.WasPressedThisFrame();
                return;
            }

            // Without active controls every intent drops to neutral each frame. No press survives
            // into the frame controls resume.
            _sprint.Reset();
            Move = Vector2.zero;
            LookDelta = Vector2.zero;
            FirePressed = false;
            FireHeld = false;
            _fireArmed = false;
            JumpPressed = false;
            AimHeld = false;
            ReloadPressed = false;
            SlotPressed = -1;
            SwapPressed = false;
            InteractPressed = false;
        }
    }
}
