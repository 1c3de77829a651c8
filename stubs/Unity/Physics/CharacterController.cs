// Stand-in for Unity's CharacterController (UnityEngine): an upright capsule that Move sweeps against the
// world's solid colliders in three passes (up with the step offset, sideways sliding along what it meets,
// then down), climbing steps up to stepOffset and reporting Below / Sides / Above contacts.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        // Gap kept between the capsule and what it touches (Unity's skin, kept small so feet stay on floors).
        private const float Contact = 0.005f;

        private Vector3 _center;
        private float _radius = 0.5f, _height = 2f;

        public Vector3 center { get => _center; set { _center = value; Invalidate(); } }
        public float radius { get => _radius; set { _radius = value; Invalidate(); } }
        public float height { get => _height; set { _height = value; Invalidate(); } }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        internal override bool BuildShape(out Shape shape)
        {
            Capsule(transform.position, out var a, out var b, out float r);
            shape = a == b ? Shape.Sphere(a, r) : Shape.Capsule(a, b, r);
            return true;
        }

        /// <summary>The capsule's segment and radius with the transform at position.</summary>
        private void Capsule(Vector3 position, out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            var s = t.lossyScale;
            Vector3 c = position + t.rotation * Vector3.Scale(_center, s);
            r = _radius * MaxAbs(s.x, s.z);
            float half = Mathf.Max(0f, _height * Mathf.Abs(s.y) * 0.5f - r);
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Usable) return CollisionFlags.None;
            if (motion.magnitude < minMoveDistance) return CollisionFlags.None;
            var t = transform;
            Vector3 start = Depenetrate(t.position);
            bool stepping = isGrounded && motion.y <= 0f && (motion.x != 0f || motion.z != 0f) && stepOffset > 0f;
            var flags = Pass(start, motion, stepping ? stepOffset : 0f, out var pos, out bool steep);
            // A step that ends on ground too steep to stand on is not taken.
            if (stepping && steep && pos.y > start.y + 1e-3f) flags = Pass(start, motion, 0f, out pos, out _);

            t.position = pos;
            Invalidate();
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        /// <summary>One move from start: up (with the step), sideways sliding, then down; steep tells whether
        /// the ground it ends on is over the slope limit.</summary>
        private CollisionFlags Pass(Vector3 start, Vector3 motion, float step, out Vector3 pos, out bool steep)
        {
            pos = start;
            steep = false;
            var flags = CollisionFlags.None;
            float cosSlope = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            float up = Mathf.Max(0f, motion.y), down = Mathf.Max(0f, -motion.y);

            // Up: the upward motion plus the step offset; a ceiling within the motion is Above.
            if (up + step > 0f)
            {
                float went = Cast(pos, Vector3.up, up + step, ref flags, out _);
                pos += Vector3.up * went;
                step = Mathf.Max(0f, went - up);
            }

            // Sideways: slide along walls (their horizontal normal) and slopes.
            Vector3 remaining = new Vector3(motion.x, 0f, motion.z);
            for (int i = 0; i < 4 && remaining.sqrMagnitude > 1e-12f; i++)
            {
                float dist = remaining.magnitude;
                Vector3 dir = remaining / dist;
                if (!Sweep(pos, dir, dist, out var hit))
                {
                    pos += remaining;
                    break;
                }
                pos += dir * hit.distance;
                flags |= Classify(pos, hit.point);
                remaining = dir * (dist - hit.distance);
                Vector3 n = hit.normal;
                if (n.y < cosSlope)
                {
                    n.y = 0f;
                    if (n.sqrMagnitude < 1e-8f) break;
                    n.Normalize();
                }
                remaining -= n * Vector3.Dot(remaining, n);
            }

            // Down: the downward motion plus the step taken; ground met is Below.
            if (down + step > 0f)
            {
                float went = Cast(pos, Vector3.down, down + step, ref flags, out var ground);
                pos += Vector3.down * went;
                // Steep is judged under the capsule's axis, so the rounded edge of a step does not count.
                if (ground != Vector3.zero && ground.y < cosSlope)
                {
                    Capsule(pos, out var a, out _, out float r);
                    steep = !PhysicsWorld.Raycast(a, Vector3.down, r + step + down + 0.1f, Blocks, out var below) || below.normal.y < cosSlope;
                }
            }
            return flags;
        }

        /// <summary>How far the capsule moves along dir (up to distance), adding the contact's flag.</summary>
        private float Cast(Vector3 pos, Vector3 dir, float distance, ref CollisionFlags flags, out Vector3 normal)
        {
            normal = Vector3.zero;
            if (!Sweep(pos, dir, distance, out var hit)) return distance;
            flags |= Classify(pos + dir * hit.distance, hit.point);
            normal = hit.normal;
            return hit.distance;
        }

        private bool Sweep(Vector3 pos, Vector3 dir, float distance, out RaycastHit hit)
        {
            Capsule(pos, out var a, out var b, out float r);
            return PhysicsWorld.Sweep(a, b, r, dir, distance, Contact, this, Blocks, out hit);
        }

        /// <summary>Below when the contact is under the lower hemisphere's centre, Above over the upper one.</summary>
        private CollisionFlags Classify(Vector3 pos, Vector3 point)
        {
            Capsule(pos, out var a, out var b, out _);
            if (point.y < a.y - 1e-4f) return CollisionFlags.Below;
            if (point.y > b.y + 1e-4f) return CollisionFlags.Above;
            return CollisionFlags.Sides;
        }

        /// <summary>Solid colliders outside this character's own hierarchy, on layers that collide with it.</summary>
        private bool Blocks(Collider c)
        {
            if (!c.Usable || c.isTrigger || PhysicsWorld.Ignores(gameObject.layer, c.gameObject.layer)) return false;
            return !c.transform.IsChildOf(transform);
        }

        /// <summary>Unity's overlap recovery: pushes the capsule out of colliders it sinks into.</summary>
        private Vector3 Depenetrate(Vector3 pos)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                Capsule(pos, out var a, out var b, out float r);
                var query = new Bounds((a + b) * 0.5f, Physics.Abs(b - a));
                query.Expand(r * 2f);
                foreach (var c in PhysicsWorld.Colliders)
                {
                    if (c == this || !c.TryGetShape(out var s, out var box) || !box.Intersects(query) || !Blocks(c)) continue;
                    float sd = s.SegmentSignedDistance(a, b, out var n, out _) - r;
                    if (sd >= -Contact) continue;
                    pos += n * (-sd);
                    moved = true;
                    break;
                }
                if (!moved) break;
            }
            return pos;
        }
    }
}
