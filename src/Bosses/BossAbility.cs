using System;
using HeadPoper.Audio;
using HeadPoper.Core;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// A move the boss can pick, run through its windup, active and recover stages.
    /// </summary>
    public abstract class BossAbility
    {
        public enum Stage { Idle, Windup, Active, Recover }

        public readonly BossAbilityDef Def;
        public readonly int Index;
        protected readonly Boss Boss;
        protected readonly BossBrain Brain;
        protected BossAbilityEvent Started;
        /// <summary>
        /// Seeded from the event in Begin, so every machine that replays the same event draws the
        /// same numbers.
        /// </summary>
        protected System.Random Rng;

        public Stage Current { get; private set; }
        public bool Running => Current != Stage.Idle;
        protected int Phase => Started.Phase;
        protected BossWorld World => Boss.World;
        protected float T;
        public float ReadyAt;

        protected float Damage => Def.damage * Boss.Scaling.Damage;

        /// <summary>0 before the window opens, 1 once it has.</summary>
        public float WindupProgress => Current == Stage.Windup ? Mathf.Clamp01(T / Mathf.Max(0.01f, Def.windup)) : (Current == Stage.Idle ? 0f : 1f);

        public virtual bool LocksMovement => Current == Stage.Windup || Current == Stage.Active;
        public virtual bool TracksTarget => Current == Stage.Windup;

        protected BossAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
        {
            Def = def;
            Index = index;
            Boss = boss;
            Brain = brain;
        }

        /// <summary>Can the boss use this move against this target right now? Gates only; no randomness.</summary>
        public virtual bool CanUse(in BossSense s)
        {
            if (!s.Valid) return false;
            if (Boss.Phase < Def.minPhase) return false;
            // Both ends of the range are inclusive.
            if (s.Distance < Def.minRange || s.Distance > Def.maxRange) return false;
            return !Def.needsSight || s.HasSight;
        }

        /// <summary>Where the move will hit.</summary>
        public virtual Vector3 ChoosePoint(in BossSense s) => s.Feet;

        /// <summary>
        /// Stage and timer are set before OnWindup, so the override sees Windup with T at zero.
        /// </summary>
        public void Begin(in BossAbilityEvent e)
        {
            Started = e;
            Rng = new System.Random(e.Seed);
            Current = Stage.Windup;
            T = 0f;
            OnWindup();
        }

        /// <summary>
        /// Advance one tick through the windup, active and recover stages.
        /// </summary>
        public void Tick(float dt, in BossSense s)
        {
            // T counts time within the current stage and resets to zero at each stage change. Time
            // past a stage's limit is dropped, not carried over.
            T += dt;
            switch (Current)
            {
                case Stage.Windup:
                    TickWindup(WindupProgress, s);
                    // TickWindup can leave the Windup stage itself, so the stage is checked again
                    // before switching to Active.
                    if (Current == Stage.Windup && T >= Def.windup)
                    {
                        Current = Stage.Active;
                        T = 0f;
                        OnActive(s);
                    }
                    break;
                case Stage.Active:
                    if (TickActive(dt, s))
                    {
                        Current = Stage.Recover;
                        T = 0f;
                        OnRecover();
                    }
                    break;
                case Stage.Recover:
                    if (T >= Def.recover) Finish();
                    break;
            }
        }

        /// <summary>
        /// Cancel runs OnCancel but never OnFinish, and Finish does the reverse.
        /// </summary>
        public void Cancel()
        {
            if (Current == Stage.Idle) return;
            OnCancel();
            Current = Stage.Idle;
        }

        protected void Finish()
        {
            OnFinish();
            Current = Stage.Idle;
        }

        /// <summary>
        /// Hand a decision taken at this step to the brain, which emits it as an event.
        /// </summary>
        protected BossAbilityEvent Decide(int step, Vector3 point) => Brain.Emit(this, step, point);

        protected abstract void OnWindup();
        protected abstract void OnActive(in BossSense s);

        /// <summary>Replay what another machine decided.</summary>
        public virtual void OnStep(in BossAbilityEvent e) { }
        protected virtual void TickWindup(float p, in BossSense s) { }
        /// <summary>True to move on to recovery.</summary>
        protected virtual bool TickActive(float dt, in BossSense s) => T >= Def.active;
        protected virtual void OnRecover() { }
        protected virtual void OnCancel() { }
        protected virtual void OnFinish() { }

        /// <summary>What the limbs should be doing in this window. The rest of the time it does not care.</summary>
        public virtual BossPose Pose(BossPose rest) => rest;

        protected Vector3 Feet => Boss.transform.position;
        protected Color Danger => new Color(1f, 0.22f, 0.12f, 0.9f);
        protected Color Tinted => Color.Lerp(Danger, Boss.Definition.Accent, 0.25f);

        /// <summary>Smoothstep, for motion that should not end on the same beat it began.</summary>
        protected static float Ease(float t) => t * t * (3f - 2f * t);

        /// <summary>
        /// Where the target will be, by its own horizontal velocity.
        /// </summary>
        protected Vector3 Predict(in BossSense s, float seconds, float lead)
        {
            // Horizontal speed is capped at 8 units per second, since 64 is 8 squared. With
            // velocity (10,0,0), seconds 1 and lead 0.5, the point lands 4 units ahead of the
            // feet.
            Vector3 v = s.Velocity;
            v.y = 0f;
            // a very fast target should not fling the hazard across the map
            if (v.sqrMagnitude > 64f) v = v.normalized * 8f;
            return s.Feet + v * (seconds * lead);
        }

        /// <summary>The nearest point the boss can stand on, or the ground below when there is none.</summary>
        protected Vector3 OnBossNav(Vector3 p, float range = 3f)
        {
            // Sampling with the boss's own agent type keeps the point on mesh this agent can use.
            var filter = new NavMeshQueryFilter { agentTypeID = Boss.Agent.agentTypeID, areaMask = NavMesh.AllAreas };
            return NavMesh.SamplePosition(p, out var hit, range, filter) ? hit.position : BossWorld.OnGround(p);
        }

        /// <summary>
        /// These do nothing when there is no host or no audio.
        /// </summary>
        protected void Shake(float amount) => Brain.Host?.Shake(amount, Feet);
        protected void Voice(BossSfxCue cue, float volume = 1f) => Boss.Audio?.Voice(cue, volume);
        protected void Sfx(BossSfxCue cue, float volume = 1f) => Boss.Audio?.Sfx(cue, volume);
    }

    /// <summary>
    /// The boss's melee: a wedge out front, one swing.
    /// </summary>
    public sealed class MeleeAbility : BossAbility
    {
        public MeleeAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain) : base(def, index, boss, brain) { }

        /// <summary>
        /// Movement stays locked in every stage, recovery included. The facing is never re-aimed,
        /// so the swing lands where the wedge was drawn.
        /// </summary>
        public override bool LocksMovement => true;
        public override bool TracksTarget => false;

        private TelegraphDecal _wedge;
        private Vector3 _facing;

        protected override void OnWindup()
        {
            _facing = Started.Facing;
            Brain.FaceInstant(_facing);
            // The wedge lasts as long as the windup, so it ends when the swing lands.
            _wedge = World.Telegraphs.Wedge(Feet, _facing, Def.radius, Danger, Def.windup);
            Voice(BossSfxCue.WindUp, 0.8f);
        }

        /// <summary>
        /// Damage is dealt once, here. The active stage then runs on the default Def.active timer.
        /// </summary>
        protected override void OnActive(in BossSense s)
        {
            if (_wedge != null) _wedge.End(0.1f);
            Sfx(BossSfxCue.Whoosh);
            // Sound and the wedge's end play on every machine, but only the authority applies
            // damage, so each target is hit once.
            if (!BossEvents.IsAuthority) return;
            {
                // For example, a halfAngle of 60 gives cos 0.5, so targets more than 60 degrees
                // off the facing are skipped. The test assumes _facing has unit length.
                float cos = Mathf.Cos(Def.halfAngle * Mathf.Deg2Rad);
                foreach (var t in BossTargets.All)
                {
                    if (!t.IsAlive) continue;
                    Vector3 d = t.Feet - Feet;
                    // Targets more than 1.8 units above or below the boss's feet are out of reach.
                    if (Mathf.Abs(d.y) > 1.8f) continue;
                    d.y = 0f;
                    float dist = d.magnitude;
                    // Allows 0.3 of slack past the drawn radius.
                    if (dist > Def.radius + 0.3f) continue;
                    // point-blank counts regardless of angle
                    if (dist > 0.6f && Vector3.Dot(d / dist, _facing) < cos) continue;
                    // Knockback follows only a hit that ApplyHazardDamage accepted.
                    if (!t.ApplyHazardDamage(Damage, Boss.Rig.Head.position)) continue;
                    t.Knockback(_facing * Def.knockback + Vector3.up * 2f);
                }
            }
        }

        protected override void OnCancel()
        {
            if (_wedge != null) _wedge.End(0.1f);
        }

        public override BossPose Pose(BossPose rest)
        {
            var p = rest;
            if (Current == Stage.Windup)
            {
                // The windup eases the arms up toward 150 and 120 and leans and twists opposite to
                // the swing.
                float k = Ease(WindupProgress);
                p.ArmR = Mathf.Lerp(rest.ArmR, 150f, k);
                p.ArmL = Mathf.Lerp(rest.ArmL, 120f, k);
                p.Lean = -8f * k;
                p.Twist = -18f * k;
            }
            else if (Current == Stage.Active || Current == Stage.Recover)
            {
                // Active holds the full follow-through pose. Recovery returns to rest linearly
                // over Def.recover.
                float k = Current == Stage.Active ? 1f : 1f - Mathf.Clamp01(T / Def.recover);
                p.ArmR = Mathf.Lerp(rest.ArmR, 15f, k);
                p.ArmL = Mathf.Lerp(rest.ArmL, 30f, k);
                p.Lean = 14f * k;
                p.Twist = 20f * k;
            }
            return p;
        }
    }
}
