using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Feedback
{
    /// <summary>
    /// The signature kill feedback: a headshotted bot's head becomes physical
    /// debris — detached from the rig, given a rigidbody with forward + up
    /// velocity, punchy spin and low friction — so it skids along the floor
    /// and tumbles. Body-only kills skip the head pop; every kill gets a short
    /// squash that tips the body away from the shot.
    ///
    /// Mode-agnostic: subscribes to GameEvents. Bots flagged CustomDeath skip
    /// the squash, and bots marked DeathPresented are left alone.
    /// </summary>
    public sealed class DeathEffects : MonoBehaviour
    {
        /// <summary>
        /// Scale is the head's size at detach, used as the base for the end-of-life shrink.
        /// </summary>
        private struct FlyingHead
        {
            public Transform Transform;
            public Vector3 Scale;
            public float BornAt;
        }

        /// <summary>
        /// Rotation is the pose at death. Each frame the tilt is applied to it afresh, so the
        /// result is absolute, not cumulative.
        /// </summary>
        private struct Collapse
        {
            public Transform Root;
            public Vector3 Scale;
            public Quaternion Rotation;
            public Quaternion Tilt;
            public float StartedAt;
        }

        private readonly List<FlyingHead> _heads = new List<FlyingHead>(16);
        private readonly List<Collapse> _collapses = new List<Collapse>(16);

        private FeedbackSettings _settings;
        private Transform _debrisRoot;
        private Transform _fallbackAim;
        private PhysicsMaterial _headMaterial;

        public int ActiveHeadCount => _heads.Count;
        public int ActiveCollapseCount => _collapses.Count;

        public void Configure(FeedbackSettings settings, Transform debrisRoot, Transform fallbackAim)
        {
            _settings = settings;
            _debrisRoot = debrisRoot;
            _fallbackAim = fallbackAim;
            _headMaterial = new PhysicsMaterial("PoppedHead")
            {
                bounciness = settings.headBounciness,
                dynamicFriction = settings.headFriction,
                staticFriction = settings.headFriction,
                bounceCombine = PhysicsMaterialCombine.Maximum,
                frictionCombine = PhysicsMaterialCombine.Average
            };

            ConfigureCollisionMatrix();
        }

        /// <summary>
        /// Debris falls through the player and through hitboxes.
        /// </summary>
        public static void ConfigureCollisionMatrix()
        {
            // Static and global: it changes the layer matrix for every object on these layers, not
            // just popped heads.
            Physics.IgnoreLayerCollision(Layers.Debris, Layers.Player, true);
            Physics.IgnoreLayerCollision(Layers.Debris, Layers.Hitbox, true);
        }

        private void OnEnable()
        {
            GameEvents.TargetKilled += OnTargetKilled;
            // Remote kills get the same head pop and collapse as local ones.
            GameEvents.TargetKilledRemote += OnTargetKilled;
        }

        private void OnDisable()
        {
            GameEvents.TargetKilled -= OnTargetKilled;
            GameEvents.TargetKilledRemote -= OnTargetKilled;
        }

        private void OnTargetKilled(Target target, bool wasHeadshot)
        {
            if (_settings == null || target == null || !target.TryGetComponent(out Bot bot)) return;

            // One-shot flag: it is cleared here so the next death of the same bot is presented
            // normally.
            if (bot.DeathPresented)
            {
                bot.DeathPresented = false;
                return;
            }

            // Aim comes from the shot that killed it; otherwise fall back to
            // the fallback aim, then to the bot itself.
            HitInfo hit = target.LastHit;
            // LastHit may describe a shot on another target. It is used only when it names this
            // one.
            bool fromHit = hit.Target == target;
            Vector3 direction = fromHit ? hit.Direction
                : _fallbackAim != null ? _fallbackAim.forward : bot.transform.forward;
            Vector3 hitPoint = fromHit ? hit.Point
                : bot.Head != null ? bot.Head.position : bot.transform.position;

            if (wasHeadshot) PopHead(bot, direction, hitPoint);
            if (!bot.CustomDeath) StartCollapse(bot.transform, direction);
        }

        private void PopHead(Bot bot, Vector3 direction, Vector3 hitPoint)
        {
            GameObject head = bot.DetachHead();
            if (head == null) return;

            // Heads are appended, so index 0 is the oldest. A maxHeads of 0 or less is treated as
            // 1.
            if (_heads.Count >= Mathf.Max(1, _settings.maxHeads)) RemoveHead(0);

            Transform t = head.transform;
            // Kept at its world pose but moved under the debris root, so the body squash no longer
            // scales it.
            t.SetParent(_debrisRoot, true);

            if (head.TryGetComponent(out Collider col)) col.sharedMaterial = _headMaterial;

            // Reuses a rigidbody already on the head instead of adding a second one.
            Rigidbody body = head.TryGetComponent(out Rigidbody existing) ? existing : head.AddComponent<Rigidbody>();
            body.mass = _settings.headMass;
            body.linearDamping = 0.05f;
            body.angularDamping = 0.6f;
            body.maxAngularVelocity = 60f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps a fast, light head from passing through thin floors.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // Forward (flattened so it never digs into the floor) + up + jitter,
            // then a punch at the hit point along the shot, then random spin.
            Vector3 forward = Vector3.ProjectOnPlane(direction, Vector3.up);
            // If the shot is almost vertical the flattened vector is near zero, so the raw
            // direction is used instead.
            Vector3 forwardAxis = forward.sqrMagnitude > 0.0001f ? forward.normalized : direction;
            Vector3 velocity = forwardAxis * _settings.headForwardSpeed
                + Vector3.up * _settings.headUpSpeed
                + Random.insideUnitSphere * _settings.headVelocityJitter;

            body.AddForce(velocity, ForceMode.VelocityChange);
            // An off-centre impulse at the hit point adds shot-aligned spin. With the default 5.5
            // m/s it is 0.825 m/s.
            body.AddForceAtPosition(direction * (_settings.headForwardSpeed * 0.15f), hitPoint, ForceMode.VelocityChange);
            body.AddTorque(Random.onUnitSphere * _settings.headSpin, ForceMode.VelocityChange);

            _heads.Add(new FlyingHead { Transform = t, Scale = t.localScale, BornAt = Time.time });
        }

        private void StartCollapse(Transform root, Vector3 direction)
        {
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            // up × flat lies horizontal and perpendicular to the shot, so the tilt tips the body
            // along the shot direction. A vertical shot falls back to root.right.
            Vector3 axis = flat.sqrMagnitude > 0.0001f
                ? Vector3.Cross(Vector3.up, flat.normalized)
                : root.right;

            _collapses.Add(new Collapse
            {
                Root = root,
                Scale = root.localScale,
                Rotation = root.rotation,
                Tilt = Quaternion.AngleAxis(_settings.collapseTiltDegrees, axis),
                StartedAt = Time.time
            });
        }

        private void Update()
        {
            if (_settings == null) return;

            float now = Time.time;
            UpdateCollapses(now);
            UpdateHeads(now);
        }

        private void UpdateCollapses(float now)
        {
            // Squash fraction t: body height shrinks from 1 to nearly 0 (with a
            // sideways bulge) while the tilt eases in.
            float duration = Mathf.Max(0.01f, _settings.collapseDuration);
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = _collapses.Count - 1; i >= 0; i--)
            {
                Collapse c = _collapses[i];
                // A destroyed bot compares equal to null, and its entry is dropped.
                if (c.Root == null)
                {
                    _collapses.RemoveAt(i);
                    continue;
                }

                // With the default 0.16 s at t = 0.5, height is 0.75 and width is 1.25 × 0.9375 ≈
                // 1.17. At t = 1, both hit the 0.001 floor, which keeps the scale non-zero.
                float t = Mathf.Clamp01((now - c.StartedAt) / duration);
                float squashT = t * t;
                float height = Mathf.Max(0.001f, 1f - squashT);
                float bulge = (1f + _settings.collapseBulge * Mathf.Sin(t * Mathf.PI)) * (1f - squashT * squashT);
                float width = Mathf.Max(0.001f, bulge);
                c.Root.localScale = new Vector3(c.Scale.x * width, c.Scale.y * height, c.Scale.z * width);
                // The tilt is left-multiplied, so it acts in world space on top of the death pose.
                // The quarter-sine eases it in.
                c.Root.rotation = Quaternion.Slerp(Quaternion.identity, c.Tilt, Mathf.Sin(t * Mathf.PI * 0.5f)) * c.Rotation;

                // Removed only after the t = 1 frame is written, so the body stays at its final
                // flattened pose.
                if (t >= 1f) _collapses.RemoveAt(i);
            }
        }

        private void UpdateHeads(float now)
        {
            float lifetime = Mathf.Max(0.05f, _settings.headLifetime);
            // Defaults 2.5 and 0.45 mean shrinking starts at age 2.05. At 0.225 s remaining, k =
            // 0.5 and the scale is 0.5.
            float shrink = Mathf.Clamp(_settings.headShrinkDuration, 0.01f, lifetime);
            for (int i = _heads.Count - 1; i >= 0; i--)
            {
                FlyingHead head = _heads[i];
                if (head.Transform == null)
                {
                    _heads.RemoveAt(i);
                    continue;
                }

                float age = now - head.BornAt;
                if (age >= lifetime)
                {
                    RemoveHead(i);
                    continue;
                }

                float remaining = lifetime - age;
                if (remaining < shrink)
                {
                    // Smoothstep so the head eases out of the scene.
                    float k = remaining / shrink;
                    head.Transform.localScale = head.Scale * (k * k * (3f - 2f * k));
                }
            }
        }

        private void RemoveHead(int index)
        {
            Transform t = _heads[index].Transform;
            _heads.RemoveAt(index);
            // Destroy is deferred to the end of the frame, but the list entry goes immediately.
            if (t != null) Destroy(t.gameObject);
        }

        private void OnDestroy()
        {
            // Heads live under a root this component does not own; never
            // strand them when the module is torn down or re-entered.
            for (int i = _heads.Count - 1; i >= 0; i--) RemoveHead(i);
            // The material is created in Configure and owned by this component, so it is released
            // here.
            if (_headMaterial != null) Destroy(_headMaterial);
        }
    }
}
