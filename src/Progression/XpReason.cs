/*
 * Collects the XP reason keys as string constants.
 */
namespace HeadPoper.Progression
{
    public static class XpReason
    {
        public const string Kill = "kill";
        /// <summary>
        /// Some constant names differ from their values: HeadshotKill is "headshot" and WaveCleared
        /// is "wave". Any matching by text must use the value, not the name.
        /// </summary>
        public const string HeadshotKill = "headshot";
        public const string Streak = "streak";
        public const string WaveCleared = "wave";
        public const string SessionEnd = "session";
        public const string NewBest = "best";
        public const string Challenge = "challenge";
        public const string Achievement = "achievement";
        public const string Boss = "boss";
    }
}
