using System.Collections.Generic;

namespace HeadPoper.Modes.Challenges
{
    /// <summary>
    /// Everything a finished attempt produced: its value, stars, best and what came with them.
    /// </summary>
    public sealed class ChallengeOutcome
    {
        public ChallengeDefinition Definition;
        /// <summary>Why the attempt failed, null when it succeeded.</summary>
        public string FailReason;
        /// <summary>The attempt's value under its own metric, before the star rating.</summary>
        public float Value;
        public int Stars;
        public int PreviousStars;
        public float BestValue;
        public bool HasBest;
        public bool NewBest;
        /// <summary>Star XP granted by this attempt.</summary>
        public int StarXp;
        public float Elapsed;
        /// <summary>Rewards unlocked by this attempt.</summary>
        public readonly List<string> Unlocks = new List<string>(2);

        /// <summary>
        /// Success is derived from FailReason alone. It must be null on success and non-null on
        /// failure.
        /// </summary>
        public bool Succeeded => FailReason == null;
        /// <summary>
        /// This is true only when the attempt beat the stars held before it; matching them does not
        /// count.
        /// </summary>
        public bool NewStars => Stars > PreviousStars;

        // Shot summary of the attempt.
        public int Kills;
        public int HeadshotKills;
        public float AccuracyPercent;
        public float AverageTimeToKill;
    }
}
