using UnityEngine;

namespace HeadPoper.Weapons.Pickups
{
    /// <summary>
    /// Finds the most central available thing the player is looking at (or standing close
    /// enough to) and runs its E. Input is optional: with no input wired it still reports the
    /// focus but never fires.
    ///
    /// The cone is aimed from the eye; the near-field test measures from the body.
    /// </summary>
    public sealed class PickupInteractor : MonoBehaviour
    {
        /// <summary>
        /// Configure must run before Update. Update returns early with no inventory or eye, and
        /// FindBest also needs the body.
        /// </summary>
        WeaponSettings _settings;
        WeaponInventory _inventory;
        IWeaponInput _input;
        Transform _eye;
        Transform _body;
        float _cosAngle;

        public bool DropOnSwap { get; set; } = true;

        public IInteractable Focused { get; private set; }
        public WeaponInventory Inventory { get { return _inventory; } }

        public IPickupProvider Provider { get; set; }

        /// <summary>
        /// Where a replaced weapon goes: a fixed distance in front of the body, on the
        /// horizontal plane.
        /// </summary>
        public Vector3 DropPosition
        {
            get
            {
                // Flattened so the drop lands level with the body even when it faces up or down
                // slope.
                Vector3 forward = _body.forward;
                forward.y = 0f;
                // The body is facing almost straight up or down, so flattening left no usable
                // direction. World forward stands in.
                if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
                return _body.position + forward.normalized * _settings.dropDistance;
            }
        }

        public void Configure(WeaponSettings settings, WeaponInventory inventory, IWeaponInput input,
                              Transform eye, Transform body)
        {
            // A null settings argument falls back to a default WeaponSettings so range and angle
            // are always defined.
            _settings = settings ?? new WeaponSettings();
            _inventory = inventory;
            _input = input;
            _eye = eye;
            _body = body;
            // Cosine computed once so the cone test is a dot-product comparison. An angle of 30°
            // gives 0.866.
            _cosAngle = Mathf.Cos(_settings.interactAngle * Mathf.Deg2Rad);
        }

        public void SetInput(IWeaponInput input) { _input = input; }

        void Update()
        {
            if (_inventory == null || _eye == null) return;

            Focused = FindBest();
            if (Focused != null && _input != null && _input.InteractPressed && Focused.CanInteract(this))
            {
                Focused.Interact(this);
                // Cleared so nothing keeps pointing at a pickup that was just consumed or
                // destroyed this frame.
                Focused = null;
            }
        }

        IInteractable FindBest()
        {
            // Reach is measured from the eye, so a pickup must be within interactRange of the eye
            // even to count as adjacent.
            Vector3 at = _eye.position;
            Vector3 gaze = _eye.forward;
            float reach = _settings.interactRange;
            float reachSqr = reach * reach;
            float nearSqr = _settings.interactNearRadius * _settings.interactNearRadius;

            IInteractable best = null;
            float bestScore = float.NegativeInfinity;

            for (int i = 0; i < InteractableRegistry.Count; i++)
            {
                IInteractable candidate = InteractableRegistry.Get(i);
                if (candidate == null || !candidate.IsAvailable) continue;

                Vector3 toward = candidate.InteractPosition - at;
                float sqr = toward.sqrMagnitude;
                if (sqr > reachSqr) continue;

                float distance = Mathf.Sqrt(sqr);
                // A candidate at the eye itself has no direction, so it counts as perfectly aimed.
                float alignment = distance > 0.001f ? Vector3.Dot(gaze, toward / distance) : 1f;

                // Near-field test against the body, not the eye.
                Vector3 ground = candidate.InteractPosition - _body.position;
                // Height is ignored, so a pickup at the feet still counts as near.
                ground.y = 0f;
                bool adjacent = ground.sqrMagnitude <= nearSqr;

                // Outside the cone is allowed only when standing next to it.
                if (alignment < _cosAngle && !adjacent) continue;

                // Alignment dominates; distance breaks ties so two pickups that line up
                // equally still resolve to the closer one. Adjacency gets a bonus.
                float score = alignment - (distance / reach) * 0.25f + (adjacent ? 0.1f : 0f);
                // Aimed straight at a pickup at half reach scores 1 − 0.125 = 0.875. The same
                // pickup adjacent scores 0.975. A strict comparison keeps the first listed on an
                // exact tie.
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }
    }
}
