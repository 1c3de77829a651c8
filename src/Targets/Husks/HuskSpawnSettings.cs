/*
 * Serializable tuning for husk spawning read by the spawner: where edge spots are laid out, which
 * spots are refused near the player or in view, how far husks keep apart, how hidden spots are
 * favoured and how long corpses linger.
 */
using System;
using UnityEngine;

namespace HeadPoper.Targets.Husks
{
    // Where and how husks may appear around the player.
    [Serializable]
    public sealed class HuskSpawnSettings
    {
        /// <summary>
        /// When the arena supplies its own husk rules, edge inset, edge spacing and minimum player
        /// distance are read from those rules instead; the cone, separation, hidden weight and
        /// despawn delay always come from here.
        /// </summary>
        [Tooltip("Spawn spots are generated along the arena edge, this far (metres) inside the walls.")]
        public float edgeInset = 1.5f;
        [Tooltip("Spacing (metres) between generated edge spawn spots.")]
        public float edgeSpacing = 2.5f;
        [Tooltip("Never spawn closer than this (metres, flat) to the player.")]
        public float minPlayerDistance = 12f;
        [Tooltip("Half-angle (degrees) of the cone in front of the player's view where nearby spawns are refused.")]
        public float frontConeHalfAngle = 35f;
        [Tooltip("Inside the front cone, spawns closer than this (metres) are refused (no popping in right in your face).")]
        public float frontConeDistance = 26f;
        [Tooltip("Minimum flat distance (metres) from any living husk.")]
        public float minSeparation = 1.6f;
        [Tooltip("Weight multiplier for spots the player cannot currently see (husks prefer to shamble in from cover).")]
        public float hiddenWeight = 3f;
        [Tooltip("Seconds a dead husk stays (death effects) before being destroyed.")]
        public float despawnDelay = 0.6f;
    }
}
