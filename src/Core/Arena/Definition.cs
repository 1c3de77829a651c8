/*
 * Serializable arena data: block and peek-spawn records, husk spawn rules, and the definition
 * tying an id, unlock level, layout and theme together, plus ArenaInfo, the read-only result
 * ArenaBuilder.Build returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HeadPoper.Targets;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// Chooses the visuals ArenaBuilder adds over a block's collider. Cover gets cover styling
    /// and may get a perch cap, Platform gets a trim band and skirt, and Accent gets an accent
    /// slab.
    /// </summary>
    public enum BlockStyle
    {
        Cover,
        Platform,
        Accent,
    }

    [Serializable]
    public struct ArenaBlock
    {
        public Vector3 center;
        /// <summary>
        /// Full box extents around center; ArenaBuilder uses both values directly for the collider
        /// and visuals.
        /// </summary>
        public Vector3 size;
        public BlockStyle style;

        public ArenaBlock(Vector3 center, Vector3 size, BlockStyle style)
        {
            this.center = center;
            this.size = size;
            this.style = style;
        }
    }

    [Serializable]
    public struct PeekSpawn
    {
        public Vector3 position;
        /// <summary>
        /// The three peek values are passed unchanged to SpawnPoint.ConfigurePeek in this order.
        /// </summary>
        public Vector3 peekDirection;
        public float peekDistance;
        public float shoulderDistance;

        public PeekSpawn(Vector3 position, Vector3 peekDirection, float peekDistance, float shoulderDistance)
        {
            this.position = position;
            this.peekDirection = peekDirection;
            this.peekDistance = peekDistance;
            this.shoulderDistance = shoulderDistance;
        }
    }

    [Serializable]
    public sealed class HuskSpawnRules
    {
        [Tooltip("Generate spots along the inner wall perimeter.")]
        public bool useEdges = true;

        [Tooltip("Edge spots are generated this far (metres) inside the walls.")]
        public float edgeInset = 1.5f;

        [Tooltip("Spacing (metres) between generated edge spots.")]
        public float edgeSpacing = 2.5f;

        [Tooltip("Never spawn closer than this (metres, flat) to the player. " +
                 "Scale down for small arenas.")]
        public float minPlayerDistance = 12f;

        [Tooltip("Extra hand-placed feet positions (e.g. doorways, stair tops).")]
        public List<Vector3> extraSpots = new List<Vector3>();
    }

    [Serializable]
    public sealed class ArenaDefinition
    {
        public string id;
        public string displayName;
        [TextArea]
        public string description;
        public int unlockLevel;
        public DefenseLayout defense;

        /// <summary>
        /// Reports a zero size when layout has been set to null.
        /// </summary>
        public Vector2 Size => layout != null ? layout.size : Vector2.zero;

        /// <summary>
        /// Defaults to an empty layout, so a freshly constructed definition can be built without
        /// assigning one.
        /// </summary>
        public ArenaLayout layout = new ArenaLayout();
        public ArenaTheme theme = new ArenaTheme();
    }

    public sealed class ArenaInfo
    {
        public ArenaInfo(
            Bounds innerBounds,
            Vector3 playerSpawnPosition,
            Quaternion playerSpawnRotation,
            IReadOnlyList<SpawnPoint> botSpawnPoints,
            HuskSpawnRules huskRules = null,
            ArenaDefinition definition = null,
            Transform root = null)
        {
            InnerBounds = innerBounds;
            PlayerSpawnPosition = playerSpawnPosition;
            PlayerSpawnRotation = playerSpawnRotation;
            BotSpawnPoints = botSpawnPoints;
            // A null husk-rules argument becomes default rules: edge spots enabled, 1.5 m inset,
            // 2.5 m spacing and 12 m minimum player distance.
            HuskRules = huskRules ?? new HuskSpawnRules();
            Definition = definition;
            Root = root;
        }

        /// <summary>
        /// The playable interior box from the floor top to the wall height, excluding wall
        /// thickness.
        /// </summary>
        public Bounds InnerBounds { get; }
        public Vector3 PlayerSpawnPosition { get; }
        public Quaternion PlayerSpawnRotation { get; }
        public IReadOnlyList<SpawnPoint> BotSpawnPoints { get; }
        public HuskSpawnRules HuskRules { get; }
        public ArenaDefinition Definition { get; }
        public Transform Root { get; }
    }
}
