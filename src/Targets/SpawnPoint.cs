using UnityEngine;

namespace HeadPoper.Targets
{
    // Marks a point on navmesh where a bot may spawn.
    public sealed class SpawnPoint : MonoBehaviour
    {
        // The bot currently using this point, or null when free.
        public Bot Occupant { get; internal set; }
        /// <summary>
        /// Free is derived purely from Occupant, so clearing Occupant is what releases the point.
        /// </summary>
        public bool IsFree => Occupant == null;
        public Vector3 Position => transform.position;

        // The point's spawn style, set per point at build time from what is around it.
        public SpawnKind Kind { get; private set; }
        /// <summary>
        /// Defaults of 2 m and +x apply until a Configure call.
        /// </summary>
        public float LaneHalfWidth { get; private set; } = 2f;
        public Vector3 PeekDirection { get; private set; } = Vector3.right;
        public float PeekDistance { get; private set; }
        public float ShoulderDistance { get; private set; }

        /// <summary>
        /// Leaves earlier peek values in place, since only Kind and lane width change.
        /// </summary>
        internal void ConfigureOpen(float laneHalfWidth)
        {
            Kind = SpawnKind.Open;
            LaneHalfWidth = laneHalfWidth;
        }

        internal void ConfigurePeek(Vector3 direction, float peekDistance, float shoulderDistance)
        {
            Kind = SpawnKind.Peek;
            direction.y = 0f;
            // Flattened to horizontal. A near-vertical or zero input such as (0,1,0) falls back to
            // +x.
            PeekDirection = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.right;
            PeekDistance = peekDistance;
            ShoulderDistance = shoulderDistance;
        }

        private void OnDrawGizmos()
        {
            // Red means occupied, cyan a free peek point, green a free open point.
            Gizmos.color = IsFree ? (Kind == SpawnKind.Peek ? Color.cyan : Color.green) : Color.red;
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.9f, 0.3f);
            if (Kind == SpawnKind.Peek)
            {
                Gizmos.DrawLine(transform.position + Vector3.up, transform.position + Vector3.up + PeekDirection * PeekDistance);
            }
        }
    }
}
