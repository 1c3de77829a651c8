/*
 * Turns a damageable Target into a boss. Initialize installs FilterDamage as the target's damage
 * filter, so every hit is rescaled by zone, part kind and phase before it lands. Each hit is also
 * reported through BossEvents. After each hit that leaves the boss alive, UpdatePhase walks
 * forward through the health thresholds. Each phase it enters breaks its listed parts and
 * activates their cores. BossPart keeps per-part health and raises Broke, which Boss relays as
 * PartBroken. BossRig holds the transforms and runtime meshes, and BossPose is the plain value
 * that abilities fill to drive the rig.
 */
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// A breakable piece with its own health pool; breaking it turns its hitbox off and notifies
    /// listeners once.
    /// </summary>
    public sealed class BossPart : MonoBehaviour
    {
        public BossPartKind Kind { get; private set; }
        public string PartName { get; private set; }
        public Hitbox Hitbox { get; private set; }
        public bool Broken { get; private set; }

        private float _health;
        public float Health => _health;

        public event System.Action<BossPart> Broke;

        /// <summary>
        /// Must run before Boss.RegisterPart, since the hitbox set here becomes the part's lookup
        /// key for incoming hits.
        /// </summary>
        public void Configure(BossPartKind kind, string partName, Hitbox hitbox, float health)
        {
            Kind = kind;
            PartName = partName;
            Hitbox = hitbox;
            _health = health;
        }

        /// <summary>
        /// Returns true only on the call that breaks the part: with 30 health, a 20 hit leaves 10
        /// and returns false, then the next 20 reaches -10 and breaks it. A part configured with
        /// zero health never breaks through here.
        /// </summary>
        public bool Absorb(float damage)
        {
            if (Broken || _health <= 0f) return false;
            _health -= damage;
            if (_health > 0f) return false;
            Break();
            return true;
        }

        /// <summary>
        /// Guarded by Broken so Broke fires at most once, whether from damage or from a phase
        /// breaking the part directly.
        /// </summary>
        public void Break()
        {
            if (Broken) return;
            Broken = true;
            if (Hitbox != null) Hitbox.SetActive(false);
            Broke?.Invoke(this);
        }
    }

    public sealed class BossRig : MonoBehaviour
    {
        public Transform Rig;
        public Transform Head;
        public Transform ArmL;
        public Transform ArmR;
        public Transform HandSocket;

        private readonly Dictionary<string, Transform> _parts = new(16);
        public Quaternion RigRest = Quaternion.identity;
        public float ArmRest = 20f;

        public readonly List<Renderer> Glow = new(8);
        public readonly List<Renderer> Visuals = new(16);
        public readonly List<Mesh> OwnedMeshes = new(16);

        /// <summary>
        /// Runtime-created meshes are not freed with their GameObject, so the rig destroys the ones
        /// it owns.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < OwnedMeshes.Count; i++)
                if (OwnedMeshes[i] != null) Destroy(OwnedMeshes[i]);
            OwnedMeshes.Clear();
        }

        /// <summary>
        /// A repeated name overwrites the earlier transform.
        /// </summary>
        public void Add(string name, Transform t) => _parts[name] = t;
        /// <summary>
        /// The null check matters because a Dictionary throws on a null key.
        /// </summary>
        public Transform Part(string name) => name != null && _parts.TryGetValue(name, out var t) ? t : null;
    }

    public sealed class Boss : MonoBehaviour
    {
        /// <summary>
        /// Shared by every boss, so NetIds run 1, 2, 3 in Initialize order.
        /// </summary>
        private static int _serial;

        public int NetId { get; private set; }
        public BossDefinition Definition { get; private set; }
        public BossScaling Scaling { get; private set; }
        public Target Target { get; private set; }
        public Bot Bot { get; private set; }
        public BossRig Rig { get; private set; }
        public NavMeshAgent Agent { get; private set; }
        public BossBrain Brain { get; private set; }
        public BossAudio Audio { get; internal set; }
        public BossWorld World { get; private set; }

        public IReadOnlyList<BossPart> Parts => _parts;
        public int Phase { get; private set; }
        /// <summary>
        /// Clamps Phase into the list so a stale index still names a phase; empty when no phases
        /// are defined.
        /// </summary>
        public string PhaseName => Definition.Phases.Count > 0
            ? Definition.Phases[Mathf.Clamp(Phase, 0, Definition.Phases.Count - 1)].name
            : string.Empty;

        /// <summary>
        /// For example, 300 of 1200 health gives 0.25; with no target or zero max health it is 0.
        /// </summary>
        public float HealthFraction => Target != null && Target.MaxHealth > 0f ? Target.Health / Target.MaxHealth : 0f;
        public bool IsAlive => Target != null && Target.IsAlive;
        public bool HeadExposed { get; set; }
        public bool TookDamage { get; set; }
        public int Hits { get; private set; }
        public int PrecisionHits { get; private set; }
        public int Wave { get; set; }
        public bool Paired { get; set; }
        /// <summary>
        /// Starts true, so FilterDamage zeroes every hit until something clears it.
        /// </summary>
        public bool Invulnerable { get; set; } = true;
        public float ActiveSince { get; set; } = -1f;

        public event System.Action<int> PhaseEntered;
        public event System.Action<BossPart> PartBroken;

        /// <summary>
        /// Hooks the target's filter and damage event; the per-phase body multiplier starts from
        /// the definition and phases may replace it.
        /// </summary>
        internal void Initialize(BossDefinition def, BossScaling scaling, Target target, Bot bot, BossRig rig, NavMeshAgent agent, BossWorld world)
        {
            NetId = ++_serial;
            Definition = def;
            Scaling = scaling;
            Target = target;
            Bot = bot;
            Rig = rig;
            Agent = agent;
            World = world;
            _bodyMultiplier = def.BodyMultiplier;

            target.IsBoss = true;
            target.EnemyKey = "boss_" + def.Id;
            target.Filter = FilterDamage;
            target.Damaged += OnDamaged;
        }

        internal void SetBrain(BossBrain brain) => Brain = brain;

        /// <summary>
        /// A hitbox shared by two parts maps to the later one; parts without a hitbox can be found
        /// only by name.
        /// </summary>
        internal void RegisterPart(BossPart part)
        {
            _parts.Add(part);
            if (part.Hitbox != null) _partByHitbox[part.Hitbox] = part;
            part.Broke += OnPartBroke;
        }

        public BossPart FindPart(string name)
        {
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i].PartName == name) return _parts[i];
            return null;
        }

        private void OnPartBroke(BossPart part) => PartBroken?.Invoke(part);

        private void OnDestroy()
        {
            if (Target != null)
            {
                Target.Damaged -= OnDamaged;
                Target.Filter = null;
            }
            for (int i = 0; i < _parts.Count; i++)
                _parts[i].Broke -= OnPartBroke;
        }

        /// <summary>
        /// Finite damage passes through unchanged; infinite damage is replaced by the weapon's body
        /// damage times HeadshotBodyMultiple. For example, an unknown weapon with a multiple of 4
        /// gives 25 × 4 = 100.
        /// </summary>
        public float HeadDamageFor(float weaponDamage, string weaponId)
        {
            if (!float.IsInfinity(weaponDamage)) return weaponDamage;
            float body = WeaponRegistry.TryGet(weaponId, out var def) ? def.bodyDamage : 25f;
            return body * Definition.HeadshotBodyMultiple;
        }

        private float _bodyMultiplier;

        /// <summary>
        /// Returns the damage the target actually takes. The cases are tried in order: immune, held
        /// part, head weak spot, head, then body.
        /// </summary>
        private float FilterDamage(Hitbox hitbox, float damage, in DamageSource source)
        {
            Vector3 point = hitbox != null ? hitbox.transform.position : transform.position;
            if (Invulnerable)
            {
                BossEvents.RaiseHit(this, 0f, BossHitKind.Immune, point);
                return 0f;
            }

            _partByHitbox.TryGetValue(hitbox, out var part);
            bool head = hitbox.Zone == HitZone.Head;
            // Counted only after the immunity check, so hits the boss shrugs off do not count.
            Hits++;
            if (head) PrecisionHits++;

            // A held part soaks the hit into its own health. The boss takes nothing, though the
            // hit is still reported as a body hit.
            if (part != null && part.Kind == BossPartKind.Held)
            {
                float held = float.IsInfinity(damage) ? HeadDamageFor(damage, source.WeaponId) : damage;
                part.Absorb(held);
                BossEvents.RaiseHit(this, held, BossHitKind.Body, point);
                return 0f;
            }

            if (head)
            {
                float bodyDamage = HeadDamageFor(damage, source.WeaponId);
                // For example, 40 body damage with a weak-spot multiplier of 2 deals 80, plus the
                // burst bonus if this hit breaks the part. With WeakSpotHealth at zero or below,
                // Absorb is skipped and no bonus applies.
                if (part != null && part.Kind == BossPartKind.WeakSpot)
                {
                    float amount = bodyDamage * Definition.WeakSpotMultiplier;
                    if (Definition.WeakSpotHealth > 0f && part.Absorb(amount))
                        amount += Definition.WeakSpotBurstBonus;
                    damage = amount;
                    BossEvents.RaiseHit(this, damage, BossHitKind.WeakSpot, point);
                    return damage;
                }

                float headMult = HeadExposed ? Definition.HeadExposedMultiplier : Definition.HeadMultiplier;
                damage = bodyDamage * headMult;
                // A multiplier below 0.5 is reported as Immune even though the scaled damage is
                // still returned.
                var hk = headMult < 0.5f ? BossHitKind.Immune : HeadExposed ? BossHitKind.HeadExposed : BossHitKind.Head;
                BossEvents.RaiseHit(this, damage, hk, point);
                return damage;
            }

            // Likewise, a body multiplier of 0.25 turns 40 into 10 and reports the hit as Immune.
            float mult = _bodyMultiplier;
            damage *= mult;
            var bk = mult < 0.3f ? BossHitKind.Immune : BossHitKind.Body;
            BossEvents.RaiseHit(this, damage, bk, point);
            return damage;
        }

        /// <summary>
        /// Skipped on the killing blow, so death does not run phase transitions.
        /// </summary>
        private void OnDamaged(Target target, HitInfo hit)
        {
            if (!target.IsAlive) return;
            UpdatePhase();
        }

        public void SyncPhase() => UpdatePhase();

        /// <summary>
        /// One big hit can cross several thresholds. For example, from phase 0 with thresholds 0.66
        /// and 0.33, a fraction of 0.3 enters phase 1 and then phase 2, each with its own breaks
        /// and events. Phase 0's threshold is never read.
        /// </summary>
        private void UpdatePhase()
        {
            var phases = Definition.Phases;
            float f = HealthFraction;
            while (Phase + 1 < phases.Count && f <= phases[Phase + 1].threshold)
                EnterPhase(Phase + 1);
        }

        /// <summary>
        /// A negative bodyMultiplier keeps the previous multiplier.
        /// </summary>
        private void EnterPhase(int phase)
        {
            Phase = phase;
            var def = Definition.Phases[phase];
            if (def.bodyMultiplier >= 0f) _bodyMultiplier = def.bodyMultiplier;

            if (def.breakParts != null)
            {
                for (int i = 0; i < def.breakParts.Length; i++)
                {
                    var part = FindPart(def.breakParts[i]);
                    if (part != null) part.Break();

                    // breaking a plate exposes the core of the same name
                    var core = FindPart(def.breakParts[i].Replace("Plate_", "Core_"));
                    if (core != null && core.Hitbox != null)
                    {
                        // Both the hitbox and the GameObject are switched on, so a core can start
                        // fully hidden.
                        core.Hitbox.SetActive(true);
                        core.gameObject.SetActive(true);
                    }
                }
            }

            // Raised after the parts change so listeners see the new state.
            PhaseEntered?.Invoke(phase);
            BossEvents.RaisePhaseChanged(this, phase);
        }

        /// <summary>
        /// Multiplies the speedMultiplier of phases 1 through Phase; phase 0 never contributes. For
        /// example, in phase 2 with 1.2 and 1.25 this gives 1.5 × Scaling.Speed.
        /// </summary>
        public float SpeedMultiplier
        {
            get
            {
                float m = 1f;
                for (int i = 1; i <= Phase && i < Definition.Phases.Count; i++)
                    m *= Definition.Phases[i].speedMultiplier;
                return m * Scaling.Speed;
            }
        }

        /// <summary>
        /// Same product as SpeedMultiplier but over cooldownMultiplier, then scaled by
        /// Scaling.Cadence.
        /// </summary>
        public float CooldownMultiplier
        {
            get
            {
                float m = 1f;
                for (int i = 1; i <= Phase && i < Definition.Phases.Count; i++)
                    m *= Definition.Phases[i].cooldownMultiplier;
                return m * Scaling.Cadence;
            }
        }

        private readonly List<BossPart> _parts = new(8);
        /// <summary>
        /// Resolves the part behind a hit hitbox in FilterDamage; _parts keeps registration order
        /// for FindPart.
        /// </summary>
        private readonly Dictionary<Hitbox, BossPart> _partByHitbox = new(8);
    }

    /// What the rig should do right now. The ability fills it; the view applies it.
    public struct BossPose
    {
        public float ArmL;
        public float ArmR;
        public float Spread;
        public float Lean;
        public float Crouch;
        public float Lift;
        public float Inflate;
        public float Twist;
        public float Mask;

        /// <summary>
        /// Only the arms and Inflate are set, so zero is neutral for every other field and 1 is
        /// neutral for Inflate.
        /// </summary>
        public static BossPose Rest(BossRig rig) => new()
        {
            ArmL = rig.ArmRest,
            ArmR = rig.ArmRest,
            Inflate = 1f
        };

        /// <summary>
        /// Mathf.Lerp clamps t, so values outside 0 to 1 return the nearer pose.
        /// </summary>
        public static BossPose Lerp(BossPose a, BossPose b, float t) => new()
        {
            ArmL = Mathf.Lerp(a.ArmL, b.ArmL, t),
            ArmR = Mathf.Lerp(a.ArmR, b.ArmR, t),
            Spread = Mathf.Lerp(a.Spread, b.Spread, t),
            Lean = Mathf.Lerp(a.Lean, b.Lean, t),
            Crouch = Mathf.Lerp(a.Crouch, b.Crouch, t),
            Lift = Mathf.Lerp(a.Lift, b.Lift, t),
            Inflate = Mathf.Lerp(a.Inflate, b.Inflate, t),
            Twist = Mathf.Lerp(a.Twist, b.Twist, t),
            Mask = Mathf.Lerp(a.Mask, b.Mask, t)
        };
    }
}
