using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// The networked body for one player: replicated state IS the interface, local visuals derive
    /// from it. Local hits are handed to the world as predictions; deaths are confirmed by the server.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetAvatar : MonoBehaviour, ITargetAuthority
    {
        private const float CorpseSeconds = 8f;

        private NetPlayer _player;
        private NetAvatarRig _rig;
        private Target _target;
        private Hitbox _head;
        private Hitbox _body;
        private NetWorld _world;
        private byte _weapon = NetWeapons.None;
        private float _drawBlend = 1f;
        private float _drawTime = 0.3f;
        private byte _shownColor = 255;

        private ushort _life;
        /// <summary>
        /// Set only by the server's verdict or the board. _predictedDead is the local guess, and
        /// the two are never both kept true.
        /// </summary>
        private bool _dead;          // latched while holding the corpse
        private bool _predictedDead; // this client's own guess at death, awaiting the server's verdict
        private float _diedAt;
        private string _finish; // resolved finish for the held weapon
        // Smoothed spine inputs (avatar-local).
        private float _sprint;
        private float _aim;
        private Vector3 _lastPos;
        private Vector3 _velocity;
        private bool _hasPos;
        private string _shownName;
        private bool? _shownPlate;

        /// <summary>True when the player is on the local player's team in a team-based mode.</summary>
        private static bool IsTeammateOfLocal(NetPlayer p)
        {
            var match = NetMatchState.Current;
            var local = NetPlayer.Local;
            if (match == null || local == null || local == p) { return false; }
            var m = NetModeCatalog.Get(match.Mode);
            return m != null && m.TeamBased && p.Team.Value == local.Team.Value;
        }

        public NetPlayer Player => _player;
        public NetAvatarRig Rig => _rig;
        public Target Target => _target;
        public bool IsDead => _dead;
        public bool PredictedDead => _predictedDead;

        /// <summary>
        /// The avatar starts hidden with colliders off, and appears only once a pose sample for its
        /// current life arrives.
        /// </summary>
        public static NetAvatar Create(NetPlayer player, NetWorld world, Transform parent, MaterialLibrary materials)
        {
            var rig = NetAvatarRig.Create(parent, materials, NetWorld.ColorFor(player.ColorIndex.Value), player.Name);
            var go = rig.gameObject;
            go.name = "Avatar_" + player.OwnerClientId;

            var rb = go.AddComponent<Rigidbody>();
            // Kinematic and gravity-free, so only the pose stream moves the body and physics never
            // pushes it.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;

            var avatar = go.AddComponent<NetAvatar>();
            avatar._player = player;
            avatar._world = world;
            avatar._rig = rig;

            avatar._target = go.AddComponent<Target>();
            avatar._target.Configure(FullHealth);

            avatar._head = rig.HeadCollider.gameObject.AddComponent<Hitbox>();
            avatar._head.Configure(avatar._target, HitZone.Head, 1f);
            avatar._body = rig.BodyCollider.gameObject.AddComponent<Hitbox>();
            avatar._body.Configure(avatar._target, HitZone.Body, 1f);

            avatar._target.Authority = avatar;
            avatar._life = player.Life.Value;
            avatar._dead = !player.Alive.Value;
            avatar.SetPresent(false);
            return avatar;
        }

        private const float FullHealth = 100f;

        public Hitbox HitboxFor(HitZone zone) => zone == HitZone.Head ? _head : _body;
        public Transform Muzzle => _rig != null ? _rig.Muzzle : transform;

        void ITargetAuthority.OnLocalHit(Target target, Hitbox hitbox, Vector3 point, Vector3 normal,
                                         Vector3 direction, float damage, in DamageSource source)
        {
            // Ignores hits on a body that is already dead or predicted dead, so one corpse never
            // produces a second prediction.
            if (_dead || _predictedDead) { return; }
            _world?.OnPredictedHit(this, hitbox, point, normal, direction, damage, in source);
        }

        // === Corpse protocol (server-authoritative + prediction) ===

        /// <summary>Optimistic local ragdoll the instant WE land the killing shot (lag compensation:
        /// the corpse exists on our screen on the exact frame the bullet visibly hit). The health stays
        /// above zero so the damage decision remains the host's; if it disagrees the body is restored.</summary>
        public void PredictDeath(bool headshot, Vector3 direction)
        {
            if (_dead || _predictedDead) { return; }
            _predictedDead = true;
            _rig.Die(headshot, direction);
            _diedAt = Time.time;
        }

        /// <summary>Host said the predicted shot did NOT kill: restore the body and its hitboxes;
        /// the next SERVER pose snaps them to the true spot.</summary>
        public void RevertPredictedDeath()
        {
            if (!_predictedDead || _dead) { return; }
            _predictedDead = false;
            _rig.Revive();
            // Colliders come back only if the local target still has health.
            _rig.HeadCollider.enabled = _rig.BodyCollider.enabled = _target.IsAlive;
        }

        /// <summary>Authoritative kill: ragdoll now if nobody did, latch death until respawn.</summary>
        public void ConfirmDeath(bool headshot, Vector3 direction)
        {
            if (_dead) { return; }
            _dead = true;
            // Skips the ragdoll when a prediction already played it. The death time restarts, so
            // the corpse timer counts from confirmation.
            if (!_predictedDead) { _rig.Die(headshot, direction); }
            _predictedDead = false; // confirmed either way
            _diedAt = Time.time;
            _target.SetHealthSilently(0f);
        }

        public void PlayFire() => _rig?.PlayFire();

        /// <summary>Server event: this networked player's protect ability absorbed a hit.</summary>
        public void FlashShield() => _rig?.FlashShield();

        /// <summary>Authoritative health: updates the local target while alive and the rig's health display.</summary>
        public void SetHealth(float health)
        {
            // While dead the target stays at 0; only the display follows the server number (50
            // shows as 0.5).
            if (!_dead) { _target.SetHealthSilently(health); }
            _rig.SetHealthFraction(health / FullHealth);
        }

        private void SetPresent(bool present)
        {
            _rig.SetVisible(present);
            // Colliders are on only while the body is shown and neither dead nor predicted dead.
            bool alive = present && !_dead && !_predictedDead;
            _rig.HeadCollider.enabled = alive;
            _rig.BodyCollider.enabled = alive;
        }

        // === Sim tick: interpolate from the sampled pose history ===

        public void Tick(double renderTime, int matchId)
        {
            var player = _player;
            if (player == null) { return; }

            // Name, plate and colour are cached, so the rig is touched only when they change.
            if (_shownName != player.Name)
            {
                _shownName = player.Name;
                _rig.SetName(_shownName);
            }
            // Team modes show the marker plate for your squad; modes without teams show none.
            bool plate = IsTeammateOfLocal(player);
            if (_shownPlate != plate) { _shownPlate = plate; _rig.SetNameplateVisible(plate); }
            if (_shownColor != player.ColorIndex.Value)
            {
                _shownColor = player.ColorIndex.Value;
                _rig.SetColor(NetWorld.ColorFor(_shownColor));
            }

            // New life: revive once the pose stream carries it.
            if (player.Life.Value != _life && player.Alive.Value && !player.Poses.IsEmpty
                && player.Poses.Latest.Life == player.Life.Value)
            {
                _life = player.Life.Value;
                _dead = false;
                _predictedDead = false;
                _hasPos = false;
                _rig.Revive();
                _target.ResetHealth();
                _target.SetHealthSilently(player.Health.Value);
                _rig.SetHealthFraction(player.Health.Value / FullHealth);
            }
            // Dead per the board while we still hold the old life and nobody predicted it:
            // latch the death with the corpse time already used up.
            if (!player.Alive.Value && !_dead && player.Life.Value == _life && !_predictedDead && player.InWorld && _hasPos)
            {
                _dead = true;
                _diedAt = Time.time - CorpseSeconds;
                _target.SetHealthSilently(0f);
            }

            bool present = player.WorldMatch.Value == matchId
                           && (player.Alive.Value || _dead || _predictedDead);
            bool expired = (_dead || _predictedDead) && Time.time - _diedAt > CorpseSeconds;
            // Samples with a 0.15 tolerance. A sample from any other life is treated as no pose.
            bool have = player.Poses.Sample(renderTime, out var pose, 0.15f) && pose.Life == _life;
            bool ok = present && have && !expired && _life == player.Life.Value;
            SetPresent(ok);
            _rig.UpdateShield(ok && player.IsProtected && !_dead && !_predictedDead, Time.deltaTime);
            // When not ok, the rig stays hidden and no pose work is done this frame.
            if (!ok) { return; }

            // A ragdolled body keeps its own transform; the pose stream only places living bodies.
            if (!_dead && !_predictedDead)
            {
                transform.SetPositionAndRotation(pose.Position, Quaternion.Euler(0f, pose.Yaw, 0f));
            }

            // Velocity → spine inputs.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var pos = transform.position;
            if (_hasPos)
            {
                var v = (pos - _lastPos) / dt;
                // Frame-rate independent smoothing: at 60 fps (dt ≈ 0.0167) each frame moves about
                // 18% toward the new velocity.
                _velocity = Vector3.Lerp(_velocity, v, 1f - Mathf.Exp(-dt * 12f));
            }
            _lastPos = pos;
            _hasPos = true;

            if (pose.Weapon != _weapon)
            {
                _weapon = pose.Weapon;
                var def = NetWeapons.Get(_weapon);
                _finish = def != null ? player.FinishFor(def.id) : null;
                _rig.SetWeapon(def != null ? def.viewmodelId : null, _finish);
                // The draw runs at the held weapon's own swap tempo.
                _drawTime = def != null ? Mathf.Max(0.15f, def.swapTime) : 0.3f;
                _drawBlend = 0f;
            }

            // A drawing flag holds the draw at most half-way up.
            if (pose.Has(SnapshotFlags.Drawing)) { _drawBlend = Mathf.Min(_drawBlend, 0.5f); }
            _drawBlend = Mathf.MoveTowards(_drawBlend, 1f, dt / _drawTime);

            // Sprint takes 0.18 s to blend fully in or out, and aim takes 0.12 s.
            _sprint = Mathf.MoveTowards(_sprint, pose.Has(SnapshotFlags.Sprinting) ? 1f : 0f, dt / 0.18f);
            _aim = Mathf.MoveTowards(_aim, pose.Has(SnapshotFlags.Aiming) ? 1f : 0f, dt / 0.12f);
            var avatarPose = new AvatarPose
            {
                LocalVelocity = transform.InverseTransformDirection(new Vector3(_velocity.x, 0f, _velocity.z)),
                Grounded = pose.Has(SnapshotFlags.Grounded),
                SprintBlend = _sprint,
                AimBlend = _aim,
                Reloading = pose.Has(SnapshotFlags.Reloading),
                Pitch = pose.Pitch,
                DrawBlend = _drawBlend,
            };
            _rig.SetPose(in avatarPose);
        }
    }
}
