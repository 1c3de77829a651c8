/*
 * Holds a boss's snapshot of its current target: validity, id, feet and eye positions, velocity,
 * distance and line of sight.
 */
using UnityEngine;
using HeadPoper.Player;

namespace HeadPoper.Bosses
{
    /// <summary>The boss's reading of its current target.</summary>
    public struct BossSense
    {
        public bool Valid;
        public int TargetId;
        public Vector3 Feet;
        public Vector3 Eye;
        public Vector3 Velocity;
        public float Distance;
        public bool HasSight;
    }
}
