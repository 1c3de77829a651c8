using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Targets
{
    // A damageable zone. Weapons never damage a Target directly; they find a Hitbox,
    // then hand Target.ApplyHit(this, ...). Attach the concrete collider alongside.
    [RequireComponent(typeof(Collider))]
    public sealed class Hitbox : MonoBehaviour
    {
        [SerializeField] private HitZone zone;
        /// <summary>
        /// Only stored here. ReceiveHit passes damage through unscaled.
        /// </summary>
        [Tooltip("Scales body damage dealt through this hitbox (weapons apply it; head damage is never scaled).")]
        [SerializeField] private float damageMultiplier = 1f;

        private Collider _collider;

        public HitZone Zone => zone;
        public float DamageMultiplier => damageMultiplier;
        public Target Target { get; private set; }
        public Collider Collider => _collider;

        /// <summary>
        /// Until this runs, Target is null and hits are ignored. Repeat calls don't register the
        /// hitbox twice.
        /// </summary>
        public void Configure(Target target, HitZone hitZone, float multiplier = 1f)
        {
            zone = hitZone;
            damageMultiplier = multiplier;
            _collider = GetComponent<Collider>();
            Target = target;
            target.RegisterHitbox(this);
        }

        // Called by weapons on a successful hit; forwards to the owning target.
        public void ReceiveHit(Vector3 point, Vector3 normal, Vector3 direction, float damage,
                               in DamageSource source)
        {
            if (Target == null) return;
            Target.ApplyHit(this, point, normal, direction, damage, source);
        }

        /// <summary>
        /// Toggles only the collider, not the GameObject. It does nothing before Configure sets
        /// _collider.
        /// </summary>
        public void SetActive(bool active)
        {
            if (_collider != null) _collider.enabled = active;
        }
    }
}
