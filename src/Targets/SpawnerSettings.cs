/*
 * Serializable tuning values for spawning bots: how many stay alive, the delays between a kill,
 * its despawn and its replacement, and the player-distance, bot-separation, recent-use and peeker
 * limits applied when a spawn point is chosen. Fields are public with defaults only, and nothing
 * here checks their ranges.
 */
using UnityEngine;

namespace HeadPoper.Targets
{
    [System.Serializable]
    public sealed class SpawnerSettings

    {

        [Tooltip("Number of bots kept alive.")]

        public int maxAlive = 5;

        [Tooltip("Seconds after a kill before a replacement spawns.")]

        public float respawnDelay = 1f;

        [Tooltip("Seconds a dead bot stays in the world (time for death effects) before being destroyed.")]

        public float despawnDelay = 0.35f;

        [Tooltip("Spawn points closer than this to the player (metres) are skipped.")]

        public float minPlayerDistance = 6f;

        [Tooltip("Spawn points closer than this to a living bot (metres) are skipped.")]

        public float minBotSeparation = 3f;

        [Tooltip("Number of most recently used spawn points avoided so consecutive spawns vary.")]

        public int recentPointMemory = 3;

        [Tooltip("At most this many bots may be peekers (hidden behind cover) at once, so some bots are always visible.")]

        public int maxConcurrentPeekers = 2;

    }

}
