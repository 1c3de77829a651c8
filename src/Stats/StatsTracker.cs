using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Player;
using HeadPoper.Progression;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Stats
{
    /// <summary>Event-driven facts pushed to <see cref="StatsService"/>. Pure — no Unity types.</summary>
    public readonly struct KillEvent
    {
        public readonly string WeaponId;
        public readonly bool Headshot, OneTap;
        public readonly float Distance;
        /// <summary>
        /// This is -1 when the enemy is not a bot.
        /// </summary>
        public readonly float SinceSpawn;
        public readonly string Enemy;
        /// <summary>
        /// A value of 0 is never matched against the last shot when choosing the distance origin.
        /// </summary>
        public readonly int ShotId;
        public readonly float Time;
        public KillEvent(string weaponId, bool headshot, bool oneTap, float distance, float sinceSpawn, string enemy, int shotId, float time)
        { WeaponId = weaponId; Headshot = headshot; OneTap = oneTap; Distance = distance; SinceSpawn = sinceSpawn; Enemy = enemy; ShotId = shotId; Time = time; }
    }

    /// <summary>
    /// The scene-scoped bridge from gameplay events into the persistent stats
    /// service. Counts what <see cref="GameEvents"/> says happened, and ignores
    /// facts that arrive after ModeManager has ended the session.
    /// </summary>
    public sealed class StatsTracker : MonoBehaviour
    {
        /// <summary>
        /// This is the fallback enemy kind, and the only kind whose time since spawn is measured.
        /// </summary>
        const string EnemyBot = "bot";

        StatsService _svc;
        GameContext _ctx;
        ModeManager _modes;
        WeaponAds _ads;
        PlayerMotor _motor;

        /// <summary>
        /// This is the fallback when an event carries no weapon id. Equip events set it even while
        /// not accepting.
        /// </summary>
        string _weaponId;
        Vector3 _lastOrigin;
        int _lastShotId;
        /// <summary>
        /// These are the motor totals at the last frame, used for per-frame deltas.
        /// </summary>
        float _lastTravelled, _lastSprinted;
        /// <summary>
        /// This is shared by the waves and defense reads. It is reset on restart so wave numbers
        /// are reported again.
        /// </summary>
        int _lastWave;
        /// <summary>
        /// This makes Unsubscribe run once, since OnDisable and OnDestroy both call it.
        /// </summary>
        bool _subscribed;
        /// <summary>
        /// The end of a session the mode ended, held until the event that ended it is counted:
        /// ModeManager hears shots, hits and kills first, so this tracker hears that event after
        /// SessionEnded. It is saved then, or at the end of the frame.
        /// </summary>
        SessionEndInfo _pendingEnd;

        public void Configure(StatsService service, GameContext context, ModeManager modes)
        {
            _svc = service; _ctx = context; _modes = modes;
            _ads = context.Player != null ? context.Player.Ads : null;
            _motor = context.Player != null ? context.Player.Motor : null;
            // Take the baseline first, so the first Update counts only movement after
            // configuration and not the motor's whole total.
            SampleMotor();

            GameEvents.ShotFired += OnShot;
            GameEvents.TargetHit += OnHit;
            GameEvents.TargetKilled += OnKilled;
            GameEvents.PlayerDamaged += OnDamaged;
            GameEvents.PlayerDied += OnDied;
            GameEvents.ReloadFinished += OnReload;
            GameEvents.DryFired += OnDryFire;
            GameEvents.WeaponEquipped += OnEquipped;
            GameEvents.WaveCleared += OnWaveCleared;
            GameEvents.XpAwarded += OnXp;
            GameEvents.PickupCollected += OnPickup;
            GameEvents.SprintChanged += OnSprint;
            GameEvents.SessionStarted += OnSessionStarted;
            GameEvents.SessionEnded += OnSessionEnded;
            GameEvents.BossSpawned += OnBossSpawned;
            GameEvents.BossDefeated += OnBossDefeated;
            modes.Restarted += OnRestarted;
            _subscribed = true;

            // The mode and arena are already chosen by the time the module installs.
            OnRestarted();
        }

        void OnDisable() { Unsubscribe(); }
        void OnDestroy() { Unsubscribe(); }

        void Unsubscribe()
        {
            if (!_subscribed) return;
            _subscribed = false;
            GameEvents.ShotFired -= OnShot;
            GameEvents.TargetHit -= OnHit;
            GameEvents.TargetKilled -= OnKilled;
            GameEvents.PlayerDamaged -= OnDamaged;
            GameEvents.PlayerDied -= OnDied;
            GameEvents.ReloadFinished -= OnReload;
            GameEvents.DryFired -= OnDryFire;
            GameEvents.WeaponEquipped -= OnEquipped;
            GameEvents.WaveCleared -= OnWaveCleared;
            GameEvents.XpAwarded -= OnXp;
            GameEvents.PickupCollected -= OnPickup;
            GameEvents.SprintChanged -= OnSprint;
            GameEvents.SessionStarted -= OnSessionStarted;
            GameEvents.SessionEnded -= OnSessionEnded;
            GameEvents.BossSpawned -= OnBossSpawned;
            GameEvents.BossDefeated -= OnBossDefeated;
            if (_modes != null) _modes.Restarted -= OnRestarted;
            CommitEnd();
            // A tracker torn down mid-session must not leak its session across the
            // next game: abort rather than commit a partial run.
            if (_svc != null && _svc.SessionOpen) _svc.AbortSession();
        }

        /// <summary>True while facts seen now belong to the session being summarised.
        /// False with no mode, while paused, and once the session has ended and its last event
        /// is counted.</summary>
        bool Accepting => _modes != null && _modes.HasMode && !_modes.IsPaused && (!_modes.SessionEnded || _pendingEnd != null);

        string ModeId => _modes != null && _modes.HasMode ? _modes.CurrentMode.Id : null;
        string ArenaId => _ctx.ArenaDefinition != null ? _ctx.ArenaDefinition.id : null;

        void OnRestarted()
        {
            CommitEnd();
            _svc.SetContext(ModeId, ArenaId);
            _lastWave = 0;
        }

        // --------------------------------------------------------------- shots
        void OnShot(ShotInfo shot)
        {
            if (!Accepting) return;
            // The origin is remembered so a kill from this same shot is measured from it.
            _lastOrigin = shot.Origin;
            _lastShotId = shot.ShotId;
            // ADS counts from half blend upward, and with no Ads component every shot is hip.
            bool ads = _ads != null && _ads.Blend >= 0.5f;
            // There is one entry per shot, on target if any pellet landed, whatever the pellet
            // count.
            _svc.RecordShot(shot.WeaponId ?? _weaponId, shot.PelletsOnTarget > 0, ads);
            CommitEnd();
        }

        void OnHit(HitInfo hit)
        {
            if (!Accepting) return;
            _svc.RecordHit(hit.WeaponId ?? _weaponId, hit.IsHeadshot, hit.Damage, EnemyKind(hit.Target));
            CommitEnd();
        }

        void OnKilled(Target target, bool headshot)
        {
            if (!Accepting || target == null) return;
            var hit = target.LastHit;
            // A one-tap is a headshot kill whose killing hit alone dealt full health; the 0.01
            // absorbs float error.
            bool oneTap = headshot && hit.Killed && hit.Damage >= target.MaxHealth - 0.01f;
            // LastHit can name another target, and then the target's own position is used.
            Vector3 at = hit.Target == target ? hit.Point : target.transform.position;
            // The origin is the last shot's origin if that shot made this hit, else the camera,
            // else the last shot origin.
            float dist = Vector3.Distance(hit.ShotId != 0 && hit.ShotId == _lastShotId ? _lastOrigin : _ctx.Player != null && _ctx.Player.Camera != null ? _ctx.Player.Camera.transform.position : _lastOrigin, at);
            string enemy = EnemyKind(target);
            float sinceSpawn = enemy == EnemyBot ? Time.time - target.SpawnTime : -1f;
            _svc.RecordKill(new KillEvent(hit.WeaponId ?? _weaponId, headshot, oneTap, dist, sinceSpawn, enemy, hit.ShotId, Time.time));
            CommitEnd();
        }

        /// <summary>A boss appeared — counted at its appearance rather than at the
        /// kill, so an abandoned wave still says the boss was met. A boss announced
        /// while no mode is running (or after the session ended) is not counted.</summary>
        void OnBossSpawned(string bossId, Target target)
        {
            // Unlike Accepting, pause is not checked, so a boss met while paused still counts.
            if (_modes == null || !_modes.HasMode || _modes.SessionEnded) return;
            _svc.RecordBossEncounter(bossId);
        }

        /// <summary>A boss was killed: passed to the service whenever a mode is
        /// running.</summary>
        void OnBossDefeated(BossKillInfo info)
        {
            if (_modes == null || !_modes.HasMode) return;
            _svc.RecordBossKill(info);
        }

        /// <summary>
        /// Kinds are checked in order: stamped key, player avatar, husk variant, then bot. A husk
        /// without a variant counts as a bot.
        /// </summary>
        static string EnemyKind(Target target)
        {
            if (target == null) return null;
            // A stamped enemy key is authoritative when present.
            if (!string.IsNullOrEmpty(target.EnemyKey)) return target.EnemyKey;
            // Another player avatar is categorised apart from a bot kill.
            if (target.GetComponent<Net.NetAvatar>() != null) return "player";
            if (target.TryGetComponent(out Targets.Husks.Husk husk) && husk.Variant != null)
            {
                switch (husk.Variant.kind)
                {
                    case Targets.Husks.HuskKind.Runner: return "runner";
                    case Targets.Husks.HuskKind.Brute: return "brute";
                    // Any husk kind other than Runner and Brute counts as walker.
                    default: return "walker";
                }
            }
            return EnemyBot;
        }

        void OnDamaged(float amount, Vector3 from)
        {
            if (Accepting) _svc.RecordPlayerDamage(amount);
        }

        void OnDied()
        {
            if (Accepting) _svc.RecordDeath();
        }

        void OnReload(WeaponDefinition weapon)
        {
            if (Accepting) _svc.RecordReload();
        }

        void OnDryFire(WeaponDefinition weapon)
        {
            if (Accepting) _svc.RecordDryFire();
        }

        void OnEquipped(WeaponDefinition weapon)
        {
            _weaponId = weapon != null ? weapon.id : null;
        }

        void OnWaveCleared(int wave)
        {
            // This needs a mode only, so a wave cleared while paused or after the session ended
            // still counts.
            if (_modes != null && _modes.HasMode) _svc.RecordWaveCleared(wave);
        }

        void OnXp(int amount, string reason)
        {
            // Career XP, counted once per award as it is earned.
            _svc.AddXp(amount);
        }

        void OnPickup(bool weapon)
        {
            if (Accepting) _svc.RecordPickup(weapon);
        }

        void OnSprint(bool sprinting)
        {
            // Only the switch into sprinting counts, once per sprint.
            if (sprinting && Accepting) _svc.RecordSprint();
        }

        // ------------------------------------------------------------ session

        void OnSessionStarted()
        {
            // Context is refreshed before BeginSession so the session opens with the current mode
            // and arena.
            _svc.SetContext(ModeId, ArenaId);
            var mode = _modes.CurrentMode;
            _svc.BeginSession(new SessionInfo
            {
                Mode = mode.Id,
                Arena = ArenaId,
                Challenge = mode is Modes.Challenges.ChallengeMode c ? c.Definition?.id : null,
                Loadout = Loadout(),
            });
        }

        /// <summary>
        /// Returns "primary,secondary", one id alone when the other slot is empty, or the current
        /// weapon id with no inventory.
        /// </summary>
        string Loadout()
        {
            var inv = _ctx.Player != null ? _ctx.Player.Inventory : null;
            if (inv == null) return _weaponId;
            string first = inv.GetSlot(WeaponSlot.Primary)?.Id;
            string second = inv.GetSlot(WeaponSlot.Secondary)?.Id;
            return string.IsNullOrEmpty(first) ? second : string.IsNullOrEmpty(second) ? first : first + "," + second;
        }

        void OnSessionEnded()
        {
            if (!_svc.SessionOpen || _modes == null || !_modes.HasMode) return;
            var mode = _modes.CurrentMode;
            // This is false when the event comes before the mode ended its session, and a scored
            // mode then records QUIT and no new best.
            bool scored = _modes.SessionEnded;

            var info = new SessionEndInfo { Duration = _modes.Stats.Elapsed(_modes.Now) };

            // Challenges that run waves report their wave too, and defense is read only when no
            // waves mode is found.
            if (CurrentWaves(mode) is { } waves) info.Wave = waves.Wave;
            else if (mode is Modes.Defense.DefenseMode defense) info.Wave = defense.Wave;

            if (mode is Modes.Challenges.ChallengeMode ch)
            {
                var o = ch.Outcome;
                info.Stars = o != null ? o.Stars : 0;
                // No outcome gives QUIT. Otherwise it is "1 STAR", "N STARS" or FAILED.
                info.Result = o == null ? "QUIT"
                    : o.Succeeded ? o.Stars + (o.Stars == 1 ? " STAR" : " STARS")
                    : "FAILED";
            }
            else if (mode.IsScored)
            {
                info.Scored = scored;
                info.Score = mode.ComputeScore(_modes.Stats);
                // Only a completed scored run can be a new best, and only by strictly beating the
                // stored best.
                info.NewBest = scored && info.Score > BestScores.Get(mode.Id);
                if (!scored) info.Result = "QUIT";
                else if (mode is IResultLineProvider provider && !string.IsNullOrEmpty(provider.ResultLine))
                    info.Result = provider.ResultLine;
                else if (mode is Modes.Waves.WavesMode) info.Result = "WAVE " + Mathf.Max(1, info.Wave);
                else if (mode is OneShotMode) info.Result = "STREAK " + info.Score;
                else info.Result = "SCORE " + info.Score;
            }
            else info.Result = "PRACTICE";
            _pendingEnd = info;
            if (!scored) CommitEnd();
        }

        /// <summary>Saves the held end of the session, if there is one.</summary>
        void CommitEnd()
        {
            if (_pendingEnd == null) return;
            _svc.EndSession(_pendingEnd);
            _pendingEnd = null;

            // Save progression now rather than wait for the next despawn — a
            // handoff straight to the menu must not lose it.
            ProgressionService.Current?.SaveIfDirty();
        }

        static Modes.Waves.WavesMode CurrentWaves(IGameMode mode)
        {
            if (mode is Modes.Waves.WavesMode w) return w;
            if (mode is Modes.Challenges.ChallengeMode c) return c.Waves;
            return null;
        }

        // -------------------------------------------------------------- motor

        void Update()
        {
            if (_svc == null) return;
            bool accepting = Accepting;
            // Time and the weapon reading are passed only while accepting.
            if (accepting) _svc.Tick(Time.deltaTime, _weaponId);

            // Distance comes off the motor's running totals rather than being
            // re-derived from positions. It is still counted only while accepting,
            // and implausible jumps are ignored.
            if (_motor != null)
            {
                float travelled = _motor.DistanceTravelled;
                float sprinted = _motor.SprintDistance;
                // A negative delta or one of 5 m or more in one frame is dropped, and a bad sprint
                // delta is dropped on its own.
                float dTravel = travelled - _lastTravelled, dSprint = sprinted - _lastSprinted;
                if (accepting && dTravel >= 0f && dTravel < 5f)
                    _svc.AddDistance(dTravel, dSprint >= 0f && dSprint < 5f ? dSprint : 0f);
                // This is always re-based, even when not accepting, so movement while paused or
                // after the session is discarded instead of arriving later as one delta.
                _lastTravelled = travelled; _lastSprinted = sprinted;
            }

            if (accepting)
            {
                // Deepest wave actually REACHED, straight off the mode while it is
                // running.
                if (_modes.CurrentMode is Modes.Waves.WavesMode w && w.Wave != _lastWave)
                { _lastWave = w.Wave; _svc.RecordWaveReached(_lastWave); }

                // Same read for defense: the wave it reached, once, the moment it
                // is reached.
                if (_modes.CurrentMode is Modes.Defense.DefenseMode d && d.Wave != _lastWave)
                { _lastWave = d.Wave; _svc.RecordModeWave(_lastWave); }
            }
        }

        void LateUpdate()
        {
            CommitEnd();
        }

        void SampleMotor()
        {
            if (_motor == null) return;
            _lastTravelled = _motor.DistanceTravelled;
            _lastSprinted = _motor.SprintDistance;
        }
    }
}
