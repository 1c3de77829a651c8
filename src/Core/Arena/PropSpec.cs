/*
 * A serializable record for one prop: kind, anchor position, yaw, per-axis scale, palette colour
 * index and collision mode, plus the derived rotation and zero-safe scale that PropFactory's
 * placement reads.
 */
using System;
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    /// <summary>
    /// One content object an <see cref="ArenaAuthoring"/> draws inside the arena.
    /// </summary>
    [Serializable]
    public struct PropSpec
    {
        public PropKind kind;
        [Tooltip("Floor footprint centre in arena space (y = the surface it stands on); wall props: point on the wall face.")]
        public Vector3 position;
        [Tooltip("Rotation about Y in degrees.")]
        public float yaw;
        [Tooltip("Per-axis size multiplier (zero components count as 1).")]
        public Vector3 scale;
        [Tooltip("Palette.props colour index; -1 = the kind's default.")]
        public int colorIndex;
        public PropCollision collision;

        /// <summary>
        /// The short form uses unit scale and Auto collision, so the kind's default collider
        /// applies.
        /// </summary>
        public PropSpec(PropKind kind, Vector3 position, float yaw = 0f, int colorIndex = -1)
        {
            this.kind = kind;
            this.position = position;
            this.yaw = yaw;
            scale = Vector3.one;
            this.colorIndex = colorIndex;
            collision = PropCollision.Auto;
        }

        /// <summary>
        /// The full form stores scale as given; zero components are corrected only when read
        /// through SafeScale.
        /// </summary>
        public PropSpec(PropKind kind, Vector3 position, float yaw, Vector3 scale, int colorIndex = -1, PropCollision collision = PropCollision.Auto)
        {
            this.kind = kind;
            this.position = position;
            this.yaw = yaw;
            this.scale = scale;
            this.colorIndex = colorIndex;
            this.collision = collision;
        }

        /// <summary>
        /// Each zero component reads as 1, so (0, 2, 0) becomes (1, 2, 1). A default-constructed
        /// spec, whose scale is all zero, reads as unit scale. Negative values pass through.
        /// </summary>
        public Vector3 SafeScale => new Vector3(scale.x == 0f ? 1f : scale.x, scale.y == 0f ? 1f : scale.y, scale.z == 0f ? 1f : scale.z);

        /// <summary>
        /// Yaw only; pitch and roll are never applied.
        /// </summary>
        public Quaternion Rotation => Quaternion.Euler(0f, yaw, 0f);
    }
}
