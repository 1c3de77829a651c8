using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// The side-to-side default. Walks between two horizontal offsets from where the
    /// bot spawned, with the lane clipped against walls. It keeps walking one way until
    /// it reaches an end of the lane or its timer says reverse or stop, so it also ends
    /// up standing still for a moment by chance.
    /// </summary>
    public sealed class StrafeBehaviour : IBotBehaviour
    {
        readonly BotBehaviourSettings _settings;
        readonly System.Random _rng;

        Bot _bot;

        Vector3 _origin;
        Vector3 _axis;
        float _minU;
        float _maxU;
        float _u;
        float _velocity;

        /// <summary>-1 or +1 along the lane.</summary>
        float _direction;

        /// <summary>Counts down to the next direction change or stop. Resampled at 0.</summary>
        float _timer;

        bool _stopped;
        bool _crouchTarget;

        float _crouch;
        Vector3 _bodyScale0;
        Vector3 _bodyPos0;
        Vector3 _headPos0;
        float _bodyHeight;

        public StrafeBehaviour(BotBehaviourSettings settings, System.Random rng)
        {
            _settings = settings;
            _rng = rng;
        }

        /// <summary>Metres along <see cref="LaneAxis"/> from the spawn point.</summary>
        public float LaneOffset => _u;

        /// <summary>How far the lane extends each way from the spawn point.</summary>
        public Vector2 LaneLimits => new Vector2(_minU, _maxU);

        public Vector3 LaneAxis => _axis;

        public void Begin(Bot bot)
        {
            _bot = bot;
            _origin = bot.transform.position;

            Vector3 toPlayer = Vector3.forward;
            if (bot.Context?.Player != null)
            {
                toPlayer = bot.Context.Player.position - _origin;
                toPlayer.y = 0f;
                bot.FacePosition(bot.Context.Player.position);
            }

            // Also catches a player standing right at the spawn point or straight above it.
            // Normalizing a zero vector would leave the lane axis zero and the bot frozen in
            // place.
            if (toPlayer.sqrMagnitude < 0.0001f)
            {
                toPlayer = Vector3.forward;
            }

            // The axis is horizontal and at right angles to the line to the player, so the bot
            // moves across the player's view rather than toward or away. With the default forward,
            // the axis is world right.
            _axis = Vector3.Cross(Vector3.up, toPlayer.normalized).normalized;

            // The lane width is sampled and then clipped against the spawn point, so a
            // bot spawned between two pillars does not build a lane through a wall.
            float halfBody = bot.Body.localScale.x * 0.5f;
            float height = bot.Head.localPosition.y + bot.Head.localScale.y * 0.5f;

            float half = _settings.strafeLaneHalfWidth.Sample(_rng);
            if (bot.SpawnPoint != null)
            {
                // The spawn point can only narrow the sampled width, never widen it.
                half = Mathf.Min(half, bot.SpawnPoint.LaneHalfWidth);
            }

            // Each side is probed on its own, so the lane can be lopsided, and a limit can be 0
            // when a wall is flush. _minU holds the other side's clearance negated, so both limits
            // are offsets along _axis.
            _maxU = BotMotionProbe.ClearDistance(_origin, _axis, half, halfBody, height);
            _minU = -BotMotionProbe.ClearDistance(_origin, -_axis, half, halfBody, height);

            _u = 0f;
            _velocity = 0f;
            _direction = _rng.Next(2) == 0 ? -1f : 1f;
            _timer = _settings.reversalInterval.Sample(_rng);
            _stopped = false;

            // The rest pose is captured here and every crouch is applied relative to it, so Begin
            // must run while the bot stands at full height.
            _bodyScale0 = bot.Body.localScale;
            _bodyPos0 = bot.Body.localPosition;
            _headPos0 = bot.Head.localPosition;
            // This takes the height as twice the body's centre height, which treats the body as
            // resting on local y 0.
            _bodyHeight = _bodyPos0.y * 2f;
        }

        public void Tick(float deltaTime)
        {
            if (_bot == null)
            {
                return;
            }

            _timer -= deltaTime;
            if (_timer <= 0f)
            {
                OnTimer();
            }

            float speed = _settings.strafeSpeed * _settings.strafeSpeedMultiplier;
            float target = _stopped ? 0f : _direction * speed;
            // MoveTowards limits the change to strafeAcceleration per second. At speed 4 and
            // acceleration 16, the bot needs 0.25 s to reach full speed from rest and twice that
            // to reverse.
            _velocity = Mathf.MoveTowards(_velocity, target, _settings.strafeAcceleration * deltaTime);

            _u += _velocity * deltaTime;

            // Reaching an end flips the direction on its own.
            if (_u >= _maxU)
            {
                _u = _maxU;
                // Zeroed at an end so the bot re-accelerates from rest instead of pressing against
                // the clamp.
                _velocity = 0f;
                // Flips only while still heading into this end; a bot that has already turned
                // keeps its direction. A stopped bot gets its direction from PickDirection when it
                // resumes.
                if (!_stopped && _direction > 0f)
                {
                    FlipDirection();
                }
            }
            else if (_u <= _minU)
            {
                _u = _minU;
                _velocity = 0f;
                if (!_stopped && _direction < 0f)
                {
                    FlipDirection();
                }
            }

            // Position is rebuilt from the spawn point every tick. Height stays at the spawn
            // height, and any other move of the transform is overwritten.
            _bot.transform.position = _origin + _axis * _u;

            if (_bot.Context?.Player != null)
            {
                _bot.FacePosition(_bot.Context.Player.position);
            }

            UpdateCrouch(deltaTime);
        }

        public void End()
        {
            if (_bot == null)
            {
                return;
            }

            // Restores full height at once rather than easing back, leaving the bot in its rest
            // pose.
            ApplyCrouch(0f);
            _bot = null;
        }

        void OnTimer()
        {
            if (_stopped)
            {
                // A stop ends with the bot standing up and moving off in a fresh direction, with a
                // new reversal interval.
                _stopped = false;
                _crouchTarget = false;
                _direction = PickDirection();
                _timer = _settings.reversalInterval.Sample(_rng);
                return;
            }

            if (_rng.NextDouble() < _settings.stopChance)
            {
                // A stop is one roll: it either happens now or the bot reverses instead.
                _stopped = true;
                _crouchTarget = _rng.NextDouble() < _settings.crouchChance;
                _timer = _settings.stopDuration.Sample(_rng);
                return;
            }

            FlipDirection();
        }

        void FlipDirection()
        {
            _direction = -_direction;
            _timer = _settings.reversalInterval.Sample(_rng);
        }

        float PickDirection()
        {
            // At an end it can only go back the other way; picking the wall it just
            // reached would leave it standing clipped into geometry until the next
            // reversal.
            if (_u >= _maxU - 0.05f)
            {
                return -1f;
            }

            if (_u <= _minU + 0.05f)
            {
                return 1f;
            }

            return _rng.Next(2) == 0 ? -1f : 1f;
        }

        void UpdateCrouch(float deltaTime)
        {
            float target = _crouchTarget ? 1f : 0f;

            // Once settled, the transforms are not rewritten every frame.
            if (Mathf.Approximately(_crouch, target))
            {
                return;
            }

            ApplyCrouch(Mathf.MoveTowards(_crouch, target, _settings.crouchSpeed * deltaTime));
        }

        void ApplyCrouch(float amount)
        {
            _crouch = amount;

            // With the head detached the transforms are left alone, but _crouch still records the
            // amount.
            if (_bot == null || _bot.HeadDetached)
            {
                return;
            }

            // Ducking means smaller and lower, so the target is harder to hit.
            float drop = amount * _settings.crouchDepth;

            // The body shrinks from the bottom up. With the body centre at 1 (height 2) and a drop
            // of 0.5, scale is 0.75: the centre moves to 0.75 and the base stays at 0. The head
            // drops the full 0.5 to sit on the new top at 1.5.
            float scale = (_bodyHeight - drop) / _bodyHeight;
            _bot.Body.localScale = new Vector3(_bodyScale0.x, _bodyScale0.y * scale, _bodyScale0.z);
            _bot.Body.localPosition = new Vector3(_bodyPos0.x, _bodyPos0.y * scale, _bodyPos0.z);
            _bot.Head.localPosition = new Vector3(_headPos0.x, _headPos0.y - drop, _headPos0.z);
        }
    }
}
