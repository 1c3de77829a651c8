using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Sprint state machine.
    ///
    /// Owns the input latch and the "out-of-sprint" grace that lets an aim/fire
    /// press cancel sprint and act in a single press — without it the player
    /// would have to press Sprint up once and then Fire/Aim.
    ///
    /// The host MonoBehaviour owns input action lifecycle and the limiter; this
    /// class centralises state so it can be driven without MonoBehaviours.
    /// </summary>
    public sealed class SprintState
    {
        public bool Active { get; private set; }

        /// <summary>Latched toggle (only meaningful in toggle mode).</summary>
        bool _latched;

        /// <summary>Seconds remaining in out-of-sprint grace before combat input is allowed.</summary>
        float _outRemaining;

        /// <summary>True when fire was pressed or held at cancel time or during the out-grace and should fire once it ends.</summary>
        bool _pendingFire;

        /// <summary>True while combat input must be suppressed because the player is sprinting or out of sprint.</summary>
        public bool BlocksCombat => Active || _outRemaining > 0f;

        public ISprintLimiter Limiter { get; set; }

        /// <summary>Out-of-sprint grace duration in seconds. Read each transition so live tuning applies.</summary>
        public System.Func<float> OutDelay { get; set; }

        public void Reset()
        {
            _latched = false;
            _outRemaining = 0f;
            _pendingFire = false;
            Active = false;
        }

        /// <summary>
        /// Drive one frame of sprint state.
        /// Inputs are raw booleans/vectors so the same logic services any input source.
        /// </summary>
        public void Update(float dt, MovementSettings s, bool controlsActive,
                           bool keyHeld, bool keyPressed, bool toggleMode,
                           Vector2 move, bool firePressed, bool fireHeld, bool aimHeld,
                           out bool firePressedOut, out bool fireHeldOut, out bool aimHeldOut)
        {
            bool toggle = toggleMode;
            firePressedOut = firePressed;
            fireHeldOut = fireHeld;
            aimHeldOut = aimHeld;

            // Disabling controls drops any queued fire and skips the limiter tick for this frame.
            if (!controlsActive || !s.sprintEnabled)
            {
                Reset();
                return;
            }

            if (toggle)
            {
                if (keyPressed) _latched = !_latched;
            }
            else
            {
                _latched = false; // hold mode: only the key being held drives sprint
            }

            bool forward = move.y >= s.sprintMinForwardInput;

            // Forward-input loss has to clear the latch even in toggle mode:
            // a stale latch would silently re-arm sprint the next time the
            // player walks forward.
            if (!forward) _latched = false;

            bool combatPressed = firePressed || fireHeld || aimHeld;
            bool wantSprint = ((toggle ? _latched : keyHeld) && forward)
                              && (Limiter == null || Limiter.CanSprint);

            if (Active && combatPressed)
            {
                // Sprint-cancel out: an input that demands fire/aim ends sprint
                // and starts the out-of-sprint grace so the original press actually
                // fires (firePressedOut is forced false below by BlocksCombat).
                _latched = false;
                Active = false;
                // Clamping to a positive value means the cancel always opens a grace. With dt
                // 0.016, a 0.0001 grace expires on this same frame and the queued fire is
                // delivered at once.
                _outRemaining = Mathf.Max(0.0001f, OutDelay != null ? OutDelay() : 0.18f);
                // Aim alone cancels sprint but queues no shot.
                _pendingFire = firePressed || fireHeld;
            }
            else if (_outRemaining > 0f)
            {
                // Sprint just ended; stay out of sprint until the grace ends.
                // A fire press during the grace is latched so it fires once
                // the timer runs out.
                if (firePressed) _pendingFire = true;
                Active = false;
            }
            else
            {
                // Any combat input this frame keeps sprint from starting.
                Active = wantSprint && !combatPressed;
            }

            // Ticked with the final state, so the limiter sees the same value that callers read.
            Limiter?.Tick(Active, dt);

            // Grace bookkeeping: only the latched copy is injected when the
            // timer ends, so it fires exactly once.
            if (_outRemaining > 0f)
            {
                // For example, 0.18 s at dt 0.05 leaves 0.13, 0.08, 0.03 and then -0.02, so the
                // grace ends on the fourth frame.
                _outRemaining -= dt;
                if (_outRemaining <= 0f)
                {
                    _outRemaining = 0f;
                    firePressedOut = _pendingFire;
                    _pendingFire = false;
                    // Returning here skips the suppression below, so on the expiry frame held fire
                    // and aim also pass through unchanged.
                    return;
                }
            }

            if (BlocksCombat)
            {
                firePressedOut = false;
                fireHeldOut = false;
                aimHeldOut = false;
            }
        }
    }
}
