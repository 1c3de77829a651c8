/*
 * Drives a local player as an automated test bot by standing in as its scripted input source.
 * Configure registers the bot on the player's input and seeds a random source. Each frame, Update
 * clears the fire flag and idles the bot while the local player is not alive; otherwise it picks a
 * behaviour from the mode string. Strafe and Roam set Move in the rig's local frame. FaceNearest
 * and Shoot pick the nearest live avatar and turn the player's look angles toward it. Shoot may
 * set the fire flag that FirePressed and FireHeld report.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Player;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Robot player for automated multiplayer tests. Drives the player through the scripted-input seam.
    /// </summary>
    public sealed class NetBotDriver : MonoBehaviour, IScriptedInput
    {
        private GameContext _ctx;
        private PlayerRig _rig;
        private string _mode;
        private System.Random _random;
        private float _nextReverse;
        private float _strafeDir = 1f;
        private float _sprintUntil;
        private float _nextShot;
        private float _since = -1f;
        private float _acquiredAt;
        private NetAvatar _target;
        private float _yaw;
        private float _pitch;
        private Vector3 _roamGoal;
        private float _nextGoal;
        private bool _fire;
        private int _shots;

        public Vector2 Move { get; private set; }
        public bool FirePressed => _fire;
        public bool FireHeld => _fire;
        public bool AimHeld => false;
        public bool JumpPressed => false;
        public bool SprintHeld => Time.time < _sprintUntil;
        public bool ReloadPressed => false;
        public int SlotPressed => -1;

        public void Configure(GameContext ctx, string mode)
        {
            _ctx = ctx; _rig = ctx.Player;
            // A null mode becomes "shoot", and any unrecognised mode also falls through to the
            // shoot branch in Update.
            _mode = (mode ?? "shoot").ToLowerInvariant();
            // XOR with the instance id keeps bots created in the same tick from sharing a random
            // sequence.
            _random = new System.Random(Environment.TickCount ^ GetInstanceID());
            _rig.Input.Scripted = this; _yaw = _rig.Look.Yaw;
            NetLog.Test("bot mode=" + _mode);
        }

        /// <summary>
        /// The input is cleared only while this bot is still its scripted source, so a replacement
        /// source is left alone.
        /// </summary>
        private void OnDestroy()
        { if (_rig != null && _rig.Input != null && _rig.Input.Scripted == this) _rig.Input.Scripted = null; }

        /// <summary>
        /// Uniform float in [a, b): Rand(0.6f, 1.6f) gives 0.6 up to just under 1.6.
        /// </summary>
        private float Rand(float a, float b) => a + (float)_random.NextDouble() * (b - a);

        private void Update()
        {
            // Reset every frame so firing is reported only in frames where Shoot chooses to fire.
            _fire = false;
            NetWorld world = NetWorld.Current;
            // A dead or respawning bot must not keep aiming/firing/moving.
            if (world == null || !world.LocalAlive) { Move = Vector2.zero; _target = null; return; }
            _yaw = _rig.Look.Yaw; _pitch = _rig.Look.Pitch;
            // _since is set on the first live frame and never reset. Shooting waits
            // NetCli.BotDelay seconds after it, but movement starts at once.
            if (_since < 0f) _since = Time.time;
            bool waiting = Time.time - _since < NetCli.BotDelay;
            switch (_mode)
            {
                case "strafe":
                    Strafe(1f);
                    break;
                case "idle":
                    Move = Vector2.zero; FaceNearest(world);
                    break;
                case "roam":
                    Roam();
                    if (!waiting) Shoot(world);
                    break;
                default:  // shoot: bounded strafe.
                    Strafe(0.35f);
                    if (!waiting) Shoot(world);
                    break;
            }
        }

        private void Strafe(float amount)
        {
            // Direction flips every 0.6 to 1.6 seconds. Only a full-amount strafe can start a
            // sprint: a 25% chance per flip, lasting 0.5 to 1.2 seconds.
            if (Time.time >= _nextReverse)
            {
                _strafeDir = -_strafeDir;
                _nextReverse = Time.time + Rand(0.6f, 1.6f);
                if (amount >= 1f && _random.NextDouble() < 0.25) _sprintUntil = Time.time + Rand(0.5f, 1.2f);
            }
            // While sprinting the forward input is 1, so the bot moves diagonally.
            Vector2 m = new Vector2(_strafeDir * amount, Time.time < _sprintUntil ? 1f : 0f);
            // Steer toward the arena centre when close to the boundary.
            if (_ctx.Arena != null)
            {
                Bounds b = _ctx.Arena.InnerBounds; Vector3 p = _rig.transform.position;
                Vector3 toCenter = b.center - p; toCenter.y = 0f;
                // Within 3 units of an inner-bound edge on x or z, the strafe becomes a unit
                // vector toward the centre in the rig's local frame. For example, with extents.x
                // 10 this triggers beyond 7 units from centre.
                if (Mathf.Abs(p.x - b.center.x) > b.extents.x - 3f || Mathf.Abs(p.z - b.center.z) > b.extents.z - 3f)
                {
                    Vector3 local = _rig.transform.InverseTransformDirection(toCenter.normalized);
                    m = new Vector2(local.x, local.z);
                }
            }
            Move = m;
        }

        private void Roam()
        {
            // With no arena, Move keeps whatever value it last had.
            if (_ctx.Arena == null) return;
            Vector3 p = _rig.transform.position;
            // A new goal is chosen when the timer expires or when the bot is within about 1.41
            // units of the current goal (squared distance 2).
            if (Time.time >= _nextGoal || (p - _roamGoal).sqrMagnitude < 2f)
            {
                Bounds b = _ctx.Arena.InnerBounds;
                // Goals stay 3 units inside the inner bounds, at the bot's current height.
                _roamGoal = new Vector3(Rand(b.min.x + 3f, b.max.x - 3f), p.y, Rand(b.min.z + 3f, b.max.z - 3f));
                _nextGoal = Time.time + Rand(3f, 6f);
            }
            Vector3 local = _rig.transform.InverseTransformDirection((_roamGoal - p).normalized);
            Move = new Vector2(local.x, local.z);
        }

        private NetAvatar Nearest(NetWorld world, bool requireVisible)
        {
            NetAvatar best = null; float bestDist = float.MaxValue;
            Vector3 eye = _rig.AimPivot.position;
            foreach (KeyValuePair<NetPlayer, NetAvatar> pair in world.Avatars)
            {
                NetAvatar av = pair.Value;
                // Avatars that are inactive, dead, predicted dead, not alive or have a disabled
                // head collider are never targeted.
                if (av == null || !av.gameObject.activeInHierarchy || av.IsDead || av.PredictedDead || !av.Target.IsAlive
                    || !av.Rig.HeadCollider.enabled) continue;
                Vector3 head = av.transform.position + Vector3.up * AvatarShape.HeadCenterY;
                float d = Vector3.Distance(eye, head);
                // The distance check comes before the linecast, so rays are cast only for
                // candidates closer than the current best.
                if (d >= bestDist) continue;
                // Any world-mask hit between eye and head counts as blocked; trigger colliders are
                // ignored.
                if (requireVisible && Physics.Linecast(eye, head, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                best = av; bestDist = d;
            }
            return best;
        }

        private void FaceNearest(NetWorld world)
        {
            NetAvatar t = Nearest(world, false); if (t == null) return;
            Vector3 to = t.transform.position - _rig.transform.position;
            float wantedYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Turns at up to 180 degrees per second toward the target horizontally, and pitch is
            // set to level.
            _rig.Look.SetAngles(Mathf.MoveTowardsAngle(_yaw, wantedYaw, 180f * Time.deltaTime), 0f);
        }

        private void Shoot(NetWorld world)
        {
            NetAvatar t = Nearest(world, true);
            // Any change of target, including to or from null, restarts the 0.25-second settle
            // delay.
            if (t != _target) { _target = t; _acquiredAt = Time.time; }
            if (t == null) return;
            Vector3 eye = _rig.AimPivot.position;
            Vector3 aim = t.transform.position + Vector3.up * AvatarShape.HeadCenterY - eye;
            float wantedYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            float wantedPitch = -Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg;
            // Yaw and pitch each turn at up to 900 degrees per second.
            float tr = 900f * Time.deltaTime;
            float y = Mathf.MoveTowardsAngle(_yaw, wantedYaw, tr), p = Mathf.MoveTowards(_pitch, wantedPitch, tr);
            _rig.Look.SetAngles(y, p);
            float offAxis = Vector3.Angle(_rig.AimPivot.forward, aim);
            // The angle subtended by 0.075 units at the target's distance, for example about 0.43
            // degrees at 10 units.
            float halfAngle = Mathf.Atan2(0.075f, aim.magnitude) * Mathf.Rad2Deg;
            // Firing needs the same target for over 0.25 seconds, aim inside that cone, an elapsed
            // 0.45 to 0.75 second cooldown, ammo and no reload in progress.
            if (Time.time - _acquiredAt > 0.25f && offAxis < halfAngle
                && Time.time >= _nextShot && _rig.Weapon.Mag > 0 && !_rig.Weapon.IsReloading)
            {
                _fire = true; _shots++; _nextShot = Time.time + Rand(0.45f, 0.75f);
            }
            // Reached only with a visible target; an empty magazine triggers a reload request.
            if (_rig.Weapon.Mag == 0 && !_rig.Weapon.IsReloading) _rig.Weapon.TryReload();
        }
    }
}
