using System;
using UnityEngine;

namespace HeadPoper.Targets
{
    /// <summary>
    /// Build-and-balance tunables for a bot: silhouette proportions and hit HP. Pure data.
    /// </summary>
    [Serializable]
    public sealed class BotBlueprint
    {
        [Tooltip("Head sphere diameter.")]
        public float headDiameter = 0.3f;
        [Tooltip("Height of the body capsule (feet to shoulders).")]
        public float bodyHeight = 1.45f;
        public float bodyRadius = 0.28f;
        [Tooltip("Vertical gap between capsule top and head bottom.")]
        public float neckGap = 0.02f;

        /// <summary>
        /// Height of the head sphere's centre above the feet.
        /// </summary>
        public float HeadCenterHeight => bodyHeight + neckGap + headDiameter * 0.5f;

        public float maxHealth = 100f;

        [Tooltip("Body hitbox damage multiplier applied to the weapon's body damage (head damage comes from the weapon).")]
        public float bodyDamageMultiplier = 1f;
    }
}
