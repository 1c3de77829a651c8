// Stand-in for Unity's small physics types (UnityEngine): RaycastHit, PhysicsMaterial and the enums the
// game's scripts use.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        private Collider m_Collider;
        private Vector3 m_Point, m_Normal;
        private float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;
        /// <summary>
        /// Point, normal and distance are read-only in this stub, whereas Unity's RaycastHit lets
        /// scripts set them.
        /// </summary>
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Transform transform
        {
            get
            {
                if (m_Collider == null) return null;
                var body = m_Collider.attachedRigidbody;
                return body != null ? body.transform : m_Collider.transform;
            }
        }
    }

    /// <summary>Surface bounce and friction; read by the Rigidbody stand-in's contacts.</summary>
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }

        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine bounceCombine { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }

        internal static float Combine(float a, PhysicsMaterialCombine ma, float b, PhysicsMaterialCombine mb)
        {
            // The higher of the two modes wins: Average < Minimum < Multiply < Maximum.
            var mode = Rank(ma) >= Rank(mb) ? ma : mb;
            switch (mode)
            {
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Minimum: return Math.Min(a, b);
                case PhysicsMaterialCombine.Maximum: return Math.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        private static int Rank(PhysicsMaterialCombine m) =>
            m == PhysicsMaterialCombine.Minimum ? 1 : m == PhysicsMaterialCombine.Multiply ? 2 : m == PhysicsMaterialCombine.Maximum ? 3 : 0;
    }
}
