using UnityEngine;

namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// <see cref="IBotBehaviour"/> for peek points: the bot hides behind the cover and steps a little to
    /// one side, holding the exposed position for a moment before stepping back out of sight. Each peek is
    /// either a shoulder peek or a wide swing (fully out, faster), and the step distance is clamped so the
    /// body can never step through geometry — near an edge it simply barely peeks.
    /// </summary>
    public sealed class PeekBehaviour : IBotBehaviour
    {
        /// <summary>
        /// Hidden → Out → Hold → Back → Hidden. Out moves to _target and Back returns to the
        /// origin.
        /// </summary>
        private enum Phase
        {
            Hidden,
            Out,
            Hold,
            Back,
        }

        private readonly BotBehaviourSettings _settings;
        private readonly System.Random _rng;

        private Bot _bot;
        private Vector3 _origin;
        private Vector3 _direction;
        /// <summary>
        /// Measured once in Begin, so geometry that moves later is not re-checked.
        /// </summary>
        private float _clear;
        private float _offset;
        private float _target;
        private float _speed;
        private float _timer;
        private Phase _phase;

        public PeekBehaviour(BotBehaviourSettings settings, System.Random rng)
        {
            _settings = settings;
            _rng = rng;
        }

        /// <summary>Where the bot stands between peeks.</summary>
        public Vector3 Origin
        {
            get { return _origin; }
        }

        /// <summary>Horizontal unit direction the bot peeks toward.</summary>
        public Vector3 Direction
        {
            get { return _direction; }
        }

        /// <summary>Verified move-free distance along <see cref="Direction"/>; never steppable past this.</summary>
        public float ClearDistance
        {
            get { return _clear; }
        }

        /// <summary>Whether the bot is anywhere in a peek rather than hidden.</summary>
        public bool IsExposed
        {
            get { return _phase != Phase.Hidden; }
        }

        public void Begin(Bot bot)
        {
            _bot = bot;
            _origin = bot.transform.position;
            SpawnPoint spawn = bot.SpawnPoint;
            // Without a peek spawn point, the bot peeks 1.5 m to world right.
            _direction = spawn != null && spawn.Kind == SpawnKind.Peek ? spawn.PeekDirection : Vector3.right;
            float wanted = spawn != null && spawn.Kind == SpawnKind.Peek ? spawn.PeekDistance : 1.5f;
            // Body size for the probe: the radius comes from the body's X scale, and the height
            // reaches the top of the head.
            float radius = bot.Body.localScale.x * 0.5f;
            float height = bot.Head.localPosition.y + bot.Head.localScale.y * 0.5f;
            _clear = BotMotionProbe.ClearDistance(_origin, _direction, wanted, radius, height);
            _offset = 0f;
            _phase = Phase.Hidden;
            // Only this first wait is shortened, to 40–100% of a sample, so the first peek comes
            // sooner.
            _timer = _settings.peekHiddenTime.Sample(_rng) * (0.4f + 0.6f * (float)_rng.NextDouble());
            Face();
        }

        public void Tick(float deltaTime)
        {
            if (_bot == null)
            {
                return;
            }

            switch (_phase)
            {
                case Phase.Hidden:
                    _timer -= deltaTime;
                    if (_timer <= 0f)
                    {
                        StartPeek();
                    }
                    break;
                case Phase.Out:
                    _offset = Mathf.MoveTowards(_offset, _target, _speed * deltaTime);
                    // The 1 mm tolerances keep float drift from holding the bot just short of its
                    // mark.
                    if (_offset >= _target - 0.001f)
                    {
                        _phase = Phase.Hold;
                        _timer = _settings.peekHoldTime.Sample(_rng);
                    }
                    break;
                case Phase.Hold:
                    _timer -= deltaTime;
                    if (_timer <= 0f)
                    {
                        _phase = Phase.Back;
                    }
                    break;
                case Phase.Back:
                    _offset = Mathf.MoveTowards(_offset, 0f, _speed * deltaTime);
                    if (_offset <= 0.001f)
                    {
                        _offset = 0f;
                        _phase = Phase.Hidden;
                        _timer = _settings.peekHiddenTime.Sample(_rng);
                    }
                    break;
            }

            // Position is rewritten every tick from origin and offset, so any other movement of
            // the bot is overridden.
            _bot.transform.position = _origin + _direction * _offset;
            Face();
        }

        public void End()
        {
            _bot = null;
        }

        private void StartPeek()
        {
            SpawnPoint spawn = _bot.SpawnPoint;
            bool wideSwing = _rng.NextDouble() < _settings.wideSwingChance;
            float fullReach = _clear;
            // A shoulder peek goes out to the spawn's ShoulderDistance but never past _clear.
            // Without a spawn point, every peek uses the full reach.
            float shoulderCap = spawn != null ? Mathf.Min(spawn.ShoulderDistance, _clear) : _clear;
            _target = wideSwing || spawn == null ? fullReach : shoulderCap;
            _speed = _settings.peekSpeed * _settings.peekSpeedMultiplier * (wideSwing ? _settings.wideSwingSpeedFactor : 1f);
            // With a clearance of zero the bot never leaves cover: it waits another hidden period
            // and rolls again.
            _phase = _target > 0.001f ? Phase.Out : Phase.Hidden;
            if (_phase == Phase.Hidden)
            {
                _timer = _settings.peekHiddenTime.Sample(_rng);
            }
        }

        private void Face()
        {
            if (_bot.Context?.Player != null)
            {
                _bot.FacePosition(_bot.Context.Player.position);
            }
        }
    }
}
