using HeadPoper.Bosses;
using HeadPoper.Player;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// An <see cref="IBossTarget"/> backed by a <see cref="NetPlayer"/> avatar.
    ///
    /// Local player: the live rig, exactly like the solo run. Remote / bot: the pose comes from the snapshot buffer.
    /// Enemies read players (targeting, hazards, touch) and damage them through the co-op mode.
    /// </summary>
    public sealed class CoopPlayerTarget : IBossTarget
    {
        public readonly NetPlayer Player;
        readonly PlayerRig _rig;
        Vector3 _last;
        Vector3 _velocity;

        public CoopPlayerTarget(NetPlayer player, PlayerRig localRig)
        {
            Player = player;
            // Only the local player has a rig. Remote and bot avatars have none and read their
            // pose from the snapshot buffer.
            _rig = player.IsLocal ? localRig : null;
            // Ids are the owner client id plus 100, so two players never share one.
            Id = (int)player.OwnerClientId + 100;
            // Seeded with the current feet so the first Tick does not read the jump from the world
            // origin as a velocity.
            _last = Feet;
        }

        public int Id { get; }
        /// <summary>
        /// A target also needs a pose source: the rig, or at least one snapshot. An avatar with no
        /// snapshots yet is never targeted.
        /// </summary>
        public bool IsAlive => Player != null && Player.IsSpawned && Player.Alive.Value && Player.InWorld &&
                               (_rig != null || !Player.Poses.IsEmpty);

        /// <summary>
        /// With no snapshot this falls back to the world origin. IsAlive is false in that case, so
        /// callers should check it first.
        /// </summary>
        public Vector3 Feet => _rig != null ? _rig.transform.position : (Player.Poses.IsEmpty ? Vector3.zero : Player.Poses.Latest.Position);

        public Vector3 Eye => _rig != null && _rig.AimPivot != null
            ? _rig.AimPivot.position
            : Feet + Vector3.up * AvatarShape.EyeHeight;

        /// <summary>Derivative of feet position, smoothed.</summary>
        public Vector3 Velocity => _velocity;

        /// <summary>
        /// An empty snapshot buffer reports grounded.
        /// </summary>
        public bool Grounded => _rig != null ? _rig.Motor != null && _rig.Motor.IsGrounded : (Player.Poses.IsEmpty || Player.Poses.Latest.Has(SnapshotFlags.Grounded));

        /// <summary>Differentiate the position and smooth it, discarding teleport-sized jumps.</summary>
        public void Tick(float dt)
        {
            if (dt <= 0f) return;
            var p = Feet;
            var raw = (p - _last) / dt;
            _last = p;
            // Above 30 m/s the move is treated as a teleport and contributes zero, so the smoothed
            // velocity decays instead of spiking. _last is still updated, so the next frame
            // measures from the new spot.
            if (raw.sqrMagnitude > 30f * 30f) raw = Vector3.zero;
            // Frame-rate independent smoothing. At dt = 1/60 the blend factor is 1 - e^-0.1 ≈
            // 0.095 per frame.
            _velocity = Vector3.Lerp(_velocity, raw, 1f - Mathf.Exp(-6f * dt));
        }

        public bool ApplyHazardDamage(float amount, Vector3 from)
        {
            // Only the authority applies damage, and only while a co-op waves mode is live.
            // Otherwise this reports false.
            if (!BossEvents.IsAuthority || CoopWavesMode.Current == null) return false;
            return CoopWavesMode.Current.DamagePlayer(Player, amount, from, Vector3.zero);
        }

        public void Knockback(Vector3 velocityChange)
        {
            if (!BossEvents.IsAuthority) return;
            CoopWavesMode.Current?.Knock(Player, velocityChange);
        }
    }
}
