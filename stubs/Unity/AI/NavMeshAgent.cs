// Stand-in for Unity's NavMeshAgent (UnityEngine.AI): placed on the walkable grid (see NavMesh) when
// enabled, it follows the path to its destination each frame after Update (speed, acceleration, braking,
// stopping distance), stays on the surface, keeps apart from other agents, and moves its transform.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private static readonly List<NavMeshAgent> _agents = new List<NavMeshAgent>();
        private static bool _hooked;

        private NavGrid _grid;
        private int _node = -1;
        private Vector3 _pos, _written, _velocity, _destination;
        private bool _placed, _tried, _hasPath, _isStopped;
        private readonly List<Vector3> _corners = new List<Vector3>();
        private int _corner, _carveVersion;
        private NavMeshPathStatus _status = NavMeshPathStatus.PathComplete;
        private float _stuck;

        public int agentTypeID { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        /// <summary>
        /// Only NoObstacleAvoidance changes anything in this stub; every other quality level pushes
        /// agents apart in the same way. In Unity, the level sets how carefully avoidance is
        /// computed.
        /// </summary>
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int avoidancePriority { get; set; } = 50;
        public bool isStopped { get => _isStopped; set { if (Guard("isStopped")) _isStopped = value; } }

        /// <summary>Enabling places the agent on the nearest surface; disabling takes it off.</summary>
        public new bool enabled
        {
            get => base.enabled;
            set
            {
                if (base.enabled == value) return;
                base.enabled = value;
                Unplace();
                if (value) Sync();
            }
        }

        public bool isOnNavMesh { get { Sync(); return _placed; } }
        public bool hasPath { get { Sync(); return _placed && _hasPath; } }
        /// <summary>
        /// This is always false in this stub, because SetDestination plans the path at once. In
        /// Unity, a path can still be pending for some frames after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus { get { Sync(); return _placed ? _status : NavMeshPathStatus.PathInvalid; } }

        public Vector3 velocity
        {
            get { Sync(); return _placed ? _velocity : Vector3.zero; }
            set { if (_placed) _velocity = value; }
        }

        public float remainingDistance { get { Sync(); return Remaining(); } }

        private float Remaining()
        {
            if (!_placed || !_hasPath) return 0f;
            float d = Flat(_corners[_corner] - _pos).magnitude;
            for (int i = _corner + 1; i < _corners.Count; i++) d += Vector3.Distance(_corners[i - 1], _corners[i]);
            return d;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!Guard("SetDestination")) return false;
            _destination = target;
            return Plan();
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled) return false;
            var grids = NavMesh.Grids(agentTypeID);
            _placed = false;
            foreach (var g in grids)
            {
                if (g.Nearest(newPosition, NavMesh.EndTolerance(g), out var q, out int n) && (!_placed || (q - newPosition).sqrMagnitude < (_pos - newPosition).sqrMagnitude))
                {
                    _grid = g;
                    _node = n;
                    _pos = q;
                    _placed = true;
                }
            }
            _tried = true;
            ClearPath();
            _velocity = Vector3.zero;
            if (_placed) Write();
            return _placed;
        }

        public void Move(Vector3 offset)
        {
            if (!Guard("Move")) return;
            Constrain(_pos + offset);
            Write();
        }

        // ---- state ----

        private bool Guard(string member)
        {
            Sync();
            if (_placed) return true;
            Debug.LogError("\"" + member + "\" can only be called on an active agent that has been placed on a NavMesh.");
            return false;
        }

        /// <summary>Follows the enabled state, the object's activity and moves of the transform made by others.</summary>
        private void Sync()
        {
            if (!isActiveAndEnabled || (_placed && !_grid.Loaded))
            {
                if (_placed || _tried) Unplace();
                return;
            }
            if (!_placed)
            {
                if (_tried) return;
                _tried = true;
                Place(transform.position - Vector3.up * baseOffset);
                return;
            }
            if ((transform.position - _written).sqrMagnitude > 1e-8f && !Place(transform.position - Vector3.up * baseOffset)) Unplace();
        }

        private bool Place(Vector3 p)
        {
            foreach (var g in NavMesh.Grids(agentTypeID))
            {
                if (g.Nearest(p, NavMesh.EndTolerance(g), out var q, out int n))
                {
                    _grid = g;
                    _node = n;
                    _pos = q;
                    _placed = true;
                    _written = transform.position;
                    return true;
                }
            }
            return false;
        }

        private void Unplace()
        {
            _placed = false;
            _tried = false;
            _grid = null;
            _velocity = Vector3.zero;
            _isStopped = false;
            ClearPath();
        }

        private void ClearPath()
        {
            _hasPath = false;
            _corners.Clear();
            _corner = 0;
            _stuck = 0f;
        }

        private bool Plan()
        {
            ClearPath();
            NavMesh.UpdateCarving();
            if (!_grid.Nearest(_destination, Mathf.Max(NavMesh.EndTolerance(_grid), 4f), out var goal, out int goalNode))
            {
                _status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            _carveVersion = _grid.CarveVersion;
            if (!_grid.FindPath(_pos, _node, goal, goalNode, _corners, out bool complete) || _corners.Count < 2)
            {
                _status = NavMeshPathStatus.PathInvalid;
                _corners.Clear();
                return false;
            }
            _status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            _hasPath = true;
            _corner = 1;
            return true;
        }

        /// <summary>Moves the agent toward p along the surface, sliding along edges.</summary>
        private void Constrain(Vector3 p)
        {
            if (_grid.Trace(_pos, _node, p, out var end, out int node))
            {
                _pos = end;
                _node = node;
                return;
            }
            Vector3 rest = p - end;
            _pos = end;
            _node = node;
            foreach (var axis in new[] { new Vector3(rest.x, 0f, 0f), new Vector3(0f, 0f, rest.z) })
            {
                if (axis.sqrMagnitude < 1e-10f) continue;
                _grid.Trace(_pos, _node, _pos + axis, out end, out node);
                _pos = end;
                _node = node;
            }
        }

        private void Write()
        {
            transform.position = _pos + Vector3.up * baseOffset;
            _written = transform.position;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ---- the frame ----

        internal override void OnAttached()
        {
            _agents.Add(this);
            if (_hooked) return;
            _hooked = true;
            Engine.PreLateUpdate += UpdateAll;
        }

        internal override void OnRemoved() => _agents.Remove(this);

        /// <summary>Unity's agent update, after the scripts' Update.</summary>
        private static void UpdateAll()
        {
            float dt = Time.deltaTime;
            NavMesh.UpdateCarving();
            var agents = _agents.ToArray();
            var moved = new List<NavMeshAgent>();
            foreach (var a in agents)
            {
                a.Sync();
                if (!a._placed) continue;
                if (dt > 0f) a.Step(dt);
                moved.Add(a);
            }
            if (dt > 0f) Separate(moved, dt);
            foreach (var a in moved) a.Write();
        }

        private void Step(float dt)
        {
            if (_hasPath && autoRepath && _grid.CarveVersion != _carveVersion) Plan();
            Vector3 desired = Vector3.zero;
            float left = 0f;
            if (_hasPath)
            {
                // Skip corners reached or passed.
                while (_corner < _corners.Count - 1)
                {
                    Vector3 to = Flat(_corners[_corner] - _pos), seg = Flat(_corners[_corner] - _corners[_corner - 1]);
                    if (to.magnitude > Mathf.Max(0.05f, speed * dt) && Vector3.Dot(to, seg) > 0f) break;
                    _corner++;
                }
                left = Remaining();
                if (!_isStopped && left > stoppingDistance)
                {
                    float s = speed;
                    if (autoBraking) s = Mathf.Min(s, Mathf.Sqrt(2f * Mathf.Max(acceleration, 0.01f) * (left - stoppingDistance)) + 0.05f);
                    Vector3 dir = Flat(_corners[_corner] - _pos);
                    if (dir.sqrMagnitude > 1e-10f) desired = dir.normalized * s;
                }
            }
            _velocity = Vector3.MoveTowards(_velocity, desired, Mathf.Max(acceleration, 0.01f) * dt);
            Vector3 step = Flat(_velocity) * dt;
            if (_hasPath && !_isStopped && _corner == _corners.Count - 1 && step.magnitude >= left) step = Flat(_corners[_corner] - _pos);
            Vector3 from = _pos;
            Constrain(_pos + step);
            Vector3 went = _pos - from;
            if (step.sqrMagnitude > 1e-8f)
            {
                _velocity = new Vector3(went.x / dt, _velocity.y, went.z / dt);
                // A path cut by a new edge is planned again once the agent stalls on it.
                _stuck = went.sqrMagnitude < step.sqrMagnitude * 0.01f ? _stuck + dt : 0f;
                if (_hasPath && autoRepath && _stuck > 0.5f) { _stuck = 0f; Plan(); }
            }
            if (_hasPath && _corner == _corners.Count - 1 && Flat(_corners[_corner] - _pos).sqrMagnitude < 1e-6f)
            {
                // Arrived: the path is done.
                ClearPath();
                _velocity = Vector3.zero;
            }
            if (updateRotation && Flat(_velocity).sqrMagnitude > 1e-4f)
            {
                var t = transform;
                t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(Flat(_velocity)), angularSpeed * dt);
            }
        }

        /// <summary>Plain avoidance: overlapping agents push apart, the lower priority (higher number) more.</summary>
        private static void Separate(List<NavMeshAgent> agents, float dt)
        {
            for (int i = 0; i < agents.Count; i++)
            {
                var a = agents[i];
                if (a.obstacleAvoidanceType == ObstacleAvoidanceType.NoObstacleAvoidance) continue;
                for (int j = i + 1; j < agents.Count; j++)
                {
                    var b = agents[j];
                    if (b._grid != a._grid || b.obstacleAvoidanceType == ObstacleAvoidanceType.NoObstacleAvoidance) continue;
                    Vector3 d = Flat(b._pos - a._pos);
                    float min = a.radius + b.radius, dist = d.magnitude;
                    if (dist >= min || Mathf.Abs(a._pos.y - b._pos.y) > Mathf.Max(a.height, b.height)) continue;
                    float wa = a.avoidancePriority + 1f, wb = b.avoidancePriority + 1f;
                    Vector3 n = dist > 1e-4f ? d / dist : Vector3.right;
                    float push = Mathf.Min(min - dist, (a.speed + b.speed) * dt) * 0.5f;
                    if (wa > 0f) a.Constrain(a._pos - n * (push * 2f * wa / (wa + wb)));
                    if (wb > 0f) b.Constrain(b._pos + n * (push * 2f * wb / (wa + wb)));
                }
            }
        }
    }
}
