/*
 * Declares the enums that challenges use: bot presets, phase, scoring direction, objective state
 * and the scored metric. The app-wide FlowState and the EndBeatKind mode enum sit here too, each
 * in its own namespace.
 */
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.UI;
using UnityEngine;

namespace HeadPoper.Modes.Challenges
{
    public enum BotPreset { Easy, Normal, Hard }

    /// <summary>
    /// Waiting is the zero member, so an unset ChallengePhase reads as Waiting.
    /// </summary>
    public enum ChallengePhase { Waiting, Countdown, Running, Ended }

    public enum ChallengeScoring { HigherIsBetter, LowerIsBetter }

    public enum ObjectiveState { Pending, Complete, Failed }

    public enum ScoreMetric
    {
        CompletionTime,
        Kills,
        HeadshotKills,
        BestStreak,
        WavesCleared,
        AverageTimeToKill,
        AccuracyPercent,
        HealthPercent,
    }
}
namespace HeadPoper.Core.Flow
{
    public enum FlowState
    {
        Boot,
        MainMenu,
        Loading,
        InGame,
        Results,
    }
}
namespace HeadPoper.Modes
{
    public enum EndBeatKind { Neutral, Success, Fail }
}
