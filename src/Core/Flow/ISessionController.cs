/*
 * Declares the session controller contract and two player-side inputs. The controller selects a
 * mode by id with a SessionRequest, restarts, shuts down, and raises Restarted and Finished
 * events. The inputs are a scripted source of per-frame move, fire, aim, jump, sprint, reload and
 * slot values, and a sprint gate that is ticked with elapsed time.
 */
using System;
using HeadPoper.Modes;
using HeadPoper.UI;
using UnityEngine;

namespace HeadPoper.Core.Flow
{
    public interface ISessionController
    {
        string CurrentModeId { get; }

        bool SelectMode(string modeId, SessionRequest request);
        void Restart();
        void Shutdown();

        event Action Restarted;
        event Action Finished;
    }
}

namespace HeadPoper.Player
{
    public interface IScriptedInput
    {
        Vector2 Move { get; }
        bool FirePressed { get; }
        bool FireHeld { get; }
        bool AimHeld { get; }
        bool JumpPressed { get; }
        bool SprintHeld { get; }
        bool ReloadPressed { get; }
        int SlotPressed { get; }
    }

    public interface ISprintLimiter
    {
        /// <summary>Whether sprint input is allowed this frame.</summary>
        bool CanSprint { get; }

        void Tick(bool sprinting, float deltaTime);
    }
}
