/*
 * Runs a single challenge as a game mode. On Enter it picks the requested spec, resets the shared
 * ChallengeRun and its objectives, and forces the challenge weapon. It then either reconfigures
 * the bot spawner or starts a private WavesMode driven through a nested host. Tick moves the phase
 * from Waiting through an optional countdown to Running and copies health, target age and waves
 * cleared into the run, while the shot, hit and kill callbacks record into the run and forward to
 * each objective. Evaluate runs after each update, Finish scores stars and records progression,
 * and Exit puts the spawner back and releases the weapon lock.
 */
using System;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Modes.Waves;
using HeadPoper.Player;
using HeadPoper.Progression;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Modes.Challenges
{
    /// <summary>
    /// Plays one challenge: builds its bot rules, then scores every objective
    /// against a live <see cref="ChallengeRun"/>.
    /// </summary>
    public sealed class ChallengeMode : GameModeBase
    {
        /// <summary>
        /// Static metadata that ChallengeModule registers in ModeCatalog; Id, DisplayName and
        /// Description read from it.
        /// </summary>
        public static readonly ModeInfo Info = new ModeInfo(
            id: "challenge",
            displayName: "Challenges",
            description: "Ordered challenges with star ratings and unlocks.",
            order: 90);

        /// <summary>
        /// Delay between getting ready (cursor lock or a shot while Waiting) and Go in bot
        /// challenges; wave challenges skip the countdown.
        /// </summary>
        private const float CountdownSeconds = 3f;

        private readonly ModeManager _modes;
        private readonly GameContext _ctx;
        private readonly BotSpawner _spawner;
        private readonly WeaponInventory _inventory;
        private readonly PlayerHealth _health;
        /// <summary>
        /// The installed Waves mode, read only for its Husks, Bosses and Pickups; null when Waves
        /// mode is not installed.
        /// </summary>
        private readonly WavesMode _wavesTemplate;
        /// <summary>
        /// Private wave run fed by _waveSettings and this mode's spawner and health; stays null
        /// without a template, so wave challenges cannot start.
        /// </summary>
        private readonly WavesMode _waves;
        /// <summary>
        /// Handed to _waves in place of the real host, so a wave run's EndSession lands in
        /// OnWavesEnded.
        /// </summary>
        private readonly WaveHost _waveHost;

        private IModeHost _host;
        private ChallengeSpec _spec;
        /// <summary>
        /// Spawner values captured by the first ConfigureBots; Valid marks that a restore is owed,
        /// so a second Enter does not overwrite the original values with challenge ones.
        /// </summary>
        private SpawnerSnapshot _snapshot;
        private BotBehaviourProvider _provider;
        /// <summary>
        /// Host time at which the countdown ends and Go runs.
        /// </summary>
        private float _goAt;
        /// <summary>
        /// True between EnterWaves and LeaveWaves; wave challenges ignore Tick and shots until it
        /// is set.
        /// </summary>
        private bool _wavesActive;
        /// <summary>
        /// Set after each kill in a bot challenge and cleared on Enter; SpawnWeight only applies
        /// the flick rule once a reference exists.
        /// </summary>
        private bool _hasFlickReference;
        private Vector3 _flickReference;
        /// <summary>
        /// Shared run state: written by Tick and the event callbacks, read by objectives,
        /// MetricValue and Finish.
        /// </summary>
        private readonly ChallengeRun _run = new ChallengeRun();
        /// <summary>
        /// _waves was built with this instance, so EnterWaves rewrites its fields rather than
        /// replacing the object.
        /// </summary>
        private readonly WaveSettings _waveSettings = new WaveSettings();
        /// <summary>
        /// Draws the respawn delay after each kill.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Caches spawner, inventory and health from the context; the wave run is created only when
        /// a template exists.
        /// </summary>
        public ChallengeMode(ModeManager modes, GameContext ctx, WavesMode wavesTemplate)
        {
            _modes = modes;
            _ctx = ctx;
            _spawner = ctx.Spawner;
            _inventory = ctx.Player.Inventory;
            _health = ctx.Player.Health;
            _waveHost = new WaveHost(this);
            _wavesTemplate = wavesTemplate;
            if (wavesTemplate != null)
            {
                _waves = new WavesMode(_waveSettings, wavesTemplate.Husks, _spawner, _health);
            }
        }

        public override string Id { get { return Info.Id; } }
        public override string DisplayName { get { return Info.DisplayName; } }
        public override string Description { get { return Info.Description; } }
        public override bool IsScored { get { return true; } }

        /// <summary>
        /// Falls back to the base end beat when no outcome exists. Success shows the upper-cased
        /// title with the star count; failure shows the reason with -1 stars.
        /// </summary>
        public override EndBeatInfo DescribeEnd()
        {
            var outcome = Outcome;
            if (outcome == null)
            {
                return base.DescribeEnd();
            }
            return outcome.Succeeded
                ? new EndBeatInfo("CHALLENGE COMPLETE", outcome.Definition.title.ToUpperInvariant(), EndBeatKind.Success, outcome.Stars)
                : new EndBeatInfo("CHALLENGE FAILED", outcome.FailReason, EndBeatKind.Fail, -1);
        }

        // The results screen title reflects the outcome.
        public override string ResultsTitle
        {
            get
            {
                if (Outcome == null)
                {
                    return "CHALLENGE";
                }
                return Outcome.Succeeded ? "CHALLENGE COMPLETE" : "CHALLENGE FAILED";
            }
        }

        // The results screen shows the star count, not a point score.
        public override string ScoreLabel { get { return "STARS"; } }

        /// <summary>
        /// Null until Enter resolves a spec.
        /// </summary>
        public ChallengeDefinition Definition { get { return _spec != null ? _spec.Definition : null; } }
        public ChallengeSpec Spec { get { return _spec; } }
        public ChallengeRun Run { get { return _run; } }
        public ChallengePhase Phase { get; private set; }
        public ChallengeOutcome Outcome { get; private set; }

        /// <summary>The live wave run, for the wave HUD.</summary>
        public WavesMode Waves { get { return _wavesActive ? _waves : null; } }

        public PlayerHealth Health { get { return _health; } }

        /// <summary>
        /// Seconds left in the countdown, clamped at zero; for example _goAt 12.0 and Now 10.4
        /// gives 1.6. Outside Countdown it is 0.
        /// </summary>
        public float CountdownRemaining
        {
            get
            {
                return Phase == ChallengePhase.Countdown ? Mathf.Max(0f, _goAt - Now) : 0f;
            }
        }

        /// <summary>
        /// -1 means the challenge has no time limit. Before the run starts it shows the full limit;
        /// while running or after the end it shows what remains, e.g. a 60 s limit with 42.5 s
        /// elapsed gives 17.5.
        /// </summary>
        public override float TimerSeconds
        {
            get
            {
                var timeLimit = _spec != null ? _spec.TimeLimit : null;
                return timeLimit == null ? -1f
                    : (Phase == ChallengePhase.Running || Phase == ChallengePhase.Ended)
                    ? timeLimit.Remaining(_run)
                    : timeLimit.Seconds;
            }
        }

        public float LiveValue { get { return MetricValue(); } }

        /// <summary>
        /// -1 means no rating to show: no spec, not running, or a ratio metric with nothing to
        /// average yet (no kills for time to kill, no shots for accuracy).
        /// </summary>
        public int LiveStars
        {
            get
            {
                if (_spec == null || Phase != ChallengePhase.Running)
                {
                    return -1;
                }
                if (_spec.Metric == ScoreMetric.AverageTimeToKill && _run.Kills == 0)
                {
                    return -1;
                }
                if (_spec.Metric == ScoreMetric.AccuracyPercent && _run.Shots == 0)
                {
                    return -1;
                }
                return ChallengeStars.FromValue(_spec.Definition, MetricValue());
            }
        }

        /// <summary>
        /// Falls back to Time.time until a host has been set by Enter.
        /// </summary>
        private float Now { get { return _host != null ? _host.Now : Time.time; } }

        public override void Enter(IModeHost host)
        {
            _host = host;
            _spec = ResolveSpec();
            Outcome = null;
            Phase = ChallengePhase.Waiting;
            _hasFlickReference = false;
            // Without a spec the mode stays in Waiting; Tick and every callback return early
            // because _spec is null.
            if (_spec == null)
            {
                Debug.LogError("[HeadPoper] Challenge mode started without a known challenge.");
                return;
            }
            // Stops a wave run still active from an earlier Enter before the new run starts.
            LeaveWaves();
            _run.Reset(Now);
            // Objectives keep their own counters and flags, so each is cleared before every run.
            for (var i = 0; i < _spec.Objectives.Count; i++)
            {
                _spec.Objectives[i].Reset();
            }
            _inventory.ForcedWeaponId = _spec.Definition.weaponId;
            // Bot challenges configure the spawner; wave challenges need the private wave run.
            if (_spec.Waves == null)
            {
                ConfigureBots();
            }
            else if (_waves != null)
            {
                EnterWaves();
            }
            else
            {
                Debug.LogError("[HeadPoper] Challenge '" + _spec.Definition.id + "' needs Waves mode, which is not installed.");
            }
        }

        /// <summary>
        /// Undoes Enter: stops the wave run, restores captured spawner settings, releases the
        /// weapon lock and makes the player invulnerable again.
        /// </summary>
        public override void Exit(IModeHost host)
        {
            LeaveWaves();
            RestoreSpawner();
            _inventory.ForcedWeaponId = null;
            _health.Invulnerable = true;
            Phase = ChallengePhase.Waiting;
        }

        /// <summary>
        /// The request payload may be an id string or a ChallengeDefinition; any other payload
        /// yields no id.
        /// </summary>
        private ChallengeSpec ResolveSpec()
        {
            var request = _modes.Request != null ? _modes.Request.Payload : null;
            var id = request as string ?? (request as ChallengeDefinition)?.id;
            if (ChallengeSpecs.TryGet(id, out var spec))
            {
                return spec;
            }
            // Falls back to the first catalog entry; the warning is logged only when an id was
            // actually given. Returns null when the catalog is empty or its first entry has no
            // spec.
            if (!string.IsNullOrEmpty(id))
            {
                Debug.LogWarning("[HeadPoper] Unknown challenge '" + id + "'; playing the first one.");
            }
            return ChallengeCatalog.All.Count > 0 && ChallengeSpecs.TryGet(ChallengeCatalog.All[0].id, out var first)
                ? first : null;
        }

        // ---- Bots -------------------------------------------------------

        private void ConfigureBots()
        {
            // Without bot rules, five mixed Normal bots are used; SpawnWeight repeats the same
            // fallback.
            var rules = _spec.Bots ?? BotRules.Mixed(5, BotPreset.Normal);
            if (!_snapshot.Valid)
            {
                var s = _spawner.Settings;
                _snapshot = new SpawnerSnapshot
                {
                    Valid = true,
                    MaxAlive = s.maxAlive,
                    RespawnDelay = s.respawnDelay,
                    MaxPeekers = s.maxConcurrentPeekers,
                    Provider = _spawner.BehaviourProvider,
                    Weight = _spawner.SpawnPointWeight,
                };
            }
            var spawnerSettings = _spawner.Settings;
            // At least one bot alive even when rules.count is 0.
            spawnerSettings.maxAlive = Mathf.Max(1, rules.count);
            // The first respawn uses the minimum; each kill later redraws the delay within the
            // rule's range.
            spawnerSettings.respawnDelay = rules.respawnMin;
            // Peeker cap is raised to at least the bot count and never lowered.
            spawnerSettings.maxConcurrentPeekers = Mathf.Max(spawnerSettings.maxConcurrentPeekers, rules.count);

            _provider = new BotBehaviourProvider(rules.BuildBehaviour(), _spawner.Random);
            _spawner.BehaviourProvider = _provider.Create;
            // Routes every spawn-point choice through SpawnWeight so distance and flick rules
            // apply.
            _spawner.SpawnPointWeight = SpawnWeight;
            // Spawning stays off through Waiting and Countdown; Go turns it on and fills the
            // arena.
            _spawner.SpawningEnabled = false; // Go! hands over
        }

        /// <summary>
        /// No-op without a snapshot. It resets the snapshot afterwards, so the next ConfigureBots
        /// captures fresh values, and turns spawning back on.
        /// </summary>
        private void RestoreSpawner()
        {
            if (!_snapshot.Valid)
            {
                return;
            }
            var s = _spawner.Settings;
            s.maxAlive = _snapshot.MaxAlive;
            s.respawnDelay = _snapshot.RespawnDelay;
            s.maxConcurrentPeekers = _snapshot.MaxPeekers;
            _spawner.BehaviourProvider = _snapshot.Provider;
            _spawner.SpawnPointWeight = _snapshot.Weight;
            _spawner.SpawningEnabled = true;
            _snapshot = default(SpawnerSnapshot);
        }

        // ---- Waves ------------------------------------------------------

        private void EnterWaves()
        {
            // The challenge's own wave run is given the challenge's mix.
            var rules = _spec.Waves;
            // Copies the challenge's wave mix into the settings object the wave run reads.
            _waveSettings.baseCount = rules.baseCount;
            _waveSettings.countPerWave = rules.countPerWave;
            _waveSettings.maxAlive = rules.maxAlive;
            _waveSettings.regenPerWave = rules.regenPerWave;
            _waveSettings.runnersFromWave = rules.runnersFromWave;
            _waveSettings.brutesFromWave = rules.brutesFromWave;
            _waveSettings.bossEvery = rules.bossEvery;
            _waveSettings.bossEscortShare = rules.bossEscortShare;
            // Bosses and pickups come from the template only when the rules schedule bosses;
            // otherwise they are cleared.
            _waves.Bosses = rules.bossEvery > 0 && _wavesTemplate != null ? _wavesTemplate.Bosses : null;
            _waves.Pickups = rules.bossEvery > 0 && _wavesTemplate != null ? _wavesTemplate.Pickups : null;
            // The wave run talks to _waveHost, so its session calls stay inside this mode.
            _waves.Enter(_waveHost);
            _wavesActive = true;
        }

        private void LeaveWaves()
        {
            // Safe to call repeatedly; Enter and Exit both call it.
            if (!_wavesActive)
            {
                return;
            }
            _wavesActive = false;
            _waves.Exit(_waveHost);
        }

        // ---- Bot rules --------------------------------------------------

        private float SpawnWeight(SpawnPoint point)
        {
            var rules = _spec.Bots ?? BotRules.Mixed(5, BotPreset.Normal);
            // A non-positive weight from the behaviour provider excludes the point outright.
            var weight = _provider.SpawnWeight(point);
            if (weight <= 0f)
            {
                return 0f;
            }
            var playerPos = _ctx.Player.transform.position;
            // Distance is measured on the XZ plane from the arena's player spawn, not from where
            // the player stands now.
            if (rules.minSpawnDistance > 0f)
            {
                var playerSpawn = _ctx.Arena.PlayerSpawnPosition;
                if (FlatDistance(point.Position, playerSpawn) < rules.minSpawnDistance)
                {
                    return 0f;
                }
            }
            // Points whose horizontal direction from the player lies within flickMinAngle of the
            // last kill are scaled to 3%. For example, a weight of 2 becomes 0.06, so the next bot
            // usually appears in another direction.
            if (rules.flickMinAngle > 0f && _hasFlickReference)
            {
                var toPoint = point.Position - playerPos;
                var fromKill = _flickReference - playerPos;
                // Zeroing y compares heading only, ignoring height differences.
                toPoint.y = fromKill.y = 0f;
                if (Vector3.Angle(toPoint, fromKill) < rules.flickMinAngle)
                {
                    weight *= 0.03f;
                }
            }
            return weight;
        }

        // ---- Ticking and events ----------------------------------------

        public override void Tick(IModeHost host)
        {
            if (_spec == null)
            {
                return;
            }
            // A wave challenge does nothing until its wave run is active, for example when Waves
            // mode is missing.
            if (_spec.Waves != null && !_wavesActive)
            {
                return;
            }
            var now = host.Now;
            // Keeps the run's clock current so Elapsed and time-based objectives read this frame's
            // time.
            _run.Now = now;
            switch (Phase)
            {
                case ChallengePhase.Waiting:
                    if (_spec.Waves != null)
                    {
                        _waves.Tick(_waveHost);
                        // Wave challenges have no countdown: the run starts as soon as the wave
                        // run leaves Waiting.
                        if (_waves.Phase != WavePhase.Waiting)
                        {
                            BeginRunning(now);
                        }
                    }
                    else if (CursorLock.IsLocked)
                    {
                        StartCountdown(now);
                    }
                    break;
                case ChallengePhase.Countdown:
                    if (now >= _goAt)
                    {
                        Go(now);
                    }
                    break;
                // Refreshes the values that constraints read (health, target age, waves) before
                // Evaluate checks them.
                case ChallengePhase.Running:
                    if (_spec.Waves != null)
                    {
                        _waves.Tick(_waveHost);
                        _run.WavesCleared = _waves.WavesCleared;
                    }
                    _run.HealthFraction = _health.Fraction;
                    _run.OldestTargetAge = OldestTargetAge();
                    Evaluate();
                    break;
            }
        }

        private void StartCountdown(float now)
        {
            Phase = ChallengePhase.Countdown;
            _goAt = now + CountdownSeconds;
        }

        /// <summary>
        /// Only this path calls BeginSession itself; the wave path goes straight to BeginRunning.
        /// </summary>
        private void Go(float now)
        {
            _spawner.SpawningEnabled = true;
            _spawner.FillToCapacity();
            BeginRunning(now);
            _host.BeginSession();
        }

        private void BeginRunning(float now)
        {
            Phase = ChallengePhase.Running;
            // Starting the run here means Elapsed excludes the countdown.
            _run.Start(now);
        }

        /// <summary>
        /// Age of the longest-lived live bot in Time.time, matching SpawnTime. For example, bots
        /// spawned at 10 and 12 with Time.time 13 give 3. Null or dead bots are skipped, and none
        /// gives 0.
        /// </summary>
        private float OldestTargetAge()
        {
            var oldest = 0f;
            var now = Time.time;
            var bots = _spawner.ActiveBots;
            for (var i = 0; i < bots.Count; i++)
            {
                var bot = bots[i];
                if (bot != null && bot.Target.IsAlive)
                {
                    oldest = Mathf.Max(oldest, now - bot.Target.SpawnTime);
                }
            }
            return oldest;
        }

        public override void OnShotFired(IModeHost host, in ShotInfo shot)
        {
            if (_spec == null || (_spec.Waves != null && !_wavesActive))
            {
                return;
            }
            if (Phase == ChallengePhase.Waiting)
            {
                // Firing by accident (or on purpose) is how you get ready.
                if (_spec.Waves != null)
                {
                    // The wave run decides whether the shot starts it; Tick notices when its phase
                    // leaves Waiting.
                    _waves.OnShotFired(_waveHost, shot);
                }
                else
                {
                    StartCountdown(host.Now);
                }
                return;
            }
            // Shots during the countdown or after the end are not counted.
            if (Phase != ChallengePhase.Running)
            {
                return;
            }
            _run.Now = host.Now;
            var required = _spec.Definition.weaponId;
            // Only checked when both the challenge and the shot name a weapon; a shot without a
            // weapon id passes.
            if (!string.IsNullOrEmpty(required) && !string.IsNullOrEmpty(shot.WeaponId)
                && shot.WeaponId != required)
            {
                // A shot from another weapon ends the run.
                Finish("Wrong weapon (this challenge needs the " + WeaponName(required) + ")");
                return;
            }
            // A shot counts as on target when at least one pellet landed.
            _run.RecordShot(shot.PelletsOnTarget > 0);
            for (var i = 0; i < _spec.Objectives.Count; i++)
            {
                _spec.Objectives[i].OnShot(_run, shot);
            }
            Evaluate();
        }

        public override void OnTargetHit(IModeHost host, in HitInfo hit)
        {
            if (_spec == null || Phase != ChallengePhase.Running)
            {
                return;
            }
            _run.Now = host.Now;
            // Hits are recorded in the run first, so objectives and Evaluate see updated totals.
            _run.RecordHit(hit.IsHeadshot);
            for (var i = 0; i < _spec.Objectives.Count; i++)
            {
                _spec.Objectives[i].OnHit(_run, hit);
            }
            Evaluate();
        }

        public override void OnTargetKilled(IModeHost host, Target target, bool wasHeadshot)
        {
            if (_spec == null || Phase != ChallengePhase.Running)
            {
                return;
            }
            _run.Now = host.Now;
            var position = target.transform.position;
            // Distance is horizontal from the player; lifetime runs from SpawnTime in Time.time.
            var kill = new KillInfo(
                target,
                wasHeadshot,
                FlatDistance(_ctx.Player.transform.position, position),
                Time.time - target.SpawnTime);
            _run.RecordKill(kill);

            for (var i = 0; i < _spec.Objectives.Count; i++)
            {
                _spec.Objectives[i].OnKill(_run, kill);
            }
            // Only bot challenges use the flick reference and respawn range.
            if (_spec.Bots != null)
            {
                _hasFlickReference = true;
                _flickReference = position;
                // The next respawn delay is drawn from the rule's range.
                var bots = _spec.Bots;
                // For example, respawnMin 0.5, respawnMax 1.5 and a draw of 0.4 give 0.9 s.
                _spawner.Settings.respawnDelay = bots.respawnMin + (bots.respawnMax - bots.respawnMin) * (float)_rng.NextDouble();
            }
            Evaluate();
        }

        /// <summary>
        /// Reached through WaveHost.EndSession when the wave run ends; ignored unless running.
        /// </summary>
        private void OnWavesEnded()
        {
            if (Phase != ChallengePhase.Running)
            {
                return;
            }
            _run.WavesCleared = _waves.WavesCleared;
            // With DeathEndsRun the end is scored normally and can still fail on zero stars.
            // Otherwise it fails as "Overrun at wave N" with N at least 1.
            if (_spec.DeathEndsRun)
            {
                Finish(null);
            }
            else
            {
                Finish("Overrun at wave " + Mathf.Max(1, _waves.Wave));
            }
        }

        /// <summary>
        /// The first Failed objective in list order ends the run with its reason. Success needs at
        /// least one goal (non-constraint) and every goal Complete; constraints can only fail, so a
        /// spec with no goals never finishes here.
        /// </summary>
        private void Evaluate()
        {
            if (Phase != ChallengePhase.Running)
            {
                return;
            }
            var anyGoal = false;
            var allGoals = true;
            for (var i = 0; i < _spec.Objectives.Count; i++)
            {
                var objective = _spec.Objectives[i];
                var state = objective.Evaluate(_run);
                if (state == ObjectiveState.Failed)
                {
                    Finish(objective.FailReason);
                    return;
                }
                if (!objective.IsConstraint)
                {
                    anyGoal = true;
                    if (state != ObjectiveState.Complete)
                    {
                        allGoals = false;
                    }
                }
            }
            if (anyGoal && allGoals)
            {
                Finish(null);
            }
        }

        /// <summary>
        /// Picks the value the stars are rated on; HealthPercent scales the fraction, e.g. 0.75
        /// gives 75. Unknown metrics give 0.
        /// </summary>
        private float MetricValue()
        {
            if (_spec == null)
            {
                return 0f;
            }
            switch (_spec.Metric)
            {
                case ScoreMetric.CompletionTime: return _run.Elapsed;
                case ScoreMetric.Kills: return _run.Kills;
                case ScoreMetric.HeadshotKills: return _run.HeadshotKills;
                case ScoreMetric.BestStreak: return _run.BestStreak;
                case ScoreMetric.WavesCleared: return _run.WavesCleared;
                case ScoreMetric.AverageTimeToKill: return _run.AverageTimeToKill;
                case ScoreMetric.AccuracyPercent: return _run.AccuracyPercent;
                case ScoreMetric.HealthPercent: return _run.HealthFraction * 100f;
                default: return 0f;
            }
        }

        private void Finish(string failReason)
        {
            // The phase guard makes Finish run once per run, whichever event triggers it first.
            if (Phase != ChallengePhase.Running)
            {
                return;
            }
            Phase = ChallengePhase.Ended;
            _run.Now = _host.Now;
            _health.Invulnerable = true;
            var definition = _spec.Definition;
            var value = MetricValue();
            // A failed run earns no stars, whatever the metric.
            var stars = failReason == null ? ChallengeStars.FromValue(definition, value) : 0;
            // A run that ends without a fail reason but earns zero stars is reported as a failure
            // naming the one-star threshold.
            if (failReason == null && stars == 0)
            {
                failReason = "Not enough for a star (needs " + ChallengeStars.FormatThreshold(definition, 1) + ")";
            }
            var outcome = new ChallengeOutcome
            {
                Definition = definition,
                FailReason = failReason,
                Value = value,
                Stars = stars,
                Elapsed = _run.Elapsed,
                Kills = _run.Kills,
                HeadshotKills = _run.HeadshotKills,
                AccuracyPercent = _run.AccuracyPercent,
                AverageTimeToKill = _run.AverageTimeToKill,
            };
            // Progress is recorded before Outcome is published and EndSession runs, so the outcome
            // already holds unlocks, XP and best values.
            RecordProgress(outcome);
            Outcome = outcome;
            _host.EndSession();
        }

        private static void RecordProgress(ChallengeOutcome outcome)
        {
            var service = ProgressionService.Current;
            // Without a progression service nothing is saved, and the outcome keeps its default
            // progress fields.
            if (service == null)
            {
                return;
            }
            var definition = outcome.Definition;
            var previous = service.Profile.FindChallenge(definition.id);
            var previousStars = previous != null ? previous.stars : 0;
            // Earlier stars mean the challenge was beaten before, which changes how NewBest is
            // judged.
            var beaten = previousStars > 0;
            var previousValue = previous != null ? previous.bestValue : 0f;
            outcome.PreviousStars = previousStars;

            // Handlers collect unlock and level-up lines into the outcome only while the result
            // and XP are recorded; finally removes them even when recording throws.
            Action<UnlockKind, string> onUnlocked = (kind, id) => outcome.Unlocks.Add(DescribeUnlock(kind, id));
            Action<int> onLevelUp = level => outcome.Unlocks.Add("Level " + level);
            GameEvents.ItemUnlocked += onUnlocked;
            GameEvents.LevelUp += onLevelUp;
            try
            {
                var progress = service.RecordChallengeResult(
                    definition.id,
                    outcome.Stars,
                    outcome.Value,
                    definition.scoring == ChallengeScoring.HigherIsBetter);

                // XP only for stars not earned before.
                var xp = 0;
                // XP only for newly earned stars, up to three. For example, 1 star before, 3 now
                // and starXp {10, 20, 30} award 20 + 30 = 50; missing table entries add nothing.
                for (var star = previousStars; star < outcome.Stars && star < 3; star++)
                {
                    if (definition.starXp != null && star < definition.starXp.Length)
                    {
                        xp += definition.starXp[star];
                    }
                }
                outcome.StarXp = xp;
                if (xp > 0)
                {
                    service.AwardXp(xp, "challenge");
                }
                // HasBest and BestValue come from the stored progress, not this run.
                outcome.HasBest = progress.stars > 0;
                outcome.BestValue = progress.bestValue;
                // A new best needs stars now, and either a first clear or a value better than the
                // old best by the challenge's scoring direction.
                outcome.NewBest = outcome.Stars > 0 && (!beaten || ChallengeStars.IsBetter(definition, outcome.Value, previousValue));
            }
            finally
            {
                GameEvents.ItemUnlocked -= onUnlocked;
                GameEvents.LevelUp -= onLevelUp;
            }
            service.SaveIfDirty();
        }

        /// <summary>
        /// Weapon unlocks show the weapon name; any other kind is treated as an arena, falling back
        /// to the raw id when no arena matches.
        /// </summary>
        private static string DescribeUnlock(UnlockKind kind, string id)
        {
            if (kind == UnlockKind.Weapon)
            {
                return "Unlocked: " + WeaponName(id);
            }
            var services = AppServices.Current;
            ArenaDefinition arena;
            var name = services != null && services.Arenas.TryGet(id, out arena) ? arena.displayName : id;
            return "Unlocked arena: " + name;
        }

        /// <summary>
        /// Falls back to the id when the weapon is not registered.
        /// </summary>
        private static string WeaponName(string id)
        {
            WeaponDefinition weapon;
            return WeaponRegistry.TryGet(id, out weapon) ? weapon.displayName : id;
        }

        /// <summary>
        /// Distance on the XZ plane, e.g. (0, 5, 0) to (3, 0, 4) gives 5.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public override int ComputeScore(SessionStats stats)
        {
            return 0; // Finish records progress instead
        }

        /// <summary>
        /// Ignores the score and shows stars, e.g. "2 / 3 stars"; empty before any outcome.
        /// </summary>
        public override string FormatScore(int score)
        {
            if (Outcome == null)
            {
                return string.Empty;
            }
            return Outcome.Stars.ToString() + " / 3 stars";
        }

        /// <summary>The wave run's host view, which ends the challenge's run.</summary>
        private sealed class WaveHost : IModeHost
        {
            private readonly ChallengeMode _owner;

            public WaveHost(ChallengeMode owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Stats and time come from the real host, so wave timing matches the challenge clock.
            /// </summary>
            public SessionStats Stats { get { return _owner._host.Stats; } }
            public float Now { get { return _owner._host.Now; } }

            public void BeginSession()
            {
                _owner._host.BeginSession();
            }

            /// <summary>
            /// Never reaches the real host's EndSession; Finish calls it after scoring.
            /// </summary>
            public void EndSession()
            {
                _owner.OnWavesEnded();
            }
        }

        /// <summary>
        /// Spawner values that ConfigureBots overwrites; the default value has Valid false, meaning
        /// nothing to restore.
        /// </summary>
        private struct SpawnerSnapshot
        {
            public bool Valid;
            public int MaxAlive;
            public float RespawnDelay;
            public int MaxPeekers;
            public System.Func<Bot, SpawnPoint, IBotBehaviour> Provider;
            public System.Func<SpawnPoint, float> Weight;
        }
    }

    [GameModule(Order = 160)]
    public sealed class ChallengeModule : IGameModule, IPersistentModule
    {
        /// <summary>
        /// App-level stage: registers the mode's metadata and its challenge content.
        /// </summary>
        public void Install(AppServices app)
        {
            ModeCatalog.Register(ChallengeMode.Info);
            ChallengeContent.RegisterAll();
        }

        /// <summary>
        /// Per-context stage: needs the ModeManager and a player with inventory and health, while
        /// Waves mode is optional.
        /// </summary>
        public void Install(GameContext context)
        {
            var modes = ModeManager.Current;
            if (modes == null || context.Player == null || context.Player.Inventory == null || context.Player.Health == null)
            {
                Debug.LogError("[HeadPoper] Challenge mode needs the ModeManager and a player with inventory and health; not installed.");
                return;
            }
            WavesMode waves = null;
            // Found by id; a missing id or a mode of another type leaves waves null, and only wave
            // challenges are lost.
            var wavesIndex = modes.IndexOf(WavesMode.Info.Id);
            if (wavesIndex >= 0)
            {
                waves = modes.GetMode(wavesIndex) as WavesMode;
            }
            if (waves == null)
            {
                Debug.LogWarning("[HeadPoper] Waves mode missing: survival challenges are unavailable.");
            }
            modes.AddMode(new ChallengeMode(modes, context, waves));
        }
    }
}
