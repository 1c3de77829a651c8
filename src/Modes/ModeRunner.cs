/*
 * Runs the selected game mode. ModeManager owns the mode list, the SessionStats and the running,
 * ended and paused flags, forwards global shot, hit and kill events to the current mode, and
 * serves as the IModeHost whose BeginSession and EndSession the modes call. Restart resets the
 * stats, spawner, player and weapon and enters the mode again. EndSession stops the clock and, for
 * scored modes, records the best through BestScores and plays a two-second end beat before raising
 * SessionFinished and the flow's Finished event. ModesModule registers the modes' metadata and
 * creates a manager for each game context.
 */
using System;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Player;
using HeadPoper.Progression;
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Modes
{
    public static class BestScores
    {
        public static int Get(string modeId)
        {
            var p = ProgressionService.Current;
            // Without a progression service, scores fall back to PlayerPrefs, which give 0 when no
            // key exists.
            if (p == null) return GetLegacy(modeId);
            return p.GetBestScore(modeId);
        }

        public static bool TrySet(string modeId, int score)
        {
            var p = ProgressionService.Current;
            if (p != null) return p.TrySetBestScore(modeId, score);
            // The fallback writes only a strictly higher score, so an equal score returns false
            // and leaves the record.
            if (score <= GetLegacy(modeId)) return false;
            PlayerPrefs.SetInt(Key(modeId), score);
            PlayerPrefs.Save();
            return true;
        }

        public static int GetLegacy(string modeId) => PlayerPrefs.GetInt(Key(modeId), 0);

        public static bool HasLegacy(string modeId) => PlayerPrefs.HasKey(Key(modeId));

        /// <summary>
        /// One key per mode id, for example hp.best.timed.
        /// </summary>
        static string Key(string modeId) => $"hp.best.{modeId}";
    }

    public sealed class SessionResult
    {
        public IGameMode Mode;
        public SessionStats Stats;
        public int Score;
        public int PreviousBest;
        public bool NewBest;
        public float Elapsed;
        public float KillsPerMinute;
    }

    public sealed class ModeManager : MonoBehaviour, IModeHost,
        HeadPoper.Core.Flow.ISessionController
    {
        GameContext _ctx;
        IGameMode[] _modes;
        int _index;
        /// <summary>
        /// True from Restart until Shutdown, and most handlers and Update do nothing while it is
        /// false.
        /// </summary>
        bool _entered;

        bool _running;
        /// <summary>
        /// Set by EndSession and cleared only by Restart, so a finished attempt can't start a new
        /// session by itself.
        /// </summary>
        bool _ended;
        bool _paused;

        public const float EndBeatSeconds = 2f;
        Coroutine _endBeat;

        public static ModeManager Current { get; private set; }

        public float Now => Time.time;

        public IGameMode CurrentMode => _modes[_index];
        public int CurrentIndex => _index;
        public int ModeCount => _modes.Length;
        public IGameMode GetMode(int i) => _modes[i];
        public SessionStats Stats { get; } = new SessionStats();
        public ModeSettings Settings { get; } = new ModeSettings();

        public bool IsPaused => _paused;
        public bool SessionEnded => _ended;
        public bool SessionRunning => _running;
        public SessionRequest Request { get; private set; }

        public bool HasMode => _entered;
        public SessionResult LastResult { get; private set; }

        public bool InEndBeat { get; private set; }
        public event Action<EndBeatInfo> EndBeatStarted;

        public event Action Restarted;
        public event Action<SessionResult> SessionFinished;

        /// <summary>
        /// Maps the flow controller's Finished event onto a private event that fires right after
        /// SessionFinished when the end beat is over.
        /// </summary>
        event Action HeadPoper.Core.Flow.ISessionController.Finished
        {
            add => FinishedForFlow += value;
            remove => FinishedForFlow -= value;
        }
        event Action FinishedForFlow;

        /// <summary>
        /// Null while no mode is entered.
        /// </summary>
        string HeadPoper.Core.Flow.ISessionController.CurrentModeId => _entered ? CurrentMode.Id : null;

        internal void Initialize(GameContext ctx)
        {
            Current = this;
            _ctx = ctx;
            // TimedMode gets the shared Settings, and index 0, free practice, is the starting
            // mode.
            _modes = new IGameMode[]
            {
                new FreePracticeMode(),
                new TimedMode(Settings),
                new OneShotMode(),
            };
            _index = 0;
            _entered = false;
            Stats.Reset();

            ctx.Modes = this;
            ApplyWeaponGate();

            GameEvents.ShotFired += OnShotFired;
            GameEvents.TargetHit += OnTargetHit;
            GameEvents.TargetKilled += OnTargetKilled;
        }

        void OnDestroy()
        {
            Shutdown();
            GameEvents.ShotFired -= OnShotFired;
            GameEvents.TargetHit -= OnTargetHit;
            GameEvents.TargetKilled -= OnTargetKilled;
            if (Current == this) Current = null;
            // Shutdown unpauses only when a mode was entered, so the time scale is reset here in
            // every case.
            Time.timeScale = 1f;
        }

        public void AddMode(IGameMode mode)
        {
            // Null and the same instance twice are ignored, but Ids aren't checked, so IndexOf
            // finds the first mode with a matching Id.
            if (mode == null || Array.IndexOf(_modes, mode) >= 0) return;
            Array.Resize(ref _modes, _modes.Length + 1);
            _modes[_modes.Length - 1] = mode;
        }

        public int IndexOf(string modeId)
        {
            for (int i = 0; i < _modes.Length; i++)
                if (_modes[i].Id == modeId) return i;
            return -1;
        }

        public bool SelectMode(string modeId, SessionRequest request = null)
        {
            // A null id picks the first mode, and an unknown id returns false without changing
            // Request.
            int index = modeId == null ? 0 : IndexOf(modeId);
            if (index < 0) return false;
            Request = request;
            SetMode(index);
            return true;
        }

        public void SetMode(int index)
        {
            if (index < 0 || index >= _modes.Length) return;
            // Exit runs only when switching, but Restart calls Enter in either case, so selecting
            // the same mode enters it again without an Exit.
            if (_entered && index != _index) CurrentMode.Exit(this);
            _index = index;
            Restart();
        }

        public void Shutdown()
        {
            CancelEndBeat();
            if (!_entered) return;
            // SessionEnded is raised only for a running session, so listeners get it only after a
            // SessionStarted.
            if (_running) GameEvents.RaiseSessionEnded();
            _running = false;
            _entered = false;
            CurrentMode.Exit(this);
            SetPaused(false);
        }

        public void Restart()
        {
            CancelEndBeat();
            if (_running) GameEvents.RaiseSessionEnded();
            _running = false;
            _ended = false;
            LastResult = null;
            Stats.Reset();
            _entered = true;
            // Stats are reset and the mode entered before the world is reset, and the weapon gate
            // is applied again afterwards because _ended was just cleared.
            CurrentMode.Enter(this);
            _ctx.Spawner.ResetAll();
            _ctx.Player.ResetTo(_ctx.Arena.PlayerSpawnPosition, _ctx.Arena.PlayerSpawnRotation);
            _ctx.Weapon.ResetState();
            ApplyWeaponGate();
            Restarted?.Invoke();
        }

        public void SetPaused(bool paused)
        {
            _paused = paused;
            // Realtime modes keep the time scale at 1 while paused, and all other modes freeze at
            // 0.
            bool realtime = _entered && CurrentMode is IRealtimeMode;
            Time.timeScale = paused && !realtime ? 0f : 1f;
            ApplyWeaponGate();
        }

        public void BeginSession()
        {
            if (_running || _ended) return;
            _running = true;
            Stats.StartClock(Now);
            GameEvents.RaiseSessionStarted();
        }

        public void EndSession()
        {
            // Repeated calls do nothing, and a session that never started stops the clock without
            // raising SessionEnded.
            if (_ended) return;
            bool wasRunning = _running;
            _running = false;
            _ended = true;
            Stats.StopClock(Now);
            ApplyWeaponGate();
            if (wasRunning) GameEvents.RaiseSessionEnded();

            var mode = CurrentMode;
            // Unscored modes stop here, with no result, no end beat and no SessionFinished.
            if (!mode.IsScored) return;

            int score = mode.ComputeScore(Stats);
            // Read before TrySet, so it holds the record this run was compared against.
            int prev = BestScores.Get(mode.Id);
            bool newBest = BestScores.TrySet(mode.Id, score);
            LastResult = new SessionResult
            {
                Mode = mode,
                Stats = Stats,
                Score = score,
                PreviousBest = prev,
                NewBest = newBest,
                Elapsed = Stats.Elapsed(Now),
                KillsPerMinute = Stats.KillsPerMinute(Now),
            };

            // Modes that don't derive from GameModeBase get a neutral description built from their
            // ResultsTitle.
            var end = mode is GameModeBase gm
                ? gm.DescribeEnd()
                : new EndBeatInfo(mode.ResultsTitle, null, EndBeatKind.Neutral);
            // A null subtitle becomes the label and the score, for example "STREAK  7" in one-shot
            // mode.
            if (end.Subtitle == null)
                end = new EndBeatInfo(end.Title,
                    $"{mode.ScoreLabel}  {mode.FormatScore(score)}", end.Kind, end.Stars);

            InEndBeat = true;
            // Pause input is held off for the end beat and released by the routine or by
            // CancelEndBeat.
            if (_ctx.Player != null && _ctx.Player.Input != null)
                _ctx.Player.Input.SuppressPause = true;
            EndBeatStarted?.Invoke(end);

            var rig = _ctx.Player;
            // The death camera plays only when the player is dead in a mode that isn't realtime,
            // aimed from the player toward the last attacker, or with a zero direction when there
            // was none.
            if (rig != null && rig.Health != null && rig.Health.IsDead
                && rig.DeathCam != null && !(mode is IRealtimeMode))
            {
                Vector3 threat = rig.Health.HasLastAttacker
                    ? rig.Health.LastAttackerPosition - rig.transform.position
                    : Vector3.zero;
                rig.DeathCam.Play(threat);
            }

            // The handle is kept so that Restart or Shutdown can cancel the beat before results
            // are delivered.
            _endBeat = StartCoroutine(EndBeatRoutine());
        }

        System.Collections.IEnumerator EndBeatRoutine()
        {
            yield return new WaitForSeconds(EndBeatSeconds);
            _endBeat = null;
            InEndBeat = false;
            if (_ctx.Player != null && _ctx.Player.Input != null)
                _ctx.Player.Input.SuppressPause = false;
            SessionFinished?.Invoke(LastResult);
            FinishedForFlow?.Invoke();
        }

        void CancelEndBeat()
        {
            if (_endBeat != null) StopCoroutine(_endBeat);
            _endBeat = null;
            // Input is restored only when an end beat was actually running.
            if (!InEndBeat) return;
            InEndBeat = false;
            if (_ctx != null && _ctx.Player != null && _ctx.Player.Input != null)
                _ctx.Player.Input.SuppressPause = false;
        }

        void ApplyWeaponGate()
        {
            // Firing is allowed only while a mode is entered, not paused and not ended, and this
            // is recomputed after each change to those flags.
            if (_ctx != null && _ctx.Weapon != null)
                _ctx.Weapon.CanFire = _entered && !_paused && !_ended;
        }

        void Update()
        {
            if (_paused || !_entered) return;

            // The restart key does nothing in realtime modes. It goes through GameFlow.Retry when
            // this context is the flow's world, and restarts directly only when there is no flow
            // world and no transition.
            if (_ctx.Input.Restart.WasPressedThisFrame()
                && CurrentMode is not IRealtimeMode)
            {
                if (HeadPoper.Core.Flow.GameFlow.World == _ctx)
                    HeadPoper.Core.Flow.GameFlow.Retry();
                else if (HeadPoper.Core.Flow.GameFlow.World == null
                         && !HeadPoper.Core.Flow.GameFlow.IsTransitioning)
                    Restart();
            }

            // Tick stops after the end, so the timed mode doesn't keep reaching its end check.
            if (!_ended) CurrentMode.Tick(this);
        }

        bool Accepting => _entered && !_paused && !_ended;

        void OnShotFired(ShotInfo shot)
        {
            if (!Accepting) return;
            // Stats are recorded before the mode runs its hook, so a shot or hit that ends the
            // session is still counted.
            Stats.RecordShot(shot.HitTarget);
            CurrentMode.OnShotFired(this, in shot);
        }

        void OnTargetHit(HitInfo hit)
        {
            if (!Accepting) return;
            Stats.RecordHit(hit.IsHeadshot);
            CurrentMode.OnTargetHit(this, in hit);
        }

        void OnTargetKilled(Target target, bool wasHeadshot)
        {
            if (!Accepting) return;
            // Time to kill is the current time minus the target's spawn time.
            Stats.RecordKill(wasHeadshot, Time.time - target.SpawnTime);
            CurrentMode.OnTargetKilled(this, target, wasHeadshot);
        }
    }

    [GameModule(Order = 100)]
    public sealed class ModesModule : IGameModule, IPersistentModule
    {
        /// <summary>
        /// App-level install registers the three modes' metadata, while the context-level install
        /// below creates a ModeManager for each game context.
        /// </summary>
        public void Install(AppServices app)
        {
            ModeCatalog.Register(FreePracticeMode.Info);
            ModeCatalog.Register(TimedMode.Info);
            ModeCatalog.Register(OneShotMode.Info);
        }

        public void Install(GameContext context)
        {
            context.CreateSystemObject("ModeManager").AddComponent<ModeManager>().Initialize(context);
        }
    }
}
