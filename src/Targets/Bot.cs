using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Targets.Behaviours;
using UnityEngine;

namespace HeadPoper.Targets
{
    /// <summary>
    /// A shootable automaton: capsule body with a spherical head, each on their own <see cref="Hitbox"/>
    /// so hit location drives the feedback.
    /// <para>The entity is deliberately dumb - it holds parts, a <see cref="Target"/> for health, and a
    /// pluggable behaviour. All decisions live in <see cref="IBotBehaviour"/>, so a new mode is a new
    /// class, not a change here.</para>
    /// </summary>
    [RequireComponent(typeof(Target))]
    public sealed class Bot : MonoBehaviour
    {
        public Target Target { get; private set; }
        public Transform Body { get; private set; }
        public Transform Head { get; private set; }
        public BotContext Context { get; private set; }
        public IBotBehaviour Behaviour { get; private set; }
        public SpawnPoint SpawnPoint { get; internal set; }
        /// <summary>Set by a behaviour that plays its own death.</summary>
        public bool CustomDeath { get; set; }
        /// <summary>
        /// Set once a behaviour has performed its death presentation.
        /// </summary>
        public bool DeathPresented { get; set; }

        /// <summary>True once the head has been detached for a death debris piece.</summary>
        public bool HeadDetached { get; private set; }

        internal void Initialize(Target target, Transform body, Transform head, BotContext context)
        {
            Target  = target;
            Body    = body;
            Head    = head;
            Context = context;
            // Unsubscribed in OnDestroy.
            Target.Died += OnDied;
        }

        /// <summary>
        /// Carves the head off into a world-space piece. The caller owns the piece's life; its
        /// hitbox is disabled so nothing is left to double-kill.
        /// </summary>
        /// <returns>The detached head object, or <c>null</c> if there is no head.</returns>
        public GameObject DetachHead()
        {
            // Repeat calls return the same head object without detaching again. The result is null
            // when there is no head.
            if (HeadDetached || Head == null) return Head != null ? Head.gameObject : null;
            HeadDetached = true;

            GameObject go = Head.gameObject;
            // worldPositionStays keeps the head exactly where it was when it leaves the bot.
            Head.SetParent(null, true);
            // Debris: a dead target's own leftovers.
            go.layer = Layers.Debris;
            if (go.TryGetComponent<Hitbox>(out var hitbox))
            {
                hitbox.SetActive(true);
                hitbox.enabled = false;
            }

            return go;
        }

        private void Update()
        {
            // The behaviour ticks only while the target is alive.
            if (Behaviour != null && Target.IsAlive) Behaviour.Tick(Time.deltaTime);
        }

        private void OnDied(Target target)
        {
            // Death ends the current behaviour and leaves none in its place.
            SetBehaviour(null);
        }

        public void SetBehaviour(IBotBehaviour behaviour)
        {
            // The old behaviour's End always runs before the new one's Begin. Passing null just
            // ends it.
            Behaviour?.End();
            Behaviour = behaviour;
            Behaviour?.Begin(this);
        }

        /// <summary>Snaps yaw toward a point, keeping the bot upright.</summary>
        public void FacePosition(Vector3 worldPosition)
        {
            Vector3 to = worldPosition - transform.position;
            // Dropping height keeps the rotation to yaw only.
            to.y = 0f;
            // Skips points within 0.01 units horizontally, where no direction can be derived.
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to, Vector3.up);
        }

        private void OnDestroy()
        {
            if (Target != null) Target.Died -= OnDied;
            // Ends any behaviour still running when the bot is destroyed.
            Behaviour?.End();
            Behaviour = null;
        }
    }
}
