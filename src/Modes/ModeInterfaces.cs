/*
 * Declares the game-mode contract. A mode describes itself, is entered, ticked and exited with an
 * IModeHost, and receives shot, hit and kill events. It turns SessionStats into an int score and
 * formats that score. IRealtimeMode and IResultLineProvider are extra interfaces a mode type may
 * also implement.
 */
using HeadPoper.Core;
using HeadPoper.Targets;

namespace HeadPoper.Modes
{
    public interface IGameMode
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        bool IsScored { get; }
        string ResultsTitle { get; }
        string ScoreLabel { get; }
        float TimerSeconds { get; }

        void Enter(IModeHost host);
        void Exit(IModeHost host);
        void Tick(IModeHost host);
        /// <summary>
        /// Shot and hit data arrive as read-only references (in), so implementations cannot
        /// reassign them.
        /// </summary>
        void OnShotFired(IModeHost host, in ShotInfo shot);
        void OnTargetHit(IModeHost host, in HitInfo hit);
        void OnTargetKilled(IModeHost host, Target target, bool wasHeadshot);
        int ComputeScore(SessionStats stats);
        string FormatScore(int score);
    }

    public interface IModeHost
    {
        SessionStats Stats { get; }
        float Now { get; }

        void BeginSession();
        void EndSession();
    }

    public interface IRealtimeMode
    {
        string LeaveLabel { get; }

        void Leave();
    }

    public interface IResultLineProvider
    {
        string ResultLine { get; }
    }
}
