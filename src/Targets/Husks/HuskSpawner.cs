/*
 * Manages husk spawning for an arena. Prepare bakes the arena nav mesh and builds a list of
 * nav-snapped spawn spots that have a full path to the player spawn; TrySpawn picks one with
 * weighted random choice and SpawnAt builds the husk through the factory, faces it at the player,
 * gives it a chase behaviour and tracks it. A husk's death queues it for destruction after a delay
 * and raises HuskKilled; Update destroys queued husks when due. Configure must run before any
 * spawn, since every path reads the configured factory, player and settings.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Navigation;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using UnityEngine;
using UnityEngine.AI;
using Random = System.Random;

namespace HeadPoper.Targets.Husks
{
    // Spawns husks on nav-snapped spots along the arena edge (plus the arena's extra
    // spots), away from the player and out of the player's face, and destroys them a
    // short while after they die.
    public sealed class HuskSpawner : MonoBehaviour
    {
        /// <summary>
        /// Holds every spawned husk, dead or alive, until its despawn time passes or everything is
        /// despawned.
        /// </summary>
        readonly List<Husk> _active = new List<Husk>(16);
        readonly List<PendingDespawn> _pendingDespawns = new List<PendingDespawn>(16);
        readonly List<Vector3> _candidates = new List<Vector3>(64);     // edge spots, nav-snapped
        /// <summary>
        /// Reused by TryPickSpot so picking allocates no lists: indexes of eligible candidates and
        /// their weights, kept in step.
        /// </summary>
        readonly List<int> _pickScratch = new List<int>(64);
        readonly List<float> _weightScratch = new List<float>(64);

        HuskFactory _factory;
        HuskSpawnSettings _settings;
        ChaseSettings _chase;
        ArenaNavMesh _navMesh;
        ArenaInfo _arena;
        Transform _player;
        Transform _eye;
        PlayerHealth _health;
        Transform _parent;
        /// <summary>
        /// Kept in a field so the same delegate instance is used for every subscribe and
        /// unsubscribe.
        /// </summary>
        Action<Target> _onTargetDied;

        public event Action<Husk, bool> HuskKilled;

        public IReadOnlyList<Husk> ActiveHusks => _active;
        public IReadOnlyList<Vector3> SpawnCandidates => _candidates;
        public HuskSpawnSettings Settings => _settings;
        public HuskFactory Factory => _factory;

        // Live bot/player positions the spawner must never spawn on top of.
        public IHuskTargets Targets { get; set; }

        public ChaseSettings Chase => _chase;
        public ArenaNavMesh ArenaNavMesh => _navMesh;

        /// <summary>
        /// Used for speed jitter and spot picking; replacing it makes both reproducible from one
        /// generator.
        /// </summary>
        public Random Random { get; set; } = new Random();

        public void Configure(HuskFactory factory, HuskSpawnSettings settings, ChaseSettings chase,
            ArenaNavMesh navMesh, ArenaInfo arena, Transform player, Transform eye,
            PlayerHealth health, Transform parent)
        {
            _factory = factory;
            _settings = settings;
            _chase = chase;
            _navMesh = navMesh;
            _arena = arena;
            _player = player;
            _eye = eye;
            _health = health;
            _parent = parent;
            _onTargetDied = OnTargetDied;
        }

        // Bakes the nav mesh if needed and builds the spawn spots once.
        public bool Prepare()
        {
            // Fails when no nav mesh was configured or it cannot be baked.
            if (_navMesh == null || !_navMesh.EnsureBaked())
                return false;
            // Candidates are built on the first successful call; if that yields none, the build
            // runs again on the next call.
            if (_candidates.Count == 0)
                BuildCandidates();
            return _candidates.Count > 0;
        }

        /// <summary>
        /// Counts only husks still alive; dead ones stay in the list until their despawn time, so
        /// this can be lower than ActiveHusks.Count.
        /// </summary>
        public int AliveCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _active.Count; i++)
                    if (_active[i] != null && _active[i].Bot.Target.IsAlive)
                        count++;
                return count;
            }
        }

        public Husk TrySpawn(HuskVariant variant, float speedMultiplier)
        {
            if (_factory == null || !Prepare())
                return null;
            if (!TryPickSpot(out Vector3 spot))
                return null;
            return SpawnAt(variant, spot, speedMultiplier);
        }

        public Husk SpawnAt(HuskVariant variant, Vector3 spot, float speedMultiplier)
        {
            if (_factory == null || !Prepare())
                return null;

            // Flat direction to the player, so the husk turns about the vertical axis only; a spot
            // almost on the player falls back to the identity rotation.
            Vector3 toPlayer = _player.position - spot;
            toPlayer.y = 0f;
            Quaternion rotation = toPlayer.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(toPlayer, Vector3.up)
                : Quaternion.identity;

            Husk husk = _factory.Create(variant, spot, rotation, _parent);
            Bot bot = husk.Bot;
            // Subscribed before the husk is tracked, so a death at any time queues its despawn.
            bot.Target.Died += _onTargetDied;
            _active.Add(husk);

            // Maps a 0..1 roll to a factor in 1 ± speedJitter; with jitter 0.15 and a roll of 0.75
            // the factor is 1.075, so a base 2 m/s walker at multiplier 1 chases at 2.15 m/s.
            float jitter = 1f + variant.speedJitter * (2f * (float)Random.NextDouble() - 1f);
            bot.SetBehaviour(new ChaseBehaviour(_chase, _health, variant.speed * jitter * speedMultiplier,
                Random, Targets));
            GameEvents.RaiseTargetSpawned(bot.Target);
            return husk;
        }

        public void DespawnAll()
        {
             // Walks backwards and also clears the pending queue, so no queued despawn fires for a
             // husk already destroyed.
             for (int i = _active.Count - 1; i >= 0; i--)
                 Despawn(_active[i]);
             _active.Clear();
             _pendingDespawns.Clear();
        }

        void Update()
        {
            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip the entry that slides into the freed
            // index.
            for (int i = _pendingDespawns.Count - 1; i >= 0; i--)
            {
                if (now >= _pendingDespawns[i].Time)
                {
                    var husk = _pendingDespawns[i].Husk;
                    _pendingDespawns.RemoveAt(i);
                    _active.Remove(husk);
                    Despawn(husk);
                }
            }
        }

        void OnTargetDied(Target target)
        {
            // Only targets that carry a Husk component are queued.
            if (!target.TryGetComponent<Husk>(out Husk husk)) return;
            // The husk remains in the active list and keeps its body until Update reaches this
            // time.
            _pendingDespawns.Add(new HuskSpawner.PendingDespawn
            {
                Husk = husk,
                Time = Time.time + _settings.despawnDelay
            });
            HuskKilled?.Invoke(husk, target.KilledByHeadshot);
        }

        void Despawn(Husk husk)
        {
            if (husk == null) return;
            // Unsubscribes before destroying so the spawner holds no handler on a removed target.
            husk.Bot.Target.Died -= _onTargetDied;
            Destroy(husk.gameObject);
        }

        void OnDestroy()
        {
            DespawnAll();
        }

        HuskSpawnRules Rules => _arena.HuskRules;

        /// <summary>
        /// Arena rules, when present, override the settings value.
        /// </summary>
        float MinPlayerDistance => Rules != null ? Rules.minPlayerDistance : _settings.minPlayerDistance;

        // Extra spots from the arena's rules first, then (unless the rules turn edges
        // off) a ring of spots along the inset arena edge. Only spots on the floor with
        // a complete path to the player spawn are kept.
        void BuildCandidates()
        {
            Bounds inner = _arena.InnerBounds;
            HuskSpawnRules r = Rules;
            float inset = r != null ? r.edgeInset : _settings.edgeInset;
            // Spacing is clamped to at least 0.5 m so the edge loops always advance.
            float step = Mathf.Max(0.5f, r != null ? r.edgeSpacing : _settings.edgeSpacing);

            // Edge rectangle inset from the arena's inner bounds; e.g. bounds -10..10 with inset
            // 1.5 give -8.5..8.5 and, at spacing 2.5, x steps -8.5, -6, ..., 6.5.
            float minX = inner.min.x + inset, maxX = inner.max.x - inset;
            float minZ = inner.min.z + inset, maxZ = inner.max.z - inset;
            float floorY = inner.min.y;

            var path = new NavMeshPath();
            Vector3 anchor = _arena.PlayerSpawnPosition;
            // Paths are checked against the player spawn on the mesh when it snaps, otherwise
            // against the raw spawn point.
            if (_navMesh.TrySnap(anchor, out Vector3 anchorOnMesh)) anchor = anchorOnMesh;

            if (r != null && r.extraSpots != null)
                for (int i = 0; i < r.extraSpots.Count; i++)
                {
                    Vector3 spot = r.extraSpots[i];
                    TryAddCandidate(spot, spot.y, anchor, path);
                }

            // Extra spots are kept even when the rules switch edge spots off.
            if (r != null && !r.useEdges) return;

            // Top and bottom edges, corners included.
            for (float x = minX; x <= maxX + 0.001f; x += step)
            {
                // The small tolerance on the loop bound lets the far corner be reached when the
                // span divides evenly despite float drift.
                TryAddCandidate(new Vector3(x, floorY, minZ), floorY, anchor, path);
                TryAddCandidate(new Vector3(x, floorY, maxZ), floorY, anchor, path);
            }

            // Left and right edges, between the corners.
            for (float z = minZ + step; z < maxZ - 0.001f; z += step)
            {
                // Starting one step in and stopping short of maxZ keeps these from repeating spots
                // already placed on the top and bottom rows.
                TryAddCandidate(new Vector3(minX, floorY, z), floorY, anchor, path);
                TryAddCandidate(new Vector3(maxX, floorY, z), floorY, anchor, path);
            }
        }

        void TryAddCandidate(Vector3 point, float floorY, Vector3 anchor, NavMeshPath path)
        {
            // Spots with no nearby nav mesh are dropped.
            if (!_navMesh.TrySnap(point, out Vector3 onMesh)) return;
            // Rejects snaps that land more than 0.3 m off the expected height, such as onto a
            // crate top.
            if (Mathf.Abs(onMesh.y - floorY) > 0.3f) return;
            // The shared path object is reused; only spots with a complete path to the anchor are
            // kept, so husks can always walk to the player spawn.
            if (!NavMesh.CalculatePath(onMesh, anchor, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete) return;
            // Drops spots within 0.5 m (0.25 squared) of one already kept, which also removes
            // duplicates where edges and extra spots meet.
            for (int i = 0; i < _candidates.Count; i++)
                if ((_candidates[i] - onMesh).sqrMagnitude < 0.25f) return;
            _candidates.Add(onMesh);
        }

        bool TryPickSpot(out Vector3 spot)
        {
            // Returns false only when there are no candidates at all; otherwise some spot is
            // always chosen.
            Vector3 playerPos = _player.position;
            Vector3 forward = _eye != null ? _eye.forward : _player.forward;
            forward.y = 0f;
            // Flattened view direction; looking straight up or down falls back to world forward.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            Vector3 eyePos = _eye != null ? _eye.position : playerPos + Vector3.up * 1.6f;

            float minPlayer = MinPlayerDistance;
            // Cosine of the cone half-angle; 35 degrees gives about 0.819, so spots whose flat
            // direction is within 35 degrees of the view have a higher dot.
            float coneCos = Mathf.Cos(_settings.frontConeHalfAngle * Mathf.Deg2Rad);

            // Two passes: front-cone and separation rules first, then both relaxed;
            // failing that, the spot farthest from the player.
            for (int pass = 0; pass < 2; pass++)
            {
                _pickScratch.Clear();
                _weightScratch.Clear();
                float totalWeight = 0f;
                for (int i = 0; i < _candidates.Count; i++)
                {
                    Vector3 c = _candidates[i];
                    float dx = c.x - playerPos.x, dz = c.z - playerPos.z;
                    float horizontal = Mathf.Sqrt(dx * dx + dz * dz);
                    // The minimum player distance holds in both passes.
                    if (horizontal < minPlayer) continue;
                    // Also keeps this distance from any other player position the targets service
                    // reports.
                    if (Targets != null && Targets.NearestPlayerDistance(c) < minPlayer) continue;
                    if (pass == 0)
                    {
                        // Cosine of the flat angle between the view and the spot; the 0.001 floor
                        // avoids division by zero.
                        float dot = (dx * forward.x + dz * forward.z) / Mathf.Max(0.001f, horizontal);
                        if (dot > coneCos && horizontal < _settings.frontConeDistance) continue;
                        // With no living husks the nearest distance is huge, so this check always
                        // passes.
                        if (NearestHuskDistance(c) < _settings.minSeparation) continue;
                    }

                    float weight = 1f;
                    // A world hit between the eye and a point 1.5 m above the spot means the spot
                    // is out of sight, and it gets the hidden weight.
                    if (Physics.Linecast(eyePos, c + Vector3.up * 1.5f,
                            BotMotionProbe.WorldMask, QueryTriggerInteraction.Ignore))
                        weight *= _settings.hiddenWeight;
                    _pickScratch.Add(i);
                    _weightScratch.Add(weight);
                    totalWeight += weight;
                }
                if (_pickScratch.Count == 0) continue;

                // Weighted pick: with weights 1, 3, 1 (total 5) and a roll of 2.5, the roll drops
                // to 1.5 then -1.5, so the second spot is taken.
                double roll = Random.NextDouble() * totalWeight;
                for (int i = 0; i < _pickScratch.Count; i++)
                {
                    roll -= _weightScratch[i];
                    if (roll <= 0)
                    {
                        spot = _candidates[_pickScratch[i]];
                        return true;
                    }
                }
                // Covers rounding leaving the roll just above zero after the last weight.
                spot = _candidates[_pickScratch[_pickScratch.Count - 1]];
                return true;
            }

            // Reached only when both passes found nothing, e.g. every spot is within the minimum
            // player distance; the farthest candidate is used regardless of the rules.
            float best = -1f; spot = Vector3.zero;
            for (int i = 0; i < _candidates.Count; i++)
            {
                float d2 = (_candidates[i] - playerPos).sqrMagnitude;
                if (d2 > best) { best = d2; spot = _candidates[i]; }
            }
            return best >= 0f;
        }

        float NearestHuskDistance(Vector3 position)
        {
            // Compares squared flat distances over living husks and takes the root once at the
            // end.
            float best = float.MaxValue;
            for (int i = 0; i < _active.Count; i++)
            {
                Husk husk = _active[i];
                if (husk == null || !husk.Bot.Target.IsAlive) continue;
                Vector3 p = husk.transform.position;
                float dx = p.x - position.x, dz = p.z - position.z;
                best = Mathf.Min(best, dx * dx + dz * dz);
            }
            return Mathf.Sqrt(best);
        }

        struct PendingDespawn { public Husk Husk; public float Time; }
    }
}
