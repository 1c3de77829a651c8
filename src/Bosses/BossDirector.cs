/*
 * Runs boss fights inside the waves mode. BeginBossWave, DebugSpawn and RemoteStage choose navmesh
 * spots and call Stage, which creates each boss underground and invulnerable and queues a Staged
 * record. Update then drives TickStaging to raise it over IntroSeconds, and FinishStaging hands
 * control to its brain. When a boss's Target dies, OnBossDied records kill info, starts slow
 * motion and queues a Dying record that TickDying swells, explodes and finally destroys. The lists
 * _staged, _dying and _bosses are the shared state, and Configure must run before any wave call
 * because it supplies the factory, navmesh, spawner and player.
 */
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Modes.Waves;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Targets.Husks;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Owns the boss waves. The boss(es) are staged at a navmesh spot away from the player and burrow up through
    /// the ground with a fissure, a dust column and a roar. On a kill come a slow-motion beat, drops and a
    /// finale explosion. Summons go through the regular wave spawner.
    /// </summary>
    public sealed class BossDirector : MonoBehaviour, IBossWaves, IBossHost
    {
        /// <summary>
        /// Total staging length, counted from a boss's IntroStart until FinishStaging activates it;
        /// the underground rise happens inside it, between RiseStart and RiseEnd.
        /// </summary>
        public const float IntroSeconds = 3.6f;
        private const float RiseStart = 1.3f;
        private const float RiseEnd = 2.7f;
        /// <summary>
        /// Metres below its spot at which a boss is created; TickStaging eases this offset down to
        /// zero over the rise window.
        /// </summary>
        private const float RiseDepth = 3.8f;
        /// <summary>
        /// Measured in unscaled seconds; TickSlowMo follows it with a 0.3 s ease back to normal
        /// speed.
        /// </summary>
        public const float SlowMoSeconds = 0.55f;
        public const float SlowMoScale = 0.25f;

        /// <summary>
        /// Bosses still in their intro; entries are removed by TickStaging, DebugSpawn's skipIntro
        /// path, or Clear.
        /// </summary>
        private readonly List<Staged> _staged = new List<Staged>(2);
        /// <summary>
        /// Killed bosses awaiting their swell, explosion and removal; these bosses are still listed
        /// in _bosses until TickDying drops them.
        /// </summary>
        private readonly List<Dying> _dying = new List<Dying>(2);
        /// <summary>
        /// Every boss this director created; a boss leaves it only 4 real seconds after its death
        /// explosion, or on Clear.
        /// </summary>
        private readonly List<Boss> _bosses = new List<Boss>(2);
        /// <summary>
        /// Husks created by Summon; destroyed ones are pruned lazily by SummonsAlive.
        /// </summary>
        private readonly HashSet<Husk> _summons = new HashSet<Husk>();
        /// <summary>
        /// Holds entries to remove from _summons after iteration, since the set cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<Husk> _summonScratch = new List<Husk>(8);
        /// <summary>
        /// Reused by every HasPath query in PickSpot; created in Configure.
        /// </summary>
        private NavMeshPath _path;
        private BossFactory _factory;
        private BossWorld _world;
        private BossNavMesh _nav;
        private HuskSpawner _husks;
        private PlayerRig _player;
        private Transform _parent;
        private WavesMode _mode;
        /// <summary>
        /// One generator shared by spot scoring, intro particles and the seed handed to each
        /// BossBrain.
        /// </summary>
        private System.Random _rng = new System.Random();
        private int _bossWaveWave;
        /// <summary>
        /// Unscaled time at which the slow-motion hold ends; -1 means none has started.
        /// </summary>
        private float _slowUntilReal = -1f;
        private bool _slowActive;
        /// <summary>
        /// Kills and placed bosses for the current boss wave; together they decide whether a kill
        /// is the paired finale.
        /// </summary>
        private int _defeatedThisWave;
        private int _bossesThisWave;

        /// <summary>
        /// Unlike LivingBosses, this stays true while any boss is still staging or any killed boss
        /// still has a Dying record, so a kill keeps it true until TickDying removes that record.
        /// </summary>
        public bool BossesAlive
        {
            get
            {
                if (_staged.Count > 0 || _dying.Count > 0)
                {
                    return true;
                }

                for (int i = 0; i < _bosses.Count; i++)
                {
                    if (_bosses[i] != null && _bosses[i].IsAlive)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Counts only non-null entries of _bosses that report IsAlive, ignoring the _staged and
        /// _dying lists.
        /// </summary>
        public int LivingBosses
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _bosses.Count; i++)
                {
                    if (_bosses[i] != null && _bosses[i].IsAlive)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        public bool IntroActive => _staged.Count > 0;
        public IReadOnlyList<Boss> Bosses => _bosses;
        public BossWorld World => _world;
        public BossFactory Factory => _factory;

        public Boss IntroBoss { get; private set; }
        public float IntroProgress { get; private set; }
        public string Callout { get; private set; }
        /// <summary>
        /// Starts at -10 so that a time-since check against it begins long elapsed; KillAt uses the
        /// same default.
        /// </summary>
        public float CalloutAt { get; private set; } = -10f;
        public string ForcedBossId { get; set; }
        public bool ForcePair { get; set; }
        public BossKillInfo LastKill { get; private set; }
        public float KillAt { get; private set; } = -10f;
        /// <summary>
        /// Set by Configure; OnDestroy clears it only if it still points at this instance.
        /// </summary>
        public static BossDirector Current { get; private set; }

        public bool Networked { get; set; }
        public const float PlagueBurstDelay = 1.7f;
        public const float PlagueBurstRadius = 6.5f;
        /// <summary>
        /// Raised from Stage with the boss, its spot and its intro delay.
        /// </summary>
        public event System.Action<Boss, Vector3, float> BossStaged;
        /// <summary>
        /// Set only for the duration of the Stage call in RemoteStage, so only the brain created
        /// there is marked Puppet.
        /// </summary>
        private bool _puppetNext;

        /// <summary>
        /// Stages a boss at a spot given by the caller rather than one chosen by PickSpot. Agent
        /// settings are applied first: the radius is 85% of the navmesh agent radius, or 0.5 when
        /// the mesh is not baked. The yaw is applied after Stage, replacing the face-the-player
        /// rotation that Stage sets.
        /// </summary>
        public Boss RemoteStage(BossDefinition def, BossScaling scaling, Vector3 spot, float yaw, float delay)
        {
            _nav.EnsureBaked();
            _factory.AgentTypeId = _nav.AgentTypeId;
            _factory.AgentRadius = _nav.IsBaked ? _nav.AgentRadius * 0.85f : 0.5f;
            _puppetNext = true;
            Boss boss = Stage(def, scaling, spot, delay);
            _puppetNext = false;
            boss.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            return boss;
        }

        /// <summary>
        /// Wires in the collaborators every other method relies on, creates the reusable path, and
        /// publishes this instance as Current.
        /// </summary>
        public void Configure(BossFactory factory, BossWorld world, BossNavMesh nav, HuskSpawner husks, PlayerRig player, Transform parent)
        {
            _factory = factory;
            _world = world;
            _nav = nav;
            _husks = husks;
            _player = player;
            _parent = parent;
            _path = new NavMeshPath();
            Current = this;
            StartCoroutine(WarmAudio());
        }

        // Warming every boss sound at once would hitch; one step per frame instead.
        private System.Collections.IEnumerator WarmAudio()
        {
            // The first yield pushes warm-up to the frame after Configure; each later step of the
            // warm-up enumeration then gets a frame of its own.
            yield return null;
            foreach (int _ in ProceduralSfx.WarmupBossesStepwise())
            {
                yield return null;
            }
        }

        private void OnEnable()
        {
            GameEvents.PlayerDamaged += OnPlayerDamaged;
            BossEvents.PhaseChanged += OnPhaseChanged;
        }

        /// <summary>
        /// Unhooks the events and puts the time scale back, so slow motion cannot outlive a
        /// disabled director.
        /// </summary>
        private void OnDisable()
        {
            GameEvents.PlayerDamaged -= OnPlayerDamaged;
            BossEvents.PhaseChanged -= OnPhaseChanged;
            RestoreTime();
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }

        /// <summary>
        /// Clears any bosses and effects left from earlier play before the mode starts using this
        /// director.
        /// </summary>
        public void OnEnter(WavesMode mode)
        {
            _mode = mode;
            Clear();
        }

        public void OnExit()
        {
            Clear();
            _mode = null;
        }

        /// <summary>
        /// Boss wave: prepares the husk pool, then stages the roster's boss(es). Returns false when the boss wave
        /// has to fall through to an ordinary husk wave (no room for the pool, or no boss could be placed).
        /// </summary>
        public bool BeginBossWave(int wave)
        {
            // Without a prepared husk pool the wave returns false and falls back to an ordinary
            // wave, before any navmesh work is done.
            if (_husks == null || !_husks.Prepare())
            {
                return false;
            }

            _nav.EnsureBaked();
            _factory.AgentTypeId = _nav.AgentTypeId;
            _factory.AgentRadius = _nav.IsBaked ? _nav.AgentRadius * 0.85f : 0.5f;

            // Falls back to every 5 waves when there is no mode; the Max(1) keeps the division
            // safe. With every = 5, wave 5 gives roster index 0 and wave 10 gives 1; wave 3 gives
            // -1, which is clamped to 0.
            int every = _mode != null ? Mathf.Max(1, _mode.Settings.bossEvery) : 5;
            var roster = BossRoster.ForBossWave(Mathf.Max(0, wave / every - 1), ForcedBossId, ForcePair);

            _bossWaveWave = wave;
            _defeatedThisWave = 0;
            _bossesThisWave = 0;
            // Remembers where the first boss landed so that later bosses can be kept at least 9 m
            // from it.
            Vector3 firstSpot = Vector3.zero;
            for (int i = 0; i < roster.Count; i++)
            {
                if (PickSpot(i > 0, firstSpot, out Vector3 spot))
                {
                    if (i == 0)
                    {
                        firstSpot = spot;
                    }

                    // Staggers intros: the second boss starts its rise 1.2 s after the first.
                    Boss boss = Stage(roster[i].Definition, roster[i].Scaling, spot, delay: i * 1.2f);
                    boss.Wave = wave;
                    boss.Paired = roster.Count > 1;
                    _bossesThisWave++;
                }
            }

            // Counts only bosses that found a spot, so a roster whose bosses all failed placement
            // returns false.
            return _bossesThisWave > 0;
        }

        /// <summary>
        /// Debug spawn: same staging as the waves, outside a boss wave (keeps the husk wave running). skipIntro
        /// drops it in fighting at once.
        /// </summary>
        public Boss DebugSpawn(string id, Vector3? at = null, bool skipIntro = false)
        {
            // Always uses unit scaling and needs a prepared husk pool; an unknown id, a missing
            // spawner or a failed Prepare returns null.
            var def = BossRoster.Get(id);
            if (def == null || _husks == null || !_husks.Prepare())
            {
                return null;
            }

            _nav.EnsureBaked();
            _factory.AgentTypeId = _nav.AgentTypeId;
            _factory.AgentRadius = _nav.IsBaked ? _nav.AgentRadius * 0.85f : 0.5f;
            Vector3 spot;
            if (at.HasValue)
            {
                // An explicit point is snapped to the navmesh within 4 m, and is used as given if
                // no snap is found.
                spot = _nav.TrySnap(at.Value, 4f, out var snapped) ? snapped : at.Value;
            }
            else if (!PickSpot(false, Vector3.zero, out spot))
            {
                return null;
            }

            var boss = Stage(def, BossScaling.One, spot, 0f);
            if (skipIntro)
            {
                // Drops the new boss's Staged record and finishes it at once, which places it on
                // its spot, ends invulnerability and activates its brain.
                for (int i = _staged.Count - 1; i >= 0; i--)
                {
                    if (_staged[i].Boss == boss)
                    {
                        FinishStaging(_staged[i]);
                        _staged.RemoveAt(i);
                    }
                }

                // Cleared even if a different boss held the intro, so any intro progress display
                // stops for both.
                IntroBoss = null;
            }

            return boss;
        }

        // ---------- staging ----------

        private Boss Stage(BossDefinition def, BossScaling scaling, Vector3 spot, float delay)
        {
            // Faces the boss toward the player on the horizontal plane; a near-zero direction,
            // such as the player standing directly above the spot, falls back to the identity
            // rotation.
            Vector3 facing = _player != null ? _player.transform.position - spot : Vector3.forward;
            facing.y = 0f;
            Quaternion face = facing.sqrMagnitude > 0.001f ? Quaternion.LookRotation(facing, Vector3.up) : Quaternion.identity;

            // Created RiseDepth below the spot; TickStaging later brings it up to the spot itself.
            var boss = _factory.Create(def, scaling, spot + Vector3.down * RiseDepth, face, _parent);
            var brain = new BossBrain(boss, _factory, this, _rng.Next()) { Puppet = _puppetNext };
            boss.SetBrain(brain);
            boss.Bot.SetBehaviour(brain);
            // Stays invulnerable until FinishStaging, so it cannot be hurt while still
            // underground.
            boss.Invulnerable = true;
            // Hooked here and unhooked either in OnBossDied or in Clear.
            boss.Target.Died += OnBossDied;
            boss.PartBroken += OnPartBroken;
            _bosses.Add(boss);

            var staged = new Staged { Boss = boss, Spot = spot, IntroStart = Time.time + delay };
            _staged.Add(staged);
            // An undelayed boss starts its fissure and dust column now; a delayed one gets them
            // from TickStaging once its IntroStart has passed.
            if (delay <= 0f)
            {
                BeginIntroFx(staged);
            }

            BossStaged?.Invoke(boss, spot, delay);
            GameEvents.RaiseBossSpawned(def.Id, boss.Target);
            return boss;
        }

        /// <summary>
        /// Claims IntroBoss only if none is set or the current one has finished, so the sting plays
        /// once per intro rather than once per boss. The fissure decal lasts RiseEnd seconds,
        /// matching the end of the rise.
        /// </summary>
        private void BeginIntroFx(Staged s)
        {
            var def = s.Boss.Definition;
            if (IntroBoss == null || IntroProgress >= 1f)
            {
                IntroBoss = s.Boss;
                BossWorld.Play2D(ProceduralSfx.BossSfx(BossSfxCue.Sting, 0), 0.8f);
            }

            var glowGround = def.Glow;
            glowGround.a = 0.9f;
            s.Fissure = _world.Telegraphs.Circle(s.Spot, 3.2f, glowGround, RiseEnd);
            s.Column = _world.CreateLooping("SpawnColumn", s.Boss.transform.parent, new Color(0.12f, 0.1f, 0.1f, 0.55f), 2.2f, 40f, new Vector2(1.2f, 2f), new Vector2(0.8f, 1.8f), 0.4f, false);
            s.Column.transform.position = s.Spot;
            BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.Rumble, 0), s.Spot, 1f, 0.6f);
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not skip the next record.
        /// </summary>
        private void TickStaging()
        {
            float now = Time.time;
            for (int i = _staged.Count - 1; i >= 0; i--)
            {
                var s = _staged[i];
                if (s.Boss == null)
                {
                    _staged.RemoveAt(i);
                    continue;
                }

                float t = now - s.IntroStart;
                // Negative t means the boss's staggered delay has not yet run out; it waits
                // underground with no effects.
                if (t < 0f)
                {
                    continue;
                }

                // A null Fissure marks effects not yet started, so BeginIntroFx runs once, on the
                // first frame after IntroStart, provided that frame falls before RiseStart.
                if (s.Fissure == null && t < RiseStart)
                {
                    BeginIntroFx(s);
                }

                // Every other frame until the rise ends, embers puff at a random point up to 2.5 m
                // from the spot; rock chunks join them once rising has begun.
                if (t < RiseEnd && Time.frameCount % 2 == 0)
                {
                    float angle = (float)_rng.NextDouble() * Mathf.PI * 2f;
                    var p = s.Spot + new Vector3(Mathf.Cos(angle), 0.1f, Mathf.Sin(angle)) * ((float)_rng.NextDouble() * 2.5f);
                    _world.Burst(BossFxKind.Embers, p, Vector3.up, 2, s.Boss.Definition.Glow, 15f, 0.3f);
                    if (t > RiseStart)
                    {
                        _world.Burst(BossFxKind.Chunks, p, Vector3.up, 1, new Color(0.35f, 0.32f, 0.3f), 30f, 0.3f);
                    }
                }

                // u runs from 0 to 1 across the rise window, and eased is an ease-out curve. For
                // example, at t = 2.0, u = 0.5 and eased = 0.75, so the boss sits 3.8 × 0.25 =
                // 0.95 m below its spot.
                float u = Mathf.Clamp01((t - RiseStart) / (RiseEnd - RiseStart));
                float eased = 1f - (1f - u) * (1f - u);
                s.Boss.transform.position = s.Spot + Vector3.down * (RiseDepth * (1f - eased));
                // Fires once, at the moment the rise begins: a roar, a camera shake, a ring of
                // dust and a flash.
                if (!s.Risen && t >= RiseStart)
                {
                    s.Risen = true;
                    s.Boss.Audio?.Voice(BossSfxCue.Roar);
                    Shake(1.2f, s.Spot);
                    _world.GroundBurst(BossFxKind.Dust, s.Spot, 2.4f, 90, new Color(0.45f, 0.42f, 0.38f, 0.85f));
                    _world.Flash(s.Spot + Vector3.up, s.Boss.Definition.Glow, 5f, 14f, 0.8f);
                }

                if (t >= IntroSeconds)
                {
                    FinishStaging(s);
                    _staged.RemoveAt(i);
                }
            }

            // IntroProgress is the fraction of IntroSeconds the intro boss has used; 1.8 s in
            // gives 0.5. Once its record is gone, progress reads 1 and IntroBoss is released for
            // the next claim.
            if (IntroBoss != null)
            {
                Staged cur = null;
                for (int i = 0; i < _staged.Count; i++)
                {
                    if (_staged[i].Boss == IntroBoss)
                    {
                        cur = _staged[i];
                    }
                }

                IntroProgress = cur != null ? Mathf.Clamp01((now - cur.IntroStart) / IntroSeconds) : 1f;
                if (cur == null)
                {
                    IntroBoss = null;
                }
            }
        }

        /// <summary>
        /// Snaps the boss exactly to its spot and ends its fissure. The column's emission is
        /// switched off so that live particles can fade before the object is destroyed 2.5 s later.
        /// </summary>
        private void FinishStaging(Staged s)
        {
            var boss = s.Boss;
            boss.transform.position = s.Spot;
            if (s.Fissure != null)
            {
                s.Fissure.End(0.3f);
            }

            if (s.Column != null)
            {
                var em = s.Column.emission;
                em.enabled = false;
                Destroy(s.Column.gameObject, 2.5f);
            }

            boss.Invulnerable = false;
            // Resets ActiveSince and TookDamage here, so the kill time and the no-damage bonus
            // both count from activation rather than from staging.
            boss.ActiveSince = Time.time;
            boss.TookDamage = false;
            boss.Brain.Activate();
        }

        /// <summary>
        /// A spawn candidate snapped to the navmesh, at least 9m from the player and preferably about 18m out in
        /// the direction they face, not too near the first boss. Spots with no path to the player score lower.
        /// </summary>
        private bool PickSpot(bool second, Vector3 avoid, out Vector3 spot)
        {
            // Score = -|dist - 18| + 10 × (facing alignment) + random 0–2, minus 25 when the baked
            // navmesh finds no path to the player. A spot 18 m straight ahead scores about 10,
            // while one 18 m behind scores about -10. The 25-point no-path penalty outweighs the
            // whole 20-point facing range.
            spot = Vector3.zero;
            Vector3 player = _player != null ? _player.transform.position : Vector3.zero;
            Vector3 aim = _player != null && _player.AimPivot != null ? _player.AimPivot.forward : Vector3.forward;
            aim.y = 0f;
            aim = aim.sqrMagnitude > 0.001f ? aim.normalized : Vector3.forward;

            var candidates = _husks.SpawnCandidates;
            float bestScore = float.MinValue;
            bool found = false;
            // The player's position is snapped within 6 m so that the path query starts on the
            // mesh.
            _nav.TrySnap(player, 6f, out var playerSnap);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!_nav.TrySnap(candidates[i], 2f, out var c))
                {
                    continue;
                }

                var off = c - player;
                off.y = 0f;
                float dist = off.magnitude;
                // Horizontal distance is used, so height differences do not push a spot past the 9
                // m minimum.
                if (dist < 9f)
                {
                    continue;
                }

                // The squared distance is compared against 9² to keep a second boss at least 9 m
                // from the first.
                if (second && (c - avoid).sqrMagnitude < 9f * 9f)
                {
                    continue;
                }

                float score = -Mathf.Abs(dist - 18f)
                              + 10f * Vector3.Dot(off / Mathf.Max(0.01f, dist), aim)
                              + (float)_rng.NextDouble() * 2f;
                if (_nav.IsBaked && !_nav.HasPath(c, playerSnap, _path))
                {
                    score -= 25f;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    spot = c;
                    found = true;
                }
            }

            // If no candidate qualified, a raw candidate is taken at random, without snapping or
            // any distance checks; only an empty candidate list makes this return false.
            if (!found && candidates.Count > 0)
            {
                spot = candidates[_rng.Next(candidates.Count)];
                found = true;
            }

            return found;
        }

        // ---------- boss powers ----------

        public void Summon(Boss boss, int count)
        {
            // Does nothing outside the waves mode. Each summon is a runner spawned through the
            // mode, and spawns that return null are simply not tracked.
            if (_mode == null)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                var husk = _mode.SpawnSummon(_mode.Settings.runner);
                if (husk != null)
                {
                    _summons.Add(husk);
                }
            }
        }

        /// <summary>
        /// Heavy-boss impacts: a camera shake that falls off with distance from the player.
        /// </summary>
        public void Shake(float amount, Vector3 position)
        {
            if (_player == null || _player.Kick == null)
            {
                return;
            }

            // Strength falls off with distance as amount × clamp01(1.2 - d/30): full within 6 m
            // and zero at 36 m. At 18 m, for example, a 1.2 shake becomes 0.72.
            float d = Vector3.Distance(_player.transform.position, position);
            float a = amount * Mathf.Clamp01(1.2f - d / 30f);
            if (a <= 0.01f)
            {
                return;
            }

            // The random kick leans upward, with a vertical range of -0.4 to 1 against a symmetric
            // horizontal range.
            _player.Kick.AddKick(new Vector2(UnityEngine.Random.Range(-1f, 1f) * 1.1f, UnityEngine.Random.Range(-0.4f, 1f) * 1.6f) * a);
        }

        public bool IsSummon(Husk husk) => husk != null && _summons.Contains(husk);

        /// <summary>
        /// Counts tracked summons that are still alive, and as a side effect drops entries whose
        /// husk has been destroyed, since those compare equal to null.
        /// </summary>
        public int SummonsAlive
        {
            get
            {
                int n = 0;
                _summonScratch.Clear();
                foreach (var h in _summons)
                {
                    if (h == null)
                    {
                        _summonScratch.Add(h);
                    }
                    else if (h.Bot != null && h.Bot.Target.IsAlive)
                    {
                        n++;
                    }
                }

                for (int i = 0; i < _summonScratch.Count; i++)
                {
                    _summons.Remove(_summonScratch[i]);
                }

                return n;
            }
        }

        public void Staggered(Boss boss, string label)
        {
            SetCallout(label + "  ·  HEAD EXPOSED");
        }

        private void SetCallout(string text)
        {
            Callout = text;
            CalloutAt = Time.time;
        }

        // ---------- events ----------

        private void OnPlayerDamaged(float amount, Vector3 from)
        {
            // Marks every active, living boss as having seen the player take damage, whatever the
            // source of the damage; this is what removes the no-damage bonus in OnBossDied.
            for (int i = 0; i < _bosses.Count; i++)
            {
                var b = _bosses[i];
                if (b != null && b.IsAlive && b.ActiveSince >= 0f)
                {
                    b.TookDamage = true;
                }
            }
        }

        /// <summary>
        /// Ignores bosses this director does not own and bosses that are already dead.
        /// </summary>
        private void OnPhaseChanged(Boss boss, int phase)
        {
            if (!_bosses.Contains(boss) || !boss.IsAlive)
            {
                return;
            }

            boss.Audio?.Voice(BossSfxCue.Roar);
            SetCallout(boss.Definition.ShortName.ToUpperInvariant() + "  ·  " + boss.PhaseName.ToUpperInvariant());
            _world.Burst(BossFxKind.Embers, boss.transform.position + Vector3.up * 2f, Vector3.up, 50, boss.Definition.Glow, 80f, 1f);
            _world.Flash(boss.transform.position + Vector3.up * 2f, boss.Definition.Glow, 4f, 10f, 0.6f);
            Shake(0.6f, boss.transform.position);
            // Drops ammo 2.5 m to the boss's right, and only when the mode has pickups.
            _mode?.Pickups?.SpawnAmmoDrop(boss.transform.position + boss.transform.right * 2.5f);
        }

        private void OnPartBroken(BossPart part)
        {
            var pos = part.transform.position;
            if (part.Kind == BossPartKind.WeakSpot)
            {
                BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.PustulePop, 0), pos);
                // Tints the burst with the owning boss's glow colour, or green if the part has no
                // Boss above it.
                var b = part.GetComponentInParent<Boss>();
                var color = b != null ? b.Definition.Glow : Color.green;
                color.a = 0.8f;
                _world.Burst(BossFxKind.Poison, pos, Vector3.up, 40, color, 90f, 0.3f);
                _world.Burst(BossFxKind.Chunks, pos, Vector3.up, 16, color, 90f, 0.2f);
                // Only the renderer is hidden; the weak spot itself stays in place on the boss.
                var rend = part.GetComponent<Renderer>();
                if (rend != null)
                {
                    rend.enabled = false;
                }

                SetCallout("WEAK SPOT BURST");
            }
            else if (part.Kind == BossPartKind.Armor)
            {
                BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.PlateBreak, 0), pos);
                _world.Burst(BossFxKind.Sparks, pos, Vector3.up, 40, new Color(1f, 0.85f, 0.5f), 80f, 0.4f);
                FlingOff(part.gameObject);
                SetCallout("ARMOUR BROKEN  ·  CORES EXPOSED");
            }
        }

        /// <summary>
        /// The plate comes loose and tumbles off (its own collider and hitbox are switched off and a debris-layer
        /// child collider takes over, so the plate stops catching shots), then shrinks away.
        /// </summary>
        private void FlingOff(GameObject plate)
        {
            // Reparenting to HazardRoot while keeping the world pose detaches the plate from the
            // boss, and also means Clear's HazardRoot sweep will remove it.
            plate.transform.SetParent(_world.HazardRoot, true);
            Layers.SetLayerRecursively(plate, Layers.Debris);
            // A plate with no BoxCollider gives its debris collider a default size of 0.6 m.
            var col = plate.GetComponent<BoxCollider>();
            var size = col != null ? col.size : Vector3.one * 0.6f;
            if (col != null)
            {
                col.enabled = false;
            }

            if (plate.TryGetComponent<Hitbox>(out var box))
            {
                box.enabled = false;
            }

            var debris = new GameObject("PlateDebris") { layer = Layers.Debris };
            debris.transform.SetParent(plate.transform, false);
            debris.AddComponent<BoxCollider>().size = size * 0.9f;
            var rb = plate.AddComponent<Rigidbody>();
            rb.mass = 8f;
            var outward = plate.transform.position - plate.transform.root.position;
            outward.y = 0f;
            rb.AddForce((Random.onUnitSphere * 0.3f + Vector3.up * 0.8f + outward.normalized * 0.6f) * 7f, ForceMode.Impulse);
            rb.AddTorque(Random.onUnitSphere * 6f, ForceMode.Impulse);
            plate.AddComponent<Shrinker>().Begin(4f, 0.6f);
        }

        /// <summary>
        /// Death handler for boss Targets; any other Target is ignored.
        /// </summary>
        private void OnBossDied(Target target)
        {
            var boss = target.GetComponent<Boss>();
            if (boss == null)
            {
                return;
            }

            // Unhooked first, so that a repeated Died event cannot count this kill twice.
            target.Died -= OnBossDied;
            _defeatedThisWave++;

            float seconds = boss.ActiveSince >= 0f ? Time.time - boss.ActiveSince : 0f;
            // A finale needs a paired boss wave with more than one placed boss, and only the kill
            // that brings the defeated count up to the placed count qualifies.
            bool finale = boss.Paired && _bossesThisWave > 1 && _defeatedThisWave >= _bossesThisWave;
            // Points = 500 × (1 + Cycle), plus 250 if the player took no damage. For example,
            // cycle 1 with no damage taken gives 1000 + 250 = 1250.
            int points = 500 * (1 + boss.Scaling.Cycle) + (boss.TookDamage ? 0 : 250);
            var info = new BossKillInfo(boss.Definition.Id, boss.Definition.Name, target, seconds, !boss.TookDamage,
                boss.Hits > 0 && boss.PrecisionHits == boss.Hits, boss.Hits, boss.PrecisionHits,
                boss.Wave, boss.Scaling.Cycle, finale, points);
            LastKill = info;
            KillAt = Time.time;
            StartSlowMo();
            Shake(1.4f, boss.transform.position);
            BossWorld.Play2D(ProceduralSfx.BossSfx(BossSfxCue.Victory, 0), 0.7f);

            // Both clocks are stored because a plague burst times its fuse in scaled time, which
            // slow motion stretches, while other deaths use 0.45 s of real time.
            var dying = new Dying { Boss = boss, RealStart = Time.unscaledTime, ScaledStart = Time.time };
            if (boss.Definition.Death == BossDeathKind.PlagueBurst)
            {
                // Shows the blast radius for exactly the fuse length, so the warning circle ends
                // as the burst happens.
                dying.Warning = _world.Telegraphs.Circle(boss.transform.position, PlagueBurstRadius, new Color(1f, 0.2f, 0.1f, 0.95f), PlagueBurstDelay);
                SetCallout("IT'S GOING TO BURST  ·  GET AWAY!");
            }
            _dying.Add(dying);

            // A gift on the way out: a weapon crate and ammo spill onto the floor where it fell.
            var pickups = _mode != null ? _mode.Pickups : null;
            if (pickups != null)
            {
                var at = boss.transform.position;
                var right = boss.transform.right;
                pickups.SpawnWeaponDrop(at + right * 1.8f);
                pickups.SpawnAmmoDrop(at - right * 1.8f);
            }

            // Heals the player only when not Networked.
            if (!Networked && _player != null && _player.Health != null)
            {
                _player.Health.Heal(35f);
            }

            GameEvents.RaiseBossDefeated(info);
        }

        // ---------- the finale ----------

        private void TickDying()
        {
            float real = Time.unscaledTime;
            for (int i = _dying.Count - 1; i >= 0; i--)
            {
                var d = _dying[i];
                if (d.Boss == null)
                {
                    _dying.RemoveAt(i);
                    continue;
                }

                var boss = d.Boss;
                bool plague = boss.Definition.Death == BossDeathKind.PlagueBurst;
                if (!d.Burst)
                {
                    float u = plague ? Mathf.Clamp01((Time.time - d.ScaledStart) / PlagueBurstDelay) : Mathf.Clamp01((real - d.RealStart) / 0.45f);
                    var rig = boss.Rig.Rig;
                    rig.localScale = Vector3.one * (1f + (plague ? 0.28f : 0.08f) * u * u) + UnityEngine.Random.insideUnitSphere * 0.02f * u;
                    rig.localRotation = boss.Rig.RigRest
                                        * Quaternion.Euler(UnityEngine.Random.Range(-3f, 3f) * u,
                                            UnityEngine.Random.Range(-4f, 4f) * u,
                                            UnityEngine.Random.Range(-3f, 3f) * u);

                    // Sparks are throttled to one burst every 0.05 real seconds, whatever the
                    // frame rate or time scale.
                    if (real >= d.NextFx)
                    {
                        d.NextFx = real + 0.05f;
                        var p = boss.transform.position + Vector3.up * UnityEngine.Random.Range(0.6f, 3f) + UnityEngine.Random.insideUnitSphere * 0.8f;
                        _world.Burst(BossFxKind.Sparks, p, UnityEngine.Random.onUnitSphere, 4, boss.Definition.Glow, 60f, 0.2f);
                        if (plague)
                        {
                            var poison = boss.Definition.Glow;
                            poison.a = 0.6f;
                            _world.Burst(BossFxKind.Poison, p, Vector3.up, 3, poison, 60f, 0.3f);
                        }
                    }

                    // Reaching the end of the fuse triggers Explode, which sets Burst, so the
                    // swell stops on the next tick.
                    if (u >= 1f)
                    {
                        Explode(d);
                    }
                }
                else if (real - d.RealStart > 4f)
                {
                    if (d.Boss != null)
                    {
                        Destroy(d.Boss.gameObject);
                    }

                    _bosses.Remove(boss);
                    _dying.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Ends the plague warning almost at once and hides the body. A renderer is kept only if it
        /// sits under the head and the head is detached; everything else is hidden.
        /// </summary>
        private void Explode(Dying d)
        {
            d.Burst = true;
            var boss = d.Boss;
            var center = boss.transform.position + Vector3.up * 1.6f;
            if (d.Warning != null)
            {
                d.Warning.End(0.05f);
            }

            // The body goes (a detached head stays); fire, flash, smoke, shrapnel, embers and gibs.
            for (int i = 0; i < boss.Rig.Visuals.Count; i++)
            {
                var r = boss.Rig.Visuals[i];
                if (r != null && (boss.Bot.Head == null || !r.transform.IsChildOf(boss.Bot.Head) || !boss.Bot.HeadDetached))
                {
                    r.enabled = false;
                }
            }

            var c = boss.Definition.Glow;
            _world.Burst(BossFxKind.Fire, center, Vector3.up, 70, Color.Lerp(c, new Color(1f, 0.6f, 0.2f), 0.5f), 90f, 1.2f);
            _world.Burst(BossFxKind.Flash, center, Vector3.up, 3, Color.white, 0f, 0.1f);
            _world.Burst(BossFxKind.Smoke, center, Vector3.up, 40, new Color(0.15f, 0.13f, 0.12f, 0.7f), 90f, 1.4f);
            _world.Burst(BossFxKind.Chunks, center, Vector3.up, 70, new Color(0.35f, 0.3f, 0.26f), 90f, 1f);
            _world.Burst(BossFxKind.Embers, center, Vector3.up, 80, c, 90f, 1.2f);
            _world.Flash(center, Color.Lerp(c, Color.white, 0.4f), 8f, 18f, 0.9f);
            Gibs(boss, center);
            BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.Explosion, 0), center, 1f, 0.5f);
            Shake(1.6f, center);
            if (boss.Definition.Death == BossDeathKind.PlagueBurst)
            {
                // For a plague death, the blast damage scales with the boss's damage scaling (40
                // base) within PlagueBurstRadius, and it leaves a lingering hazard zone and a
                // poison scorch on the ground.
                BossWorld.Blast(boss.transform.position, PlagueBurstRadius, 40f * boss.Scaling.Damage, 9f, 2.5f, 2.5f);
                HazardZone.Spawn(_world, boss.transform.position, 5.525f, 4.5f, 16f, 3f, c, true, 77);
                var scorch = c;
                scorch.a = 0.8f;
                _world.GroundBurst(BossFxKind.Poison, boss.transform.position, 3.9f, 120, scorch);
            }
        }

        /// <summary>A handful of tumbling cube shards in the boss's palette, gone in a few seconds.</summary>
        private void Gibs(Boss b, Vector3 center)
        {
            // Takes the materials of the first MeshRenderer that has more than one; with none
            // found, no gibs are made.
            Material[] materials = null;
            for (int i = 0; i < b.Rig.Visuals.Count && materials == null; i++)
            {
                if (b.Rig.Visuals[i] is MeshRenderer mr && mr.sharedMaterials.Length > 1)
                {
                    materials = mr.sharedMaterials;
                }
            }

            if (materials == null)
            {
                return;
            }

            // Spawns 16 cubes that cycle through those materials by index and are flung outward
            // from the centre (5–11) and upward (3–7).
            for (int i = 0; i < 16; i++)
            {
                var gib = GameObject.CreatePrimitive(PrimitiveType.Cube);
                gib.name = "BossGib";
                gib.layer = Layers.Debris;
                gib.transform.SetParent(_world.HazardRoot, false);
                gib.transform.position = center + Random.insideUnitSphere * 1.1f;
                gib.transform.rotation = Random.rotation;
                gib.transform.localScale = Vector3.one * Random.Range(0.18f, 0.5f);
                gib.GetComponent<Renderer>().sharedMaterial = materials[i % materials.Length];
                var rb = gib.AddComponent<Rigidbody>();
                rb.mass = 2f;
                rb.AddForce((gib.transform.position - center).normalized * Random.Range(5f, 11f) + Vector3.up * Random.Range(3f, 7f), ForceMode.Impulse);
                rb.AddTorque(Random.onUnitSphere * 10f, ForceMode.Impulse);
                gib.AddComponent<Shrinker>().Begin(Random.Range(2.5f, 3.5f), 0.5f);
            }
        }

        /// <summary>
        /// The end time is set even when Networked, but the time scale is left alone there and
        /// _slowActive stays false. While paused the scale is not applied now, and TickSlowMo
        /// applies it once play resumes.
        /// </summary>
        private void StartSlowMo()
        {
            _slowUntilReal = Time.unscaledTime + SlowMoSeconds;
            if (Networked)
            {
                return;
            }

            _slowActive = true;
            if (!Paused)
            {
                Time.timeScale = SlowMoScale;
            }
        }

        private static bool Paused => ModeManager.Current != null && ModeManager.Current.IsPaused;

        /// <summary>
        /// Uses unscaled time because it is changing the time scale itself. It holds 0.25 until
        /// _slowUntilReal, then eases back over 0.3 s with a u² curve; 0.15 s in, u = 0.5 and the
        /// scale is 0.25 + 0.75 × 0.25 = 0.4375.
        /// </summary>
        private void TickSlowMo()
        {
            if (!_slowActive || Paused)
            {
                return;
            }

            float t = Time.unscaledTime;
            if (t < _slowUntilReal)
            {
                Time.timeScale = SlowMoScale;
                return;
            }

            float u = Mathf.Clamp01((t - _slowUntilReal) / 0.3f);
            Time.timeScale = Mathf.Lerp(SlowMoScale, 1f, u * u);
            if (u >= 1f)
            {
                RestoreTime();
            }
        }

        /// <summary>
        /// Does nothing unless this director's slow motion is active, so it never overrides a time
        /// scale it did not set; while paused, it clears the flag but leaves the scale as it is.
        /// </summary>
        private void RestoreTime()
        {
            if (!_slowActive)
            {
                return;
            }

            _slowActive = false;
            if (!Paused)
            {
                Time.timeScale = 1f;
            }
        }

        /// <summary>
        /// Staging runs before the dying pass and the slow-motion pass each frame.
        /// </summary>
        private void Update()
        {
            TickStaging();
            TickDying();
            TickSlowMo();
        }

        /// <summary>
        /// Destroys every boss, including dying ones, since they are still in _bosses. It removes
        /// intro effects and empties HazardRoot and the telegraph children, which takes loose
        /// plates, gibs and hazard zones with them, and then restores the time scale.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _bosses.Count; i++)
            {
                if (_bosses[i] != null)
                {
                    // Unhooks the death handler so these bosses no longer report to this director.
                    _bosses[i].Target.Died -= OnBossDied;
                    Destroy(_bosses[i].gameObject);
                }
            }

            _bosses.Clear();
            for (int i = 0; i < _staged.Count; i++)
            {
                if (_staged[i].Column != null)
                {
                    Destroy(_staged[i].Column.gameObject);
                }

                if (_staged[i].Fissure != null)
                {
                    Destroy(_staged[i].Fissure.gameObject);
                }
            }

            _staged.Clear();
            _dying.Clear();
            _summons.Clear();
            IntroBoss = null;
            Callout = null;
            KillAt = -10f;
            if (_world != null)
            {
                for (int i = _world.HazardRoot.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(_world.HazardRoot.GetChild(i).gameObject);
                }

                for (int i = _world.Telegraphs.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(_world.Telegraphs.transform.GetChild(i).gameObject);
                }
            }

            RestoreTime();
        }

        /// <summary>
        /// Per-boss intro state: IntroStart is in scaled time, and Risen guards the one-time rise
        /// effects.
        /// </summary>
        private sealed class Staged
        {
            public Boss Boss;
            public Vector3 Spot;
            public float IntroStart;
            public bool Risen;
            public bool Activated;
            public TelegraphDecal Fissure;
            public ParticleSystem Column;
        }

        /// <summary>
        /// Per-boss death state: NextFx is in real time, and Burst is set by Explode to switch
        /// TickDying from swelling to waiting for removal.
        /// </summary>
        private sealed class Dying
        {
            public Boss Boss;
            public float RealStart;
            public float ScaledStart;
            public bool Burst;
            public TelegraphDecal Warning;
            public float NextFx;
        }
    }
}
