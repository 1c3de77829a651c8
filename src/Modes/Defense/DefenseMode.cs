/*
 * Drives one defense run from a single object: Enter subscribes to static game events, rebuilds
 * perk-adjusted settings and resets the world, and Tick then advances a phase machine that builds
 * rosters, releases husks and bosses down the layout's lanes, and checks for a cleared wave.
 * Spawned husks get a DefenseHusk component and a LaneBehaviour that holds a reference back to
 * this mode, while Died events and the helmet-pop event feed scrap into Earn. Towers live in an
 * array indexed by pad, and their Spent total prices upgrades, repairs and sales. Exit must undo
 * Enter's subscriptions, and run totals are written to the progression profile through
 * RecordCareer.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Bosses;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Player;
using HeadPoper.Progression;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Targets.Husks;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    // TOWER DEFENSE. Husks spawn at lane gates and walk a fixed path to the base danger zone. The player builds
    // towers on pads between waves, fights on the ground during waves, and shoots helmets off husks — elite
    // helmets deflect player bullets so towers (or explosives) have to do it. Score is waves cleared; the
    // progression is banked cores, perfect streaks, and perks.
    //
    // Phases: Waiting (idle, ammo free) -> Build (countdown or READY) -> Combat (husks release on a cadence) ->
    // cleared: bonuses banked -> Build again. The base falling, or the player dying, ends the run.
    public sealed class DefenseMode : GameModeBase, IResultLineProvider
    {
        public static readonly ModeInfo Info = new ModeInfo(
            "defense", "Defense",
            "Husks march down the lanes. Build towers, shoot their helmets off, hold the base.", 6, false);

        /// <summary>
        /// Identity strings are forwarded from the static Info record so the mode list and the
        /// instance always agree.
        /// </summary>
        public override string Id => Info.Id;
        public override string DisplayName => Info.DisplayName;
        public override string Description => Info.Description;
        public override bool IsScored => true;
        /// <summary>
        /// Set by GameOver; it keeps "BASE DESTROYED" until a run ends another way.
        /// </summary>
        public override string ResultsTitle => _endTitle;
        public override string ScoreLabel => "WAVES CLEARED";
        // The results screen shows this next to the score — the run length.
        public string ResultLine => "WAVE " + Mathf.Max(1, Wave);
        /// <summary>
        /// Every ending is reported as a fail; _endSub stays null until GameOver fills it.
        /// </summary>
        public override EndBeatInfo DescribeEnd() => new EndBeatInfo(_endTitle, _endSub, EndBeatKind.Fail, -1);

        private readonly GameContext _ctx;
        private readonly HuskSpawner _spawner;
        private readonly PlayerHealth _health;
        private IModeHost _host;
        private bool _subscribed;
        /// <summary>
        /// Time.time deadline of the current build countdown.
        /// </summary>
        private float _phaseEndsAt;
        /// <summary>
        /// Earliest Time.time at which the next husk may leave a gate.
        /// </summary>
        private float _nextRelease;
        /// <summary>
        /// Index into _roster of the next husk to release; it only advances when a spawn succeeds.
        /// </summary>
        private int _released;
        /// <summary>
        /// Grows on every release attempt and is taken modulo the open lane count to pick a lane.
        /// </summary>
        private int _laneCursor;
        /// <summary>
        /// Zero on the first kill of a chain, then one more for each kill inside the combo window.
        /// </summary>
        private int _combo;
        private int _perfectStreak;
        /// <summary>
        /// Set by any base damage, including a boss reaching the base, and it stops the wave from
        /// counting as perfect.
        /// </summary>
        private bool _leakedThisWave;
        /// <summary>
        /// True from StartWave on a boss wave until Release tries to spawn the boss.
        /// </summary>
        private bool _bossPending;
        private Transform _root;
        private Transform _towerRoot;
        private DefenseBaseView _baseView;
        private LaneMarkers _markers;
        private LaneFlow _flow;
        private string _endTitle = "BASE DESTROYED";
        private string _endSub;
        private float _nextTowerWarn;
        private readonly ChaseSettings _chase = new ChaseSettings();
        /// <summary>
        /// The fixed seed only holds until Enter reseeds from the tick count.
        /// </summary>
        private System.Random _rng = new System.Random(1);
        /// <summary>
        /// Starts ten seconds in the past so the first kill of a session does not chain with a
        /// phantom earlier one.
        /// </summary>
        private float _lastKillAt = -10f;
        private float _lastBaseHitNotice = -10f;
        private readonly List<DefenseKind> _roster = new List<DefenseKind>(96);
        /// <summary>
        /// Killed husks paired with the Time.time at which their GameObject gets destroyed.
        /// </summary>
        private readonly List<(DefenseHusk h, float until)> _dying = new List<(DefenseHusk, float)>();
        /// <summary>
        /// Per boss, the index of the lane-0 waypoint it is heading for.
        /// </summary>
        private readonly Dictionary<Boss, int> _bossLane = new Dictionary<Boss, int>();
        /// <summary>
        /// Per boss, the expiry time and strength of the current slow.
        /// </summary>
        private readonly Dictionary<Boss, (float until, float slow)> _bossSlow = new Dictionary<Boss, (float, float)>();

        public DefenseLayout Layout { get; }
        public DefenseBuilder Builder { get; set; }
        /// <summary>
        /// Checked by Enter, StartRun and Tick, so a layout without lanes leaves the mode inert.
        /// </summary>
        public bool Available => Layout != null && Layout.lanes.Count > 0;
        public DefenseSettings Settings { get; private set; }

        public DefensePhase Phase { get; private set; }
        public bool Simulating => Phase == DefensePhase.Combat || Phase == DefensePhase.Build;
        public int Wave { get; private set; }
        public int WavesCleared { get; private set; }
        public int Scrap { get; private set; }
        public int ScrapEarned { get; private set; }
        public float BaseHealth { get; private set; }
        public float BaseMax => Settings.baseHealth;
        public float BaseHitAt { get; private set; } = -10f;
        /// <summary>
        /// _combo is only reset on the next kill, so this getter reports 0 once the window has
        /// lapsed.
        /// </summary>
        public int Combo { get { return Time.time - _lastKillAt > Settings.comboWindow ? 0 : _combo; } }
        public int WaveTotal => _roster.Count + (IsBossWave ? 1 : 0);
        /// <summary>
        /// Decremented on husk death, boss death and a boss reaching the base, and clamped so it
        /// cannot go negative.
        /// </summary>
        public int Remaining { get; private set; }     // husks + bosses alive this wave
        /// <summary>
        /// Reads false during Build even when the next wave is a boss wave, so WaveTotal then
        /// leaves the boss out.
        /// </summary>
        public bool IsBossWave => Settings.IsBossWave(Wave) && Phase == DefensePhase.Combat;
        public float BuildRemaining => Phase == DefensePhase.Build ? Mathf.Max(0f, _phaseEndsAt - Time.time) : 0f;
        /// <summary>
        /// Length of the most recent build countdown, set by BeginBuild.
        /// </summary>
        public float BuildTotal { get; private set; } = 1f;
        public int PerfectWaves { get; private set; }
        public int HelmetsPopped { get; private set; }
        public int BossesKilled { get; private set; }
        public int TowersBuilt { get; private set; }
        public int CoresEarned { get; private set; }

        public List<DefenseHusk> Husks { get; } = new List<DefenseHusk>(64);
        public List<Boss> Bosses { get; } = new List<Boss>(2);
        /// <summary>
        /// Slot p belongs to Layout.pads[p]; null means the pad is empty.
        /// </summary>
        public DefenseTower[] Towers { get; private set; } = Array.Empty<DefenseTower>();

        /// <summary>
        /// Every raise is null-conditional, so the mode runs without any listener.
        /// </summary>
        public event Action<string, Color> Notice;

        public DefenseMode(GameContext ctx, HuskSpawner spawner)
        {
            _ctx = ctx; _spawner = spawner; _health = ctx.Player.Health;
            // Layout may be null here, and Available then keeps the mode from doing anything.
            Layout = ctx.ArenaDefinition != null ? ctx.ArenaDefinition.defense : null;
            Settings = new DefenseSettings();
        }

        public override void Enter(IModeHost host)
        {
            // The host is stored even when the layout is missing, but StartRun still refuses to
            // run without a layout.
            _host = host;
            if (!Available)
            {
                Debug.LogError("[HeadPoper] Defense: this arena has no defense layout.");
                return;
            }
            // Repeated Enter calls without an Exit would otherwise stack duplicate handlers.
            if (!_subscribed)
            {
                GameEvents.PlayerDied += OnPlayerDied;
                DefenseHusk.HelmetPopped += OnHelmetPopped;
                DefenseDamage.TowerKill += OnTowerKill;
                _subscribed = true;
            }
            var svc = ProgressionService.Current;
            // Settings is replaced before ClearRun so the reset base health already includes perk
            // changes.
            Settings = DefenseSettings.WithPerks(svc != null && svc.Profile != null ? svc.Profile.defense.perks : null);
            _rng = new System.Random(System.Environment.TickCount);

            // The regular target spawner is switched off and emptied so only lane husks exist
            // during the mode.
            _ctx.Spawner.SpawningEnabled = false;
            _ctx.Spawner.DespawnAll();
            _spawner.DespawnAll(); _spawner.Prepare();
            BossDirector.Current?.Clear();
            // EnsureWorld runs first so ClearRun can reset the tower array and the base view it
            // creates.
            EnsureWorld();
            ClearRun();

            _health.Invulnerable = false;
            _health.ResetHealth();
            _ctx.Player.ResetTo(Layout.playerSpawn, Quaternion.Euler(0f, Layout.playerSpawnYaw, 0f));
            // With an infinite ammo reserve, reloads never run dry.
            if (_ctx.Player.Inventory != null) _ctx.Player.Inventory.InfiniteReserve = true;
            // A run begins later, when the cursor locks or the first shot is fired.
            Phase = DefensePhase.Waiting;
        }

        public override void Exit(IModeHost host)
        {
            // Mirrors Enter: handlers are detached, the player goes back to invulnerable, and
            // normal spawning resumes.
            if (_subscribed) { GameEvents.PlayerDied -= OnPlayerDied; DefenseHusk.HelmetPopped -= OnHelmetPopped; DefenseDamage.TowerKill -= OnTowerKill; _subscribed = false; }
            ClearRun();
            BossDirector.Current?.Clear();
            _health.Invulnerable = true;
            _health.ResetHealth();
            _ctx.Spawner.SpawningEnabled = true;
            Phase = DefensePhase.Waiting;
        }

        // The world is assembled once and reused on later visits.
        private void EnsureWorld()
        {
            // These statics are refreshed on every call, even when the world objects already
            // exist.
            DefenseWorld.Materials = _ctx.Materials;
            DefenseWorld.PlayerEye = _ctx.Player.AimPivot;
            DefenseWorld.Fx = BossDirector.Current != null ? BossDirector.Current.World : null;
            if (_root != null) return;
            _root = new GameObject("Defense").transform;
            _root.SetParent(_ctx.WorldRoot, false);
            DefenseWorld.Root = _root;
            _towerRoot = new GameObject("Towers").transform;
            _towerRoot.SetParent(_root, false);

            var art = DefenseWorld.Art;
            for (int p = 0; p < Layout.pads.Count; p++)
            {
                var pad = Layout.pads[p];
                GameObject go = art.BuildPad(pad.radius, _root, _ctx.Materials);
                // A pad whose art fails to build is skipped visually, but Towers is still sized to
                // the full pad list so indices keep matching.
                if (go == null) continue;
                go.transform.position = pad.position;
                go.transform.rotation = Quaternion.Euler(0f, pad.yaw, 0f);
            }
            var baseGo = art.BuildBase(_root, _ctx.Materials);
            if (baseGo != null) baseGo.layer = Layers.Selectable;
            _baseView = new DefenseBaseView(baseGo, Layout);
            _markers = new LaneMarkers(Layout, _root, _ctx.Materials);
            _flow = new LaneFlow(Layout, _root, _ctx.Materials);
            // Allocated only on the first visit; later runs reuse the same array after ClearRun
            // empties it.
            Towers = new DefenseTower[Layout.pads.Count];
        }

        private void ClearRun()
        {
            // Both live and lingering husks are destroyed; bosses are only dropped from the lists,
            // and Enter and Exit clear the BossDirector alongside this.
            for (int i = 0; i < Husks.Count; i++) if (Husks[i] != null) UnityEngine.Object.Destroy(Husks[i].gameObject);
            Husks.Clear();
            foreach (var d in _dying) if (d.Item1 != null) UnityEngine.Object.Destroy(d.Item1.gameObject);
            _dying.Clear();
            Bosses.Clear(); _bossLane.Clear();
            if (Towers != null)
                for (int p = 0; p < Towers.Length; p++)
                {
                    if (Towers[p] != null) UnityEngine.Object.Destroy(Towers[p].gameObject);
                    Towers[p] = null;
                }
            // Scrap starts at zero here; StartRun later grants the starting amount.
            Scrap = ScrapEarned = WavesCleared = Wave = BossesKilled = TowersBuilt = CoresEarned = 0;
            HelmetsPopped = PerfectWaves = _combo = _perfectStreak = 0;
            _roster.Clear(); Remaining = 0;
            // The base is restored to the current settings' full health, and its view is set back
            // to the full fraction.
            BaseHealth = Settings.baseHealth; BaseHitAt = -10f;
            _baseView?.Set(1f);
            _endTitle = "BASE DESTROYED"; _endSub = null;
        }

        public void StartRun()
        {
            // Only a waiting mode with a host and a usable layout can start, so a second shot or
            // cursor lock mid-run does nothing.
            if (Phase != DefensePhase.Waiting || _host == null || !Available) return;
            _host.BeginSession();
            Scrap = Settings.startScrap;
            // One less than the requested wave because StartWave increments first; with -hp-wave
            // 5, Wave becomes 4 and the first fight is wave 5. With the default of 1, Wave is 0
            // and the longer first build time applies.
            Wave = Mathf.Max(0, StartWaveArg() - 1);
            BeginBuild(Wave == 0 ? Settings.firstBuildSeconds : Settings.buildSeconds);
        }

        // Rehearsal hook: `-hp-wave N` begins the run AT that wave (N <= 0 -> N = 1) so rebalancing can go
        // straight to a normal or boss wave without playing up.
        private static int StartWaveArg()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists; the first valid positive
            // value wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-hp-wave" && int.TryParse(args[i + 1], out int w) && w > 0) return w;
            return 1;
        }

        public override void Tick(IModeHost host)
        {
            if (!Available) return;
            // One timestamp is shared by every check this frame.
            float now = Time.time;
            switch (Phase)
            {
                case DefensePhase.Waiting:
                    // Capturing the cursor starts a run.
                    if (CursorLock.IsLocked) StartRun();
                    break;
                case DefensePhase.Build:
                    // When the countdown expires, the wave starts on its own, and no READY bonus
                    // is paid.
                    if (now >= _phaseEndsAt) StartWave();
                    break;
                case DefensePhase.Combat:
                    // Releases and boss movement run before CheckCleared so a wave is only judged
                    // after this frame's spawns and leaks.
                    Release(now);
                    TickBosses(now);
                    CheckCleared();
                    break;
            }

            // Dying husks linger briefly so the pop reads.
            for (int i = _dying.Count - 1; i >= 0; i--)
                if (now >= _dying[i].Item2)
                {
                    if (_dying[i].Item1 != null) UnityEngine.Object.Destroy(_dying[i].Item1.gameObject);
                    _dying.RemoveAt(i);
                }

            // The divisor is floored at 1 so a zero base maximum cannot divide by zero.
            _baseView?.Tick(BaseHealth / Mathf.Max(1f, BaseMax), now);
            // Markers show the lanes in use — the current wave during combat, the next during build.
            _markers?.Show(Phase == DefensePhase.Build ? Wave + 1 : Wave, Settings);
            if (_flow != null)
            {
                _flow.Show(Phase == DefensePhase.Build ? Wave + 1 : Wave, Settings);
                _flow.Tick(now, Phase == DefensePhase.Build);
            }
        }

        // First shot while waiting starts a fresh run.
        public override void OnShotFired(IModeHost host, in ShotInfo shot)
        {
            // Same guard as StartRun, so shots during a run are ignored here.
            if (Phase == DefensePhase.Waiting) StartRun();
        }

        private void BeginBuild(float seconds)
        {
            Phase = DefensePhase.Build;
            // Build lasts until Time.time reaches this deadline, when Tick calls StartWave.
            _phaseEndsAt = Time.time + seconds;
            BuildTotal = seconds;
            DefenseWorld.Play2D("build_phase", 0.6f);
        }

        // READY skips the countdown, banking a bonus per second left.
        public void Ready()
        {
            if (Phase != DefensePhase.Build) return;
            // Only whole seconds count: with 7.8 s left and 5 per second, the bonus is 7 × 5 = 35.
            int bonus = Mathf.FloorToInt(BuildRemaining) * Settings.readyBonusPerSecond;
            if (bonus > 0) { Earn(bonus); Notice?.Invoke("READY  +" + bonus, new Color(0.5f, 1f, 0.6f)); }
            StartWave();
        }

        // Same composition the combat wave will use — drives the build-phase preview.
        public void Preview(int wave, List<DefenseKind> into) => Settings.Composition(wave, into);

        private void StartWave()
        {
            // Wave is advanced before the composition so the roster is built for the wave being
            // started.
            Wave++;
            Settings.Composition(Wave, _roster);
            // Fisher–Yates: each slot i swaps with a random slot from 0 to i, and slot 0 is left
            // to whatever lands there.
            for (int i = _roster.Count - 1; i > 0; i--)               // shuffle so leak/boss math is fair
            {
                int j = _rng.Next(i + 1);
                DefenseKind tmp = _roster[i]; _roster[i] = _roster[j]; _roster[j] = tmp;
            }
            _released = 0; _laneCursor = 0; _leakedThisWave = false;
            _bossPending = Settings.IsBossWave(Wave);
            // The first husk can release on the next combat tick.
            _nextRelease = Time.time;
            Phase = DefensePhase.Combat;
            // WaveTotal counts the boss only in Combat, so it is read after the phase changes.
            Remaining = WaveTotal;
            DefenseWorld.Play2D("wave_start", 0.7f);
            Notice?.Invoke(_bossPending ? "BOSS WAVE " + Wave : "WAVE " + Wave,
                           _bossPending ? new Color(1f, 0.3f, 0.25f) : Color.white);
        }

        // Later waves open extra lanes, spawning round-robin across the open ones.
        private int OpenLanes()
        {
            // Counts the lanes the settings open this wave; the minimum of 1 keeps the modulo in
            // Release valid.
            int open = 0;
            for (int i = 0; i < Layout.lanes.Count; i++) if (Settings.LaneOpen(i, Wave)) open++;
            return Mathf.Max(1, open);
        }

        /// <summary>
        /// Lane 0 always counts as active, whatever the settings say for it.
        /// </summary>
        public bool LaneActive(int lane, int wave) => lane == 0 || Settings.LaneOpen(lane, wave);

        private void Release(float now)
        {
            // Boss lands once a few husks are out; then the rest of the wave times off it.
            if (_bossPending && _released >= Mathf.Min(3, _roster.Count)) { _bossPending = false; SpawnBoss(); }
            if (_released >= _roster.Count) return;
            if (now < _nextRelease) return;
            // At 48 live husks the release waits 0.3 s and tries again, without touching _released
            // or the lane cursor.
            if (Husks.Count >= 48) { _nextRelease = now + 0.3f; return; }       // perf cap; door stays shut, no loss
            // Lanes are taken in index order from the first open-count indices: with 2 open lanes,
            // cursor values 0, 1, 2 pick lanes 0, 1, 0.
            int lane = _laneCursor++ % OpenLanes();
            // A failed spawn leaves _released unchanged, so the same husk kind is tried again at
            // the next interval on the next lane.
            if (Spawn(_roster[_released], lane) != null) _released++;
            _nextRelease = now + Settings.ReleaseInterval(Wave);
        }

        private DefenseHusk Spawn(DefenseKind kind, int laneIndex)
        {
            var lane = Layout.lanes[laneIndex];
            // A lane needs at least a gate point and one more waypoint, and a factory must exist;
            // otherwise nothing is spawned.
            if (lane.waypoints.Count < 2 || _spawner.Factory == null) return null;
            var def = Settings.enemies[kind];
            var v = VariantFor(kind);
            // Base health from the kind's definition is scaled by the wave's health multiplier.
            v.maxHealth = def.health * Settings.HealthScale(Wave);
            // Just inside the gate, jittered across the opening.
            Vector3 start = lane.waypoints[0];
            // This direction runs across the gate, perpendicular to the gate's facing. The offset
            // is uniform within ±35% of lane width, so a lane 4 wide spreads spawns over ±1.4.
            Vector3 outward = Quaternion.Euler(0f, lane.gateYaw + 90f, 0f) * Vector3.forward;
            Vector3 at = start + outward * (((float)_rng.NextDouble() * 2f - 1f) * lane.width * 0.35f);
            // When the arena has a navmesh, the point is snapped onto it if a snap is found;
            // otherwise the jittered point is used as it is.
            if (_spawner.ArenaNavMesh != null && _spawner.ArenaNavMesh.TrySnap(at, out var onMesh)) at = onMesh;
            var husk = _spawner.Factory.Create(v, at, Quaternion.Euler(0f, lane.gateYaw, 0f), _root);
            var dh = husk.gameObject.AddComponent<DefenseHusk>();
            dh.Configure(husk, kind, def, laneIndex, Settings.HelmetFor(kind, Wave), Settings);
            // The wave-scaled speed gets a further random ±8%, so husks from one gate spread out
            // along the lane.
            float speed = def.speed * Settings.SpeedScale(Wave) * (1f + (0.08f * ((float)_rng.NextDouble() * 2f - 1f)));
            husk.Bot.SetBehaviour(new LaneBehaviour(this, dh, lane, speed, _rng, _health, _chase));
            // OnHuskDied detaches itself, so each husk pays out at most once through this
            // subscription.
            husk.Bot.Target.Died += OnHuskDied;
            GameEvents.RaiseTargetSpawned(husk.Bot.Target);
            Husks.Add(dh);
            return dh;
        }

        // Per-kind silhouettes made from the shared husk model.
        private static HuskVariant VariantFor(DefenseKind kind)
        {
            switch (kind)
            {
                case DefenseKind.Runner:
                    return HuskVariant.CreateRunner();
                case DefenseKind.Brute:
                    var b = HuskVariant.CreateBrute(); b.bodyColor = new Color(0.36f, 0.38f, 0.42f); b.armColor = new Color(0.30f, 0.32f, 0.36f); return b;
                case DefenseKind.Raider:
                    var ru = HuskVariant.CreateRunner(); ru.bodyColor = new Color(0.55f, 0.18f, 0.7f); ru.armColor = new Color(0.45f, 0.14f, 0.58f); ru.bodyHeight = 1.5f; ru.bodyRadius = 0.27f; return ru;
                case DefenseKind.Capped:
                    var c = HuskVariant.CreateWalker(); c.bodyColor = new Color(0.5f, 0.5f, 0.36f); return c;
                default:
                    return HuskVariant.CreateWalker();
            }
        }

        // ---------- Bosses ----------

        // The wave's boss: spawned at the first lane's gate and marched down that lane to the base.
        private void SpawnBoss()
        {
            var director = BossDirector.Current;
            if (director == null) return;
            // Counts boss waves so far to pick from BossOrder: with bossEvery 5, wave 10 gives
            // index 1 (the second boss), and wave 15 gives index 2, which wraps to the first.
            int idx = Mathf.Max(0, Wave / Mathf.Max(1, Settings.bossEvery) - 1);
            string id = BossOrder[idx % BossOrder.Length];
            var lane = Layout.lanes[0];
            var boss = director.DebugSpawn(id, lane.waypoints[0], false);
            if (boss == null) return;
            Bosses.Add(boss);
            // Waypoint 0 is the spawn point, so the boss heads for waypoint 1 first.
            _bossLane[boss] = 1;
            // The brain pulls its destination through this delegate, so advancing _bossLane
            // retargets the boss.
            boss.Brain.LaneDestination = () => BossWaypoint(boss);
            boss.Target.Died += OnBossDied;
        }

        private Vector3 BossWaypoint(Boss boss)
        {
            var lane = Layout.lanes[0];
            int next = _bossLane.TryGetValue(boss, out int n) ? n : 1;
            // The last waypoint is never used as a target; the base position takes its place. With
            // 5 waypoints, the boss visits indices 1 to 3 and then the base.
            return next < lane.waypoints.Count - 1 ? lane.waypoints[next] : Layout.basePosition;
        }

        /// <summary>Arc length walked down the lane, for pad ranking.</summary>
        public float BossProgress(Boss b) => LanePath.Progress(Layout.lanes[0], b.transform.position);

        /// <summary>Slow a boss on the lane; <paramref name="slow"/> is a 0-1 fraction. The strongest slow wins.</summary>
        public void SlowBoss(Boss b, float slow)
        {
            // An existing slow only counts while unexpired. Each call lasts 0.25 s, so a slowing
            // source has to keep calling to hold the effect.
            float cur = _bossSlow.TryGetValue(b, out var t) && t.Item1 > Time.time ? t.Item2 : 0f;
            _bossSlow[b] = (Time.time + 0.25f, Mathf.Max(cur, slow));
        }

        private void TickBosses(float now)
        {
            for (int i = Bosses.Count - 1; i >= 0; i--)
            {
                var b = Bosses[i];
                if (b == null || !b.IsAlive) { Bosses.RemoveAt(i); continue; }
                // A slow fraction of 0.4 gives a speed scale of 0.6; an expired or missing slow
                // restores 1.
                b.Brain.ExternalSpeedScale = _bossSlow.TryGetValue(b, out var s) && s.until > now ? 1f - s.slow : 1f;

                var lane = Layout.lanes[0];
                int next = _bossLane[b];
                // The boss is moved on to the next waypoint within 2.5 units of flat distance, and
                // the index never goes past the last waypoint.
                if (next < lane.waypoints.Count - 1 && LanePath.Flat(b.transform.position, BossWaypoint(b)) < 2.5f)
                    _bossLane[b] = next + 1;
                // Arrival counts 1.5 units outside the base radius, so a boss does not have to
                // reach the base's exact edge.
                if (LanePath.Flat(b.transform.position, Layout.basePosition) <= Layout.baseRadius + 1.5f)
                {
                    // The boss deals its leak damage and is removed from the run. Its Died handler
                    // is detached before destruction so no kill bounty is paid.
                    DamageBase(Settings.enemies[DefenseKind.Boss].leak, b.transform.position);
                    Bosses.RemoveAt(i);
                    b.Target.Died -= OnBossDied;
                    DefenseWorld.Burst(BossFxKind.Smoke, b.transform.position + Vector3.up, 30, new Color(0.2f, 0.2f, 0.2f), 1.5f);
                    UnityEngine.Object.Destroy(b.gameObject);
                    Remaining = Mathf.Max(0, Remaining - 1);
                }
            }
        }

        private void OnBossDied(Target t)
        {
            // Detached first so the bounty can only be paid once per boss.
            t.Died -= OnBossDied;
            BossesKilled++;
            Remaining = Mathf.Max(0, Remaining - 1);
            Earn(Settings.enemies[DefenseKind.Boss].bounty);
            Notice?.Invoke("BOSS DOWN  +" + Settings.enemies[DefenseKind.Boss].bounty, new Color(1f, 0.85f, 0.3f));
        }

        // ---------- Kills, leaks, base ----------

        private void OnHuskDied(Target t)
        {
            t.Died -= OnHuskDied;
            var h = t.GetComponent<DefenseHusk>();
            if (h == null) return;
            Husks.Remove(h);
            // The husk stops counting as alive at once but stays visible for 0.7 s before Tick
            // destroys it.
            _dying.Add((h, Time.time + 0.7f));
            Remaining = Mathf.Max(0, Remaining - 1);
            if (h.Leaked) return;                      // bounty was forfeited when it reached the base
            if (h.KilledByTower) Earn(h.Def.bounty);   // tower kills are paid here; player kills in OnTargetKilled
        }

        /// <summary>
        /// Pays player kills only; husks killed by towers are paid in OnHuskDied, and targets
        /// without a DefenseHusk are ignored.
        /// </summary>
        public override void OnTargetKilled(IModeHost host, Target target, bool wasHeadshot)
        {
            var h = target.GetComponent<DefenseHusk>();
            if (h == null || h.KilledByTower) return;
            float now = Time.time;
            // A kill within comboWindow of the last one grows the chain, and any later kill
            // restarts it at 0.
            _combo = now - _lastKillAt <= Settings.comboWindow ? _combo + 1 : 0;
            _lastKillAt = now;
            int bounty = h.Def.bounty;
            // The headshot multiplier applies to the base bounty only; the combo bonus is added
            // after it.
            if (wasHeadshot) bounty = Mathf.RoundToInt(bounty * Settings.headshotBountyMultiplier);
            // With a step of 2 and a cap of 10, the fourth chained kill (combo 3) adds 6, and the
            // notice shows x4.
            int comboBonus = Mathf.Min(Settings.comboCap, _combo * Settings.comboStep);
            Earn(bounty + comboBonus);
            if (comboBonus > 0) Notice?.Invoke("COMBO x" + (_combo + 1) + "  +" + comboBonus, new Color(1f, 0.8f, 0.3f));
            // Kill confirmation feeds nearby towers (tower boost perk).
            Vector3 at = target.transform.position;
            bool boosted = false;
            // Every live tower within boostRadius of the kill, measured by flat distance, gets its
            // boost timer refreshed.
            foreach (var tw in Towers)
            {
                if (tw == null || !tw.Alive || LanePath.Flat(tw.Position, at) > Settings.boostRadius) continue;
                tw.BoostUntil = now + Settings.boostSeconds;
                boosted = true;
            }
            if (boosted) Notice?.Invoke("TOWER BOOST", new Color(0.4f, 0.9f, 1f));
        }

        private void OnTowerKill(Target target, string tower, bool head) { }

        private void OnHelmetPopped(DefenseHusk h, bool byPlayer)
        {
            HelmetsPopped++;
            // Player pops and tower pops pay different bounties, and only player pops raise a
            // notice.
            int award = byPlayer ? Settings.helmetPopBounty : Settings.towerHelmetPopBounty;
            Earn(award);
            if (byPlayer) Notice?.Invoke("HELMET POP  +" + award, new Color(1f, 0.95f, 0.5f));
        }

        public void Leak(DefenseHusk h)
        {
            // The Leaked flag keeps a husk from damaging the base twice, and dead husks are
            // ignored.
            if (h.Leaked || !h.IsAlive) return;
            h.Leaked = true;
            DamageBase(h.Def.leak, h.transform.position);
            DefenseWorld.Burst(BossFxKind.Poison, h.transform.position + Vector3.up, 16, new Color(0.6f, 0.9f, 0.4f), 0.5f);
            // Silent cleanup — no score, no player kill.
            h.Husk.Bot.Target.DieRemote(null, h.transform.position, Vector3.down, false);
        }

        private void DamageBase(float amount, Vector3 from)
        {
            // After game over, later leaks no longer change base health or fire effects.
            if (Phase == DefensePhase.GameOver) return;
            _leakedThisWave = true;
            BaseHealth = Mathf.Max(0f, BaseHealth - amount);
            BaseHitAt = Time.time;
            _baseView?.Hit();
            // Below a third of maximum health, hits play the critical cue.
            DefenseWorld.Play(BaseHealth < BaseMax * 0.33f ? "base_critical" : "base_hit", Layout.basePosition);
            // The warning notice fires at most once every 3 seconds, although every hit still
            // plays sound and view feedback.
            if (Time.time - _lastBaseHitNotice > 3f) { _lastBaseHitNotice = Time.time; Notice?.Invoke("BASE UNDER ATTACK", new Color(1f, 0.25f, 0.2f)); }
            if (BaseHealth <= 0f) GameOver("BASE DESTROYED");
        }

        private void Earn(int amount)
        {
            // Non-positive amounts are ignored. ScrapEarned only ever grows, while spending
            // reduces only Scrap.
            if (amount <= 0) return;
            Scrap += amount;
            ScrapEarned += amount;
        }

        // ---------- Waves end & run end ----------

        private void CheckCleared()
        {
            // A wave is cleared only when every roster husk has been released, the boss has been
            // attempted, and nothing is left alive.
            if (_released < _roster.Count || _bossPending) return;
            if (Husks.Count > 0 || Bosses.Count > 0) return;
            var d = BossDirector.Current;
            if (d != null && d.IntroActive) return;           // banner still up
            // Cleared waves track the wave number, so a run started with -hp-wave counts the
            // skipped waves as cleared.
            WavesCleared = Wave;
            int award = Settings.WaveBonus(Wave);
            Earn(award);
            // Any base hit this wave ends the perfect streak, but PerfectWaves keeps its total.
            if (!_leakedThisWave) { PerfectWaves++; _perfectStreak++; } else _perfectStreak = 0;
            GameEvents.RaiseWaveCleared(Wave);
            _health.Heal(Settings.playerRegenPerWave);
            Notice?.Invoke("WAVE " + Wave + " CLEARED  +" + award + (_leakedThisWave ? "" : "  PERFECT"), new Color(0.5f, 1f, 0.6f));
            // A non-final record only raises the best wave and best streak in the profile.
            RecordCareer(false);
            BeginBuild(Settings.buildSeconds);
        }

        // ---------- Player actions ----------

        public bool CanBuild => Phase == DefensePhase.Build || Phase == DefensePhase.Combat;

        /// <summary>Build price for <paramref name="def"/> right now — the mid-wave surcharge layered on.</summary>
        public int BuildCost(TowerDef def) => Settings.BuildCost(def, InCombat);
        public bool InCombat => Phase == DefensePhase.Combat;

        public bool TryBuild(int pad, TowerDef def)
        {
            // Rejects out-of-range pads, occupied pads, locked towers, and any phase other than
            // Build or Combat.
            if (!CanBuild || pad < 0 || pad >= Towers.Length || Towers[pad] != null || !Settings.IsTowerUnlocked(def)) return false;
            int cost = BuildCost(def);                     // mid-wave build = rush-built, so it costs more
            if (Scrap < cost) return false;
            Scrap -= cost;
            var p = Layout.pads[pad];
            var go = new GameObject("DefenseTower_" + def.id);
            go.transform.SetParent(_towerRoot, false);
            go.transform.SetPositionAndRotation(p.position, Quaternion.Euler(0f, p.yaw, 0f));
            var t = go.AddComponent<DefenseTower>();
            // The price paid is handed to the tower; upgrades later add to its Spent, which sell
            // and repair prices read.
            t.Configure(this, def, pad, cost);
            Towers[pad] = t;
            TowersBuilt++;
            DefenseWorld.Play("build", p.position);
            DefenseWorld.Burst(BossFxKind.Dust, p.position + Vector3.up * 0.3f, 20, new Color(0.6f, 0.6f, 0.6f));
            return true;
        }

        public bool TryUpgrade(DefenseTower t)
        {
            if (t == null || !CanBuild || t.MaxLevel) return false;
            int cost = Settings.UpgradeCost(t.Def, t.Level);
            // A negative upgrade cost is refused just like an unaffordable one.
            if (cost < 0 || Scrap < cost) return false;
            Scrap -= cost; t.Spent += cost;
            t.Upgrade();
            int lvl3 = 0;
            // Counts level-3 towers after this upgrade and stores the highest count seen in the
            // profile.
            foreach (var other in Towers) if (other != null && other.Level >= 3) lvl3++;
            var svc = ProgressionService.Current;
            if (svc != null && svc.Profile != null && lvl3 > svc.Profile.defense.maxLevel3Towers)
            { svc.Profile.defense.maxLevel3Towers = lvl3; svc.MarkDirty(); }
            return true;
        }

        // Health-proportional repair price: restoring a tower's full health costs the repair fraction of what
        // was spent on it, rounded up — a topped-up tower costs nothing.
        public int RepairCost(DefenseTower t, float hp)
        {
            if (t == null || t.MaxHealth <= 0f || hp <= 0f) return 0;
            // With Spent 200, repairFraction 0.5 and 30 of 100 health missing, the cost is
            // ceil(30) = 30. Any positive amount of damage costs at least 1.
            return Mathf.Max(1, Mathf.CeilToInt(t.Spent * Settings.repairFraction * hp / t.MaxHealth));
        }
        public int RepairFullCost(DefenseTower t) => t == null ? 0 : RepairCost(t, t.Missing);

        /// <summary>Repairs as much of the damage as the budget buys; returns the scrap spent.</summary>
        public int TryRepair(DefenseTower t)
        {
            if (t == null || !t.Damaged || !CanBuild) return 0;
            int full = RepairFullCost(t);
            // When scrap falls short, the player pays what they have and gets the matching share
            // of the missing health.
            int pay = Mathf.Min(Scrap, full);
            if (pay <= 0) return 0;
            Scrap -= pay;
            // With a full cost of 30 and 12 scrap paid, 12/30 of the missing health is restored.
            t.Repair(t.Missing * pay / full);
            return pay;
        }

        public int DamagedCount()
        {
            int n = 0;
            foreach (var t in Towers) if (t != null && t.Damaged) n++;
            return n;
        }

        public int RepairAllCost()
        {
            int c = 0;
            // Totals the full price for every damaged tower, ignoring how much scrap is on hand.
            foreach (var t in Towers) if (t != null && t.Damaged) c += RepairFullCost(t);
            return c;
        }

        /// <summary>Repairs damaged towers in pad order while the scrap lasts; returns the scrap spent.</summary>
        public int RepairAll()
        {
            int spent = 0;
            // Towers earlier in pad order are repaired first, so later ones may be fixed only in
            // part or not at all.
            foreach (var t in Towers) if (t != null && t.Damaged) spent += TryRepair(t);
            return spent;
        }

        /// <summary>
        /// Refund is the sellRefund fraction of everything spent on the tower, rounded to the
        /// nearest whole.
        /// </summary>
        public int SellValue(DefenseTower t) => t == null ? 0 : Mathf.RoundToInt(t.Spent * Settings.sellRefund);

        public void Sell(DefenseTower t)
        {
            if (t == null || !CanBuild) return;
            // Paid directly to Scrap rather than through Earn, so sales do not raise ScrapEarned.
            Scrap += SellValue(t);
            DefenseWorld.Play("sell", t.Position);
            Towers[t.Pad] = null;
            UnityEngine.Object.Destroy(t.gameObject);
        }

        public void TowerAttacked(DefenseTower t)
        {
            // Tower-attack warnings fire at most once every 4 seconds, whichever tower is hit.
            if (Time.time < _nextTowerWarn) return;
            _nextTowerWarn = Time.time + 4f;
            Notice?.Invoke("TOWER UNDER ATTACK  " + t.Def.name, new Color(1f, 0.5f, 0.2f));
            DefenseWorld.Play2D("helmet_ping", 0.6f);
        }

        public void OnTowerWrecked(DefenseTower t)
        {
            // Acts only if the tower still occupies its pad, so a sold or already wrecked tower is
            // not cleared twice.
            if (t == null || Towers[t.Pad] != t) return;
            Towers[t.Pad] = null;
            Notice?.Invoke(t.Def.name + " WRECKED", new Color(1f, 0.4f, 0.3f));
            UnityEngine.Object.Destroy(t.gameObject, 0.05f);
        }

        public DefenseTower NearestTower(Vector3 p, float range)
        {
            // The search starts at range, so only towers within range qualify; with <=, a later
            // tower at equal distance replaces an earlier one. It returns null when nothing is in
            // range.
            DefenseTower best = null; float bd = range;
            foreach (var t in Towers)
            {
                if (t == null || !t.Alive) continue;
                float d = LanePath.Flat(t.Position, p);
                if (d <= bd) { bd = d; best = t; }
            }
            return best;
        }

        private void OnPlayerDied()
        {
            // A death with no host or after the run ended is ignored.
            if (Phase == DefensePhase.GameOver || _host == null) return;
            GameOver("YOU DIED");
        }

        private void GameOver(string title)
        {
            // Only the first call ends the run; later leaks or deaths cannot overwrite the title.
            if (Phase == DefensePhase.GameOver) return;
            Phase = DefensePhase.GameOver;
            _endTitle = title;
            // The final record computes CoresEarned, which the subtitle on the next line reads.
            RecordCareer(true);
            _endSub = "WAVE " + Mathf.Max(1, Wave) + "  ·  +" + CoresEarned + " CORES";
            _host?.EndSession();
        }

        // Lifetime uplift into the profile: best wave and streak, plus cores and run totals on the final flush.
        private void RecordCareer(bool final)
        {
            var svc = ProgressionService.Current;
            if (svc == null || svc.Profile == null) return;
            var d = svc.Profile.defense;
            d.bestWave = Mathf.Max(d.bestWave, WavesCleared);
            d.bestPerfectStreak = Mathf.Max(d.bestPerfectStreak, _perfectStreak);
            if (final)
            {
                // Cores are computed from cleared waves, perfect waves, remaining base health
                // rounded to a whole number, and boss kills.
                CoresEarned = DefensePerks.CoresFor(WavesCleared, PerfectWaves, Mathf.RoundToInt(BaseHealth), BossesKilled);
                d.cores += CoresEarned;
                d.coresEarned += CoresEarned;
                d.runs++;
                d.helmetsPopped += HelmetsPopped;
                d.towersBuilt += TowersBuilt;
                d.bossKills += BossesKilled;
            }
            // The profile is marked dirty on every call, including the per-wave one.
            svc.MarkDirty();
        }

        // Debug/test hook: fat wallet, every perk unlocked for the run.
        public void DebugGrant(int scrap, bool unlockAll)
        {
            Scrap += scrap;
            if (unlockAll)
                foreach (var p in DefensePerks.All) Settings.Unlocked.Add(p.id);
        }

        /// <summary>
        /// Packs waves into the thousands and kills, capped at 999, into the rest: 7 waves and 1200
        /// kills give 7999, which FormatScore shows as "7  (999 kills)".
        /// </summary>
        public override int ComputeScore(SessionStats stats) => WavesCleared * 1000 + Mathf.Min(stats.Kills, 999);
        public override string FormatScore(int score) => (score / 1000) + "  (" + (score % 1000) + " kills)";

        /// <summary>
        /// Boss waves cycle through these ids in order, wrapping back to the first.
        /// </summary>
        private static readonly string[] BossOrder = { "bloater", "hurler" };
    }
}
