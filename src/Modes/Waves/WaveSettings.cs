/*
 * Holds the Waves mode tunables and turns them into per-wave values: husk count, boss escort size,
 * husk speed multiplier, release-interval scale, and the runner and brute shares. Count, speed and
 * release scale treat waves below 1 as wave 1. Count and speed grow linearly from wave 1, and
 * speed stops at maxSpeedScale. The shares are zero before their first wave and then grow linearly
 * up to their caps. The release scale shrinks geometrically and has no floor here.
 */
using System;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Targets.Husks;
using UnityEngine;

namespace HeadPoper.Modes.Waves
{
    // Tunables for the Waves game mode, grouped with headers/tooltips.
    [Serializable]
    public sealed class WaveSettings
    {
        [Header("Wave size")]
        [Tooltip("Husks in wave 1.")]
        public int baseCount = 6;
        [Tooltip("Extra husks per wave after the first.")]
        public int countPerWave = 3;
        [Tooltip("Most husks alive at once; the rest trickle in as these die.")]
        public int maxAlive = 12;

        [Header("Release pacing")]
        [Tooltip("Seconds between releases in wave 1.")]
        public FloatRange releaseInterval = new FloatRange(0.7f, 1.5f);
        [Tooltip("Release interval multiplier per wave (< 1 = faster trickle).")]
        public float releaseIntervalScalePerWave = 0.92f;
        [Tooltip("Fastest release interval (seconds).")]
        public float minReleaseInterval = 0.3f;
        [Tooltip("Chance a release is a pair instead of one husk.")]
        [Range(0f, 1f)] public float pairChance = 0.25f;

        [Header("Timing")]
        [Tooltip("Countdown (seconds) before wave 1 after the run starts.")]
        public float firstWaveDelay = 3f;
        [Tooltip("Intermission countdown (seconds) between waves.")]
        public float intermissionSeconds = 5f;
        [Tooltip("How long the WAVE N CLEARED banner stays up (seconds).")]
        public float bannerSeconds = 2.5f;

        [Header("Difficulty")]
        [Tooltip("Speed multiplier added per wave after the first.")]
        public float speedScalePerWave = 0.04f;
        [Tooltip("Cap on the per-wave speed multiplier.")]
        public float maxSpeedScale = 1.35f;
        [Tooltip("First wave that contains runners.")]
        public int runnersFromWave = 3;
        [Tooltip("Runner share at the first runner wave, plus per-wave growth, capped.")]
        public float runnerShare = 0.2f;
        public float runnerSharePerWave = 0.06f;
        public float maxRunnerShare = 0.45f;
        [Tooltip("First wave that contains brutes.")]
        public int brutesFromWave = 5;
        [Tooltip("Brute share at the first brute wave, plus per-wave growth, capped.")]
        public float bruteShare = 0.12f;
        public float bruteSharePerWave = 0.03f;
        public float maxBruteShare = 0.25f;

        [Header("Bosses")]
        [Tooltip("Every Nth wave is a boss wave (0 = no bosses).")]
        public int bossEvery = 5;
        [Tooltip("Escort size on a boss wave as a share of the normal wave size.")]
        [Range(0f, 1f)] public float bossEscortShare = 0.35f;
        [Tooltip("Most escort husks on a boss wave.")]
        public int bossEscortMax = 10;
        [Tooltip("Most husks alive at once during a boss wave (escort + summons).")]
        public int bossMaxAlive = 6;

        [Header("Debug")]
        [Tooltip("Wave the run starts at (debug: -hp-wave N).")]
        public int startWave = 1;

        [Header("Player")]
        [Tooltip("Health restored when a wave is cleared (capped at max).")]
        public float regenPerWave = 50f;

        [Header("Score")]
        [Tooltip("Score = waves cleared x this + kills (kills tie-break, capped below this).")]
        public int scorePerWave = 1000;

        [Header("Husks")]
        public HuskVariant walker = HuskVariant.CreateWalker();
        public HuskVariant runner = HuskVariant.CreateRunner();
        public HuskVariant brute = HuskVariant.CreateBrute();

        public ChaseSettings chase = new ChaseSettings();
        public HuskSpawnSettings spawn = new HuskSpawnSettings();

        /// <summary>
        /// With the default of 5, waves 5, 10 and 15 are boss waves; a bossEvery of 0 or less, or a
        /// wave of 0 or less, never gives a boss wave.
        /// </summary>
        public bool IsBossWave(int wave)
        {
            return bossEvery > 0 && wave > 0 && wave % bossEvery == 0;
        }

        // Escort husks on a boss wave: a capped cut of the normal wave count.
        public int EscortForWave(int wave)
        {
            // With the defaults, wave 5 gets 18 from CountForWave; 18 × 0.35 = 6.3 rounds to 6,
            // which is within the cap of 10.
            return Mathf.Clamp(
                Mathf.RoundToInt(CountForWave(wave) * bossEscortShare), 0, bossEscortMax);
        }

        public int CountForWave(int wave)
        {
            // Waves below 1 count as wave 1, and the result never drops below 1; with the
            // defaults, wave 4 gives 6 + 3 × 3 = 15.
            return Mathf.Max(1, baseCount + countPerWave * (Mathf.Max(1, wave) - 1));
        }

        public float SpeedScaleForWave(int wave)
        {
            // With the defaults, wave 10 would be 1 + 0.04 × 9 = 1.36, which is capped to 1.35;
            // wave 1 gives 1 unless maxSpeedScale is lower.
            return Mathf.Min(maxSpeedScale, 1f + speedScalePerWave * (Mathf.Max(1, wave) - 1));
        }

        public float ReleaseScaleForWave(int wave)
        {
            // This scale is geometric: with the defaults, wave 3 gives 0.92² ≈ 0.846. Nothing here
            // floors it, and a per-wave value above 1 makes it grow instead.
            return Mathf.Pow(releaseIntervalScalePerWave, Mathf.Max(1, wave) - 1);
        }

        public float RunnerShareForWave(int wave)
        {
            // The share is zero before runnersFromWave and linear from that wave on; the defaults
            // give 0.2 at wave 3, 0.32 at wave 5, and 0.5 at wave 8, which is capped to 0.45.
            return wave >= runnersFromWave
                       ? Mathf.Min(maxRunnerShare, runnerShare + runnerSharePerWave * (wave - runnersFromWave))
                       : 0f;
        }

        public float BruteShareForWave(int wave)
        {
            // Follows the same shape as the runner share; the defaults give 0.12 at wave 5, 0.24
            // at wave 9, and 0.27 at wave 10, which is capped to 0.25.
            return wave >= brutesFromWave
                       ? Mathf.Min(maxBruteShare, bruteShare + bruteSharePerWave * (wave - brutesFromWave))
                       : 0f;
        }
    }
}
