// Stand-in for Unity's Rigidbody (UnityEngine): gravity, forces, damping and spin integrate each frame, and
// the body (its first collider, taken as a sphere) bounces and slides on the static colliders it meets.
// Bodies do not collide with each other.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private Vector3 _velocity, _angularVelocity, _pendingAcceleration;
        private float _restTime;
        private bool _sleeping;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// This stub only stores interpolation and collisionDetectionMode, and Simulate never reads
        /// them. Unity uses them to smooth the rendered pose and to choose continuous collision
        /// detection.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 linearVelocity
        {
            get => _velocity;
            set { _velocity = value; _sleeping = false; }
        }

        public Vector3 angularVelocity
        {
            get => _angularVelocity;
            set { _angularVelocity = value; _sleeping = false; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            _sleeping = false;
            float m = Mathf.Max(mass, 1e-6f);
            switch (mode)
            {
                case ForceMode.Force: _pendingAcceleration += force / m; break;
                case ForceMode.Acceleration: _pendingAcceleration += force; break;
                case ForceMode.Impulse: _velocity += force / m; break;
                default: _velocity += force; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            // The lever arm is measured from the contact sphere's centre, or from the transform
            // position when there is no collider. Unity measures it from the body's world centre
            // of mass.
            AddTorque(Vector3.Cross(position - Center(out _), force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            _sleeping = false;
            Center(out float r);
            // A solid sphere's inertia for the modes that divide by it.
            float inertia = Mathf.Max(0.4f * mass * r * r, 1e-4f);
            switch (mode)
            {
                case ForceMode.Force: _angularVelocity += torque / inertia * Time.deltaTime; break;
                case ForceMode.Acceleration: _angularVelocity += torque * Time.deltaTime; break;
                case ForceMode.Impulse: _angularVelocity += torque / inertia; break;
                default: _angularVelocity += torque; break;
            }
        }

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnRemoved() => PhysicsWorld.Remove(this);

        /// <summary>The body's collider, if it has one.</summary>
        private Collider BodyCollider()
        {
            foreach (var c in gameObject.GetComponentsInChildren<Collider>())
            {
                if (c.Usable && !c.isTrigger && c.attachedRigidbody == this) return c;
            }
            return null;
        }

        /// <summary>The contact sphere: its centre, and its radius through r.</summary>
        private Vector3 Center(out float r)
        {
            r = 0.1f;
            var c = BodyCollider();
            // A body with no usable collider still collides here, as a 0.1 sphere at its position.
            // In Unity, a body without colliders touches nothing.
            if (c == null || !c.BuildShape(out var s)) return transform.position;
            r = s.kind == ShapeKind.Box ? Mathf.Max(0.01f, Mathf.Min(s.extents.x, Mathf.Min(s.extents.y, s.extents.z))) : s.radius;
            return s.center;
        }

        internal void Simulate(float dt)
        {
            if (isKinematic || _destroyed || !gameObject.activeInHierarchy) return;
            if (_sleeping && _pendingAcceleration == Vector3.zero) return;

            var own = BodyCollider();
            Vector3 center = Center(out float r);
            _velocity += _pendingAcceleration * dt;
            _pendingAcceleration = Vector3.zero;
            if (useGravity) _velocity += PhysicsWorld.Gravity * dt;
            _velocity *= 1f / (1f + linearDamping * dt);
            _angularVelocity *= 1f / (1f + angularDamping * dt);
            if (_angularVelocity.magnitude > maxAngularVelocity) _angularVelocity = _angularVelocity.normalized * maxAngularVelocity;

            bool grounded = false;
            float friction = 0.6f;
            Vector3 move = _velocity * dt, start = center;
            float len = move.magnitude;
            int layer = gameObject.layer;
            Func<Collider, bool> solid = c => c.Usable && !c.isTrigger && !PhysicsWorld.Ignores(layer, c.gameObject.layer) && IsStatic(c);
            if (len > 1e-7f && PhysicsWorld.Sweep(center, center, r, move / len, len, 0f, own, solid, out var hit))
            {
                center += move / len * Mathf.Max(0f, hit.distance - 1e-3f);
                Contact(own, hit.collider, hit.normal, ref grounded, ref friction);
            }
            else center += move;

            // Push out of whatever the body still overlaps.
            foreach (var c in PhysicsWorld.Colliders)
            {
                if (c == own || !c.TryGetShape(out var s, out var box) || box.SqrDistance(center) > r * r || !solid(c)) continue;
                float sd = s.SignedDistance(center, out var n);
                if (sd >= r) continue;
                center += n * (r - sd);
                Contact(own, c, n, ref grounded, ref friction);
            }

            if (grounded)
            {
                // Rolling and sliding resistance on the ground, then rest.
                var flat = new Vector3(_velocity.x, 0f, _velocity.z);
                flat = Vector3.MoveTowards(flat, Vector3.zero, friction * 9.81f * dt);
                _velocity = new Vector3(flat.x, _velocity.y, flat.z);
                _angularVelocity *= Mathf.Max(0f, 1f - 3f * dt);
                // Sleep here needs ground contact and fixed speed limits held for half a second.
                // Unity compares mass-normalized kinetic energy with the body's sleepThreshold.
                _restTime = _velocity.sqrMagnitude < 0.01f && _angularVelocity.sqrMagnitude < 0.05f ? _restTime + dt : 0f;
                if (_restTime > 0.5f)
                {
                    _velocity = _angularVelocity = Vector3.zero;
                    _sleeping = true;
                }
            }
            else _restTime = 0f;

            var t = transform;
            Vector3 pivot = t.position + (center - start);
            float angle = _angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-5f)
            {
                var q = Quaternion.AngleAxis(angle, _angularVelocity.normalized);
                t.SetPositionAndRotation(center + q * (pivot - center), q * t.rotation);
            }
            else t.position = pivot;
            if (own != null) own.Invalidate();
        }

        private static bool IsStatic(Collider c)
        {
            var body = c.attachedRigidbody;
            return body == null || body.isKinematic;
        }

        /// <summary>Bounces the velocity off a surface and applies the combined friction impulse.</summary>
        private void Contact(Collider own, Collider other, Vector3 n, ref bool grounded, ref float friction)
        {
            PhysicsMaterial a = own != null ? own.sharedMaterial : null, b = other.sharedMaterial;
            float e = PhysicsMaterial.Combine(a?.bounciness ?? 0f, a?.bounceCombine ?? default, b?.bounciness ?? 0f, b?.bounceCombine ?? default);
            // Only dynamic friction is combined. Unity also uses staticFriction for contacts that
            // are not sliding.
            float mu = PhysicsMaterial.Combine(a?.dynamicFriction ?? 0.6f, a?.frictionCombine ?? default,
                b?.dynamicFriction ?? 0.6f, b?.frictionCombine ?? default);
            if (n.y > 0.5f) grounded = true;
            friction = mu;
            float vn = Vector3.Dot(_velocity, n);
            if (vn >= 0f) return;
            // Unity's bounce threshold: slow impacts do not bounce.
            if (-vn < 2f) e = 0f;
            Vector3 tangent = _velocity - n * vn;
            float tl = tangent.magnitude;
            if (tl > 1e-6f) tangent *= Mathf.Max(0f, tl - mu * (1f + e) * -vn) / tl;
            _velocity = tangent - n * (vn * e);
        }
    }
}
