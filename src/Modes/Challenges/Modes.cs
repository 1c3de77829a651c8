/*
 * Holds the challenge-mode data types. ChallengeRun accumulates shot, hit and kill counters, an
 * average time-to-kill and a headshot streak. BotRules and WaveRules describe what gets spawned,
 * and ChallengeSpec pairs a definition with its objectives. ChallengeSpecs keeps a static registry
 * of specs by id that is cleared each play session. ChallengeStars turns a scored value into zero
 * to three stars and display text.
 */
using System.Collections.Generic;
using UnityEngine;
using HeadPoper.Core;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.UI;

namespace HeadPoper.Modes.Challenges
{
    // ════════════════════════ run stats + rules ════════════════════════

    public readonly struct KillInfo
    {
        public readonly Target Target;
        public readonly bool Headshot;
        public readonly float Distance;
        /// <summary>
        /// May arrive negative; RecordKill clamps it to zero before summing.
        /// </summary>
        public readonly float TimeToKill;

        public KillInfo(Target target, bool headshot, float distance, float timeToKill)
        {
            Target = target;
            Headshot = headshot;
            Distance = distance;
            TimeToKill = timeToKill;
        }
    }

    public sealed class ChallengeRun
    {
        public int Shots { get; private set; }
        public int ShotsOnTarget { get; private set; }
        public int Hits { get; private set; }
        public int HeadshotHits { get; private set; }
        public int BodyHits { get; private set; }
        public int Kills { get; private set; }
        public int HeadshotKills { get; private set; }
        public int Streak { get; private set; }
        public int BestStreak { get; private set; }
        /// <summary>
        /// These settable values are written by the running mode; Reset restores them to their
        /// defaults.
        /// </summary>
        public int WavesCleared { get; set; }

        public float HealthFraction { get; set; } = 1f;
        public float OldestTargetAge { get; set; }

        private float _ttkSum;

        public float StartTime { get; private set; }
        public float Now { get; set; }
        /// <summary>
        /// Clamped so a Now earlier than StartTime reads as zero rather than negative.
        /// </summary>
        public float Elapsed => Mathf.Max(0f, Now - StartTime);

        /// <summary>
        /// Eight on-target shots out of ten give 80; with no shots it returns 0 instead of dividing
        /// by zero.
        /// </summary>
        public float AccuracyPercent => Shots > 0 ? 100f * ShotsOnTarget / Shots : 0f;
        public float AverageTimeToKill => Kills > 0 ? _ttkSum / Kills : 0f;

        /// <summary>
        /// Clears every counter and the time-to-kill sum, then sets both StartTime and Now to the
        /// given time.
        /// </summary>
        public void Reset(float now)
        {
            Shots = ShotsOnTarget = Hits = HeadshotHits = BodyHits = 0;
            Kills = HeadshotKills = Streak = BestStreak = WavesCleared = 0;
            HealthFraction = 1f;
            OldestTargetAge = 0f;
            _ttkSum = 0f;
            StartTime = Now = now;
        }

        /// <summary>
        /// Moves only the clock; counters keep their values.
        /// </summary>
        public void Start(float now) => StartTime = Now = now;

        /// <summary>
        /// A miss breaks the streak; an on-target shot leaves it unchanged.
        /// </summary>
        public void RecordShot(bool onTarget)
        {
            Shots++;
            if (onTarget) ShotsOnTarget++;
            else Streak = 0;
        }

        /// <summary>
        /// A body hit breaks the streak, while a headshot hit only counts; the streak grows on
        /// headshot kills.
        /// </summary>
        public void RecordHit(bool headshot)
        {
            Hits++;
            if (headshot) HeadshotHits++;
            else
            {
                BodyHits++;
                Streak = 0;
            }
        }

        /// <summary>
        /// Three headshot kills followed by a body kill take Streak 1, 2, 3 and then 0, while
        /// BestStreak stays at 3.
        /// </summary>
        public void RecordKill(in KillInfo kill)
        {
            Kills++;
            _ttkSum += Mathf.Max(0f, kill.TimeToKill);

            if (kill.Headshot)
            {
                HeadshotKills++;
                if (++Streak > BestStreak) BestStreak = Streak;
            }
            else
            {
                Streak = 0;
            }
        }
    }

    public sealed class BotRules
    {
        public int count = 5;
        public BotPreset preset = BotPreset.Normal;

        /// <summary>Tendency weights. Same kind for all = homogeneous wave.</summary>
        public float staticWeight = 1f;
        public float strafeWeight = 1f;
        public float peekWeight = 1f;

        public float respawnMin = 1f;
        public float respawnMax = 1f;
        public float minSpawnDistance;

        public float flickMinAngle;

        /// <summary>
        /// Always uses the Easy preset with weight only on static bots, so every bot in the wave is
        /// static.
        /// </summary>
        public static BotRules Static(int count, float respawnMin = 1f, float respawnMax = 1f) => new BotRules
        {
            count = count,
            preset = BotPreset.Easy,
            staticWeight = 1f,
            strafeWeight = 0f,
            peekWeight = 0f,
            respawnMin = respawnMin,
            respawnMax = respawnMax
        };

        public static BotRules Strafers(int count, BotPreset preset = BotPreset.Normal) => new BotRules
        {
            count = count,
            preset = preset,
            staticWeight = 0f,
            strafeWeight = 1f,
            peekWeight = 0f
        };

        public static BotRules Peekers(int count, BotPreset preset = BotPreset.Normal) => new BotRules
        {
            count = count,
            preset = preset,
            staticWeight = 0f,
            strafeWeight = 0f,
            peekWeight = 1f
        };

        /// <summary>
        /// Takes the preset's own tendency weights, so the mix matches that difficulty's defaults.
        /// </summary>
        public static BotRules Mixed(int count, BotPreset preset = BotPreset.Normal)
        {
            var s = PresetSettings(preset);
            return new BotRules
            {
                count = count,
                preset = preset,
                staticWeight = s.staticWeight,
                strafeWeight = s.strafeWeight,
                peekWeight = s.peekWeight
            };
        }

        public static BotBehaviourSettings PresetSettings(BotPreset preset)
        {
            // Any preset other than Hard or Easy falls back to Normal.
            return preset switch
            {
                BotPreset.Hard => BotBehaviourSettings.Hard,
                BotPreset.Easy => BotBehaviourSettings.Easy,
                _ => BotBehaviourSettings.Normal
            };
        }

        /// <summary>A private copy with this wave's tendency weights applied.</summary>
        public BotBehaviourSettings BuildBehaviour()
        {
            // Works on a clone so the shared preset object is not modified by this wave's weights.
            var b = PresetSettings(preset).Clone();
            b.staticWeight = staticWeight;
            b.strafeWeight = strafeWeight;
            b.peekWeight = peekWeight;
            return b;
        }
    }

    public sealed class WaveRules
    {
        public int baseCount = 5;
        public int countPerWave = 3;
        public int maxAlive = 8;
        public float regenPerWave = 30f;

        public int runnersFromWave = 3;
        public int brutesFromWave = 5;
        public int bossEvery;
        public float bossEscortShare = 0.35f;
    }

    public sealed class ChallengeSpec
    {
        public ChallengeDefinition Definition { get; set; }
        public ScoreMetric Metric { get; set; }
        public BotRules Bots { get; set; }
        public WaveRules Waves { get; set; }
        public bool DeathEndsRun { get; set; }

        public List<ChallengeObjective> Objectives { get; } = new List<ChallengeObjective>(4);

        /// <summary>
        /// Returns the spec itself so objectives can be chained while building it.
        /// </summary>
        public ChallengeSpec Add(ChallengeObjective objective)
        {
            Objectives.Add(objective);
            return this;
        }

        public ChallengeObjective PrimaryGoal
        {
            get
            {
                // Returns the first objective that is not a constraint, or null when every
                // objective is one or the list is empty.
                for (int i = 0; i < Objectives.Count; i++)
                {
                    if (!Objectives[i].IsConstraint) return Objectives[i];
                }

                return null;
            }
        }

        public TimeLimitObjective TimeLimit
        {
            get
            {
                // Returns the first time-limit objective in list order, or null if there is none.
                for (int i = 0; i < Objectives.Count; i++)
                {
                    if (Objectives[i] is TimeLimitObjective limit) return limit;
                }

                return null;
            }
        }
    }

    /// <summary>Public registry of challenge specs by id.</summary>
    public static class ChallengeSpecs
    {
        private static readonly Dictionary<string, ChallengeSpec> ById =
            new Dictionary<string, ChallengeSpec>(32);

        public static void Register(ChallengeSpec spec)
        {
            // Specs without a definition or id are ignored; a repeated id replaces the earlier
            // spec.
            if (spec?.Definition != null && !string.IsNullOrEmpty(spec.Definition.id))
            {
                ById[spec.Definition.id] = spec;
            }
        }

        public static bool TryGet(string id, out ChallengeSpec spec)
        {
            // A null or empty id never matches and leaves spec as null.
            if (!string.IsNullOrEmpty(id)) return ById.TryGetValue(id, out spec);
            spec = null;
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => ById.Clear();
    }

    public static class ChallengeStars
    {
        public static int FromValue(ChallengeDefinition def, float value)
        {
            if (def?.starThresholds == null) return 0;

            bool lower = def.scoring == ChallengeScoring.LowerIsBetter;
            // Under LowerIsBetter, a value of zero or less earns no stars.
            if (lower && value <= 0f) return 0;

            int stars = 0;
            // Looks at no more than three thresholds and keeps the highest index met:
            // higher-is-better thresholds 10, 20 and 30 with value 25 give 2.
            for (int i = 0; i < def.starThresholds.Length && i < 3; i++)
            {
                bool met = lower ? value <= def.starThresholds[i] : value >= def.starThresholds[i];
                if (met) stars = i + 1;
            }

            return stars;
        }

        public static bool IsBetter(ChallengeDefinition def, float a, float b)
        {
            // A strict comparison, so an equal value never counts as better.
            return def.scoring == ChallengeScoring.LowerIsBetter ? a < b : a > b;
        }

        public static string Format(ChallengeDefinition def, float value)
        {
            string label = def != null ? def.valueLabel : null;
            // "s" gets one decimal and no space, percentages are rounded with no space, and any
            // other label is added after a space.
            if (label == "s") return value.ToString("0.0") + "s";
            if (label == "%" || label == "% HP") return Mathf.RoundToInt(value) + label;
            return Mathf.RoundToInt(value) + (string.IsNullOrEmpty(label) ? string.Empty : " " + label);
        }

        /// <summary>e.g. "1600 DPS or more" / "18.0s or less".</summary>
        public static string FormatThreshold(ChallengeDefinition def, int star)
        {
            // Star is clamped to 1–3, so the thresholds array needs at least that many entries.
            float value = def.starThresholds[Mathf.Clamp(star, 1, 3) - 1];
            string text = Format(def, value);
            return def.scoring == ChallengeScoring.LowerIsBetter ? text + " or less" : text + " or more";
        }
    }
}
