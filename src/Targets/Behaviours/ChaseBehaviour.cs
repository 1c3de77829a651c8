using System;
using HeadPoper.Audio;
using HeadPoper.Player;
using HeadPoper.Targets.Husks;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// <see cref="IBotBehaviour"/> that chases the player with the husk's NavMesh agent, winds up and strikes
    /// in melee, and drives the husk's gait and attack pose. Blows are applied through the target registry
    /// when there is one, otherwise to the single player's <see cref="PlayerHealth"/>, and reported through
    /// <see cref="Attack"/>.
    /// </summary>
    public sealed class ChaseBehaviour : IBotBehaviour
    {
        /// <summary>
        /// Fired when a wind-up starts (first flag false) and when the blow lands (first flag true); the
        /// second flag tells whether the blow hit the player.
        /// </summary>
        public static event Action<Husk, bool, bool> Attack;

        /// <summary>
        /// Chase walks the agent, while WindUp and Recover keep it stopped. Idle is entered when
        /// the target is gone and is left only through Resume.
        /// </summary>
        private enum Phase
        {
            Chase,
            WindUp,
            Recover,
            Idle,
        }

        private readonly ChaseSettings _settings;
        private readonly PlayerHealth _health;
        private readonly float _speed;
        private readonly System.Random _rng;

        private Bot _bot;
        private Husk _husk;
        private HuskAudio _audio;
        private HuskVariant _variant;
        private NavMeshAgent _agent;
        private Transform _player;
        private Phase _phase;
        private float _timer;
        private float _repathTimer;
        private Vector3 _lastDestination;

        private float _gaitPhase;
        private float _gaitFrequency;
        private float _armDegrees;
        private float _leanDegrees;

        private readonly IHuskTargets _targets;
        private float _nextTargetCheck;

        /// <summary>
        /// A chosen target is kept for this long unless the path stays invalid or another target is
        /// much closer.
        /// </summary>
        private const float TargetCommitSeconds = 4f;
        /// <summary>
        /// Much closer means under 60% of the current flat distance and under 6 m. With the current
        /// target 8 m away, one at 4 m wins (4 &lt; 4.8) and one at 5 m does not.
        /// </summary>
        private const float SwitchCloserRatio = 0.6f;
        private const float SwitchWithinMeters = 6f;
        /// <summary>
        /// The path must stay invalid for longer than this before the husk re-chooses its target.
        /// </summary>
        private const float UnreachableSeconds = 1.5f;

        /// <summary>
        /// Stays -1 in single player, where no registry assigns ids.
        /// </summary>
        private int _targetId = -1;
        private float _commitUntil;
        /// <summary>
        /// The time the path first turned invalid; -1 while it is valid or not tracked.
        /// </summary>
        private float _noPathSince = -1f;

        /// <param name="settings">The spawner's chase tuning.</param>
        /// <param name="health">The player's health to damage and read life state from.</param>
        /// <param name="speed">This husk's roll from its speed band.</param>
        /// <param name="rng">Random source for the gait and target re-checks.</param>
        /// <param name="targets">Registry of chase targets in multiplayer; null for the single-player game.</param>
        public ChaseBehaviour(ChaseSettings settings, PlayerHealth health, float speed, System.Random rng,
            IHuskTargets targets = null)
        {
            _settings = settings;
            _health = health;
            _speed = speed;
            _rng = rng;
            _targets = targets;
        }

        /// <summary>Set by the "-hp-legacy-targeting" command-line switch: legacy target selection and repath rules.</summary>
        public static bool LegacyTargeting =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-hp-legacy-targeting") >= 0;

        /// <summary>The player this husk is currently chasing; -1 before Begin.</summary>
        public int TargetId
        {
            get { return _targetId; }
        }

        /// <summary>Body sway (degrees about local Z) after the gait; 0 = idle.</summary>
        public float PoseRoll { get; private set; }

        /// <summary>Forward lean of the rig (degrees about local X).</summary>
        public float PoseLean
        {
            get { return _leanDegrees; }
        }

        /// <summary>Downward bob of the rig (metres) after the gait.</summary>
        public float PoseBob { get; private set; }

        /// <summary>Signed left-arm forward swing (degrees about local X); 0 = hanging.</summary>
        public float PoseArmL { get; private set; }

        /// <summary>Signed right-arm forward swing (degrees about local X); 0 = hanging.</summary>
        public float PoseArmR { get; private set; }

        /// <summary>This husk's rolled travel speed (m/s).</summary>
        public float Speed
        {
            get { return _speed; }
        }

        /// <summary>True while the husk is winding up or recovering from a blow.</summary>
        public bool IsAttacking
        {
            get { return _phase == Phase.WindUp || _phase == Phase.Recover; }
        }

        /// <summary>Blows that landed on the player since Begin.</summary>
        public int HitsLanded { get; private set; }

        /// <summary>
        /// The agent's path status; <c>PathInvalid</c> while the agent is missing, disabled or has no path.
        /// </summary>
        public NavMeshPathStatus PathStatus
        {
            get
            {
                if (_agent == null || !_agent.enabled || !_agent.hasPath)
                {
                    return NavMeshPathStatus.PathInvalid;
                }

                return _agent.pathStatus;
            }
        }

        /// <summary>
        /// Metres of path left to walk, or infinity while the agent has no settled path.
        /// </summary>
        public float RemainingPathDistance
        {
            get
            {
                if (_agent == null || !_agent.enabled || !_agent.hasPath || _agent.pathPending)
                {
                    return float.PositiveInfinity;
                }

                return _agent.remainingDistance;
            }
        }

        /// <summary>
        /// Whether a player <paramref name="playerAboveHusk"/> metres above the husk is within vertical
        /// striking reach: up to the variant's reach height (or the settings' limit when the variant has
        /// none) and no more than <see cref="ChaseSettings.maxHeightDifference"/> below.
        /// </summary>
        public static bool InVerticalReach(float playerAboveHusk, HuskVariant variant, ChaseSettings settings)
        {
            // A null variant, or one with a reachHeight of zero or less, falls back to the shared
            // limit, giving ±1.2 m with the defaults.
            float upwardReach = variant != null && variant.reachHeight > 0f
                ? variant.reachHeight
                : settings.maxHeightDifference;
            return playerAboveHusk <= upwardReach
                && playerAboveHusk >= -settings.maxHeightDifference;
        }

        public void Begin(Bot bot)
        {
            _bot = bot;
            _husk = bot.GetComponent<Husk>();
            // On failure _bot is cleared, so every later Tick returns at once and the husk stays
            // put.
            if (_husk == null || _husk.Agent == null || bot.Context?.Player == null)
            {
                UnityEngine.Debug.LogError("[HeadPoper] ChaseBehaviour needs a husk (HuskFactory) and a player.");
                _bot = null;
                return;
            }

            _audio = _husk.GetComponent<HuskAudio>();
            _variant = _husk.Variant;
            _player = bot.Context.Player;
            _agent = _husk.Agent;
            _agent.speed = _speed;
            _agent.enabled = true;
            // Warps onto the nearest navmesh point within 2 m. Past that the agent stays off the
            // mesh and UpdateChase does nothing.
            if (!_agent.isOnNavMesh && NavMesh.SamplePosition(_bot.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                _agent.Warp(hit.position);
            }

            float speedRatio = _variant.speed > 0f ? _speed / _variant.speed : 1f;
            // The gait quickens with the square root of the speed ratio, floored at 0.1, then
            // jitters ±10%. A husk rolled at twice its variant speed steps about 1.41 times as
            // often.
            _gaitFrequency = _variant.swayFrequency * Mathf.Sqrt(Mathf.Max(0.1f, speedRatio))
                * (0.9f + 0.2f * (float)_rng.NextDouble());
            // A random starting phase keeps husks spawned together from swaying in unison.
            _gaitPhase = (float)_rng.NextDouble() * Mathf.PI * 2f;
            _armDegrees = _variant.armForwardDegrees;
            _leanDegrees = 0f;
            _repathTimer = 0f;
            _phase = Phase.Chase;
            // Faces the single player first; with a registry, the chosen target overrides this
            // below.
            _bot.FacePosition(_player.position);
            if (_targets != null)
            {
                _targetId = _targets.Choose(_bot.transform.position, -1, excludeCurrent: false);
                _commitUntil = Time.time + TargetCommitSeconds;
                if (_targets.TryGet(_targetId, out Vector3 initialTarget))
                {
                    _bot.FacePosition(initialTarget);
                }
            }
        }

        public void Tick(float deltaTime)
        {
            if (_bot == null || _agent == null)
            {
                return;
            }

            Vector3 botPosition = _bot.transform.position;
            Vector3 target = _player.position;
            bool lostTarget = false;
            if (_targets != null)
            {
                // Re-evaluates on a jittered timer, and at once when the current target has left
                // the registry.
                if (Time.time >= _nextTargetCheck || !_targets.TryGet(_targetId, out _))
                {
                    EvaluateTarget(botPosition);
                }

                lostTarget = !_targets.TryGet(_targetId, out target);
                if (lostTarget)
                {
                    // No player to chase: keep facing straight ahead.
                    target = botPosition + _bot.transform.forward;
                }
            }

            float dx = target.x - botPosition.x;
            float dz = target.z - botPosition.z;
            float flatDistance = Mathf.Sqrt(dx * dx + dz * dz);
            bool reachable = InVerticalReach(target.y - botPosition.y, _variant, _settings);
            bool inStrikingRange = reachable && flatDistance <= _settings.meleeRange;
            // With a target registry the husk idles once no target is left; in single player it idles
            // when the player's health reports death.
            bool playerGone = _targets != null
                ? lostTarget
                : (_health != null && _health.IsDead);

            // In single player Idle is never left again, because the Resume below needs a
            // registry.
            if (playerGone && _phase != Phase.Idle)
            {
                Stop();
                _phase = Phase.Idle;
            }
            else if (!playerGone && _phase == Phase.Idle && _targets != null)
            {
                Resume();
            }

            switch (_phase)
            {
                case Phase.Chase:
                    if (inStrikingRange)
                    {
                        StartWindUp();
                    }
                    else
                    {
                        UpdateChase(deltaTime, target);
                    }
                    break;
                case Phase.WindUp:
                {
                    _timer -= deltaTime;
                    float progress = 1f - Mathf.Clamp01(_timer / Mathf.Max(0.01f, _settings.windUpSeconds));
                    // progress * (2 - progress) eases out, so the arms are three quarters raised
                    // halfway through the wind-up.
                    _armDegrees = Mathf.Lerp(_variant.armForwardDegrees, _settings.windUpArmDegrees, progress * (2f - progress));
                    _leanDegrees = _settings.windUpLeanDegrees * progress;
                    if (_timer <= 0f)
                    {
                        // Range and reach come from the tick the wind-up ends, so a player who
                        // backed off during the telegraph is missed.
                        Strike(flatDistance, reachable);
                    }
                    break;
                }
                case Phase.Recover:
                {
                    _timer -= deltaTime;
                    // Time since the blow. The first strikeSeconds swing to the strike pose, and
                    // the rest of the cooldown eases back at 160°/s for the arms and 40°/s for the
                    // lean. With the defaults that is 0.12 s of swing in a 1 s recovery.
                    float elapsed = _settings.attackCooldown - _timer;
                    if (elapsed < _settings.strikeSeconds)
                    {
                        float progress = elapsed / Mathf.Max(0.01f, _settings.strikeSeconds);
                        _armDegrees = Mathf.Lerp(_settings.windUpArmDegrees, _settings.strikeArmDegrees, progress);
                        _leanDegrees = Mathf.Lerp(_settings.windUpLeanDegrees, _settings.strikeLeanDegrees, progress);
                    }
                    else
                    {
                        _armDegrees = Mathf.MoveTowards(_armDegrees, _variant.armForwardDegrees, 160f * deltaTime);
                        _leanDegrees = Mathf.MoveTowards(_leanDegrees, 0f, 40f * deltaTime);
                    }
                    if (_timer <= 0f)
                    {
                        // A target still in range chains straight into the next wind-up without
                        // moving, so blows come every windUpSeconds + attackCooldown.
                        if (inStrikingRange)
                        {
                            StartWindUp();
                        }
                        else
                        {
                            Resume();
                        }
                    }
                    break;
                }
                case Phase.Idle:
                    _armDegrees = Mathf.MoveTowards(_armDegrees, _variant.armForwardDegrees, 160f * deltaTime);
                    _leanDegrees = Mathf.MoveTowards(_leanDegrees, 0f, 40f * deltaTime);
                    break;
            }

            // Runs in every phase, including Idle, so the pose keeps settling after the agent
            // stops.
            Face(deltaTime, target, flatDistance);
            ApplyPose(deltaTime);
        }

        public void End()
        {
            // Unity reports an error when isStopped is set on an agent that is off the navmesh;
            // Stop and Resume keep the same guard.
            if (_agent != null && _agent.enabled)
            {
                if (_agent.isOnNavMesh)
                {
                    _agent.isStopped = true;
                }
                _agent.enabled = false;
            }
            // Clearing both makes any later Tick a no-op until Begin runs again.
            _agent = null;
            _bot = null;
        }

        private void EvaluateTarget(Vector3 position)
        {
            if (LegacyTargeting)
            {
                // Legacy mode: re-choose every ~0.5-0.7 s without a commit window.
                _nextTargetCheck = Time.time + 0.5f + 0.2f * (float)_rng.NextDouble();
                int legacyChoice = _targets.Choose(position, _targetId, excludeCurrent: false);
                if (legacyChoice != _targetId)
                {
                    UnityEngine.Debug.Log($"[HUSKSWITCH] husk={_bot.GetInstanceID()} t={Time.time:0.0} " +
                        $"{_targetId}->{legacyChoice}");
                }
                _targetId = legacyChoice;
                return;
            }

            // The jitter spreads the husks' re-checks across different frames.
            _nextTargetCheck = Time.time + 0.25f + 0.1f * (float)_rng.NextDouble();
            bool foundCurrent = _targets.TryGet(_targetId, out Vector3 currentTarget);
            int next = _targetId;
            if (!foundCurrent)
            {
                next = _targets.Choose(position, -1, excludeCurrent: false);
            }
            else
            {
                // Being unreachable takes priority over a closer target, and neither waits for the
                // commit window.
                bool unreachable = _noPathSince >= 0f && Time.time - _noPathSince > UnreachableSeconds;
                int closest = _targets.Nearest(position, out float closestDistance);
                float currentFlat = Mathf.Sqrt(
                    (currentTarget.x - position.x) * (currentTarget.x - position.x) +
                    (currentTarget.z - position.z) * (currentTarget.z - position.z));
                // closest is -1 when the registry is empty, and the current target never counts as
                // a switch.
                bool muchCloser = closest >= 0 && closest != _targetId
                    && closestDistance < currentFlat * SwitchCloserRatio
                    && closestDistance < SwitchWithinMeters;
                if (unreachable)
                {
                    next = _targets.Choose(position, _targetId, excludeCurrent: true);
                }
                else if (muchCloser)
                {
                    next = closest;
                }
                else if (Time.time >= _commitUntil)
                {
                    next = _targets.Choose(position, _targetId, excludeCurrent: false);
                }
            }

            if (next == _targetId)
            {
                return;
            }

            UnityEngine.Debug.Log($"[HUSKSWITCH] husk={_bot.GetInstanceID()} t={Time.time:0.0} {_targetId}->{next}");
            _targetId = next;
            // Every switch restarts both the commit window and the no-path clock.
            _commitUntil = Time.time + TargetCommitSeconds;
            _noPathSince = -1f;
            // Force the next chase tick to repath at the new target immediately.
            _lastDestination = new Vector3(float.MaxValue, 0f, 0f);
            _repathTimer = 0f;
        }

        private void UpdateChase(float deltaTime, Vector3 target)
        {
            if (!_agent.isOnNavMesh)
            {
                return;
            }

            if (_targets != null)
            {
                // The no-path clock is only tracked with a registry, since it only feeds target
                // switching.
                bool unreachable = _agent.pathPending == false && _agent.pathStatus == NavMeshPathStatus.PathInvalid;
                if (unreachable)
                {
                    if (_noPathSince < 0f)
                    {
                        _noPathSince = Time.time;
                    }
                }
                else
                {
                    _noPathSince = -1f;
                }
            }

            _repathTimer -= deltaTime;
            // _lastDestination is pushed far away on a target switch, so that tick sees a large
            // move.
            float movedSqr = (target - _lastDestination).sqrMagnitude;
            // Single player and legacy mode repath on the timer or when the target moved far enough;
            // otherwise a repath needs both the timer and a moved target.
            float repathDistance = _settings.repathDistance;
            // A fixed 0.75 m threshold for registry mode; repathDistance is not read there.
            float registryRepathDistance = 0.75f;
            bool chaseMoved = movedSqr > registryRepathDistance * registryRepathDistance;
            // The conditional binds looser than ||, so the first branch applies in single player
            // or legacy mode.
            if (_targets == null || LegacyTargeting
                ? _repathTimer <= 0f || movedSqr > repathDistance * repathDistance
                : _repathTimer <= 0f && chaseMoved)
            {
                _agent.SetDestination(ChaseDestination(target));
                _lastDestination = target;
                _repathTimer = _settings.repathInterval;
            }

            // Speed swings between (1 − lurch) and (1 + lurch) times the rolled speed, twice per
            // sway cycle. A lurch of 0.2 at 3 m/s gives 2.4 to 3.6 m/s.
            _agent.speed = _speed * (1f - _variant.lurch * Mathf.Cos(2f * _gaitPhase));
        }

        /// <summary>
        /// Where the agent should head: the target itself while the path is not partial and the target is
        /// roughly level, otherwise the nearest navmesh point below the target within melee range.
        /// </summary>
        private Vector3 ChaseDestination(Vector3 target)
        {
            Vector3 botPosition = _bot.transform.position;
            bool partialPath = _agent.hasPath && !_agent.pathPending
                && _agent.pathStatus == NavMeshPathStatus.PathPartial;
            // A target within 0.8 m of the husk's height counts as level. Higher or lower targets,
            // or a partial path, aim for the navmesh under the target instead.
            if (!partialPath && Mathf.Abs(target.y - botPosition.y) < 0.8f)
            {
                return target;
            }

            Vector3 probe = new Vector3(target.x, botPosition.y, target.z);
            // Samples at the husk's own height within melee range, and falls back to the raw
            // target when nothing is found.
            return NavMesh.SamplePosition(probe, out NavMeshHit hit, _settings.meleeRange, NavMesh.AllAreas)
                ? hit.position
                : target;
        }

        private void StartWindUp()
        {
            // The agent stays stopped through the wind-up and the recovery until Resume.
            Stop();
            _phase = Phase.WindUp;
            _timer = _settings.windUpSeconds;
            if (_audio != null)
            {
                _audio.PlayWindUp();
            }
            Attack?.Invoke(_husk, false, false);
        }

        private void Strike(float flatDistance, bool levelWithPlayer)
        {
            _phase = Phase.Recover;
            _timer = _settings.attackCooldown;
            // The blow connects only if the player is within vertical reach and inside melee range plus slack.
            bool playerHit = levelWithPlayer && flatDistance <= _settings.meleeRange + _settings.hitReachSlack;
            if (_audio != null)
            {
                _audio.PlayStrike(playerHit);
            }
            Attack?.Invoke(_husk, true, playerHit);
            if (_targets != null)
            {
                // HitsLanded counts only blows the registry or the health component accepted. The
                // blow comes from the head while it is attached, otherwise from the body root.
                if (playerHit && _targets.Strike(_targetId, _settings.damage * _variant.damageMultiplier,
                    _bot.Head != null && !_bot.HeadDetached ? _bot.Head.position : _bot.transform.position))
                {
                    HitsLanded++;
                }
            }
            else if (playerHit && _health != null && _health.ApplyDamage(
                _settings.damage * _variant.damageMultiplier,
                _bot.Head != null && !_bot.HeadDetached ? _bot.Head.position : _bot.transform.position))
            {
                HitsLanded++;
            }
        }

        private void Resume()
        {
            _phase = Phase.Chase;
            _repathTimer = 0f;
            if (_agent.isOnNavMesh)
            {
                _agent.isStopped = false;
            }
        }

        private void Stop()
        {
            if (!_agent.isOnNavMesh)
            {
                return;
            }

            _agent.isStopped = true;
            _agent.velocity = Vector3.zero;
        }

        /// <summary>
        /// Yaw follows the agent's velocity while chasing from afar, otherwise the target — so the
        /// fist-and-lean pose always points at the player up close.
        /// </summary>
        private void Face(float deltaTime, Vector3 target, float flatDistance)
        {
            Vector3 forward;
            Vector3 velocity = _agent.velocity;
            velocity.y = 0f;
            // A squared speed of 0.04 is 0.2 m/s. Slower agents face the target, so a near-zero
            // velocity cannot spin the husk.
            if (_phase == Phase.Chase && flatDistance > _settings.faceTargetDistance && velocity.sqrMagnitude > 0.04f)
            {
                forward = velocity;
            }
            else
            {
                forward = target - _bot.transform.position;
                forward.y = 0f;
            }

            // With the target straight above or below, the current yaw is kept rather than calling
            // LookRotation on a zero vector.
            if (forward.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Transform root = _bot.transform;
            root.rotation = Quaternion.RotateTowards(root.rotation, Quaternion.LookRotation(forward, Vector3.up),
                _settings.turnSpeed * deltaTime);
        }

        private void ApplyPose(float deltaTime)
        {
            // Outside Chase the gait runs at 30%, so the sway continues slowly while attacking or
            // idle.
            float intensity = _phase == Phase.Chase ? 1f : 0.3f;
            _gaitPhase = Mathf.Repeat(_gaitPhase + Mathf.PI * 2f * _gaitFrequency * intensity * deltaTime, Mathf.PI * 2f);

            // Roll amplitude is not scaled by intensity; only its rate slows outside Chase.
            float roll = _variant.swayDegrees * Mathf.Sin(_gaitPhase);
            // 0.5 − 0.5·cos(2φ) runs from 0 to 1 twice per sway cycle, so the rig bobs between 0
            // and bobHeight.
            float bob = _variant.bobHeight * intensity * (0.5f - 0.5f * Mathf.Cos(2f * _gaitPhase));
            _husk.Rig.localPosition = new Vector3(0f, bob, 0f);
            _husk.Rig.localRotation = _husk.RigRest * Quaternion.Euler(_leanDegrees, 0f, roll);

            // The arms swing in opposition (±8°) only while chasing.
            float armSway = _phase == Phase.Chase ? 8f * Mathf.Sin(_gaitPhase) : 0f;
            _husk.LeftArm.localRotation = HuskFactory.ArmRotation(_armDegrees + armSway, -1f);
            _husk.RightArm.localRotation = HuskFactory.ArmRotation(_armDegrees - armSway, 1f);

            PoseRoll = roll;
            PoseBob = bob;
            PoseArmL = _armDegrees + armSway;
            PoseArmR = _armDegrees - armSway;
        }
    }
}
