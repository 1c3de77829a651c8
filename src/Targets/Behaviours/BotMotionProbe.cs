using UnityEngine;

namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// How far a bot can travel along a horizontal direction before its body hits geometry. The behaviours
    /// reuse the body's own dimensions: a capsule above its step height sweeps obstacles, and a short probe
    /// beyond the body's edge keeps the body from walking off a ledge. Pure query, no state.
    /// </summary>
    public static class BotMotionProbe
    {
        /// <summary>Rises this many metres before sweeping, so low steps slide under the capsule.</summary>
        private const float StepHeight = 0.2f;

        /// <summary>Largest height difference of ground that still counts as the bot's own floor.</summary>
        private const float GroundTolerance = 0.1f;

        /// <summary>
        /// Clearance kept from geometry: it is added to the capsule radius and subtracted from the
        /// hit distance.
        /// </summary>
        private const float Margin = 0.05f;

        private static int _worldMask;

        /// <summary>The Default layer, which holds the static world geometry.</summary>
        public static int WorldMask
        {
            get
            {
                // Zero marks the mask as not yet looked up.
                if (_worldMask == 0)
                {
                    _worldMask = LayerMask.GetMask("Default");
                }
                return _worldMask;
            }
        }

        /// <summary>
        /// Metres the body can advance from <paramref name="feet"/> along <paramref name="direction"/>
        /// (a unit vector) without clipping into geometry or stepping off it.
        /// </summary>
        public static float ClearDistance(Vector3 feet, Vector3 direction, float maxDistance, float radius, float height)
        {
            if (maxDistance <= 0f)
            {
                return 0f;
            }

            // Pushes transforms moved this frame into the physics scene, so the casts see current
            // positions.
            Physics.SyncTransforms();

            float extent = radius + Margin;
            // With radius 0.3 and height 1.8, extent is 0.35 and the capsule centres sit at 0.55
            // and 1.45, so the capsule's underside is at the step height.
            Vector3 worldBottom = feet + Vector3.up * (StepHeight + extent);
            // The Max keeps a short body's top centre from dropping below its bottom centre.
            Vector3 worldTop = feet + Vector3.up * Mathf.Max(height - extent, StepHeight + extent);

            float distance = maxDistance;
            if (Physics.CapsuleCast(worldBottom, worldTop, extent, direction, out RaycastHit hit, maxDistance,
                    WorldMask, QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Max(0f, hit.distance - Margin);
            }

            // Walk outward in step-height increments; the first probe that finds no ground at this floor's
            // height marks a ledge, so the bot stops one step short of it.
            for (float outset = StepHeight; ; outset += StepHeight)
            {
                // The loop always ends, because reach is capped at distance. With distance 0.7,
                // probes fall at 0.2, 0.4, 0.6 and 0.7, and a miss at 0.6 returns 0.4.
                float reach = Mathf.Min(outset, distance);
                // Each probe starts 0.5 m up, just past the body's edge, and casts 0.65 m down.
                // Ground more than 0.1 m from the feet counts as a ledge.
                Vector3 probeFrom = feet + direction * (reach + radius) + Vector3.up * (StepHeight + 0.3f);
                bool onSameFloor = Physics.Raycast(probeFrom, Vector3.down, out RaycastHit ground,
                    StepHeight + 0.3f + GroundTolerance + Margin, WorldMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(ground.point.y - feet.y) <= GroundTolerance;

                if (!onSameFloor)
                {
                    return Mathf.Max(0f, reach - StepHeight);
                }

                if (reach >= distance)
                {
                    return distance;
                }
            }
        }
    }
}
