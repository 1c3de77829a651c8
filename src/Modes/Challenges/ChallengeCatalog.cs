/*
 * Keeps one process-wide list of challenge definitions, sorted by order, and answers lookup,
 * saved-progress and unlock questions against it. Register ignores null entries, entries with no
 * id and duplicate ids. After each add it re-sorts the list and raises Changed. IsUnlocked relies
 * on list position: a challenge opens only when the one sorted just before it has at least one
 * star in the current profile.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Progression;

namespace HeadPoper.Modes.Challenges
{
    [Serializable]
    public sealed class ChallengeDefinition
    {
        public string id;
        public int order;
        public string title;
        public string description;
        public string chapter;
        public string arenaId;
        public string weaponId;
        public ChallengeScoring scoring;
        public string valueLabel;
        public string rewardText;
        public float[] starThresholds = new float[3];
        public int[] starXp = { 100, 150, 250 };
    }

    public static class ChallengeCatalog
    {
        public const string ModeId = "challenge";
        static readonly List<ChallengeDefinition> Definitions = new List<ChallengeDefinition>(32);
        public static IReadOnlyList<ChallengeDefinition> All => Definitions;
        public static event Action Changed;

        public static void Register(ChallengeDefinition definition)
        {
            // A duplicate is found by id, so the first definition registered under an id wins and
            // later ones are dropped without notice.
            if (definition == null || string.IsNullOrEmpty(definition.id) || TryGet(definition.id, out _))
            {
                return;
            }

            Definitions.Add(definition);
            // List.Sort is not stable, so definitions with equal order may swap places, and that
            // changes which one IsUnlocked treats as the previous challenge.
            Definitions.Sort((a, b) => a.order.CompareTo(b.order));
            Changed?.Invoke();
        }

        public static bool TryGet(string id, out ChallengeDefinition definition)
        {
            for (int i = 0; i < Definitions.Count; i++)
            {
                if (Definitions[i].id == id)
                {
                    definition = Definitions[i];
                    return true;
                }
            }

            definition = null;
            return false;
        }

        public static ChallengeProgress GetProgress(string id)
        {
            // Gives null when there is no current service, no profile or no saved record for the
            // id.
            return ProgressionService.Current?.Profile?.FindChallenge(id);
        }

        public static bool IsUnlocked(ChallengeDefinition definition)
        {
            // IndexOf compares by reference here, so a definition that was never registered yields
            // -1 and counts as locked.
            int index = Definitions.IndexOf(definition);
            if (index <= 0)
            {
                // Index 0, the lowest order, is always unlocked; index -1 returns false.
                return index == 0;
            }

            ChallengeProgress previous = GetProgress(Definitions[index - 1].id);
            return previous != null && previous.stars > 0;
        }
    }
}
