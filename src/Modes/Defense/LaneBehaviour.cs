/*
 * Moves one defense husk along a waypoint lane toward the base, breaking off to swing at the
 * player or, for raiders, to attack towers. Begin binds the bot's NavMeshAgent and gait values,
 * Tick then advances a four-phase state machine each frame, and End stops and disables the agent.
 * Walking heads for offset points built from consecutive waypoints by SetWaypoint and Go, and
 * Resume re-derives the current waypoint from arc-length progress after a raid. LanePath provides
 * the flat XZ distance and polyline progress measures used throughout, while Face and Pose animate
 * the rig from a phase-driven gait angle.
 */
using System;
using HeadPoper.Audio;
using HeadPoper.Core.Arena;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Targets.Husks;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Modes.Defense
{
    /// <summary>
    /// Drives one husk along its defense lane. It walks the waypoint lane, and when the player is in
    /// reach it swings, using the chase settings. A raider stops walking the moment a tower or the
    /// player is in range and turns on it. A raider that loses its target goes back to the lane and
    /// walking again.
    /// </summary>
    public sealed class LaneBehaviour : IBotBehaviour
    {
        /// <summary>
        /// Walk follows the lane, WindUp counts down to a swing, Recover counts down after it, and
        /// Raid chases a tower or the player, for raiders only.
        /// </summary>
        private enum Phase
        {
            Walk,
            WindUp,
            Recover,
            Raid
        }

        private const float TwoPi = Mathf.PI * 2f;

        private readonly DefenseMode _mode;
        private readonly DefenseHusk _dh;
        private readonly DefenseLane _lane;
        private readonly float _speed;
        /// <summary>
        /// Fixed sideways offset for this husk, so husks on one lane spread across its width
        /// instead of queueing single file.
        /// </summary>
        private readonly float _lateral;
        private readonly System.Random _rng;
        private readonly PlayerHealth _health;
        private readonly ChaseSettings _chase;

        private Bot _bot;
        private Husk _husk;
        private NavMeshAgent _agent;

        /// <summary>
        /// Index of the waypoint being approached; the active segment runs from waypoints[_index -
        /// 1] to waypoints[_index].
        /// </summary>
        private int _index = 1;
        private Vector3 _dest;
        private Phase _phase;
        private float _timer;

        /// <summary>
        /// Gait phase angle, kept in [0, 2π) by Pose; it drives sway, bob, arm swing and the lurch
        /// in Walk.
        /// </summary>
        private float _gait;
        private float _gaitFreq;
        private float _arm;
        private float _lean;

        /// <summary>
        /// Time.time of the next raider target scan, throttled to every 0.5 s.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Countdown before the destination may be reissued, reset to 0.5 s by each Go.
        /// </summary>
        private float _repath;
        private DefenseTower _raidTower;
        private bool _raidPlayer;
        /// <summary>
        /// Whether the current wind-up aims at _raidTower rather than the player; read by Strike
        /// and Face.
        /// </summary>
        private bool _strikeTower;

        public LaneBehaviour(DefenseMode mode, DefenseHusk dh, DefenseLane lane, float speed, System.Random rng,
            PlayerHealth health, ChaseSettings chase)
        {
            _mode = mode;
            _dh = dh;
            _lane = lane;
            _speed = speed;
            _rng = rng;
            _health = health;
            _chase = chase;
            // Uniform in ±40% of the lane width, e.g. width 5 gives an offset between -2 and 2.
            _lateral = ((float)rng.NextDouble() * 2f - 1f) * lane.width * 0.4f;
        }

        public void Begin(Bot bot)
        {
            _bot = bot;
            _husk = bot.GetComponent<Husk>();
            _agent = _husk.Agent;
            _agent.speed = _speed;
            _agent.enabled = true;
            // A husk spawned off the mesh is warped onto the nearest mesh point within 3 units;
            // without that, Go, Walk and Stop would all do nothing.
            if (!_agent.isOnNavMesh && NavMesh.SamplePosition(bot.transform.position, out NavMeshHit hit, 3f, NavMesh.AllAreas))
            {
                _agent.Warp(hit.position);
            }

            // Frequency jittered by 0.9–1.1 and phase randomised so neighbouring husks do not step
            // in unison.
            _gaitFreq = _husk.Variant.swayFrequency * (0.9f + 0.2f * (float)_rng.NextDouble());
            _gait = (float)_rng.NextDouble() * TwoPi;
            _arm = _husk.Variant.armForwardDegrees;

            // Starts on the first segment, heading for waypoints[1].
            _index = 1;
            SetWaypoint();
        }

        public void End()
        {
            if (_agent != null && _agent.enabled)
            {

                // isStopped is only set while the agent is on the mesh, the same guard Go and Stop
                // use.
                if (_agent.isOnNavMesh)
                {
                    _agent.isStopped = true;
                }

                _agent.enabled = false;
            }

            _bot = null;
        }

        private void SetWaypoint()
        {
            int count = _lane.waypoints.Count;
            // Keeps both _index - 1 and _index valid indices into the waypoint list.
            _index = Mathf.Clamp(_index, 1, count - 1);
            Vector3 a = _lane.waypoints[_index - 1];
            Vector3 b = _lane.waypoints[_index];
            Vector3 along = b - a;
            along.y = 0f;
            // Horizontal perpendicular to the segment; a near-zero segment falls back to world
            // right.
            Vector3 side = along.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, along.normalized) : Vector3.right;
            // Extra ±0.5 jitter, drawn fresh for each waypoint.
            float wobble = ((float)_rng.NextDouble() * 2f - 1f) * 0.5f;
            // The final waypoint is replaced by the exact base position with no offset, so the
            // husk walks into the base rather than beside it.
            _dest = _index == count - 1 ? _mode.Layout.basePosition : b + side * (_lateral + wobble);
            Go(_dest);
        }

        private void Go(Vector3 p)
        {
            if (_agent == null || !_agent.isOnNavMesh)
            {
                return;
            }

            // The target is snapped to the mesh within 2 units; if nothing is found, the raw point
            // is used.
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                p = hit.position;
            }

            _agent.isStopped = false;
            _agent.SetDestination(p);
            _repath = 0.5f;
        }

        public void Tick(float dt)
        {
            if (_bot == null || _agent == null)
            {
                return;
            }

            float now = Time.time;
            Vector3 pos = _bot.transform.position;
            // Progress is published every tick so the mode can read how far this husk has come.
            _dh.Progress = LanePath.Progress(_lane, pos);

            float slow = _dh.Slow;
            // Slow is consumed and cleared each tick, so a slowing effect only lasts while
            // something keeps setting it.
            _dh.Slow = 0f;
            bool stunned = _dh.StunUntil > now;

            Transform player = _bot.Context != null ? _bot.Context.Player : null;
            // With no player, a point 99 units ahead stands in, far outside any reach check.
            Vector3 pp = player != null ? player.position : pos + Vector3.forward * 99f;
            float flatPlayer = LanePath.Flat(pp, pos);
            bool playerUp = _health != null && !_health.IsDead;
            bool playerInReach = playerUp && flatPlayer <= _chase.meleeRange &&
                ChaseBehaviour.InVerticalReach(pp.y - pos.y, _husk.Variant, _chase);

            // Stun overrides every phase without advancing _timer, so an interrupted wind-up or
            // recovery resumes where it left off; the arm lifts toward 150° at 400°/s and Face is
            // skipped.
            if (stunned)
            {
                Stop();
                _arm = Mathf.MoveTowards(_arm, 150f, 400f * dt);
                Pose(dt, 0.2f);
                return;
            }

            switch (_phase)
            {
                case Phase.Walk:
                    // A player in reach takes precedence over raider scanning and walking.
                    if (playerInReach)
                    {
                        StartWindUp(false);
                    }
                    else
                    {
                        if (_dh.Kind == DefenseKind.Raider && now >= _nextScan)
                        {
                            _nextScan = now + 0.5f;
                            ScanRaid(pos, pp, playerUp);
                            if (_phase == Phase.Raid)
                            {
                                // When a raid starts, walking is skipped for this tick; TickRaid
                                // runs from the next one.
                                break;
                            }
                        }

                        Walk(pos, slow, dt);
                    }

                    break;

                case Phase.Raid:
                    TickRaid(pos, pp, playerUp, slow, dt);
                    break;

                case Phase.WindUp:
                    _timer -= dt;
                    // f rises from 0 to 1 as the timer drains, e.g. windUpSeconds 0.6 with 0.3
                    // left gives f = 0.5 and the arm halfway to the wind-up angle.
                    float f = 1f - Mathf.Clamp01(_timer / _chase.windUpSeconds);
                    _arm = Mathf.Lerp(_husk.Variant.armForwardDegrees, _chase.windUpArmDegrees, f);
                    _lean = _chase.windUpLeanDegrees * f;
                    if (_timer <= 0f)
                    {
                        Strike(pos, pp);
                    }

                    break;

                case Phase.Recover:
                    _timer -= dt;
                    _arm = Mathf.MoveTowards(_arm, _husk.Variant.armForwardDegrees, 200f * dt);
                    _lean = Mathf.MoveTowards(_lean, 0f, 60f * dt);
                    if (_timer <= 0f)
                    {
                        // The raid resumes if its target still stands; the player's range and
                        // health are rechecked by TickRaid on the next tick.
                        if ((_raidTower != null && _raidTower.Alive) || _raidPlayer)
                        {
                            _phase = Phase.Raid;
                        }
                        else
                        {
                            Resume();
                        }
                    }

                    break;
            }

            Face(dt, pp);
            // Walk and Raid animate at full gait speed, wind-up and recovery at 30%.
            Pose(dt, (_phase == Phase.Walk || _phase == Phase.Raid) ? 1f : 0.3f);
        }

        private void Walk(Vector3 pos, float slow, float dt)
        {
            if (!_agent.isOnNavMesh)
            {
                return;
            }

            // Lurch varies speed twice per gait cycle, e.g. lurch 0.2 gives 0.8–1.2 of the base
            // speed before slowing; Slow of 1 halts the husk.
            _agent.speed = _speed * (1f - slow) * (1f - _husk.Variant.lurch * Mathf.Cos(2f * _gait));

            int last = _lane.waypoints.Count - 1;
            // The base check comes before waypoint advance, and the husk does nothing more once it
            // has called Leak.
            if (LanePath.Flat(pos, _mode.Layout.basePosition) <= _mode.Layout.baseRadius)
            {
                _mode.Leak(_dh);
                return;
            }

            float radius = _index == last ? 0.5f : 1.4f;
            // Waypoints only advance before the last one; the final segment runs until the base
            // radius check above fires.
            if (_index < last && LanePath.Flat(pos, _dest) <= radius)
            {
                _index++;
                SetWaypoint();
            }

            _repath -= dt;
            // Reissued only when the agent lost its path or was stopped, for example by Stop
            // during a wind-up.
            if (_repath <= 0f && (!_agent.hasPath || _agent.isStopped))
            {
                Go(_dest);
            }
        }

        private void ScanRaid(Vector3 pos, Vector3 pp, bool playerUp)
        {
            DefenseSettings s = _mode.Settings;
            _raidTower = _mode.NearestTower(pos, s.raiderAggroRange);
            // A tower within aggro range is preferred; the player is taken only when no tower
            // qualifies and the height difference is under 1.6.
            _raidPlayer = _raidTower == null && playerUp && LanePath.Flat(pp, pos) <= s.raiderAggroRange &&
                          Mathf.Abs(pp.y - pos.y) < 1.6f;
            if (_raidTower != null || _raidPlayer)
            {
                _phase = Phase.Raid;
            }
        }

        private void TickRaid(Vector3 pos, Vector3 pp, bool playerUp, float slow, float dt)
        {
            if (_raidTower != null && !_raidTower.Alive)
            {
                _raidTower = null;
            }

            if (_raidPlayer)
            {
                // Hysteresis: the player is dropped only beyond 1.6× aggro range, e.g. aggro 8
                // keeps chasing up to 12.8.
                if (!playerUp || LanePath.Flat(pp, pos) > _mode.Settings.raiderAggroRange * 1.6f)
                {
                    _raidPlayer = false;
                }
            }

            if (_raidTower == null && !_raidPlayer)
            {
                Resume();
                return;
            }

            Vector3 target = _raidTower != null ? _raidTower.Position : pp;
            // Towers are struck from a fixed 1.75 flat distance, the player from meleeRange.
            float reach = _raidTower != null ? 1.75f : _chase.meleeRange;
            if (LanePath.Flat(target, pos) <= reach)
            {
                StartWindUp(_raidTower != null);
                return;
            }

            // Raid movement ignores the lurch factor and repaths every 0.5 s to follow a moving
            // target.
            _agent.speed = _speed * (1f - slow);
            _repath -= dt;
            if (_repath <= 0f)
            {
                Go(target);
            }
        }

        private void StartWindUp(bool tower)
        {
            Stop();
            _strikeTower = tower;
            _phase = Phase.WindUp;
            _timer = _chase.windUpSeconds;
            _husk.GetComponent<HuskAudio>()?.PlayWindUp();
        }

        private void Strike(Vector3 pos, Vector3 pp)
        {
            _phase = Phase.Recover;
            // Raiders recover for raiderInterval and other husks for attackCooldown before acting
            // again.
            _timer = _dh.Kind == DefenseKind.Raider ? _mode.Settings.raiderInterval : _chase.attackCooldown;
            _arm = _chase.strikeArmDegrees;
            _lean = _chase.strikeLeanDegrees;

            // Damage is reported from the head if it is still attached, else from one unit above
            // the feet.
            Vector3 impact = _bot.Head != null && !_bot.HeadDetached ? _bot.Head.position : pos + Vector3.up;

            if (_strikeTower)
            {
                // The tower must still be alive and within 2.4, a little slack over the 1.75 reach
                // that began the swing.
                if (_raidTower != null && _raidTower.Alive && LanePath.Flat(_raidTower.Position, pos) < 2.4f)
                {
                    _raidTower.Damage(_mode.Settings.raiderDamage);
                }

                // The tower strike sound is played as landed even when no damage was applied.
                _husk.GetComponent<HuskAudio>()?.PlayStrike(true);
                return;
            }

            // hitReachSlack lets a player who stepped back slightly during the wind-up still be
            // hit.
            bool landed = LanePath.Flat(pp, pos) <= _chase.meleeRange + _chase.hitReachSlack &&
                          ChaseBehaviour.InVerticalReach(pp.y - pos.y, _husk.Variant, _chase);
            _husk.GetComponent<HuskAudio>()?.PlayStrike(landed);
            if (landed && _health != null)
            {
                _health.ApplyDamage(_chase.damage * _husk.Variant.damageMultiplier, impact);
            }
        }

        private void Resume()
        {
            _phase = Phase.Walk;
            _raidTower = null;
            _raidPlayer = false;

            // The first waypoint whose cumulative arc length exceeds progress + 0.5 is chosen;
            // e.g. segments of 4, 4, 4 and progress 3.8 give 4 (not > 4.3), then 8 (> 4.3), so
            // _index = 2. Past the end, the last waypoint stays.
            float s = LanePath.Progress(_lane, _bot.transform.position);
            float acc = 0f;
            int count = _lane.waypoints.Count;
            _index = count - 1;
            for (int i = 1; i < count; i++)
            {
                acc += LanePath.Flat(_lane.waypoints[i - 1], _lane.waypoints[i]);
                if (acc > s + 0.5f)
                {
                    _index = i;
                    break;
                }
            }

            SetWaypoint();
        }

        private void Stop()
        {
            // isStopped is only set while on the mesh; velocity is zeroed too so the husk halts at
            // once rather than coasting.
            if (!_agent.isOnNavMesh)
            {
                return;
            }

            _agent.isStopped = true;
            _agent.velocity = Vector3.zero;
        }

        private void Face(float dt, Vector3 pp)
        {
            Vector3 to;
            // While swinging the husk turns to its target, otherwise along its movement direction.
            if (_phase == Phase.WindUp || _phase == Phase.Recover)
            {
                Vector3 aim = _strikeTower && _raidTower != null ? _raidTower.Position : pp;
                to = aim - _bot.transform.position;
            }
            else
            {
                to = _agent.velocity;
            }

            to.y = 0f;
            // Near-zero vectors are skipped because LookRotation needs a real direction.
            if (to.sqrMagnitude < 0.001f)
            {
                return;
            }

            Transform t = _bot.transform;
            // turnSpeed is in degrees per second.
            t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(to, Vector3.up), _chase.turnSpeed * dt);
        }

        private void Pose(float dt, float moving)
        {
            HuskVariant v = _husk.Variant;
            // The phase advances 2π·freq·moving per second, e.g. freq 1.5 gives 1.5 cycles/s
            // walking and 0.45 while swinging.
            _gait = Mathf.Repeat(_gait + TwoPi * _gaitFreq * moving * dt, TwoPi);
            float sway = v.swayDegrees * Mathf.Sin(_gait);
            // 0.5 − 0.5·cos(2g) equals sin²(g), so the bob runs 0..bobHeight and peaks twice per
            // cycle.
            float bob = v.bobHeight * moving * (0.5f - 0.5f * Mathf.Cos(2f * _gait));
            _husk.Rig.localPosition = new Vector3(0f, bob, 0f);
            // Lean pitches and sway rolls the rig on top of its rest rotation.
            _husk.Rig.localRotation = _husk.RigRest * Quaternion.Euler(_lean, 0f, sway);

            // The arms counter-swing ±8° only at full gait speed (Walk and Raid), with opposite
            // signs per arm.
            float counter = moving > 0.5f ? 8f * Mathf.Sin(_gait) : 0f;
            _husk.LeftArm.localRotation = HuskFactory.ArmRotation(_arm + counter, -1f);
            _husk.RightArm.localRotation = HuskFactory.ArmRotation(_arm - counter, 1f);
        }
    }

    /// <summary>The shared polyline maths: arc-length progress, point at a distance, and flat distance.</summary>
    public static class LanePath
    {
        /// <summary>
        /// Sum of flat segment lengths; 0 for lanes with fewer than two points.
        /// </summary>
        public static float Length(DefenseLane lane)
        {
            float len = 0f;
            for (int i = 1; i < lane.waypoints.Count; i++)
            {
                len += Flat(lane.waypoints[i - 1], lane.waypoints[i]);
            }

            return len;
        }

        /// <summary>
        /// s is consumed segment by segment, e.g. segments 3 and 5 with s = 4 land on the second
        /// with t = 0.2; s past the end returns the last point, and negative s the first, because
        /// Lerp clamps t.
        /// </summary>
        public static Vector3 At(DefenseLane lane, float s)
        {
            var pts = lane.waypoints;
            if (pts.Count == 0)
            {
                return Vector3.zero;
            }

            for (int i = 1; i < pts.Count; i++)
            {
                float seg = Flat(pts[i - 1], pts[i]);
                if (s <= seg)
                {
                    return Vector3.Lerp(pts[i - 1], pts[i], seg > 0.0001f ? s / seg : 1f);
                }

                s -= seg;
            }

            return pts[pts.Count - 1];
        }

        /// <summary>How far along the lane an off-path point sits - the husk's distance gone.</summary>
        public static float Progress(DefenseLane lane, Vector3 p)
        {
            // Each segment is projected onto in the XZ plane and the nearest projection wins; ties
            // keep the earlier segment, and a lane under two points returns 0.
            var pts = lane.waypoints;
            float best = float.MaxValue;
            float bestProgress = 0f;
            float acc = 0f;
            for (int i = 1; i < pts.Count; i++)
            {
                Vector2 a = new Vector2(pts[i - 1].x, pts[i - 1].z);
                Vector2 b = new Vector2(pts[i].x, pts[i].z);
                Vector2 q = new Vector2(p.x, p.z);
                Vector2 ab = b - a;
                float seg = ab.magnitude;
                // t is clamped so the projected point stays within the segment.
                float t = seg > 0.0001f ? Mathf.Clamp01(Vector2.Dot(q - a, ab) / (seg * seg)) : 0f;
                float d = (a + ab * t - q).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    bestProgress = acc + t * seg;
                }

                acc += seg;
            }

            return bestProgress;
        }

        /// <summary>
        /// Height is ignored, so ramps and steps do not add distance.
        /// </summary>
        public static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
