using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using HeadPoper.Core;
using HeadPoper.Player;
namespace HeadPoper.Bosses
{
    // ---------------------------------------------------------------
    // EVENTS. Boss posts what it did; listeners render and time it.
    // ---------------------------------------------------------------
    public static class BossEvents
    {
        public static event System.Action<BossAbilityEvent> Decision;
        public static event System.Action<Boss, int>        PhaseChanged;
        public static event System.Action<float, float>     Distortion;

        public static void RaiseDecision(in BossAbilityEvent e)            => Decision?.Invoke(e);
        public static void RaisePhaseChanged(Boss boss, int phase)         => PhaseChanged?.Invoke(boss, phase);
        public static void RaiseDistortion(float intensity, float seconds) => Distortion?.Invoke(intensity, seconds);

        // ---- damage ------------------------------------------------

        /// <summary>True only on the authority.</summary>
        public static bool IsAuthority { get; set; } = true;

        public static event System.Action<Boss, float, BossHitKind, Vector3> Hit;

        /// <summary>
        /// While true, RaiseHit does not invoke Hit; it only records the
        /// kind in LastMutedKind.
        /// </summary>
        public static bool MuteHits { get; set; }

        /// <summary>Tests: the kind that WOULD have fired while muted.</summary>
        public static BossHitKind LastMutedKind { get; private set; }

        public static void RaiseHit(Boss boss, float damage,
                                    BossHitKind kind, Vector3 point)
        {
            // Only the kind is kept. Damage and point of a muted hit are dropped, and each muted
            // hit overwrites the previous kind.
            if (MuteHits) { LastMutedKind = kind; return; }
            Hit?.Invoke(boss, damage, kind, point);
        }

        /// <summary>
        /// Runs before scene load, so handlers left from an earlier play session are dropped when
        /// the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsAuthority = true;
            Decision = null; PhaseChanged = null;
            Distortion = null; Hit = null;
        }
    }

    /// <summary>
    /// Registry of the targets bosses can query, looked up by Id.
    /// </summary>
    public static class BossTargets
    {
        private static readonly List<IBossTarget> Targets = new List<IBossTarget>(8);

        public static IReadOnlyList<IBossTarget> All => Targets;

        public static void Register(IBossTarget t)
        {
            // Null and repeat registrations are ignored, so enabling twice still leaves one entry.
            if (t != null && !Targets.Contains(t)) Targets.Add(t);
        }

        public static void Unregister(IBossTarget t) => Targets.Remove(t);

        public static IBossTarget Find(int id)
        {
            // The first match in list order wins. Returns null if none matches.
            for (int i = 0; i < Targets.Count; i++)
                if (Targets[i].Id == id) return Targets[i];
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Targets.Clear();
    }

    /// <summary>
    /// The player as seen by a boss. Velocity is in world units per second,
    /// smoothed once per frame; Eye is the aim pivot (or a fixed height
    /// above the feet) and Feet is the transform position.
    /// </summary>
    public sealed class PlayerBossTarget : MonoBehaviour, IBossTarget
    {
        private PlayerRig _rig;
        private Vector3   _lastFeet;
        private Vector3   _velocity;

        public int Id { get; private set; }

        public bool IsAlive =>
            _rig != null && _rig.Health != null && !_rig.Health.IsDead;

        public Vector3 Feet => transform.position;

        public Vector3 Eye =>
            _rig != null && _rig.AimPivot != null
                ? _rig.AimPivot.position
                : transform.position + Vector3.up * 1.6f;

        public Vector3 Velocity => _velocity;

        public bool Grounded => _rig != null && _rig.Motor != null && _rig.Motor.IsGrounded;

        public void Configure(PlayerRig rig, int id)
        {
            _rig = rig;
            Id   = id;
            // Seeding the last position keeps the first Update from measuring a jump from a stale
            // position.
            _lastFeet = transform.position;
        }

        private void OnEnable()  => BossTargets.Register(this);
        private void OnDisable() => BossTargets.Unregister(this);

        private void Update()
        {
            // Smoothing blends 1 - exp(-8 * dt) of the raw velocity each frame, which keeps it
            // frame-rate independent: at 60 fps dt is about 0.0167, so about 12.5% of the new
            // value is taken.
            float dt = Time.deltaTime;
            // A zero delta, as in a paused game, would divide by zero below.
            if (dt <= 0f) return;
            var feet = transform.position;
            var raw  = (feet - _lastFeet) / dt;
            _lastFeet = feet;
            // Speeds above 30 units per second are read as a teleport and zeroed, so the smoothed
            // velocity decays instead of spiking.
            if (raw.sqrMagnitude > 30f * 30f) raw = Vector3.zero; // pose reset
            // Smooth once, not per-query: every query in a frame shares it.
            _velocity = Vector3.Lerp(_velocity, raw, 1f - Mathf.Exp(-8f * dt));
        }

        public bool ApplyHazardDamage(float amount, Vector3 from) =>
            _rig != null && _rig.Health != null && _rig.Health.ApplyDamage(amount, from);

        public void Knockback(Vector3 velocityChange)
        {
            // Dead or invulnerable players take no impulse. IsAlive also ensures Health is
            // non-null before Invulnerable is read.
            if (_rig != null && _rig.Motor != null && IsAlive && !_rig.Health.Invulnerable)
                _rig.Motor.AddImpulse(velocityChange);
        }
    }

    /// <summary>
    /// Timed lifetime for a spawned visual: shrinks to nothing over the
    /// last part of its life, then destroys itself.
    /// </summary>
    public sealed class Shrinker : MonoBehaviour
    {
        private float _dieAt, _shrink;
        private Vector3 _scale;

        public void Begin(float life, float shrink)
        {
            // The floor on shrink keeps the division in Update off zero. With life 2 and shrink
            // 0.5, full size lasts 1.5 s, and the object is at half size with 0.25 s left.
            _dieAt  = Time.time + life; _shrink = Mathf.Max(0.05f, shrink);
            _scale  = transform.localScale;
        }

        private void Update()
        {
            float left = _dieAt - Time.time;
            // Destroying first means the scale factor never goes negative.
            if (left <= 0f) { Destroy(gameObject); return; }
            if (left < _shrink)
                transform.localScale = _scale * (left / _shrink);
        }
    }
}
