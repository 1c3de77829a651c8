/*
 * Runs one boss through a small state machine: dormant, moving, running a single ability, or
 * staggered. Each simulated Tick refreshes the target and rebuilds a BossSense snapshot. It then
 * either walks through the NavMeshAgent and picks a ready ability, or advances the current ability
 * until it stops running. Facing, the procedural pose and footsteps update after that. Abilities
 * are built once from the definition and addressed by list index; Emit stamps that index into each
 * BossAbilityEvent, and ApplyRemote replays such events on a puppet, whose Tick only advances the
 * mirrored ability, pose and footsteps. Activate must run before the boss walks or picks
 * abilities.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Targets.Behaviours;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// The boss's behaviour: chase, cycle through the definition's abilities on cooldowns, and
    /// recover from staggers. As a puppet it only mirrors ability events received from elsewhere.
    /// </summary>
    public sealed class BossBrain : IBotBehaviour
    {
        /// <summary>
        /// Dormant does nothing until Activate; Move walks and picks abilities; Ability advances
        /// _current until it stops running; Stagger waits for _staggerUntil.
        /// </summary>
        private enum State { Dormant, Move, Ability, Stagger }

        private readonly Boss _boss;
        /// <summary>
        /// Seeded generator behind the gait start, weighted picks, orbit flips, idle growl timing
        /// and each event's Seed, so the same seed with the same call order gives the same choices.
        /// </summary>
        private readonly System.Random _rng;
        /// <summary>
        /// Index in this list equals the ability's index in the definition and the AbilityIndex
        /// carried by events.
        /// </summary>
        private readonly List<BossAbility> _abilities = new(6);
        /// <summary>
        /// Reused candidate list for Choose, cleared on each pick.
        /// </summary>
        private readonly List<int> _scratch = new(6);

        private State _state = State.Dormant;
        private BossAbility _current;
        private IBossTarget _target;
        private BossSense _sense;
        /// <summary>
        /// Last line-of-sight result; it starts true and is only re-raycast on some frames, so
        /// HasSight can lag a few frames.
        /// </summary>
        private bool _sightCache = true;
        /// <summary>
        /// These timestamps are all in Time.time seconds.
        /// </summary>
        private float _nextTargetCheck;
        private float _nextAbilityAt;
        private float _staggerUntil;
        private float _repathAt;
        private float _orbitFlipAt;
        /// <summary>
        /// Either 1 or -1, the sign of the 35-degree orbit offset.
        /// </summary>
        private float _orbitDir = 1;
        /// <summary>
        /// Gait phase in radians, kept in [0, 2π) by ApplyPose.
        /// </summary>
        private float _gait;
        private Vector3 _lastPos;
        /// <summary>
        /// Horizontal distance walked since the last footstep.
        /// </summary>
        private float _stepAccum;
        private float _idleVoiceAt;
        /// <summary>
        /// Smoothed pose that is blended toward the target pose each frame.
        /// </summary>
        private BossPose _pose;
        private Transform _maskL, _maskR, _maw;
        /// <summary>
        /// Rest rotations are captured once so the mask opening is applied relative to them rather
        /// than accumulating.
        /// </summary>
        private Quaternion _maskRestL = Quaternion.identity, _maskRestR = Quaternion.identity;

        /// <summary>
        /// Builds one ability per definition entry, in order, handing each its index; mask and maw
        /// parts may be absent and stay null.
        /// </summary>
        public BossBrain(Boss boss, BossFactory factory, IBossHost host, int seed)
        {
            _boss = boss;
            Factory = factory;
            Host = host;
            _rng = new System.Random(seed);

            var defs = boss.Definition.Abilities;
            for (int i = 0; i < defs.Count; i++)
                _abilities.Add(Create(defs[i], i));

            _pose = BossPose.Rest(boss.Rig);
            _maskL = boss.Rig.Part("MaskL");
            _maskR = boss.Rig.Part("MaskR");
            _maw = boss.Rig.Part("Maw");
            if (_maskL != null) _maskRestL = _maskL.localRotation;
            if (_maskR != null) _maskRestR = _maskR.localRotation;
        }

        public BossFactory Factory { get; }
        public IBossHost Host { get; }
        public IReadOnlyList<BossAbility> Abilities => _abilities;
        public BossAbility CurrentAbility => _current;
        public bool Staggered => _state == State.Stagger;
        /// <summary>
        /// While set, Tick stops the agent and picks no new abilities, but facing and pose keep
        /// updating.
        /// </summary>
        public bool Frozen { get; set; }
        public IBossTarget Target => _target;

        /// <summary>Walking speed multiplier set from outside.</summary>
        public float ExternalSpeedScale { get; set; } = 1f;
        /// <summary>Where the boss walks instead of chasing its target. Targeting abilities still fire at players on the way.</summary>
        public Func<Vector3> LaneDestination { get; set; }
        /// <summary>Network puppet: abilities arrive as remote events; only the pose and footsteps run locally.</summary>
        public bool Puppet { get; set; }
        /// <summary>
        /// Horizontal speed fed to the gait animation on puppets in place of agent velocity.
        /// </summary>
        public float PuppetSpeed { get; set; }

        public void ApplyRemote(in BossAbilityEvent e)
        {
            // Events arriving while dead or with an index outside the ability list are dropped.
            if (!_boss.IsAlive || e.AbilityIndex < 0 || e.AbilityIndex >= _abilities.Count) return;
            var ability = _abilities[e.AbilityIndex];
            // A negative TargetId keeps the previous target.
            if (e.TargetId >= 0) _target = BossTargets.Find(e.TargetId);

            // Step 0 starts the ability: the running one is cancelled, facing snaps to the
            // sender's, then Begin runs; later steps go to that ability's OnStep whether or not it
            // is current.
            if (e.Step == 0)
            {
                _current?.Cancel();
                _current = ability;
                _state = State.Ability;
                FaceInstant(e.Facing);
                ability.Begin(e);
            }
            else ability.OnStep(e);
        }

        /// <summary>
        /// Any kind not listed, Melee included, becomes a MeleeAbility.
        /// </summary>
        private BossAbility Create(BossAbilityDef def, int index) => def.kind switch
        {
            BossAbilityKind.ArcThrow => new ArcThrowAbility(def, index, _boss, this),
            BossAbilityKind.Cloud => new CloudAbility(def, index, _boss, this),
            BossAbilityKind.Shockwave => new ShockwaveAbility(def, index, _boss, this),
            BossAbilityKind.Scream => new ScreamAbility(def, index, _boss, this),
            BossAbilityKind.Leap => new LeapAbility(def, index, _boss, this),
            BossAbilityKind.Charge => new ChargeAbility(def, index, _boss, this),
            BossAbilityKind.SelfBlast => new SelfBlastAbility(def, index, _boss, this),
            _ => new MeleeAbility(def, index, _boss, this),
        };

        public void Begin(Targets.Bot bot)
        {
            _lastPos = _boss.transform.position;
            // Random starting gait phase in [0, 6) radians.
            _gait = (float)_rng.NextDouble() * 6f;
            // The first idle growl comes no sooner than 3 seconds after Begin.
            _idleVoiceAt = Time.time + 3f;
        }

        public void Activate()
        {
            // A puppet only enters Move: its cooldowns are never used and its agent is left alone.
            if (Puppet) { _state = State.Move; return; }
            float now = Time.time;
            // Every ability becomes ready firstDelay seconds from now; e.g. firstDelay 2 at time
            // 10 gives ReadyAt 12.
            for (int i = 0; i < _abilities.Count; i++)
                _abilities[i].ReadyAt = now + _abilities[i].Def.firstDelay;
            // No ability is chosen during the first second regardless of firstDelay.
            _nextAbilityAt = now + 1f;
            SetAgentEnabled(true);
            _state = State.Move;
        }

        public void End()
        {
            _current?.Cancel();
            _current = null;
            _boss.HeadExposed = false;
            SetAgentEnabled(false);
            _state = State.Dormant;
        }

        /// <summary>
        /// Enabling leaves the agent stopped; Move restarts it on its next repath. If no nav
        /// surface lies within 4 m the agent stays off the mesh, and Move and StopAgent then do
        /// nothing.
        /// </summary>
        public void SetAgentEnabled(bool on)
        {
            var agent = _boss.Agent;
            if (agent == null || Puppet) return;

            if (on)
            {
                if (!agent.enabled) agent.enabled = true;
                if (!agent.isOnNavMesh)
                {
                    var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = NavMesh.AllAreas };
                    // Puts an agent that spawned off the mesh onto the nearest surface point
                    // within 4 m.
                    if (NavMesh.SamplePosition(_boss.transform.position, out var hit, 4f, filter))
                        agent.Warp(hit.position);
                }
                if (agent.isOnNavMesh) agent.isStopped = true;
            }
            else if (agent.enabled)
            {
                if (agent.isOnNavMesh) agent.isStopped = true;
                agent.enabled = false;
            }
        }

        public void Stagger(float seconds, string label)
        {
            // A second call while already staggered restarts the timer from now.
            if (!_boss.IsAlive) return;
            _current?.Cancel();
            _current = null;
            _state = State.Stagger;
            _staggerUntil = Time.time + seconds;
            // The head stays exposed until Tick sees the stagger time pass.
            _boss.HeadExposed = true;
            StopAgent();
            _boss.Audio?.Voice(BossSfxCue.Pain, 1f);
            Host?.Staggered(_boss, label);
        }

        /// <summary>Sim-only hook: emit a step of <paramref name="ability"/> (0 = windup/begin).</summary>
        internal BossAbilityEvent Emit(BossAbility ability, int step, Vector3 point)
        {
            // Puppets emit nothing; only the simulating side raises decisions.
            if (Puppet) return default;
            var forward = _boss.transform.forward;
            // Facing points flat toward the target's feet, falling back to the boss's forward when
            // there is no target or it stands directly underneath.
            if (_sense.Valid)
            {
                var to = _sense.Feet - _boss.transform.position;
                to.y = 0;
                if (to.sqrMagnitude > 0.001f) forward = to.normalized;
            }

            var e = new BossAbilityEvent
            {
                BossId = _boss.NetId,
                AbilityIndex = ability.Index,
                AbilityId = ability.Def.id,
                Step = step,
                TargetId = _sense.Valid ? _sense.TargetId : -1,
                Origin = _boss.transform.position,
                Point = point,
                Facing = forward,
                Seed = _rng.Next(),
                Phase = (byte)_boss.Phase,
                Time = Time.time,
            };
            // Listeners receive the decision before the ability applies it locally.
            BossEvents.RaiseDecision(e);
            if (step == 0) ability.Begin(e);
            else ability.OnStep(e);
            return e;
        }

        private void StartAbility(BossAbility a)
        {
            // The cooldown starts at the moment of use; e.g. cooldown 6 with CooldownMultiplier
            // 0.5 gives ReadyAt now + 3.
            StopAgent();
            _current = a;
            _state = State.Ability;
            a.ReadyAt = Time.time + a.Def.cooldown * _boss.CooldownMultiplier;
            Emit(a, 0, a.ChoosePoint(_sense));
        }

        /// <summary>Use the named ability now, interrupting whatever it's doing.</summary>
        public bool ForceAbility(string id)
        {
            // Refreshes the target by force, then uses the first ability whose id matches. It
            // cancels what is running, clears head exposure (ending a stagger early) and wakes a
            // dormant boss; Activate resets every ReadyAt before StartAbility sets this one's.
            // Returns false when dead or when no id matches.
            if (!_boss.IsAlive) return false;
            RefreshTarget(true);
            for (int i = 0; i < _abilities.Count; i++)
            {
                if (_abilities[i].Def.id != id) continue;
                _current?.Cancel();
                _boss.HeadExposed = false;
                if (_state == State.Dormant) Activate();
                StartAbility(_abilities[i]);
                return true;
            }
            return false;
        }

        private BossAbility Choose()
        {
            // A ready melee ability that can be used always wins, in list order.
            float now = Time.time;

            // Melee whenever it's in range.
            for (int i = 0; i < _abilities.Count; i++)
            {
                var a = _abilities[i];
                if (a.Def.kind == BossAbilityKind.Melee && now >= a.ReadyAt && a.CanUse(_sense))
                    return a;
            }

            // Otherwise a weighted random pick among ready, usable non-melee abilities. E.g.
            // weights 1 and 3 give total 4; a roll of 2.5 drops to 1.5, then to -1.5, so the
            // second is chosen.
            float total = 0f;
            _scratch.Clear();
            for (int i = 0; i < _abilities.Count; i++)
            {
                var a = _abilities[i];
                if (a.Def.kind == BossAbilityKind.Melee || now < a.ReadyAt || !a.CanUse(_sense)) continue;
                _scratch.Add(i);
                total += a.Def.weight;
            }
            // Returns null when nothing is ready, so the boss keeps walking.
            if (_scratch.Count == 0) return null;

            double pick = _rng.NextDouble() * total;
            for (int k = 0; k < _scratch.Count; k++)
            {
                pick -= _abilities[_scratch[k]].Def.weight;
                if (pick <= 0) return _abilities[_scratch[k]];
            }
            // Reached only when rounding leaves the roll just above zero after the last
            // subtraction.
            return _abilities[_scratch[_scratch.Count - 1]];
        }

        private void RefreshTarget(bool force)
        {
            float now = Time.time;
            // The target list is rescanned at most every 0.5 s unless forced or the current target
            // is gone.
            if (force || now >= _nextTargetCheck || _target == null || !_target.IsAlive)
            {
                _nextTargetCheck = now + 0.5f;
                IBossTarget best = null;
                float bestScore = float.MaxValue;
                float currentScore = float.MaxValue;
                var eye = EyePosition;
                foreach (var t in BossTargets.All)
                {
                    if (!t.IsAlive) continue;
                    // Score is 3D distance from the boss, with 8 subtracted when nothing in the
                    // world mask blocks eye-to-eye sight.
                    float score = Vector3.Distance(t.Feet, _boss.transform.position);
                    if (!Physics.Linecast(eye, t.Eye, BotMotionProbe.WorldMask, QueryTriggerInteraction.Ignore))
                        score -= 8f;
                    if (t == _target) currentScore = score;
                    if (score < bestScore) { bestScore = score; best = t; }
                }
                // Sticky: only switch when someone is clearly (5 m) closer.
                if (_target == null || !_target.IsAlive || bestScore < currentScore - 5f)
                    _target = best;
            }

            // The snapshot is rebuilt every call and left invalid when there is no live target;
            // Distance is horizontal.
            _sense = default;
            if (_target == null || !_target.IsAlive) return;

            _sense.Valid = true;
            _sense.TargetId = _target.Id;
            _sense.Feet = _target.Feet;
            _sense.Eye = _target.Eye;
            _sense.Velocity = _target.Velocity;
            var to = _target.Feet - _boss.transform.position; to.y = 0;
            _sense.Distance = to.magnitude;
            // Raycasts only on the frame where frameCount modulo 6 matches NetId modulo 6, or when
            // forced.
            if (Time.frameCount % 6 == (_boss.NetId % 6) || force)
                _sightCache = !Physics.Linecast(EyePosition, _target.Eye, BotMotionProbe.WorldMask, QueryTriggerInteraction.Ignore);
            _sense.HasSight = _sightCache;
        }

        /// <summary>
        /// Falls back to 3 m above the root when the rig has no head.
        /// </summary>
        private Vector3 EyePosition => _boss.Rig.Head != null
            ? _boss.Rig.Head.position
            : _boss.transform.position + Vector3.up * 3f;

        public void Tick(float dt)
        {
            // A dead boss gets no updates at all, pose and footsteps included.
            if (!_boss.IsAlive) return;
            if (Puppet) { TickPuppet(dt); return; }

            RefreshTarget(false);
            float now = Time.time;

            switch (_state)
            {
                case State.Move:
                    if (Frozen) StopAgent(); else Move(dt);
                    // A frozen boss neither walks nor starts abilities.
                    if (!Frozen && _sense.Valid && now >= _nextAbilityAt)
                    {
                        var chosen = Choose();
                        if (chosen != null) StartAbility(chosen);
                    }
                    IdleVoice(now);
                    break;

                case State.Ability:
                    _current.Tick(dt, _sense);
                    // State is checked again after Tick because the ability can end the state
                    // itself, for example through Stagger, which clears _current.
                    if (_state == State.Ability && _current.Running)
                    {
                        if (_current.LocksMovement) StopAgent();
                        else if (!Frozen) Move(dt);
                    }
                    if (_state == State.Ability && !_current.Running)
                    {
                        _current = null;
                        _state = State.Move;
                        // E.g. GlobalCooldown 1.2 with CooldownMultiplier 0.8 gives 0.96 s before
                        // the next pick.
                        _nextAbilityAt = now + _boss.Definition.GlobalCooldown * _boss.CooldownMultiplier;
                    }
                    break;

                case State.Stagger:
                    if (now >= _staggerUntil)
                    {
                        _boss.HeadExposed = false;
                        _state = State.Move;
                        // A 0.6 s pause before the next ability after a stagger.
                        _nextAbilityAt = now + 0.6f;
                    }
                    break;

                case State.Dormant:
                    break;
            }

            Face(dt);
            ApplyPose(dt);
            Footsteps(dt);
        }

        private void TickPuppet(float dt)
        {
            // The puppet's snapshot uses the last remote target without raycasts, so HasSight is
            // always true when a target exists.
            _sense = default;
            if (_target != null && _target.IsAlive)
            {
                _sense.Valid = true;
                _sense.TargetId = _target.Id;
                _sense.Feet = _target.Feet;
                _sense.Eye = _target.Eye;
                _sense.Velocity = _target.Velocity;
                var to = _target.Feet - _boss.transform.position; to.y = 0;
                _sense.Distance = to.magnitude;
                _sense.HasSight = true;
            }
            if (_state == State.Ability && _current != null)
            {
                _current.Tick(dt, _sense);
                if (!_current.Running) { _current = null; _state = State.Move; }
            }
            else if (_state == State.Stagger && Time.time >= _staggerUntil)
            {
                _state = State.Move;
            }
            ApplyPose(dt);
            Footsteps(dt);
        }

        private void Move(float dt)
        {
            var agent = _boss.Agent;
            // Walking needs an enabled agent on the mesh and either a live target or a lane
            // destination.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || (!_sense.Valid && LaneDestination == null))
            {
                StopAgent();
                return;
            }

            var def = _boss.Definition;
            // E.g. Speed 2 with multipliers 1.2 and 1 gives 2.4 m/s and acceleration 12.
            agent.speed = def.Speed * _boss.SpeedMultiplier * ExternalSpeedScale;
            agent.acceleration = agent.speed * 5f;

            float now = Time.time;
            var pos = _boss.transform.position;
            Vector3 dest;
            bool hold = false;

            if (LaneDestination != null)
            {
                // Lane mode: head up the corridor; targeting abilities still fire along the way.
                dest = LaneDestination();
            }
            else if (def.Orbit)
            {
                // Every 3 to 6 seconds the orbit direction has an even chance of flipping.
                if (now >= _orbitFlipAt)
                {
                    _orbitFlipAt = now + 3f + (float)_rng.NextDouble() * 3f;
                    if (_rng.NextDouble() < 0.5) _orbitDir = -_orbitDir;
                }
                // Hold a ring at the preferred range, stepping sideways around.
                float want = def.PreferredRange;
                var away = (pos - _sense.Feet); away.y = 0;
                // Angle of the boss as seen from the target, offset 35 degrees; e.g. boss due +z
                // of the target with direction 1 gives 35°, so the destination is (sin 35°, 0, cos
                // 35°) times the preferred range from the target's feet.
                float baseAngle = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg + _orbitDir * 35f;
                float rad = baseAngle * Mathf.Deg2Rad;
                dest = _sense.Feet + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * want;
            }
            else
            {
                // Chasing stops within the preferred range (1.9 m when it is 0) but only while the
                // target is in sight.
                float keep = def.PreferredRange > 0 ? def.PreferredRange : 1.9f;
                hold = _sense.Distance <= keep && _sense.HasSight;
                dest = _sense.Feet;
            }

            if (hold)
            {
                StopAgent();
                return;
            }

            // Paths are re-issued at most every 0.35 s; in between the agent keeps its last
            // destination.
            if (now >= _repathAt)
            {
                _repathAt = now + 0.35f;
                // Snap the destination onto the nav surface (lane targets and firing positions can sit off it).
                var snapFilter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = NavMesh.AllAreas };
                if (NavMesh.SamplePosition(dest, out var snap, 4f, snapFilter)) dest = snap.position;
                agent.isStopped = false;
                agent.SetDestination(dest);
            }
        }

        private void StopAgent()
        {
            var agent = _boss.Agent;
            // Zeroing velocity stops the agent at once instead of letting it decelerate.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            agent.isStopped = true;
            agent.velocity = Vector3.zero;
        }

        /// <summary>Pop the boss (and its body) to face a direction now — used when a remote
        /// client receives the decision to use an ability.</summary>
        public void FaceInstant(Vector3 direction)
        {
            direction.y = 0;
            // Directions with no horizontal part are ignored.
            if (direction.sqrMagnitude < 0.0001f) return;
            _boss.transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        }

        private void Face(float dt)
        {
            if (_state == State.Dormant || _state == State.Stagger) return;

            Vector3 dir;
            bool movementSlaved = _current == null || !_current.LocksMovement;
            // No turning when the ability locks movement and does not track the target.
            if (!(movementSlaved || _current.TracksTarget)) return;

            // Aim at the target; while walking and not in a fixed-aim move, the agent's velocity
            // wins (so the boss weaves while closing in but still faces you in a fight).
            var agent = _boss.Agent;
            var v = agent != null && agent.enabled ? agent.velocity : Vector3.zero;
            v.y = 0;
            // Walking direction wins only above about 0.55 m/s and when the target is absent or
            // over 9 m away.
            if (movementSlaved && v.sqrMagnitude > 0.3f && (!_sense.Valid || _sense.Distance > 9f))
            {
                dir = v;
            }
            else if (_sense.Valid)
            {
                dir = _sense.Feet - _boss.transform.position;
                dir.y = 0;
            }
            else return;

            if (dir.sqrMagnitude < 0.0001f) return;
            // Turning is 1.6 times faster during an ability; e.g. 160 becomes 256 degrees per
            // second.
            float bodyTurn = _boss.Definition.TurnSpeed * (_current != null ? 1.6f : 1f);
            _boss.transform.rotation = Quaternion.RotateTowards(
                _boss.transform.rotation, Quaternion.LookRotation(dir, Vector3.up), bodyTurn * dt);
        }

        /// <summary>Arm rotation: <paramref name="forwardDegrees"/> raises it to the front (+) or back (-),
        /// <paramref name="side"/> times spread splays it outward.</summary>
        public static Quaternion ArmRotation(float forwardDegrees, float side, float spread)
            => Quaternion.Euler(-forwardDegrees, 0f, side * (8f + spread));

        private void ApplyPose(float dt)
        {
            var rig = _boss.Rig;
            var rest = BossPose.Rest(rig);
            BossPose target;

            if (_state == State.Stagger)
            {
                var jitter = Mathf.Sin(Time.time * 9f);
                target = rest;
                target.Lean = -14f + 4f * jitter;
                target.Crouch = 0.25f;
                target.ArmL = 5f;
                target.ArmR = 5f;
                target.Spread = 25f;
                target.Twist = 6f * jitter;
                target.Mask = _boss.Definition.Model == BossModelKind.Shrieker ? 1f : 0f;
            }
            else
            {
                target = _current != null ? _current.Pose(rest) : rest;
            }

            // Wind-ups build slowly (that's the tell); strikes and recoveries snap into place.
            bool snapping = _current != null && _current.Current != BossAbility.Stage.Windup;
            // Frame-rate independent smoothing: at 60 fps k is about 0.14 during wind-ups and
            // about 0.31 otherwise.
            float k = 1f - Mathf.Exp(-(snapping ? 22f : 9f) * dt);
            _pose = BossPose.Lerp(_pose, target, k);
            // A self-blast's twist bypasses smoothing and follows its target pose directly.
            if (_current is SelfBlastAbility)
                _pose.Twist = target.Twist;

            var agent = _boss.Agent;
            float speed = Puppet
                ? PuppetSpeed
                : (agent != null && agent.enabled ? new Vector2(agent.velocity.x, agent.velocity.z).magnitude : 0f);
            // Run fraction from 0 to 1; the 0.5 floor keeps a near-zero definition speed from
            // blowing it up.
            float run = Mathf.Clamp01(speed / Mathf.Max(0.5f, _boss.Definition.Speed));

            float gaitRate = _boss.Definition.Model == BossModelKind.Shrieker ? 2.4f : 1.1f;
            // Cycles per second run from a quarter of gaitRate when still up to the full rate at
            // full speed.
            _gait = Mathf.Repeat(_gait + Mathf.PI * 2f * gaitRate * Mathf.Lerp(0.25f, 1f, run) * dt, Mathf.PI * 2f);

            float stridePitch = 3f * Mathf.Sin(_gait) * Mathf.Lerp(0.3f, 1f, run);
            // Bob peaks twice per gait cycle, up to 0.06 m at full run.
            float bob = 0.06f * run * (0.5f - 0.5f * Mathf.Cos(2f * _gait));
            float breathe = 1f + 0.012f * Mathf.Sin(Time.time * 2.1f);
            rig.Rig.localPosition = new Vector3(0f, bob - _pose.Crouch + _pose.Lift, 0f);
            rig.Rig.localRotation = Quaternion.Euler(0f, _pose.Twist, 0f) * rig.RigRest
                                    * Quaternion.Euler(_pose.Lean, 0f, stridePitch);
            float inflate = _pose.Inflate * breathe;
            // Height grows 40% as much as width; e.g. inflate 1.5 gives a y scale of 1.2.
            rig.Rig.localScale = new Vector3(inflate, 1f + (inflate - 1f) * 0.4f, inflate);

            // Arms swing in opposite directions only while walking without an ability.
            float armSwing = _current == null && _state == State.Move ? 10f * Mathf.Sin(_gait) * run : 0f;
            if (rig.ArmL != null) rig.ArmL.localRotation = ArmRotation(_pose.ArmL + armSwing, -1f, _pose.Spread);
            if (rig.ArmR != null) rig.ArmR.localRotation = ArmRotation(_pose.ArmR - armSwing, 1f, _pose.Spread);

            if (_maskL != null)
            {
                // Mask 0 is closed and 1 swings each half 78 degrees outward, scaling the maw from
                // 0.55 to 1.15 with a fast flutter.
                float m = _pose.Mask;
                _maskL.localRotation = _maskRestL * Quaternion.Euler(0f, 78f * m, 0f);
                _maskR.localRotation = _maskRestR * Quaternion.Euler(0f, -78f * m, 0f);
                if (_maw != null)
                    _maw.localScale = Vector3.one * Mathf.Lerp(0.55f, 1.15f, m)
                                      * (1f + 0.08f * Mathf.Sin(Time.time * 30f) * m);
            }
        }

        private void Footsteps(float dt)
        {
            var pos = _boss.transform.position;
            var step = pos - _lastPos; step.y = 0;
            _lastPos = pos;
            float moved = step.magnitude;
            // Such a jump is neither counted nor carried over, though _lastPos still moves.
            if (moved > 3f) return; // teleport / knockback / setup — not a stride

            _stepAccum += moved;
            float stride = _boss.Definition.Model == BossModelKind.Shrieker ? 1.5f : 1.25f;
            if (_stepAccum < stride) return;
            // Leftover distance past the stride is discarded.
            _stepAccum = 0f;

            _boss.Audio?.Step();
            if (_boss.Definition.Model != BossModelKind.Shrieker)
            {
                // Dust lands on the right side during the first half of the gait cycle and the
                // left side during the second.
                _boss.World.Burst(BossFxKind.Dust, pos + _boss.transform.right * (_gait < Mathf.PI ? 0.5f : -0.5f) + Vector3.up * 0.05f,
                    Vector3.up, 4, new Color(0.5f, 0.47f, 0.43f, 0.5f), 60f, 0.25f);
                // The camera shake applies only when the target is within 9 m.
                if (_sense.Valid && _sense.Distance < 9f) Host?.Shake(0.08f, pos);
            }
        }

        private void IdleVoice(float now)
        {
            if (now < _idleVoiceAt) return;
            // Growls repeat every 4 to 8 seconds; only the Move state calls this.
            _idleVoiceAt = now + 4f + (float)_rng.NextDouble() * 4f;
            _boss.Audio?.Voice(BossSfxCue.Growl, 0.7f);
        }
    }
}
