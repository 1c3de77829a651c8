/*
 * Holds the four boss definitions, built lazily on first access, and maps a boss wave index to one
 * or two encounters. The Order array drives both which boss leads a wave and which partner joins
 * it once waves become pairs. BossEncounter only pairs a definition with the scaling chosen for
 * it. The definitions are shared instances, so every caller of Get or All receives the same
 * objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// An immutable pair that ties the chosen boss definition to its scaling for one slot of a boss
    /// wave.
    /// </summary>
    public readonly struct BossEncounter
    {
        public readonly BossDefinition Definition;
        public readonly BossScaling Scaling;

        public BossEncounter(BossDefinition definition, BossScaling scaling)
        {
            Definition = definition;
            Scaling = scaling;
        }
    }

    // The four bosses and their rotation. During the first cycle each boss
    // wave brings one boss in Order; from the second cycle on every boss wave
    // is a pair, scaled per cycle.
    public static class BossRoster
    {
        public const string Bloater = "bloater";
        public const string Hurler = "hurler";
        public const string Shrieker = "shrieker";
        public const string Warden = "warden";

        /// <summary>
        /// Rotation order; the index of a boss here also decides its partner in ForBossWave.
        /// </summary>
        public static readonly string[] Order = { Bloater, Hurler, Shrieker, Warden };

        private static readonly List<BossDefinition> Definitions = new List<BossDefinition>(4);

        /// <summary>
        /// Returns the live shared list and fills it first if it is empty.
        /// </summary>
        public static IReadOnlyList<BossDefinition> All
        {
            get { EnsureDefaults(); return Definitions; }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive id. A null or unknown id returns null, which
        /// ForBossWave relies on to fall back to the rotation.
        /// </summary>
        public static BossDefinition Get(string id)
        {
            EnsureDefaults();
            for (int i = 0; i < Definitions.Count; i++)
            {
                if (Definitions[i].Id == id) return Definitions[i];
            }
            return null;
        }

        // Encounters for the given boss wave index; forcedId (tests / tools)
        // overrides only the FIRST slot.
        public static List<BossEncounter> ForBossWave(int bossWaveIndex, string forcedId = null,
            bool forcePair = false)
        {
            EnsureDefaults();
            // Negative indices are treated as 0. With four bosses, indices 0 to 3 form cycle 0 and
            // 4 to 7 form cycle 1.
            int n = Mathf.Max(0, bossWaveIndex);
            int count = Order.Length;
            int cycle = n / count;
            bool pair = cycle >= 1 || forcePair;
            var list = new List<BossEncounter>(2);
            // An unknown or null forcedId makes Get return null, so the rotation boss Order[n % 4]
            // is used instead.
            BossDefinition first = Get(forcedId) ?? Get(Order[n % count]);
            // The first slot is scaled as a pair whenever the wave is a pair, so both slots get
            // the same scaling arguments.
            list.Add(new BossEncounter(first, BossScaling.ForCycle(cycle, pair)));
            if (pair)
            {
                // The partner is derived from the first boss, including a forced one, not from n
                // directly.
                int firstIndex = System.Array.IndexOf(Order, first.Id);
                // Partner comes later in the order, wrapping; one further on
                // after the second cycle.
                int step = 1 + (cycle > 1 ? 1 : 0);
                // Example: index 5 is cycle 1, first is hurler (index 1), step 1 gives shrieker;
                // index 9 is cycle 2, first is hurler, step 2 gives warden (index 3).
                int partner = (firstIndex + step) % count;
                BossDefinition second = Get(Order[partner]);
                if (second == first) second = Get(Order[(firstIndex + 1) % count]);
                list.Add(new BossEncounter(second, BossScaling.ForCycle(cycle, true)));
            }
            return list;
        }

        /// <summary>
        /// Falls back to the raw id when the id is unknown, so callers always get text to show.
        /// </summary>
        public static string ShortName(string id)
        {
            BossDefinition d = Get(id);
            return d != null ? d.ShortName : id;
        }

        // ----- definitions ------------------------------------------------------

        private static void EnsureDefaults()
        {
            // Filled only once per run; ResetStatics clears the list so the next play session
            // rebuilds it.
            if (Definitions.Count > 0) return;
            Definitions.Add(CreateBloater());
            Definitions.Add(CreateHurler());
            Definitions.Add(CreateShrieker());
            Definitions.Add(CreateWarden());
        }

        /// <summary>
        /// The shared swipe that every boss carries; only damage, windup and reach vary. The hit
        /// radius is reach plus 0.6, so a reach of 2.4 hits out to 3.0.
        /// </summary>
        private static BossAbilityDef Melee(float damage, float windup, float range)
        {
            return new BossAbilityDef
            {
                id = "swipe",
                displayName = "Swipe",
                kind = BossAbilityKind.Melee,
                weight = 6f,
                cooldown = 2.2f,
                firstDelay = 0f,
                maxRange = range,
                windup = windup,
                active = 0.15f,
                recover = 0.7f,
                damage = damage,
                radius = range + 0.6f,
                halfAngle = 62f,
                knockback = 6f
            };
        }

        /// <summary>
        /// Slow, short-range, heavy boss whose ranged and area attacks leave lingering hazards. Its
        /// weak spot has its own health (320) and a burst bonus, which no other boss sets.
        /// </summary>
        private static BossDefinition CreateBloater()
        {
            var d = new BossDefinition
            {
                Id = Bloater,
                Name = "THE BLOATER",
                Title = "Plague Carrier",
                ShortName = "Bloater",
                Model = BossModelKind.Bloater,
                Death = BossDeathKind.PlagueBurst,
                Accent = new Color(0.55f, 0.95f, 0.2f),
                Glow = new Color(0.5f, 1f, 0.15f),
                MaxHealth = 3000f,
                HeadMultiplier = 1.15f,
                HeadExposedMultiplier = 1.15f,
                WeakSpotMultiplier = 0.8f,
                BodyMultiplier = 1.0f,
                WeakSpotHealth = 320f,
                WeakSpotBurstBonus = 160f,
                Speed = 1.55f,
                PreferredRange = 0f,
                TurnSpeed = 90f,
                GlobalCooldown = 1.3f
            };
            // Phases are listed from highest to lowest threshold. The by-phase arrays in the
            // abilities below have three entries, one for each of these phases.
            d.Phases.Add(new BossPhaseDef { threshold = 1.0f, name = "Plague Carrier" });
            d.Phases.Add(new BossPhaseDef { threshold = 0.66f, name = "Festering", cooldownMultiplier = 0.85f });
            d.Phases.Add(new BossPhaseDef { threshold = 0.33f, name = "Ruptured", speedMultiplier = 1.4f, cooldownMultiplier = 0.75f });
            // Damage 24, windup 0.7 and reach 2.4, giving a 3.0 hit radius.
            d.Abilities.Add(Melee(24f, 0.7f, 2.4f));
            // Lobbed volley: 3, 3 and then 5 globs 0.12 seconds apart, aimed 0.55 ahead and
            // scattered by 3.6. Each landing leaves a 2-unit hazard dealing 12 per second for 6
            // seconds. Line of sight is not required.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "glob_lob",
                displayName = "Glob Lob",
                kind = BossAbilityKind.ArcThrow,
                look = ProjectileLook.Glob,
                weight = 3f,
                cooldown = 5f,
                firstDelay = 1.5f,
                minRange = 5f,
                maxRange = 40f,
                needsSight = false,
                windup = 1.0f,
                active = 0.3f,
                recover = 0.8f,
                damage = 20f,
                radius = 1.7f,
                repeats = new[] { 3, 3, 5 },   // 5 globs at P3
                repeatInterval = 0.12f,        // a tight volley the player must dodge between
                spread = 3.6f,                 // landing scatter between the shots
                lead = 0.55f,
                flightTime = 1.2f,
                apex = 6.5f,
                hazardRadius = 2f,
                hazardDuration = 6f,
                hazardDps = 12f
            });
            // The cloud grows from 6.5 in the first phase to 8 in the later two; it is used only
            // within 9 units.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "miasma",
                displayName = "Miasma",
                kind = BossAbilityKind.Cloud,
                weight = 5f,
                cooldown = 11f,
                firstDelay = 4f,
                maxRange = 9f,
                windup = 1.6f,
                active = 0.5f,
                recover = 0.6f,
                radius = 6.5f,
                radiusByPhase = new[] { 6.5f, 8f, 8f },
                hazardDuration = 7f,
                hazardDps = 16f
            });
            return d;
        }

        /// <summary>
        /// A mid-range thrower that keeps 7 units away. Its body takes 0.85 damage while an exposed
        /// head takes 1.6.
        /// </summary>
        private static BossDefinition CreateHurler()
        {
            var d = new BossDefinition
            {
                Id = Hurler,
                Name = "THE HURLER",
                Title = "Wrecking Brute",
                ShortName = "Hurler",
                Model = BossModelKind.Hurler,
                Death = BossDeathKind.Explode,
                Accent = new Color(1f, 0.55f, 0.15f),
                Glow = new Color(1f, 0.45f, 0.08f),
                MaxHealth = 3400f,
                HeadMultiplier = 1.0f,
                HeadExposedMultiplier = 1.6f,
                WeakSpotMultiplier = 0.7f,
                BodyMultiplier = 0.85f,
                Speed = 2.3f,
                PreferredRange = 7f,
                TurnSpeed = 120f,
                GlobalCooldown = 1.1f
            };
            d.Phases.Add(new BossPhaseDef { threshold = 1.0f, name = "Wrecking Brute" });
            d.Phases.Add(new BossPhaseDef { threshold = 0.66f, name = "Unhinged", cooldownMultiplier = 0.9f });
            d.Phases.Add(new BossPhaseDef { threshold = 0.33f, name = "Earthbreaker", speedMultiplier = 1.2f, cooldownMultiplier = 0.8f });
            // Damage 28, windup 0.75 and reach 2.8, giving a 3.4 hit radius.
            d.Abilities.Add(Melee(28f, 0.75f, 2.8f));
            // Throws one chunk, then two from the second phase on, 0.75 seconds apart. The held
            // chunk has 150 health and can be shot, and the ability carries a 2-second stun.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "hurl",
                displayName = "Debris Hurl",
                kind = BossAbilityKind.ArcThrow,
                look = ProjectileLook.Debris,
                weight = 4f,
                cooldown = 4.5f,
                firstDelay = 1f,
                minRange = 6f,
                maxRange = 45f,
                windup = 1.35f,
                active = 0.30f,
                recover = 0.8f,
                damage = 32f,
                radius = 2.3f,
                knockback = 5.0f,
                repeats = new[] { 1, 2, 2 },
                repeatInterval = 0.75f,
                spread = 0f,
                lead = 0.7f,
                flightTime = 1.25f,
                apex = 7f,
                shootableHeld = true,
                heldHealth = 150f,
                stunSeconds = 2f
            });
            // An expanding ring moving at 8.5 units per second out to a radius of 18 with a
            // 0.9-wide band; the ring clear height is 0.42.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "slam",
                displayName = "Ground Slam",
                kind = BossAbilityKind.Shockwave,
                weight = 4f,
                cooldown = 8f,
                firstDelay = 4f,
                maxRange = 15f,
                windup = 1.1f,
                active = 0.40f,
                recover = 0.9f,
                damage = 28f,
                radius = 2.8f,
                knockback = 7f,
                repeats = new[] { 1, 1, 2 },     // second ring at P3, slightly after the first
                repeatInterval = 0.6f,
                ringSpeed = 8.5f,
                ringMaxRadius = 18f,
                ringBand = 0.9f,
                ringClearHeight = 0.42f
            });
            return d;
        }

        /// <summary>
        /// The fastest and lowest-health boss. It orbits at 12 units and turns at 260 degrees per
        /// second; its head takes only 0.5 damage unless exposed, when it takes 1.8.
        /// </summary>
        private static BossDefinition CreateShrieker()
        {
            var d = new BossDefinition
            {
                Id = Shrieker,
                Name = "THE SHRIEKER",
                Title = "Banshee Matriarch",
                ShortName = "Shrieker",
                Model = BossModelKind.Shrieker,
                Death = BossDeathKind.Explode,
                Accent = new Color(0.78f, 0.45f, 1f),
                Glow = new Color(0.75f, 0.35f, 1f),
                MaxHealth = 2600f,
                HeadMultiplier = 0.5f,
                HeadExposedMultiplier = 1.8f,
                WeakSpotMultiplier = 0.7f,
                BodyMultiplier = 1.0f,
                Speed = 4.6f,
                PreferredRange = 12f,
                Orbit = true,
                TurnSpeed = 260f,
                GlobalCooldown = 0.9f
            };
            d.Phases.Add(new BossPhaseDef { threshold = 1.0f, name = "Banshee Matriarch" });
            d.Phases.Add(new BossPhaseDef { threshold = 0.66f, name = "Frenzied", speedMultiplier = 1.15f, cooldownMultiplier = 0.9f });
            // The second and third phases each use a 1.15 speed multiplier, while the cooldown
            // multiplier drops from 0.9 to 0.65.
            d.Phases.Add(new BossPhaseDef { threshold = 0.33f, name = "Wailing", speedMultiplier = 1.15f, cooldownMultiplier = 0.65f });
            d.Abilities.Add(Melee(22f, 0.5f, 2.4f));
            // The summon count runs 3, 3 and 4 across the phases; the distortion lasts 2.4 seconds
            // within 32 units.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "shriek",
                displayName = "Shriek",
                kind = BossAbilityKind.Scream,
                weight = 4f,
                cooldown = 13f,
                firstDelay = 5f,
                windup = 1.0f,
                active = 1.6f,
                recover = 0.6f,
                damage = 8f,
                radius = 5f,
                summonsByPhase = new[] { 3, 3, 4 },
                distortionSeconds = 2.4f,
                distortionRange = 32f
            });
            // A jump used between 6 and 26 units, aimed 0.3 ahead with a 4.5-unit apex.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "pounce",
                displayName = "Pounce",
                kind = BossAbilityKind.Leap,
                weight = 5f,
                cooldown = 5f,
                firstDelay = 2f,
                minRange = 6f,
                maxRange = 26f,
                windup = 0.8f,
                active = 0.85f,
                recover = 0.7f,
                damage = 30f,
                radius = 2.6f,
                knockback = 7f,
                lead = 0.3f,
                apex = 4.5f,
                repeats = new[] { 1, 2, 2 },     // from P2: two pounces in a row
                repeatInterval = 0.35f
            });
            return d;
        }

        /// <summary>
        /// The heaviest boss, with its body almost fully plated at 0.12. Body damage rises to 0.35
        /// and then 0.6 as the named plate parts break at each phase change.
        /// </summary>
        private static BossDefinition CreateWarden()
        {
            var d = new BossDefinition
            {
                Id = Warden,
                Name = "THE WARDEN",
                Title = "Iron Jailer",
                ShortName = "Warden",
                Model = BossModelKind.Warden,
                Death = BossDeathKind.Explode,
                Accent = new Color(0.35f, 0.85f, 1f),
                Glow = new Color(0.4f, 0.9f, 1f),
                MaxHealth = 3600f,
                HeadMultiplier = 1.0f,
                HeadExposedMultiplier = 1.75f,   // intact: 1.0 * 1.75 = 1.75, highest "intact" weak spot
                WeakSpotMultiplier = 1.0f,
                BodyMultiplier = 0.12f,        // plated
                Speed = 2f,
                PreferredRange = 0f,
                TurnSpeed = 110f,
                GlobalCooldown = 1.2f
            };
            d.Phases.Add(new BossPhaseDef { threshold = 1.0f, name = "Iron Jailer" });
            d.Phases.Add(new BossPhaseDef
            {
                threshold = 0.66f,
                name = "Unshackled",
                speedMultiplier = 1.1f,
                cooldownMultiplier = 0.9f,
                bodyMultiplier = 0.35f,                          // both shoulder pauldrons gone
                breakParts = new[] { "Plate_ShoulderL", "Plate_ShoulderR" }
            });
            d.Phases.Add(new BossPhaseDef
            {
                threshold = 0.33f,
                name = "Last Rites",
                speedMultiplier = 1.15f,
                cooldownMultiplier = 0.8f,
                bodyMultiplier = 0.6f,                           // chest plate gone
                breakParts = new[] { "Plate_Chest" }
            });
            // Damage 30, windup 0.8 and reach 2.8, giving a 3.4 hit radius.
            d.Abilities.Add(Melee(30f, 0.8f, 2.8f));
            // Needs line of sight between 6 and 30 units; it travels at speed 14 for up to 24
            // units in a 3.2-wide lane and stuns for 2.2 seconds.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "charge",
                displayName = "Sweeping Charge",
                kind = BossAbilityKind.Charge,
                weight = 4f,
                cooldown = 6.5f,
                firstDelay = 1.5f,
                minRange = 6f,
                maxRange = 30f,
                needsSight = true,
                windup = 1.25f,
                active = 2f,
                recover = 0.8f,
                damage = 35f,
                knockback = 10f,
                width = 3.2f,
                speed = 14f,
                maxDistance = 24f,
                stunSeconds = 2.2f,
                repeats = new[] { 1, 1, 2 },     // P3: a second charge
                repeatInterval = 0.7f
            });
            // Close-range area blast, used only within 5.5 units, with a 4.8 radius.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "chain_sweep",
                displayName = "Chain Sweep",
                kind = BossAbilityKind.SelfBlast,
                weight = 5f,
                cooldown = 6f,
                firstDelay = 3f,
                maxRange = 5.5f,
                windup = 1.1f,
                active = 0.5f,
                recover = 0.7f,
                damage = 30f,
                radius = 4.8f,
                knockback = 8f
            });
            // Same Shockwave kind as the Hurler's slam but shorter: ring speed 7.5, maximum radius
            // 15, gated by minPhase 1.
            d.Abilities.Add(new BossAbilityDef
            {
                id = "iron_quake",
                displayName = "Iron Quake",
                kind = BossAbilityKind.Shockwave,
                minPhase = 1,
                weight = 3f,
                cooldown = 9f,
                firstDelay = 0f,
                maxRange = 14f,
                windup = 1.2f,
                active = 0.4f,
                recover = 0.9f,
                damage = 26f,
                radius = 2.6f,
                knockback = 6f,
                repeats = new[] { 1, 1, 2 },
                repeatInterval = 0.6f,
                ringSpeed = 7.5f,
                ringMaxRadius = 15f,
                ringBand = 0.9f,
                ringClearHeight = 0.42f
            });
            return d;
        }

        /// <summary>
        /// Runs at subsystem registration on each play start, so a run without domain reload does
        /// not keep the previous session's definition objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Definitions.Clear();
        }
    }
}
