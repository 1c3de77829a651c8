using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Player
{
    /// <summary>
    /// Local hit points and the last attacker position. Lives on the local player rig.
    /// </summary>
    public sealed class PlayerHealth : MonoBehaviour
    {
        /// <summary>
        /// Inspector defaults only; Configure overwrites both.
        /// </summary>
        [SerializeField] private float _max = 100f;
        [SerializeField] private float _current = 100f;

        /// <summary>
        /// Starts invulnerable, so ApplyDamage does nothing until a mode clears this.
        /// </summary>
        public bool Invulnerable { get; set; } = true;

        public float Max => _max;
        public float Current => _current;
        /// <summary>
        /// A zero max reports 0 instead of dividing by zero. Configure keeps max at 1 or more.
        /// </summary>
        public float Fraction => _max > 0f ? _current / _max : 0f;
        public bool IsDead => _current <= 0f;

        public Vector3 LastAttackerPosition { get; private set; }
        public bool HasLastAttacker { get; private set; }

        /// <summary>Bumped on every applied change.</summary>
        public int Version { get; private set; }

        /// <summary>The factory applies the blueprint maximum here.</summary>
        public void Configure(float maxHealth)
        {
            _max = Mathf.Max(1f, maxHealth);
            ResetHealth();
        }

        public void ResetHealth()
        {
            _current = _max;
            HasLastAttacker = false;
            Version++;
        }

        /// <summary>Pickup healing: caps at max and raises no damage event.</summary>
        public void Heal(float amount)
        {
            // Healing never revives a dead player and never counts as a change when already full.
            if (IsDead || amount <= 0f || _current >= _max) return;
            _current = Mathf.Min(_max, _current + amount);
            Version++;
        }

        /// <summary>
        /// Applies damage unless invulnerable or already dead. Returns true when the hit landed.
        /// </summary>
        public bool ApplyDamage(float amount, Vector3 fromPosition)
        {
            if (Invulnerable || IsDead || amount <= 0f) return false;

            LastAttackerPosition = fromPosition;
            // A direction is kept only when the source is over 0.1 m away (squared 0.01). A hit
            // from the player's own position has none.
            HasLastAttacker = (fromPosition - transform.position).sqrMagnitude > 0.01f;
            // The reported amount is capped at what was left: 30 hit points taking 50 reports 30.
            float applied = Mathf.Min(_current, amount);
            _current -= applied;
            if (_current <= 0f) _current = 0f;
            Version++;
            GameEvents.RaisePlayerDamaged(applied, fromPosition);
            // Raised after the damage event. Since IsDead blocks further damage, it fires once per
            // life.
            if (IsDead) GameEvents.RaisePlayerDied();
            return true;
        }
    }
}
