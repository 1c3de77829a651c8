using System;
using UnityEngine;
using HeadPoper.Core;

namespace HeadPoper.Weapons.Pickups
{
    /// <summary>
    /// A hold-E thing in the world. Placed pickups come back after a while; a pickup with no
    /// respawn time is destroyed when taken.
    ///
    /// Visual animation: a bob and a spin on the visual child.
    /// </summary>
    public abstract class PickupBase : MonoBehaviour, IInteractable
    {
        [SerializeField] float spinDegreesPerSecond = 70f;
        [SerializeField] float bobHeight = 0.06f;
        [SerializeField] float bobFrequency = 1.2f;

        /// <summary>-1 = gone for good once taken.</summary>
        public float RespawnSeconds { get; set; } = -1f;

        /// <summary>A player's discard rather than a placed pickup.</summary>
        public bool IsDropped { get; set; }

        /// <summary>
        /// _respawnAt is -1 while the pickup can be taken and the time of return while it is gone.
        /// float.MaxValue means hidden until Restore.
        /// </summary>
        public bool IsAvailable { get { return _respawnAt < 0f; } }
        public virtual Vector3 InteractPosition { get { return transform.position; } }

        float _respawnAt = -1f;
        Transform _visual;
        Vector3 _visualRest;
        float _phase;

        /// <summary>
        /// Mirrors whether this pickup is in InteractableRegistry, so calls to it happen only on
        /// real changes.
        /// </summary>
        bool _registered;

        public abstract string GetPrompt(PickupInteractor by);
        public abstract bool CanInteract(PickupInteractor by);
        public abstract void Interact(PickupInteractor by);

        public event Action<PickupBase> Consumed;

        /// <summary>
        /// Hides the pickup without consuming it; it does not come back on its own.
        /// </summary>
        public void HideRemote()
        {
            if (!IsAvailable) return;
            // Time.time never reaches float.MaxValue, so Update never brings it back. Only Restore
            // does.
            _respawnAt = float.MaxValue;
            SetShown(false);
        }

        protected void Consume()
        {
            // Listeners run before the object is destroyed or hidden, so they still see it in
            // place.
            GameEvents.RaisePickupCollected(this is WeaponPickup);
            Consumed?.Invoke(this);

            // Destroy is deferred to the end of the frame. OnDisable then unregisters it.
            if (RespawnSeconds < 0f) { Destroy(gameObject); return; }
            _respawnAt = Time.time + RespawnSeconds;
            SetShown(false);
        }

        public void Restore()
        {
            if (IsAvailable) return;
            _respawnAt = -1f;
            // The subclass refreshes its state before the pickup becomes visible and registered
            // again.
            OnRestored();
            SetShown(true);
        }

        protected virtual void OnRestored() { }

        protected void SetVisual(Transform visual)
        {
            _visual = visual;
            // Records the rest pose so the bob is an offset from it, not a drift.
            _visualRest = _visual != null ? _visual.localPosition : Vector3.zero;
            // A random start between 0 and 10 s keeps pickups placed together from bobbing and
            // spinning in step.
            _phase = UnityEngine.Random.value * 10f;
        }

        /// <summary>
        /// A pickup that is hidden while waiting to respawn stays out of the registry when
        /// re-enabled.
        /// </summary>
        protected virtual void OnEnable() { SetRegistered(IsAvailable); }

        protected virtual void OnDisable()
        {
            SetRegistered(false);
        }

        /// <summary>
        /// Hiding disables only the visual child, so the root's Update keeps running and can count
        /// down the respawn.
        /// </summary>
        void SetShown(bool shown)
        {
            if (_visual != null) _visual.gameObject.SetActive(shown);
            SetRegistered(shown);
        }

        void SetRegistered(bool registered)
        {
            if (registered == _registered) return;
            _registered = registered;
            if (registered) InteractableRegistry.Register(this);
            else InteractableRegistry.Unregister(this);
        }

        protected virtual void Update()
        {
            if (!IsAvailable)
            {
                if (Time.time >= _respawnAt) Restore();
                return;
            }

            if (_visual == null) return;
            _phase += Time.deltaTime;
            // With the defaults, 1.2 Hz gives one rise and fall every 0.83 s, 0.06 above and below
            // rest.
            _visual.localPosition = _visualRest +
                Vector3.up * (Mathf.Sin(_phase * bobFrequency * 2f * Mathf.PI) * bobHeight);
            // The angle comes from the phase itself, not added each frame. At 70°/s one turn takes
            // about 5.1 s.
            _visual.localRotation = Quaternion.Euler(0f, _phase * spinDegreesPerSecond, 0f);
        }
    }
}
