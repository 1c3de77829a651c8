using System;
using System.Collections.Generic;
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Targets
{
    // Health + death for a single targetable thing (used for bots).
    public sealed class Target : MonoBehaviour
    {
        [SerializeField] private float maxHealth = 100f;

        private readonly List<Hitbox> _hitboxes = new List<Hitbox>(2);
        private float _health;

        public event Action<Target, HitInfo> Damaged;
        public event Action<Target> Died;

        public float MaxHealth => maxHealth;
        public float Health => _health;
        public bool IsAlive => _health > 0f;
        public IReadOnlyList<Hitbox> Hitboxes => _hitboxes;
        public HitInfo LastHit { get; private set; }
        public bool KilledByHeadshot { get; private set; }
        public float SpawnTime { get; private set; }

        // Optional filter run on incoming damage before it is applied.
        public delegate float DamageFilter(Hitbox hitbox, float damage, in DamageSource source);
        public DamageFilter Filter { get; set; }
        public bool IsBoss { get; set; }
        public string EnemyKey { get; set; }

        /// <summary>
        /// Every Target ends up with a DamageVisuals component.
        /// </summary>
        private void Awake()
        {
            _health = maxHealth;
            SpawnTime = Time.time;
            if (GetComponent<DamageVisuals>() == null)
                gameObject.AddComponent<DamageVisuals>();
        }

        // Re-apply a (possibly per-bot varied) max health and refill, without replacing the component.
        public void Configure(float health)
        {
            // Floored at 1 so a zero or negative value can't produce a target that is dead on
            // arrival.
            maxHealth = Mathf.Max(1f, health);
            ResetHealth();
        }

        internal void RegisterHitbox(Hitbox hitbox)
        {
            // Registration is idempotent.
            if (!_hitboxes.Contains(hitbox)) _hitboxes.Add(hitbox);
        }

        public void ResetHealth()
        {
            _health = maxHealth;
            KilledByHeadshot = false;
            SpawnTime = Time.time;
            // Re-enables hitboxes that death turned off.
            SetHitboxesActive(true);
        }

        // Called by Hitbox.ReceiveHit. Dead targets ignore further damage.
        public void ApplyHit(Hitbox hitbox, Vector3 point, Vector3 normal, Vector3 direction, float damage)
            => ApplyHit(hitbox, point, normal, direction, damage, DamageSource.None);

        public void ApplyHit(Hitbox hitbox, Vector3 point, Vector3 normal, Vector3 direction, float damage,
                             in DamageSource source)
        {
            if (!IsAlive) return;

            // With an authority, the hit is only reported. The filter, health and events are
            // skipped here, and ApplyConfirmedHit is the path that applies a decided hit.
            if (Authority != null)
            {
                Authority.OnLocalHit(this, hitbox, point, normal, direction, damage, source);
                return;
            }

            // The filter runs before the damage is applied.
            if (Filter != null) damage = Filter(hitbox, damage, source);

            // Negative damage counts as 0 and overkill is dropped. For example, 30 health and 50
            // damage apply 30, and HitInfo reports 30.
            float applied = Mathf.Min(_health, Mathf.Max(0f, damage));
            _health -= applied; // overkill is clamped away
            bool killed = _health <= 0f;
            if (killed) _health = 0f;

            LastHit = new HitInfo(this, hitbox, hitbox.Zone, point, normal, direction, applied, killed, source, false);
            Damaged?.Invoke(this, LastHit);
            GameEvents.RaiseTargetHit(LastHit);

            if (killed)
                HandleDeath(hitbox.Zone == HitZone.Head);
        }

        // The target's server, when the multiplayer layer is active; null keeps the
        // single-process sim on the direct path.
        public ITargetAuthority Authority { get; set; }

        // Apply a hit the authority has already decided: take over its health figure and
        // run the same presentation path as a local hit.
        public void ApplyConfirmedHit(Hitbox hitbox, Vector3 point, Vector3 normal,
                                      Vector3 direction, float damage, in DamageSource source,
                                      float healthAfter, bool presented)
        {
            // A null hitbox is ignored because HitInfo needs its zone.
            if (!IsAlive || hitbox == null) return;

            float before = _health;
            // Health comes from the authority, clamped to [0, max]. The reported damage is capped
            // at prior health, not before minus after. For example, 40 health, 60 damage and
            // healthAfter 0 report 40.
            _health = Mathf.Clamp(healthAfter, 0f, maxHealth);
            bool killed = _health <= 0f;
            float applied = Mathf.Max(0f, Mathf.Min(before, damage));

            LastHit = new HitInfo(this, hitbox, hitbox.Zone, point, normal, direction, applied, killed, source, presented);
            Damaged?.Invoke(this, LastHit);
            GameEvents.RaiseTargetHit(LastHit);

            if (killed)
                HandleDeath(hitbox.Zone == HitZone.Head);
        }

        // Take over a health value without running any hit presentation: no filter, event
        // or death effect runs here; only the hitboxes follow the alive state.
        public void SetHealthSilently(float health)
        {
            bool wasAlive = IsAlive;
            _health = Mathf.Clamp(health, 0f, maxHealth);
            // Hitboxes change only on an alive/dead transition.
            if (wasAlive && !IsAlive) SetHitboxesActive(false);
            else if (!wasAlive && IsAlive) SetHitboxesActive(true);
        }

        // A kill confirmed on another machine: raises the remote kill event instead of the
        // local one. Already dead is a no-op.
        public void DieRemote(Hitbox hitbox, Vector3 point, Vector3 direction, bool wasHeadshot)
        {
            // Skips HandleDeath and raises the remote kill instead. LastHit changes only when a
            // hitbox is given, with -direction as the normal and the remaining health as the
            // damage.
            if (!IsAlive) return;
            float before = _health;
            _health = 0f;
            if (hitbox != null)
                LastHit = new HitInfo(this, hitbox, hitbox.Zone, point, -direction, direction,
                                      before, true, DamageSource.None, true);
            KilledByHeadshot = wasHeadshot;
            SetHitboxesActive(false);
            GameEvents.RaiseTargetKilledRemote(this, wasHeadshot);
            Died?.Invoke(this);
        }

        // Kill this target outright (e.g. by an out-of-bounds death plane).
        public void Die(bool wasHeadshot)
        {
            // LastHit is not updated on this path.
            if (!IsAlive) return;
            _health = 0f;
            HandleDeath(wasHeadshot);
        }

        private void HandleDeath(bool wasHeadshot)
        {
            // Hitboxes go off before the events, so listeners see a target that can no longer be
            // hit.
            KilledByHeadshot = wasHeadshot;
            SetHitboxesActive(false);
            GameEvents.RaiseTargetKilled(this, wasHeadshot);
            Died?.Invoke(this);
        }

        private void SetHitboxesActive(bool active)
        {
            for (int i = 0; i < _hitboxes.Count; i++)
                _hitboxes[i].SetActive(active);
        }
    }
}
