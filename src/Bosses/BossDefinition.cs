/*
 * Describes a boss as data: per-ability parameters, phases entered at health thresholds, overall
 * stats with an ordered ability list, and per-cycle difficulty scaling. BossBrain builds one
 * behaviour per Abilities entry in list order, so an ability's position in Abilities is the index
 * AbilityIndex returns and events carry. Phase-indexed arrays are read through clamped lookups, so
 * the last entry covers every later phase.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>An ability as data: kinds map to behaviours, everything else (who, what, when, where)
    /// is parameters.</summary>
    [Serializable]
    public sealed class BossAbilityDef
    {
        /// <summary>
        /// Matched by exact string; with duplicate ids the first entry wins.
        /// </summary>
        public string id;
        public string displayName;
        public BossAbilityKind kind;

        [Header("Selection")]
        [Tooltip("First phase (0-based) the ability is used in.")]
        public int minPhase;
        /// <summary>
        /// Only weighs against other ready non-melee abilities; melee is picked whenever usable.
        /// </summary>
        public float weight = 1f;
        [Tooltip("Seconds between uses (scaled by phase and cycle cadence).")]
        public float cooldown = 6f;
        [Tooltip("Seconds after the fight starts before the first use.")]
        public float firstDelay = 2f;
        public float minRange;
        public float maxRange = 999f;
        [Tooltip("Needs line of sight to the target.")]
        public bool needsSight;

        [Header("Timing (seconds)")]
        public float windup = 1f;
        public float active = 0.4f;
        public float recover = 0.6f;

        [Header("Damage shape")]
        public float damage = 20f;
        public float radius = 2f;
        [Tooltip("Melee wedge half-angle (degrees).")]
        public float halfAngle = 60f;
        public float knockback;

        [Header("Repeats (projectiles / rings / chained leaps or charges) per phase")]
        public int[] repeats = { 1 };
        [Tooltip("Seconds between repeats.")]
        public float repeatInterval = 0.5f;
        [Tooltip("Metres between landing points of a volley.")]
        public float spread = 3f;
        /// <summary>
        /// Optional; when null or empty, radius is used for every phase.
        /// </summary>
        public float[] radiusByPhase;
        [Tooltip("Fraction of the target's velocity x flight time used to lead the landing point.")]
        public float lead = 0.6f;

        [Header("Projectiles")]
        public ProjectileLook look;
        public float flightTime = 1.2f;
        public float apex = 6f;
        [Tooltip("The held debris has a hitbox; destroying it during the wind-up staggers the boss.")]
        public bool shootableHeld;
        public float heldHealth = 140f;

        [Header("Lingering hazard")]
        public float hazardRadius;
        public float hazardDuration;
        public float hazardDps;

        [Header("Shockwave")]
        public float ringSpeed = 8.5f;
        public float ringMaxRadius = 16f;
        public float ringBand = 0.9f;
        [Tooltip("Feet this high above the slam point are safe (jump over).")]
        public float ringClearHeight = 0.42f;

        [Header("Scream")]
        public int[] summonsByPhase = { 3 };
        public float distortionSeconds = 2.4f;
        public float distortionRange = 32f;

        [Tooltip("Seconds stunned after hitting a wall (0 = never).")]
        public float stunSeconds;

        [Header("Charge / leap")]
        public float speed = 14f;
        public float maxDistance = 22f;
        public float width = 3f;

        /// <summary>
        /// E.g. repeats {1, 2, 3} gives 3 for phase 5 and 1 for a negative phase; a null or empty
        /// array gives 1.
        /// </summary>
        public int RepeatsFor(int phase) => Pick(repeats, phase, 1);
        public float RadiusFor(int phase) => radiusByPhase == null || radiusByPhase.Length == 0 ? radius : Pick(radiusByPhase, phase);
        /// <summary>
        /// Defaults to no summons when the array is null or empty.
        /// </summary>
        public int SummonsFor(int phase) => Pick(summonsByPhase, phase, 0);

        private static int Pick(int[] a, int phase, int fallback)
            => a == null || a.Length == 0 ? fallback : a[Mathf.Clamp(phase, 0, a.Length - 1)];

        /// <summary>
        /// Has no null or empty guard, so callers check first, as RadiusFor does.
        /// </summary>
        private static float Pick(float[] a, int phase) => a[Mathf.Clamp(phase, 0, a.Length - 1)];
    }

    /// <summary>One act of the fight, entered on a health threshold.</summary>
    [Serializable]
    public sealed class BossPhaseDef
    {
        public string name;
        [Tooltip("Health fraction at which this phase begins (1 for the first).")]
        public float threshold = 1f;
        public float speedMultiplier = 1f;
        [Tooltip("Ability cooldown multiplier (< 1 = more often).")]
        public float cooldownMultiplier = 1f;
        [Tooltip("Body damage multiplier from this phase on (armour breaking off). Negative = keep the boss default.")]
        public float bodyMultiplier = -1f;
        [Tooltip("Model parts (by name) that break off when this phase begins, exposing their weak spots.")]
        public string[] breakParts;
    }

    /// <summary>A boss as data: looks, toughness, movement, phases and abilities.</summary>
    public sealed class BossDefinition
    {
        public string Id;
        public string Name;
        public string Title;
        public string ShortName;
        public BossModelKind Model;
        public BossDeathKind Death;
        public Color Accent;
        public Color Glow;

        [Header("Toughness")]
        public float MaxHealth = 3000;
        public float HeadshotBodyMultiple = 4f;
        public float HeadMultiplier = 1f;
        public float HeadExposedMultiplier = 1.6f;
        public float WeakSpotMultiplier = 0.75f;
        public float BodyMultiplier = 1f;
        public float WeakSpotHealth;
        public float WeakSpotBurstBonus;

        [Header("Movement")]
        public float Speed = 2f;
        /// <summary>
        /// Degrees per second used by BossBrain's turning.
        /// </summary>
        public float TurnSpeed = 160f;
        /// <summary>
        /// Pause after each ability ends, scaled by the boss's CooldownMultiplier.
        /// </summary>
        public float GlobalCooldown = 1.2f;
        /// <summary>
        /// Orbit radius, or the hold distance when chasing; 0 makes chasing hold at 1.9 m.
        /// </summary>
        public float PreferredRange;
        /// <summary>
        /// When set, BossBrain circles the target at PreferredRange instead of closing in.
        /// </summary>
        public bool Orbit;

        public readonly List<BossPhaseDef> Phases = new(3);
        public readonly List<BossAbilityDef> Abilities = new(5);

        /// <summary>
        /// Linear search returning null when no id matches.
        /// </summary>
        public BossAbilityDef Ability(string id)
        {
            for (int i = 0; i < Abilities.Count; i++) if (Abilities[i].id == id) return Abilities[i];
            return null;
        }

        public int AbilityIndex(string id)
        {
            for (int i = 0; i < Abilities.Count; i++) if (Abilities[i].id == id) return i;
            return -1;
        }
    }

    /// <summary>Per-cycle difficulty multipliers; a paired fight gets less health.</summary>
    public readonly struct BossScaling
    {
        public readonly float Health;
        public readonly float Cadence;
        public readonly float Damage;
        public readonly float Speed;
        public readonly int Cycle;

        public BossScaling(float health, float cadence, float damage, float speed, int cycle)
        {
            Health = health;
            Cadence = cadence;
            Damage = damage;
            Speed = speed;
            Cycle = cycle;
        }

        /// <summary>
        /// Neutral scaling: every multiplier 1, cycle 0.
        /// </summary>
        public static BossScaling One => new(1f, 1f, 1f, 1f, 0);

        public static BossScaling ForCycle(int cycle, bool paired)
        {
            // Negative cycles count as cycle 0.
            int c = Mathf.Max(0, cycle);
            float pair = paired ? 0.7f : 1f;
            // E.g. cycle 2 paired gives health 1.9 × 0.7 = 1.33, cadence 1 / 1.36 ≈ 0.735, damage
            // 1.3 and speed 1.12; speed reaches its 1.3 cap at cycle 5.
            return new BossScaling(
                health: (1f + 0.45f * c) * pair,
                cadence: 1f / (1f + 0.18f * c),
                damage: 1f + 0.15f * c,
                speed: Mathf.Min(1.3f, 1f + 0.06f * c),
                cycle: c);
        }
    }
}
