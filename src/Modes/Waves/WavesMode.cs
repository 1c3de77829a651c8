using System;
using System.Collections.Generic;
using UnityEngine;
using HeadPoper.Core;
using HeadPoper.Targets;
using HeadPoper.Targets.Husks;
using HeadPoper.Player;

namespace HeadPoper.Modes.Waves
{
    /// <summary>
    /// Wave-survival mode. Runs Waiting, then Intermission and Fighting in turns, until GameOver.
    /// Solo owns player health and the run start; with Coop set, the Coop layer owns health, clears
    /// and the end.
    /// </summary>
    public sealed class WavesMode : GameModeBase, IWaveView
    {
        public static readonly ModeInfo Info = new ModeInfo(
            "waves",
            "Waves",
            "Husks advance in waves. Clear each wave to progress. Headshots one-tap.",
            5);

        private readonly WaveSettings _settings;
        private readonly HuskSpawner _husks;
        private readonly BotSpawner _bots;      // parked during this mode
        private readonly PlayerHealth _health;  // vulnerable during this mode
        /// <summary>
        /// Shared with the husk spawner (and the pickups), so roster shuffles and spawns draw from
        /// one sequence.
        /// </summary>
        private readonly System.Random _rng;

        private IModeHost _host;
        private bool _subscribed;

        private float _phaseEndsAt;
        private float _nextReleaseAt;
        /// <summary>
        /// Rebuilt in place every wave; 64 is only a starting capacity, and larger waves grow it.
        /// </summary>
        private readonly List<HuskVariant> _roster = new List<HuskVariant>(64);

        /// <summary>
        /// Negative keeps the banner hidden until the first clear.
        /// </summary>
        private float _bannerUntil = -1f;
        private string _resultsTitle = "OVERRUN";

        /// <param name="husks">Husk spawner (registered by <see cref="WavesModule"/>).</param>
        /// <param name="bots">Scene bot spawner; suspended and cleared while Waves runs.</param>
        /// <param name="health">Player health; made vulnerable for the run and made invulnerable again on exit.</param>
        public WavesMode(WaveSettings settings, HuskSpawner husks, BotSpawner bots, PlayerHealth health)
        {
            _settings = settings;
            _husks = husks;
            _bots = bots;
            _health = health;
            _rng = husks.Random;
        }

        public override string Id => Info.Id;
        public override string DisplayName => Info.DisplayName;
        public override string Description => Info.Description;
        public override bool IsScored => true;
        public override string ResultsTitle => _resultsTitle;
        public override string ScoreLabel => "WAVES CLEARED";

        public override EndBeatInfo DescribeEnd()
        {
            // Being overrun is a FAIL read on the beat; the OVERRUN line stays in the caption.
            return new EndBeatInfo("YOU DIED", _resultsTitle, EndBeatKind.Fail, -1);
        }

        // ------------------------- Coop hooks -------------------------
        // CoopMode drives this mode through these hooks. Solo leaves
        // Coop false and nothing below changes.

        /// <summary>True while <see cref="Coop.CoopMode"/> is orchestrating the run.</summary>
        public bool Coop { get; set; }

        /// <summary>
        /// Fires once per cleared wave in Coop.
        /// Argument: the wave just cleared.
        /// </summary>
        public event Action<int> CoopWaveCleared;

        /// <summary>Count/roster multiplier for the next wave, set by the Coop layer.</summary>
        public float CountScale { get; set; } = 1f;

        /// <summary>Max-alive multiplier for the next wave, set by the Coop layer.</summary>
        public float MaxAliveScale { get; set; } = 1f;

        /// <summary>End the session. Death is detected elsewhere in Coop, so it can't wait on GameOver.</summary>
        public void EndCoop(int wave)
        {
            // Unlike OnPlayerDied, this does not end the host session.
            Phase = WavePhase.GameOver;
            _resultsTitle = "OVERRUN AT WAVE " + Mathf.Max(1, wave);
        }

        // ------------------------- Read-only state for UI -------------------------

        public WaveSettings Settings => _settings;
        public HuskSpawner Husks => _husks;
        public PlayerHealth Health => _health;

        public WavePhase Phase { get; private set; }

        /// <summary>True when the Wave being fought is a boss wave.</summary>
        public bool IsBossWave { get; private set; }

        /// <summary>Bosses still alive while a boss wave is being fought; 0 otherwise.</summary>
        public int BossesRemaining =>
            IsBossWave && Bosses != null && Phase == WavePhase.Fighting ? Bosses.LivingBosses : 0;

        /// <summary>True when the next Wave will be a boss wave.</summary>
        public bool NextWaveIsBoss => Bosses != null && _settings.IsBossWave(Wave + 1);

        /// <summary>
        /// Push-over loot, assigned by the module when the player can pick things up.
        /// Without one the waves flow is unchanged.
        /// </summary>
        public WavePickups Pickups { get; set; }

        /// <summary>
        /// Boss behaviour. Null when there is none, and the flow below is unchanged without it.
        /// </summary>
        public IBossWaves Bosses { get; set; }

        /// <summary>Current wave number (1-based). 0 while in Waiting.</summary>
        public int Wave { get; private set; }
        /// <summary>Husk count for the current wave.</summary>
        public int WaveTotal { get; private set; }
        /// <summary>Husks released this wave.</summary>
        public int Released { get; private set; }
        /// <summary>Husks killed this wave.</summary>
        public int KilledThisWave { get; private set; }
        /// <summary>Waves cleared THIS run — the score basis.</summary>
        public int WavesCleared { get; private set; }
        /// <summary>Husks of this wave not yet killed.</summary>
        public int RemainingInWave => Phase == WavePhase.Fighting ? WaveTotal - KilledThisWave : 0;

        /// <summary>Seconds left of the intermission; 0 outside one.</summary>
        public float IntermissionRemaining =>
            Phase == WavePhase.Intermission ? Mathf.Max(0f, _phaseEndsAt - Now) : 0f;

        /// <summary>True while the wave-clear announcement is showing.</summary>
        public bool BannerVisible => _bannerUntil > Now;
        /// <summary>0..1 progress through the banner's fade-in, for view animation.</summary>
        public float BannerProgress => _settings.bannerSeconds > 0f
            ? 1f - Mathf.Clamp01((_bannerUntil - Now) / _settings.bannerSeconds)
            : 1f;

        /// <summary>Mode clock: host time once entered, Time.time before.</summary>
        private float Now => _host != null ? _host.Now : Time.time;

        public override void Enter(IModeHost host)
        {
            _host = host;

            // Guards against double subscription if Enter runs twice without an Exit.
            if (!_subscribed)
            {
                _husks.HuskKilled += OnHuskKilled;
                // Coop is read here, so it must be set before Enter. Exit unsubscribes PlayerDied
                // either way, and removing a handler that was never added does nothing.
                if (!Coop)
                    GameEvents.PlayerDied += OnPlayerDied;
                _subscribed = true;
            }

            // Housekeeping first: suspension and a fresh roster are part of the
            // mode isolation contract before any wave flow starts in Waiting.
            _bots.SpawningEnabled = false;
            _bots.DespawnAll();
            _husks.DespawnAll();

            // Missing spawn spots are a wiring bug, not something a player did —
            // say so once instead of silently ending every run at wave one.
            if (!_husks.Prepare())
                Debug.LogError("[HeadPoper] Waves: no NavMesh spawn spots; husks cannot spawn.");

            // Solo makes the player vulnerable for the run; Coop leaves health to CoopMode.
            if (!Coop)
            {
                // Vulnerable first, then refilled, so the run starts at full health.
                _health.Invulnerable = false;
                _health.ResetHealth();
            }

            Pickups?.OnEnter();
            Bosses?.OnEnter(this);
            IsBossWave = false;
            // Wave 0 marks Waiting; StartRun sets the real starting point.
            Released = WaveTotal = Wave = KilledThisWave = WavesCleared = 0;
            _bannerUntil = -1f;
            _resultsTitle = "OVERRUN";
            Phase = WavePhase.Waiting; // a fresh arrival always shows the waiting screen
        }

        public override void Exit(IModeHost host)
        {
            if (_subscribed)
            {
                _husks.HuskKilled -= OnHuskKilled;
                GameEvents.PlayerDied -= OnPlayerDied;
                _subscribed = false;
            }

            // Stand the bosses down before husks are cleared.
            Bosses?.OnExit();

            // Leftover husks and loot would distract other modes; both systems stay
            // installed between visits, so the next arrival can reuse them.
            _husks.DespawnAll();
            Pickups?.OnExit();
            IsBossWave = false;

            // Restore solo mode to its non-mode state; Coop leaves all ownership to CoopMode.
            if (!Coop)
            {
                _health.Invulnerable = true;
                _health.ResetHealth();
            }
            // Bot spawning is restored even in Coop.
            _bots.SpawningEnabled = true;
            Phase = WavePhase.Waiting;
        }

        // ------------------------- Flow -------------------------

        /// <summary>Start a fresh run at the configured first wave. No-op unless Waiting.</summary>
        public void StartRun()
        {
            // Needs the host from Enter, so a shot or cursor lock before Enter does nothing.
            if (Phase != WavePhase.Waiting || _host == null) return;

            _host.BeginSession();
            // startWave 0 or below clamps Wave to 0, so the first wave is 1.
            Wave = Mathf.Max(0, _settings.startWave - 1); // so the first started wave is startWave
            BeginIntermission(_settings.firstWaveDelay);
        }

        public override void Tick(IModeHost host)
        {
            switch (Phase)
            {
                case WavePhase.Waiting:
                    // Solo joins the run the moment the cursor is locked.
                    if (!Coop && CursorLock.IsLocked) StartRun();
                    break;

                case WavePhase.Intermission:
                    // Intermission always leads into the next wave number; waves are never skipped
                    // or repeated.
                    if (Now >= _phaseEndsAt) StartWave(Wave + 1);
                    break;

                case WavePhase.Fighting:
                    Release();
                    if (IsBossWave) CheckCleared(); // the last boss dying doesn't need a kill
                    break;
            }
        }

        public override void OnShotFired(IModeHost host, in ShotInfo shot)
        {
            // Unlike the cursor-lock start, a shot starts the run in Coop too.
            if (Phase == WavePhase.Waiting) StartRun();
        }

        public override int ComputeScore(SessionStats stats)
        {
            int per = Mathf.Max(1, _settings.scorePerWave);
            // With scorePerWave 1000, 3 waves and 1500 kills gives 3000 + 999 = 3999. Kills are
            // capped at per - 1, so they never add up to a wave. With per at 1 they add nothing.
            return WavesCleared * per + Mathf.Min(stats.Kills, per - 1); // waves dominate; kills tiebreak
        }

        public override string FormatScore(int score)
        {
            int per = Mathf.Max(1, _settings.scorePerWave);
            // Inverse of ComputeScore: 3999 shows as 3 waves and 999 kills. A capped kill count
            // shows as per - 1.
            return (score / per) + "  (" + (score % per) + " kills)";
        }

        // ------------------------- Internals -------------------------

        private void BeginIntermission(float seconds)
        {
            Phase = WavePhase.Intermission;
            // Negative delays start the wave on the next Tick.
            _phaseEndsAt = Now + Mathf.Max(0f, seconds);
        }

        private void StartWave(int wave)
        {
            Wave = wave;
            Released = 0;
            KilledThisWave = 0;
            // Short-circuit order means BeginBossWave runs only on a configured boss wave with
            // bosses present. If it returns false, the wave runs as a normal one.
            IsBossWave = Bosses != null && _settings.IsBossWave(wave) && Bosses.BeginBossWave(wave);
            if (IsBossWave)
            {
                // The boss is half the wave, by definition — CountForWave's floor doesn't apply.
                WaveTotal = Mathf.Max(0, Mathf.RoundToInt(_settings.EscortForWave(wave) * CountScale));
                BuildRoster(wave, WaveTotal, allowBrutes: false); // brutes would eat the boss's breathing room
                Pickups?.Restock(); // a boss wave is the restock beat
            }
            else
            {
                // Floor of 1 matters: a normal wave only clears from a kill, so an empty one would
                // never end.
                WaveTotal = Mathf.Max(1, Mathf.RoundToInt(_settings.CountForWave(wave) * CountScale));
                BuildRoster(wave, WaveTotal, allowBrutes: true);
            }

            Phase = WavePhase.Fighting;
            _nextReleaseAt = Now; // a husk may go immediately
        }

        /// <summary>
        /// Assemble this wave's combination in a throwaway roster. It's decided before
        /// release, so clusters arrive in mixed order rather than runner bursts. The
        /// front few are walkers (a wave never opens on a flurry); everything else is
        /// shuffled.
        /// </summary>
        private void BuildRoster(int wave, int total, bool allowBrutes)
        {
            _roster.Clear();
            if (total <= 0) return;

            // Example: total 10, brute share 0.1 and runner share 0.25 give 1 brute,
            // RoundToInt(2.5) = 2 runners and 7 walkers.
            int brutes = allowBrutes ? Mathf.RoundToInt(total * _settings.BruteShareForWave(wave)) : 0;
            int runners = Mathf.RoundToInt(total * _settings.RunnerShareForWave(wave));
            if (allowBrutes && wave >= _settings.brutesFromWave) brutes = Mathf.Max(1, brutes);
            if (wave >= _settings.runnersFromWave) runners = Mathf.Max(1, runners);
            // Runners take only what the brutes leave, so walkers never go negative from the
            // runner count.
            runners = Mathf.Min(runners, total - brutes);

            for (int i = 0; i < total; i++)
            {
                // Laid out as brutes, then runners, then walkers, so the walkers sit at the tail.
                if (i < brutes) _roster.Add(_settings.brute);
                else if (i < brutes + runners) _roster.Add(_settings.runner);
                else _roster.Add(_settings.walker);
            }

            // Swapping the head with the tail puts up to two walkers in front. With no walkers,
            // clearance is 0 and the whole roster is shuffled.
            int clearance = Mathf.Min(2, total - brutes - runners); // a wave opens on walkers
            for (int i = 0; i < clearance; i++) Swap(i, total - 1 - i);

            // Fisher-Yates over indices clearance..end; the opening walkers stay fixed.
            for (int i = _roster.Count - 1; i > clearance; i--) Swap(i, clearance + _rng.Next(i - clearance + 1));
        }

        private void Swap(int a, int b)
        {
            HuskVariant t = _roster[a];
            _roster[a] = _roster[b];
            _roster[b] = t;
        }

        private void Release()
        {
            if (Released >= WaveTotal) return;
            float now = Now;
            if (now < _nextReleaseAt) return;

            // A boss owns the arena during its intro. Held, not timed-through: the
            // clock doesn't accrue against the wave while the player is being told.
            if (IsBossWave && Bosses.IntroActive) return;

            // Boss waves use the lower of the two caps; MaxAliveScale scales either.
            int cap = IsBossWave
                ? Mathf.Min(_settings.maxAlive, _settings.bossMaxAlive)
                : _settings.maxAlive;
            // Example: maxAlive 12, bossMaxAlive 6, scale 1.5 gives 9 on a boss wave.
            cap = Mathf.RoundToInt(cap * MaxAliveScale);
            // pairChance is the chance that one visit releases two husks.
            int burst = _rng.NextDouble() < _settings.pairChance ? 2 : 1;
            float speedScale = _settings.SpeedScaleForWave(Wave);
            for (int i = 0; i < burst && Released < WaveTotal; i++)
            {
                // Hitting the cap still falls through to a full release interval, unlike a failed
                // spawn.
                if (_husks.AliveCount >= cap) break;

                // Roster indexed by Released: the Max Alive cap and spawn-spot misses above
                // leave gaps, so counting spawns could skip part of the queue for good.
                if (_husks.TrySpawn(_roster[Released], speedScale) == null)
                {
                    // Site space frees up within a moment — come back soon instead of
                    // burning a full release interval on an empty visit.
                    _nextReleaseAt = now + 0.25f;
                    return;
                }
                // Advances only on a successful spawn, so a failed slot is retried with the same
                // variant.
                Released++;
            }

            float interval = _settings.releaseInterval.Sample(_rng) * _settings.ReleaseScaleForWave(Wave);
            // The sampled interval is scaled per wave and never drops below minReleaseInterval.
            _nextReleaseAt = now + Mathf.Max(_settings.minReleaseInterval, interval);
        }

        private void OnHuskKilled(Husk h, bool headshot)
        {
            // Kills outside Fighting don't count. Boss summons weren't in the roster,
            // so they don't advance the wave.
            if (Phase != WavePhase.Fighting) return;
            // Pickups see every Fighting kill, summons included.
            Pickups?.OnHuskKilled(h, headshot);
            if (Bosses == null || !Bosses.IsSummon(h)) KilledThisWave++;
            CheckCleared();
        }

        /// <summary>
        /// A boss's summon: a husk the wave's count doesn't track. Null while no wave
        /// is being fought.
        /// </summary>
        public Husk SpawnSummon(HuskVariant variant)
        {
            // Summons skip the release cap and the roster.
            if (Phase != WavePhase.Fighting) return null;
            return _husks.TrySpawn(variant, _settings.SpeedScaleForWave(Wave));
        }

        private void CheckCleared()
        {
            // Uses >= rather than ==, so the clear is never missed.
            if (Phase != WavePhase.Fighting || KilledThisWave < WaveTotal) return;
            // A boss wave whose roster is dead is not cleared while bosses or summons live.
            if (IsBossWave && Bosses != null && (Bosses.BossesAlive || Bosses.SummonsAlive > 0)) return;

            // Counted before anyone is notified, so listeners and ComputeScore see the new total.
            WavesCleared++;
            if (Coop)
            {
                // The Coop layer handles the clear.
                CoopWaveCleared?.Invoke(Wave);
            }
            else
            {
                // Solo reports through the global event. Coop reports only through
                // CoopWaveCleared.
                GameEvents.RaiseWaveCleared(Wave);
            }

            Pickups?.OnWaveCleared(); // before the regen beat, so a disk overrun reads correctly
            if (!Coop)
                _health.Heal(_settings.regenPerWave); // the run's one safety valve besides pickups

            // BannerProgress runs over this window: with bannerSeconds 2 and 0.5 s left, it reads
            // 0.75.
            _bannerUntil = Now + _settings.bannerSeconds;
            BeginIntermission(_settings.intermissionSeconds);
        }

        private void OnPlayerDied()
        {
            // Only the first death ends the session. A mode never entered has no host to end.
            if (Phase == WavePhase.GameOver || _host == null) return;
            Phase = WavePhase.GameOver;
            _resultsTitle = "OVERRUN AT WAVE " + Mathf.Max(1, Wave);
            _host.EndSession();
        }
    }
}
