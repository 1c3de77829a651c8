using System;
using System.Collections.Generic;
using UnityEngine;
using HeadPoper.Progression;

namespace HeadPoper.Stats {
    /// <summary>
    /// What the live session is being played as. The provider names it
    /// and everything else is filled in as it happens.
    /// </summary>
    public sealed class SessionInfo {
        public string Mode;
        public string Arena;
        public string Challenge;
        public string Loadout;
    }

    /// <summary>
    /// The bits of a run only the end of it knows.
    /// </summary>
    public sealed class SessionEndInfo {
        public float Duration;
        public bool Scored;
        public int Score;
        public bool NewBest;
        public int Wave;
        public int Stars;
        public string Result;
    }

    /// <summary>
    /// The single place stats get counted.
    ///
    /// It does not listen. Callers call in when the thing happens.
    /// A shot that hit and a shot that killed are different events:
    /// the gun knows about hits, only the enemy knows it died.
    /// </summary>
    public sealed class StatsService {
        // A kill this soon after the last one is a combo, in seconds.
        public const float MultiKillWindow = 1f;

        // A session with no shots, no kills and less time than this is
        // not kept.
        public const float MinSessionSeconds = 5f;

        /// <summary>
        /// Indexed in step with RecordCatalog.All: _records[i] is the live entry for catalog record
        /// i, and the two snapshot arrays hold its value and set flag as they stood at
        /// BeginSession.
        /// </summary>
        private readonly ProgressionService _progression;
        private readonly RecordEntry[] _records;
        private readonly float[] _snapshot;
        private readonly bool[] _snapshotSet;

        private SessionSummary _live;
        private string _modeId;
        private string _arenaId;
        private StatBlock _mode;
        private StatBlock _arena;

        // The weapon block is looked up on every shot, so cache the last one.
        private string _weaponId;
        private StatBlock _weapon;

        private int _killStreak;
        private int _headshotStreak;
        private int _noMiss;
        private int _missRun;
        /// <summary>
        /// Far enough in the past that the first kill can never fall inside MultiKillWindow, so it
        /// always starts a chain at 1.
        /// </summary>
        private float _lastKillTime = -100f;
        // Kills per weapon id during the live session; the top one becomes
        // the session's top weapon.
        private readonly Dictionary<string, int> _sessionWeaponKills = new Dictionary<string, int>(4);
        private int _chain;

        /// <summary>
        /// 0 stands for an unknown shot and never starts a collateral.
        /// </summary>
        private int _lastKillShotId;
        private bool _collateralCounted;

        private float _runDamage;

        public static StatsService Current { get; set; }

        /// <summary>
        /// Without a progression service the stats live in a fresh PlayerStats tied to no profile,
        /// Dirty does nothing and no legacy import runs.
        /// </summary>
        public StatsService(ProgressionService progression) {
            _progression = progression;
            PlayerProfile profile = progression != null ? progression.Profile : null;
            Data = profile != null ? profile.stats : new PlayerStats();
            Data.Normalize();

            IReadOnlyList<RecordDefinition> defs = RecordCatalog.All;
            _records = new RecordEntry[defs.Count];
            _snapshot = new float[defs.Count];
            _snapshotSet = new bool[defs.Count];
            // Every catalog record gets an entry, added to Data.records if the profile lacks one,
            // so _records never holds null.
            for (int i = 0; i < defs.Count; i++) {
                RecordEntry entry = Data.FindRecord(defs[i].Id);
                if (entry == null) {
                    entry = new RecordEntry { id = defs[i].Id };
                    Data.records.Add(entry);
                }
                _records[i] = entry;
            }

            if (profile != null) ImportLegacy(profile);

            // Keep the references pointing at the live profile when it is reset.
            if (progression != null) progression.ProfileReset += Rebind;
        }

        /// <summary>
        /// The catalog does not change, so _records keeps its length and only its entries are
        /// re-pointed at the new profile.
        /// </summary>
        private void Rebind() {
            PlayerProfile profile = _progression.Profile;
            Data = profile.stats;
            Data.Normalize();

            IReadOnlyList<RecordDefinition> defs = RecordCatalog.All;
            for (int i = 0; i < defs.Count; i++) {
                RecordEntry entry = Data.FindRecord(defs[i].Id);
                if (entry == null) {
                    entry = new RecordEntry { id = defs[i].Id };
                    Data.records.Add(entry);
                }
                _records[i] = entry;
                // Cleared so nothing is celebrated against the previous profile's values until the
                // next BeginSession takes a snapshot.
                _snapshotSet[i] = false;
            }
            _live = null;
            LastSession = null;
            _headshotStreak = 0;
            _chain = 0;
            // Mode and arena blocks belong to the old Data. Their ids are kept, and SetContext's
            // null check looks the blocks up again in the new Data. Until then nothing is filed
            // per mode or arena.
            _mode = null;
            _arena = null;
            // Clearing the id as well stops WeaponBlock from returning the cached block from the
            // old profile.
            _weaponId = null;
            _weapon = null;
            // Runs again for the new profile. Whether it imports depends on that profile's own
            // legacyImported flag.
            ImportLegacy(profile);
        }

        public PlayerStats Data { get; private set; }
        public StatBlock Lifetime { get { return Data.lifetime; } }

        /// <summary>
        /// The running session, or null when nothing is being counted.
        /// </summary>
        public SessionSummary Live { get { return _live; } }

        /// <summary>The session that just ended - what the results screen reads.</summary>
        public SessionSummary LastSession {
            get; private set;
        }

        public bool SessionOpen { get { return _live != null; } }

        /// <summary>
        /// Headshot kills in a row, ended by a miss, a body hit or a
        /// kill that was not a headshot.
        /// </summary>
        public int CurrentHeadshotStreak { get { return _headshotStreak; } }

        public event Action KillRecorded;
        public event Action<SessionSummary> SessionCompleted;
        public event Action Progressed;

        /// <summary>
        /// Which mode and arena everything that follows is filed under.
        /// </summary>
        public void SetContext(string modeId, string arenaId) {
            // The null check re-resolves an unchanged id after Rebind dropped the block. A null id
            // leaves the block null, and nothing is filed for it.
            if (modeId != _modeId || _mode == null) {
                _modeId = modeId;
                _mode = modeId != null ? PlayerStats.GetOrAdd(Data.modes, modeId) : null;
            }
            if (arenaId != _arenaId || _arena == null) {
                _arenaId = arenaId;
                _arena = arenaId != null ? PlayerStats.GetOrAdd(Data.arenas, arenaId) : null;
            }
        }

        private StatBlock WeaponBlock(string weaponId) {
            if (string.IsNullOrEmpty(weaponId)) return null;
            // Reference comparison first, since the caller usually passes the same string instance
            // on every shot. The value comparison covers equal copies.
            if (ReferenceEquals(weaponId, _weaponId) || weaponId == _weaponId) return _weapon;
            _weaponId = weaponId;
            _weapon = PlayerStats.GetOrAdd(Data.weapons, weaponId);
            return _weapon;
        }

        // session
        public void BeginSession(SessionInfo info) {
            // A null info changes nothing, and any session already open stays open.
            if (info == null) return;
            SetContext(info.Mode, info.Arena);
            LastSession = null;

            // A session already open is replaced here without being folded into the totals.
            _live = new SessionSummary {
                mode = info.Mode,
                arena = info.Arena,
                challenge = info.Challenge,
                loadout = info.Loadout
            };
            _sessionWeaponKills.Clear();
            _killStreak = _headshotStreak = _noMiss = _missRun = _chain = 0;
            _lastKillTime = -100f;
            _lastKillShotId = 0;
            _runDamage = 0f;

            // Snapshot the record table as a plain copy, so a beat is judged
            // against what stood when the session began.
            for (int i = 0; i < _records.Length; i++) {
                _snapshot[i] = _records[i].value;
                _snapshotSet[i] = _records[i].set;
            }
        }

        /// <summary>
        /// Close the session and fold it in. Returns the summary for the
        /// results screen, or null if nothing was being counted.
        /// </summary>
        public SessionSummary EndSession(SessionEndInfo info) {
            SessionSummary done = _live;
            if (done == null) return null;
            // A missing end info counts as zero duration, no score and no wave, so an empty
            // session is then dropped.
            if (info == null) info = new SessionEndInfo();

            done.duration = Mathf.Max(0f, info.Duration);
            done.scored = info.Scored;
            done.score = info.Score;
            done.newBest = info.NewBest;
            // The larger of the wave counted during play and the wave reported at the end.
            done.wave = Mathf.Max(done.wave, info.Wave);
            done.stars = info.Stars;
            done.result = info.Result ?? string.Empty;
            done.date = PlayerStats.Now();

            // A session that was only the menu loading and then a quit is
            // not worth a record of "0 kills in 0:04".
            if (done.shots == 0 && done.kills == 0 && done.duration < MinSessionSeconds) {
                _live = null;
                // Nothing is folded in, no event is raised and the results screen gets nothing.
                LastSession = null;
                return null;
            }

            Data.lifetime.sessions++;
            if (_mode != null) { _mode.sessions++; _mode.mostKills = Mathf.Max(_mode.mostKills, done.kills); }
            if (_arena != null) { _arena.sessions++; _arena.mostKills = Mathf.Max(_arena.mostKills, done.kills); }
            Data.lifetime.mostKills = Mathf.Max(Data.lifetime.mostKills, done.kills);
            Data.FoldArenaMode(done);
            if (Data.firstSession == 0) Data.firstSession = done.date;
            // Local clock, so a session ending between midnight and 5 am counts.
            if (DateTime.Now.Hour < 5) Data.nightSessions++;

            string top = null;
            int topKills = 0;
            // Strictly greater, so on a tie the first weapon met in enumeration keeps the spot.
            // With no kills, top stays null.
            foreach (KeyValuePair<string, int> kv in _sessionWeaponKills) {
                if (kv.Value > topKills) {
                    topKills = kv.Value; top = kv.Key;
                }
            }
            done.topWeapon = top;

            // Session records, credited to the session's top weapon.
            Offer("session_kills", done.kills, top);
            Offer("session_hs_kills", done.headshotKills, top);
            Offer("session_one_taps", done.oneTaps, top);
            // Minimum samples keep tiny sessions out of the ratio records. Without them, 2 hits
            // from 2 shots would set 100% accuracy.
            if (done.shots >= RecordCatalog.AccuracyMinShots) Offer("session_accuracy", done.Accuracy, top);
            if (done.kills >= RecordCatalog.HeadshotPercentMinKills) Offer("session_hs_pct", done.HeadshotKillPercent, top);
            if (done.duration >= RecordCatalog.KpmMinSeconds) Offer("session_kpm", done.KillsPerMinute, top);
            Offer("longest_session", done.duration, top);

            Data.history.Add(done);
            while (Data.history.Count > PlayerStats.HistoryLimit) Data.history.RemoveAt(0);
            LastSession = done;
            _live = null;
            Dirty();
            // _live is already null, so handlers see SessionOpen false and LastSession set to this
            // summary.
            SessionCompleted?.Invoke(done);
            return done;
        }

        /// <summary>
        /// Drop the open session without writing it down.
        /// </summary>
        public void AbortSession() {
            // Nothing is counted, but LastSession and the streak counters are left as they are.
            _live = null;
        }

        // shooting
        /// <summary>
        /// One round leaving the muzzle, hit or not. Called by the thing
        /// that decides a shot happened - the gun - which is the only
        /// thing that knows "I actually fired".
        /// </summary>
        public void RecordShot(string weaponId, bool onTarget, bool ads) {
            // Lifetime is always counted. A null block (empty weapon id, or no mode or arena
            // context) is skipped inside Shot.
            Shot(Data.lifetime, onTarget, ads);
            Shot(WeaponBlock(weaponId), onTarget, ads);
            Shot(_mode, onTarget, ads);
            Shot(_arena, onTarget, ads);
            if (_live != null) {
                _live.shots++;
                if (onTarget) _live.shotsOnTarget++;
            }

            if (onTarget) {
                _noMiss++;
                _missRun = 0;
                // Records are offered even without an open session. They are stored but not
                // celebrated.
                Offer("no_miss", _noMiss, weaponId);
                if (_live != null && _noMiss > _live.bestNoMiss) _live.bestNoMiss = _noMiss;
            } else {
                _noMiss = 0;
                // A miss breaks the combo and the headshot streak.
                _killStreak = 0;
                _headshotStreak = 0;
                _missRun++;
                Offer("miss_streak", _missRun, weaponId);
            }
            Dirty();
        }

        /// <summary>
        /// Every shot lands in exactly one of ads or hip, so adsShots + hipShots always equals
        /// shots.
        /// </summary>
        private static void Shot(StatBlock b, bool onTarget, bool ads) {
            if (b == null) return;
            b.shots++;
            if (ads) { b.adsShots++; if (onTarget) b.adsOnTarget++; }
            else { b.hipShots++; if (onTarget) b.hipOnTarget++; }
            if (onTarget) b.shotsOnTarget++;
        }

        /// <summary>
        /// A round landed and did damage.
        /// </summary>
        public void RecordHit(string weaponId, bool head, float damage, string enemy) {
            Hit(Data.lifetime, head, damage);
            Hit(WeaponBlock(weaponId), head, damage);
            Hit(_mode, head, damage);
            Hit(_arena, head, damage);
            // A per-enemy block is created the first time that enemy id is hit.
            if (enemy != null) Hit(PlayerStats.GetOrAdd(Data.enemies, enemy), head, damage);

            if (_live != null) {
                _live.hits++;
                if (head) _live.headshots++; else _live.bodyShots++;
                _live.damageDealt += damage;
            }

            // A body hit ends the headshot streak.
            if (!head) _headshotStreak = 0;
            Dirty();
        }

        private static void Hit(StatBlock b, bool head, float damage) {
            if (b == null) return;
            b.hits++;
            if (head) b.headshots++; else b.bodyShots++;
            b.damageDealt += damage;
        }

        /// <summary>
        /// A target died, and `k` says how. This is the one place a kill
        /// is counted.
        /// </summary>
        public void RecordKill(in KillEvent k) {
            // Looked up once so the kill and the headshot streak update the same weapon block.
            StatBlock w = WeaponBlock(k.WeaponId);

            Kill(Data.lifetime, k);
            Kill(w, k);
            Kill(_mode, k);
            Kill(_arena, k);
            // Kills with no enemy id are counted everywhere except per enemy.
            if (k.Enemy != null) Kill(PlayerStats.GetOrAdd(Data.enemies, k.Enemy), k);

            if (_live != null) {
                _live.kills++;
                if (k.Headshot) _live.headshotKills++;
                if (k.OneTap) _live.oneTaps++;
                // Kills with no weapon id count toward the session but can never make a top
                // weapon.
                if (!string.IsNullOrEmpty(k.WeaponId)) {
                    int n;
                    _sessionWeaponKills.TryGetValue(k.WeaponId, out n);
                    _sessionWeaponKills[k.WeaponId] = n + 1;
                }
            }

            // Every kill extends this streak. Only a miss or a death ends it.
            _killStreak++;
            Offer("kill_streak", _killStreak, k.WeaponId);
            if (_live != null && _killStreak > _live.bestKillStreak) _live.bestKillStreak = _killStreak;
            if (k.Headshot) {
                _headshotStreak++;
                Offer("hs_streak", _headshotStreak, k.WeaponId);
                if (_live != null && _headshotStreak > _live.bestStreak) _live.bestStreak = _headshotStreak;
                Streak(Data.lifetime);
                Streak(w);
                Streak(_mode);
                Streak(_arena);

                // A distance of 0 or less is treated as unknown and offered to no distance record.
                if (k.Distance > 0f) {
                    Offer("longest_hs", k.Distance, k.WeaponId);
                    if (_live != null && k.Distance > _live.longestHeadshot) _live.longestHeadshot = k.Distance;
                }
            } else {
                _headshotStreak = 0;
            }

            // A kill right at the spawn does not count as the fastest kill.
            if (k.SinceSpawn >= RecordCatalog.FastestKillFloor) {
                Offer("fastest_kill", k.SinceSpawn, k.WeaponId);
                if (_live != null) {
                    // 0 means no fastest kill yet this session.
                    if (_live.fastestKill <= 0f || k.SinceSpawn < _live.fastestKill) _live.fastestKill = k.SinceSpawn;
                }
            }

            // Each gap is measured from the previous kill, not from the chain's first. Kills at
            // 10.0, 10.8 and 11.5 give chains 1, 2 and 3, and a kill at 13.0 restarts at 1. k.Time
            // must be on the same clock for every kill.
            _chain = k.Time - _lastKillTime <= MultiKillWindow ? _chain + 1 : 1;
            _lastKillTime = k.Time;
            if (_chain >= 2) {
                // Each bucket counts as the chain reaches it.
                if (_chain == 2) { Data.multiKills++; Data.doubleKills++; if (_live != null) _live.multiKills++; }
                else if (_chain == 3) Data.tripleKills++;
                else if (_chain == 4) Data.quadKills++;
                Offer("multi_kill", _chain, k.WeaponId);
                if (_live != null && _chain > _live.biggestMultiKill) _live.biggestMultiKill = _chain;
            }

            // Two kills from the same shot are a collateral. 0 is an unknown
            // shot and must never join unrelated kills together.
            if (k.ShotId != 0 && k.ShotId == _lastKillShotId) {
                // Counted once per shot, however many kills it takes: three kills from the same
                // shot id add 1.
                if (!_collateralCounted) Data.collaterals++;
                _collateralCounted = true;
            } else {
                // A kill from another shot in between resets this, so a later kill from the first
                // shot no longer pairs with it.
                _lastKillShotId = k.ShotId;
                _collateralCounted = false;
            }

            Dirty();
            KillRecorded?.Invoke();
        }

        private static void Kill(StatBlock b, in KillEvent k) {
            if (b == null) return;
            b.kills++;
            if (k.Headshot) b.headshotKills++;
            if (k.OneTap) b.oneTaps++;
        }

        // A streak reached inside a mode/arena block is judged against that
        // block's own best.
        private void Streak(StatBlock b) {
            if (b != null && _headshotStreak > b.bestStreak) b.bestStreak = _headshotStreak;
        }

        // the player
        /// <summary>
        /// Damage the player actually took.
        /// </summary>
        public void RecordPlayerDamage(float amount) {
            // Zero or negative amounts are ignored. Damage taken is not kept per weapon.
            if (amount <= 0f) return;
            Data.lifetime.damageTaken += amount;
            if (_mode != null) _mode.damageTaken += amount;
            if (_arena != null) _arena.damageTaken += amount;
            if (_live != null) _live.damageTaken += amount;

            // Runs from BeginSession on and decides flawless_wave. Later waves stay non-flawless
            // once any damage is taken.
            _runDamage += amount;
            Dirty();
        }

        public void RecordDeath() {
            Data.lifetime.deaths++;
            if (_mode != null) _mode.deaths++;
            if (_arena != null) _arena.deaths++;
            if (_live != null) _live.deaths++;
            // A death ends the kill streak but leaves the headshot and no-miss streaks running.
            _killStreak = 0;
            Dirty();
        }

        public void RecordReload() {
            Data.reloads++;
            if (_live != null) _live.reloads++;
            Dirty();
        }

        public void RecordDryFire() {
            Data.dryFires++;
            Dirty();
        }

        public void RecordPickup(bool weapon) {
            Data.pickups++;
            if (weapon) Data.weaponPickups++; else Data.ammoPickups++;
            Dirty();
            Progressed?.Invoke();
        }

        // the modes
        /// <summary>
        /// A wave began.
        /// </summary>
        public void RecordWaveReached(int wave) {
            if (wave <= 0) return;
            // Credited to the weapon last looked up, not necessarily the one held now.
            Offer("highest_wave", wave, _weaponId);
            if (_mode != null && wave > _mode.bestWave) _mode.bestWave = wave;
            if (_arena != null && wave > _arena.bestWave) _arena.bestWave = wave;
            if (_modeId != null && _arenaId != null) {
                StatBlock ab = PlayerStats.GetOrAdd(Data.arenaModes, PlayerStats.ArenaModeKey(_arenaId, _modeId));
                if (wave > ab.bestWave) ab.bestWave = wave;
            }
            if (Data.lifetime.bestWave < wave) Data.lifetime.bestWave = wave;
            if (_live != null && wave > _live.wave) _live.wave = wave;
            Dirty();
        }

        // A mode's level reached, kept per mode and arena but not as the
        // lifetime wave record.
        public void RecordModeWave(int wave) {
            // Unlike RecordWaveReached, this neither offers highest_wave nor raises the lifetime
            // bestWave.
            if (wave <= 0) return;
            if (_mode != null && wave > _mode.bestWave) _mode.bestWave = wave;
            if (_arena != null && wave > _arena.bestWave) _arena.bestWave = wave;
            if (_modeId != null && _arenaId != null) {
                StatBlock ab = PlayerStats.GetOrAdd(Data.arenaModes, PlayerStats.ArenaModeKey(_arenaId, _modeId));
                if (wave > ab.bestWave) ab.bestWave = wave;
            }
            if (_live != null && wave > _live.wave) _live.wave = wave;
            Dirty();
        }

        public void RecordBossEncounter(string bossId) {
            if (string.IsNullOrEmpty(bossId)) return;
            Data.GetOrAddBoss(bossId).encounters++;
            Dirty();
        }

        public void RecordBossKill(in Core.BossKillInfo info) {
            if (string.IsNullOrEmpty(info.BossId)) return;
            BossRecord b = Data.GetOrAddBoss(info.BossId);
            b.kills++;
            if (info.Flawless) b.flawless++;
            if (info.PrecisionOnly) b.precisionOnly++;
            if (info.PairCompleted) b.pairs++;
            // Fights of 1 second or less never count as fastest. A fastest of 0 means none
            // recorded yet.
            if (info.FightSeconds > 1f) {
                if (b.fastest <= 0f || info.FightSeconds < b.fastest) b.fastest = info.FightSeconds;
                Offer("fastest_boss", info.FightSeconds, _weaponId);
            }
            if (_live != null) _live.bossKills++;
            Dirty();
            Progressed?.Invoke();
        }

        public void RecordWaveCleared(int wave) {
            Data.wavesCleared++;
            // Flawless while the run has taken no damage so far.
            if (_runDamage <= 0f) Offer("flawless_wave", wave, _weaponId);
            Dirty();
            Progressed?.Invoke();
        }

        // time
        /// <summary>
        /// Seconds played, counted whether or not a session is open -
        /// lifetime time must not depend on a session having opened first.
        /// </summary>
        public void Tick(float dt, string weaponId) {
            // Zero or negative steps are ignored, so a paused frame adds nothing.
            if (dt <= 0f) return;
            Data.timePlayed += dt;
            Data.lifetime.seconds += dt;
            if (_mode != null) _mode.seconds += dt;
            if (_arena != null) _arena.seconds += dt;
            // `weaponId` is the weapon held at the moment.
            StatBlock w = WeaponBlock(weaponId);
            if (w != null) w.seconds += dt;
            Dirty();
        }

        public void AddDistance(float metres, float sprintMetres) {
            if (metres > 0f) Data.distance += metres;
            if (sprintMetres > 0f) Data.sprintDistance += sprintMetres;
        }

        public void RecordSprint() {
            Data.sprints++;
            Dirty();
        }

        // XP goes to the open session, or to the one that just ended.
        public void AddXp(int amount) {
            // With no open session and no ended one, the XP is not kept here.
            if (amount <= 0) return;
            if (_live != null) {
                _live.xp += amount;
                return;
            }
            if (LastSession != null) LastSession.xp += amount;
        }

        // records
        /// <summary>
        /// The live record for an id, or null for one the catalog does not
        /// know. Read-only in spirit.
        /// </summary>
        public RecordEntry GetRecord(string id) {
            // Valid because _records shares the catalog's indexing.
            int i = RecordCatalog.IndexOf(id);
            return i < 0 ? null : _records[i];
        }

        private void Offer(string id, float value, string weaponId) {
            int i = RecordCatalog.IndexOf(id);
            if (i < 0) return;

            RecordDefinition def = RecordCatalog.All[i];
            RecordEntry e = _records[i];
            if (!def.IsBetter(value, e)) return;

            e.set = true;
            e.value = value;
            e.date = PlayerStats.Now();
            e.mode = _modeId;
            e.arena = _arenaId;
            e.weapon = weaponId;

            // The record itself is already stored. Only the celebration needs an open session.
            if (_live == null || !def.Celebrate) return;
            // Only a record that already stood when the session began, and
            // was actually beaten, is celebrated.
            if (!_snapshotSet[i]) return;
            // The small margin keeps a float equal to the old record from counting as a beat.
            bool real = def.HigherIsBetter
                ? value > _snapshot[i] + 0.0001f
                : value < _snapshot[i] - 0.0001f;
            if (!real) return;

            // One beat per record per session.
            List<RecordBeat> beats = _live.records;
            for (int j = 0; j < beats.Count; j++) {
                if (beats[j].id != id) continue;
                // Only the latest value is kept, and previous stays the snapshot. A streak record
                // of 10 pushed to 11 and then 12 gives one beat: 12, previous 10.
                beats[j].value = value;
                return;
            }
            beats.Add(new RecordBeat { id = id, value = value, previous = _snapshot[i] });
        }

        // Raise a record to at least `value`, without a date or a beat.
        private void Seed(string id, float value) {
            RecordEntry e = GetRecord(id);
            if (e == null || value <= 0f) return;
            if (e.set && e.value >= value) return;
            e.set = true;
            e.value = value;
        }

        // migration
        /// <summary>
        /// Pull what an old profile already knows into the new home.
        /// Runs once, and only ever raises - it cannot take anything away.
        /// </summary>
        private void ImportLegacy(PlayerProfile profile) {
            // The flag lives on Data, so it is saved with the profile and the import happens once
            // per profile.
            if (Data.legacyImported) return;
            Data.legacyImported = true;

            StatBlock l = Data.lifetime;
            l.kills = Mathf.Max(l.kills, profile.lifetimeKills);
            l.headshotKills = Mathf.Max(l.headshotKills, profile.lifetimeHeadshotKills);
            l.shots = Mathf.Max(l.shots, profile.lifetimeShots);

            int os = profile.GetBestScore("oneshot");
            if (os > 0) Seed("hs_streak", os);

            int waves = profile.GetBestScore("waves");
            int spw = new global::HeadPoper.Modes.Waves.WaveSettings().scorePerWave;
            if (waves > 0) {
                // Max guards against a zero score per wave, and +1 makes any score below one
                // wave's worth wave 1. With 100 per wave, a best of 450 seeds wave 5.
                int w = waves / Mathf.Max(1, spw) + 1;
                Seed("highest_wave", w);
                l.bestWave = Mathf.Max(l.bestWave, w);
            }
            Dirty();
        }

        private void Dirty() {
            // A no-op when the service was built without progression.
            _progression?.MarkDirty();
        }

        /// <summary>
        /// Runs before scene load, so a service from an earlier play session in the editor is not
        /// reused when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;
    }
}
