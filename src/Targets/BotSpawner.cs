using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Targets.Behaviours;
using UnityEngine;

namespace HeadPoper.Targets
{
    /// <summary>
    /// Keeps a pool of patrolling Bots alive around SpawnPoints. When one dies it
    /// respawns elsewhere so the room always has movement. SpawnPoint choice is
    /// owned here: free points only, never too close to the player or a Bot, and a
    /// small "recent" memory so it doesn't ping-pong between two spots.
    /// </summary>
    public sealed class BotSpawner : MonoBehaviour
    {
        [SerializeField] private SpawnerSettings settings = new SpawnerSettings();

        /// <summary>Provides the AI behaviour for a spawned Bot.</summary>
        public Func<Bot, SpawnPoint, Behaviours.IBotBehaviour> BehaviourProvider { get; set; }
            = (_, __) => new StaticBehaviour();

        /// <summary>
        /// Optional scaling of a SpawnPoint's selection chance (heavier weight favours
        /// that spot). The count cap and recency memory still gate it; this only biases
        /// WHICH qualifying point is drawn. Null => no extra weighting.
        /// </summary>
        public Func<SpawnPoint, float> SpawnPointWeight { get; set; }

        /// <summary>Draw source for spawn-point choice.</summary>
        public System.Random Random { get; set; } = new System.Random();

        private BotFactory _factory;
        private IReadOnlyList<SpawnPoint> _spawnPoints;
        private Transform _botParent;

        private readonly List<Bot> _active = new List<Bot>(16);
        private readonly List<PendingDespawn> _pendingDespawns = new List<PendingDespawn>(16);
        private readonly List<float> _pendingRespawns = new List<float>(16);
        private readonly List<SpawnPoint> _freeScratch = new List<SpawnPoint>(16);
        private SpawnPoint[] _recent = new SpawnPoint[0];
        private int _recentNext;
        // parallel to _freeScratch: the weight each candidate was scored with.
        private readonly List<float> _weightScratch = new List<float>(16);

        /// <summary>
        /// Runtime respawn gate. While false, deaths still despawn but no
        /// replacements spawn.
        /// </summary>
        public bool SpawningEnabled { get; set; } = true;

        public SpawnerSettings Settings => settings;
        public IReadOnlyList<Bot> ActiveBots => _active;

        /// <summary>Fires after a Bot is spawned and configured (behaviour attached).</summary>
        public event Action<Bot> BotSpawned;

        public void Configure(SpawnerSettings spawnerSettings, BotFactory factory,
            IReadOnlyList<SpawnPoint> spawnPoints, Transform botParent)
        {
            settings = spawnerSettings;
            _factory = factory;
            _spawnPoints = spawnPoints;
            _botParent = botParent;
            // The handler is stored once, so TrySpawn and Despawn use the same delegate instance
            // and no new delegate is allocated per spawn.
            _onTargetDied = OnTargetDied;
        }

        private Action<Target> _onTargetDied;

        public void FillToCapacity()
        {
            // Queued respawns count as reserved slots, so filling now does not overshoot once
            // those replacements arrive.
            while (AliveCount() + _pendingRespawns.Count < settings.maxAlive)
            {
                if (TrySpawn() == null) break; // no valid point right now; try next tick
            }
        }

        /// <summary>Despawns everything alive and refills. Used between rounds.</summary>
        public void ResetAll()
        {
            DespawnAll();
            // Clearing everything first keeps leftover bots and pending respawns from
            // under-filling the new round. No-op while spawning is gated off.
            if (SpawningEnabled) FillToCapacity();
        }

        public void DespawnAll()
        {
            // Despawn does not remove entries from _active, so the list is cleared once after the
            // loop.
            for (int i = _active.Count - 1; i >= 0; i--) Despawn(_active[i]);
            _active.Clear();
            _pendingDespawns.Clear();
            _pendingRespawns.Clear();
        }

        public Bot TrySpawn()
        {
            // Until Configure has run, spawning yields nothing rather than throwing.
            if (_factory == null || _spawnPoints == null) return null;
            SpawnPoint point = PickSpawnPoint();
            if (point == null) return null;

            Bot bot = _factory.Create(point.Position, point.transform.rotation, _botParent);
            bot.SpawnPoint = point;
            point.Occupant = bot;
            bot.Target.Died += _onTargetDied;
            _active.Add(bot);

            IBotBehaviour behaviour = BehaviourProvider != null ? BehaviourProvider(bot, point) : null;
            bot.SetBehaviour(behaviour);

            // Every wave-spawned target flows through here, so listeners see it
            // without per-spawn wiring.
            GameEvents.RaiseTargetSpawned(bot.Target);

            BotSpawned?.Invoke(bot);
            return bot;
        }

        /// <summary>
        /// Weighted pick over free, non-recent points honouring the difficulty
        /// controls: minimum player distance, minimum bot separation (which also
        /// biases new arrivals away from existing bots), and a cap on concurrent
        /// Peek-kind peekers. If the strict pass finds nothing, relaxes the rules in
        /// bounded steps so a crowded room yields a degraded pick instead of a dead
        /// spawn loop.
        /// </summary>
        private SpawnPoint PickSpawnPoint()
        {
            // With no player, the fallback sits at z = float.MaxValue. The squared distance then
            // overflows to infinity, so the minimum player distance check never rejects a point.
            Vector3 player = (_factory != null && _factory.Context != null && _factory.Context.Player != null)
                ? _factory.Context.Player.position
                : new Vector3(0f, 0f, float.MaxValue);

            int peekers = 0;
            for (int i = 0; i < _active.Count; i++)
            {
                Bot b = _active[i];
                // Only alive bots on Peek points count toward the peeker cap.
                if (b != null && b.Target.IsAlive && b.SpawnPoint != null && b.SpawnPoint.Kind == SpawnKind.Peek) peekers++;
            }

            // passes: 0 strict, 1 recency and peeker cap dropped, 2 distances dropped too (last resort)
            for (int pass = 0; pass < 3; pass++)
            {
                _freeScratch.Clear();
                _weightScratch.Clear();
                float totalWeight = 0f;
                for (int i = 0; i < _spawnPoints.Count; i++)
                {
                    SpawnPoint p = _spawnPoints[i];
                    if (!p.IsFree) continue; // intrinsic invariant, exempt from every pass

                    float weight = 1f;
                    if (pass < 2)
                    {
                        if (FlatDistance(p.Position, player) < settings.minPlayerDistance) continue;
                        float nearestBot = NearestAliveBotDistance(p.Position);
                        if (nearestBot < settings.minBotSeparation) continue;
                        // Points farther from the nearest alive bot get more weight. At 4 units
                        // the weight is 0.5 + 4/8 = 1.0, and from 12 units on it clamps to 2.0.
                        // With no alive bots the distance is float.MaxValue, so every point gets
                        // 2.0.
                        weight = Mathf.Clamp(0.5f + nearestBot / 8f, 0.5f, 2f);
                    }
                    if (pass == 0 && (IsRecent(p) || (p.Kind == SpawnKind.Peek && peekers >= settings.maxConcurrentPeekers))) continue;
                    if (SpawnPointWeight != null) weight *= SpawnPointWeight(p);
                    if (weight <= 0f) continue;

                    _freeScratch.Add(p);
                    _weightScratch.Add(weight);
                    totalWeight += weight;
                }
                if (_freeScratch.Count == 0) continue;

                // The roll falls in [0, totalWeight). Walking the cumulative weights picks each
                // candidate in proportion to its weight.
                double roll = Random.NextDouble() * totalWeight;
                for (int i = 0; i < _freeScratch.Count; i++)
                {
                    roll -= _weightScratch[i];
                    if (roll <= 0d) return Remember(_freeScratch[i]);
                }
                // Float rounding can leave the roll slightly above zero after the last
                // subtraction. The last candidate takes that remainder instead of returning
                // nothing.
                return Remember(_freeScratch[_freeScratch.Count - 1]);
            }
            return null; // loop retries on the next fill tick
        }

        private SpawnPoint Remember(SpawnPoint point)
        {
            // Honour the tunable (clamped >= 0): 0 means "no recent-spacing memory"
            // (Remember no-ops, IsRecent always false). Only a negative value maps to 0.
            int capacity = Mathf.Max(0, settings.recentPointMemory);
            // Changing the memory size discards the old recent list and starts it again from index
            // 0.
            if (_recent.Length != capacity)
            {
                _recent = new SpawnPoint[capacity];
                _recentNext = 0;
            }
            if (capacity > 0)
            {
                _recent[_recentNext] = point;
                _recentNext = (_recentNext + 1) % capacity;
            }
            return point;
        }

        private bool IsRecent(SpawnPoint point)
        {
            for (int i = 0; i < _recent.Length; i++)
                if (_recent[i] == point) return true;
            return false;
        }

        private float NearestAliveBotDistance(Vector3 position)
        {
            // With no alive bots this stays float.MaxValue, so the separation check always passes.
            float best = float.MaxValue;
            for (int i = 0; i < _active.Count; i++)
            {
                Bot bot = _active[i];
                if (bot == null || !bot.Target.IsAlive) continue;
                best = Mathf.Min(best, FlatDistance(bot.transform.position, position));
            }
            return best;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            // Only horizontal distance counts; height differences are ignored.
            return Mathf.Sqrt((dx * dx + dz * dz));
        }

        private void Update()
        {
            float now = Time.time;

            // Iterating backwards keeps RemoveAt from skipping the next entry. The same applies to
            // the respawn loop below.
            for (int i = _pendingDespawns.Count - 1; i >= 0; i--)
            {
                if (now < _pendingDespawns[i].Time) continue;
                Bot bot = _pendingDespawns[i].Bot;
                _pendingDespawns.RemoveAt(i);
                // A dead bot stays in _active until its despawn delay ends. Counts and distance
                // checks skip it because they test IsAlive.
                _active.Remove(bot);
                Despawn(bot);
            }

            for (int i = _pendingRespawns.Count - 1; i >= 0; i--)
            {
                if (now < _pendingRespawns[i]) continue;
                // Reservations that come due while spawning is off are dropped rather than kept,
                // so turning spawning back on does not flood the room.
                if (!SpawningEnabled || AliveCount() >= settings.maxAlive) { _pendingRespawns.RemoveAt(i); continue; } // pool full or gated; drop the reservation
                if (TrySpawn() != null) _pendingRespawns.RemoveAt(i);
                // else: no valid point right now; retry next frame
            }
        }

        private void OnTargetDied(Target target)
        {
            if (!target.TryGetComponent(out Bot bot)) return;
            float now = Time.time;
            // The despawn and respawn timers run independently, so a replacement may appear before
            // the dead bot is removed. AliveCount skips the dead bot, so its slot already counts
            // as open.
            _pendingDespawns.Add(new PendingDespawn { Bot = bot, Time = now + settings.despawnDelay });
            _pendingRespawns.Add(now + settings.respawnDelay);
        }

        private int AliveCount()
        {
            int count = 0;
            for (int i = 0; i < _active.Count; i++)
                if (_active[i] != null && _active[i].Target.IsAlive) count++;
            return count;
        }

        private void Despawn(Bot bot)
        {
            if (bot == null) return;
            // Listeners are notified while the bot is still intact, before it is unsubscribed and
            // destroyed.
            BotDespawning?.Invoke(bot);
            bot.Target.Died -= _onTargetDied;
            // The point is cleared only if this bot still holds it, so a point already taken by
            // another bot is left alone.
            if (bot.SpawnPoint != null && bot.SpawnPoint.Occupant == bot)
                bot.SpawnPoint.Occupant = null;
            Destroy(bot.gameObject);
        }

        /// <summary>Fires on the frame a Bot is about to be destroyed.</summary>
        public event Action<Bot> BotDespawning;

        private void OnDestroy()
        {
            DespawnAll();
        }

        private struct PendingDespawn
        {
            public Bot Bot;
            public float Time;
        }
    }
}
