/*
 * Holds one process-wide list of achievement definitions that Register fills and All and TryGet
 * read, for drawing the badge grid. Register drops any entry with the same Id before appending, so
 * each Id appears at most once and a re-registered definition moves to the end of the order.
 * TryGet scans the list linearly. The list is cleared at subsystem registration, so a new play
 * session starts empty even when the domain is not reloaded.
 */
using System.Collections.Generic;

namespace HeadPoper.Achievements
{
    /// <summary>
    /// Static view of achievements for badge grid rendering. Kept separate from runtime state.
    /// </summary>
    public static class AchievementCatalog
    {
        static readonly List<AchievementDefinition> Definitions = new List<AchievementDefinition>(64);

        public static IReadOnlyList<AchievementDefinition> All => Definitions;

        public static void Register(AchievementDefinition def)
        {
            // A null definition or one with a null or empty Id is ignored without error.
            if (def == null || string.IsNullOrEmpty(def.Id)) return;
            Definitions.RemoveAll(d => d.Id == def.Id);
            Definitions.Add(def);
        }

        public static bool TryGet(string id, out AchievementDefinition def)
        {
            for (int i = 0; i < Definitions.Count; i++)
            {
                if (Definitions[i].Id == id) { def = Definitions[i]; return true; }
            }
            def = null;
            return false;
        }

        /// <summary>
        /// Secret always gets the fixed label; any other category shows its enum name in upper
        /// case.
        /// </summary>
        public static string CategoryName(AchievementCategory c) =>
            c == AchievementCategory.Secret ? "SECRET" : c.ToString().ToUpperInvariant();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Definitions.Clear();
    }
}
