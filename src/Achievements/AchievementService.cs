using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Progression;
using HeadPoper.Stats;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;

namespace HeadPoper.Achievements
{
    /// <summary>
    /// The achievement engine. Progress is read off the durable stats of <see cref="StatsService"/>;
    /// no second counters live here.
    ///
    /// Evaluation runs on kills, progress updates, completed sessions, level-ups and unlocks.
    /// Completion is one-way: the first time a target is met the date is kept, the earned event
    /// is raised and the XP reward granted. Retroactive checks use the same path with `retro` set.
    /// </summary>
    public sealed class AchievementService
    {
        /// <summary>
        /// Set by AchievementsModule; cleared when the host is destroyed and again at subsystem
        /// registration.
        /// </summary>
        public static AchievementService Current { get; set; }

        readonly ProgressionService _progression;
        readonly StatsService _stats;
        /// <summary>
        /// Cache of Profile.achievements keyed by id, so the earned checks never scan the profile
        /// list.
        /// </summary>
        readonly Dictionary<string, EarnedAchievement> _earned = new(64);
        public List<AchievementDefinition> RetroAwarded { get; } = new();
        readonly AchievementContext _ctx = new();
        bool _evaluating;
        /// <summary>
        /// Set when Evaluate is called while a pass is already running; asks the running loop for
        /// one more pass.
        /// </summary>
        bool _again;

        public AchievementService(ProgressionService progression, StatsService stats)
        {
            _progression = progression;
            _stats = stats;
            // If the profile holds two records with the same id, the later one wins in the cache.
            foreach (var e in Profile.achievements) _earned[e.id] = e;
            if (_stats != null)
            {
                _stats.KillRecorded += OnKill;
                _stats.SessionCompleted += OnSession;
                _stats.Progressed += OnKill;
            }
            GameEvents.LevelUp += OnLevel;
            GameEvents.ItemUnlocked += OnUnlocked;
            // This instance's method becomes the global finish resolver; Dispose clears it only
            // while it still points here.
            WeaponFinishes.Resolver = EquippedFinish;
            if (_progression != null)
                _progression.ProfileReset += RebindProfile;
        }

        /// <summary>Rebuilds the earned cache and clears the retro summary after a profile reset.</summary>
        void RebindProfile()
        {
            _earned.Clear();
            RetroAwarded.Clear();
            foreach (var e in Profile.achievements) _earned[e.id] = e;
        }

        public void Dispose()
        {
            if (_stats != null)
            {
                _stats.KillRecorded -= OnKill;
                _stats.SessionCompleted -= OnSession;
                _stats.Progressed -= OnKill;
            }
            GameEvents.LevelUp -= OnLevel;
            GameEvents.ItemUnlocked -= OnUnlocked;
            // Delegates compare equal when target and method match, so a resolver installed by a
            // newer service is left alone.
            if (WeaponFinishes.Resolver == (Func<string, WeaponFinish>)EquippedFinish)
                WeaponFinishes.Resolver = null;
        }

        public PlayerProfile Profile => _progression.Profile;

        public event Action<AchievementDefinition, bool> Earned;

        public int EarnedCount
        {
            get
            {
                // Counts only ids still in the catalog, so earned records for removed ids are not
                // counted, unlike _earned.Count.
                int n = 0;
                var all = AchievementCatalog.All;
                for (int i = 0; i < all.Count; i++)
                    if (_earned.ContainsKey(all[i].Id)) n++;
                return n;
            }
        }

        public int TotalCount => AchievementCatalog.All.Count;

        public bool IsEarned(string id) => id != null && _earned.ContainsKey(id);

        public EarnedAchievement GetEarned(string id) => id != null && _earned.TryGetValue(id, out var e) ? e : null;

        public double ProgressOf(AchievementDefinition def)
        {
            // Passes no session, so session-based progress functions see Session as null here.
            Fill(null);
            return def.Evaluate(_ctx);
        }

        /// <summary>
        /// Backfills from existing stats: grants every achievement whose target is already met but
        /// that was never recorded (because its stat predates the achievements system). Only ever
        /// <i>adds</i> a missing completion; it never re-dates or removes one, so it is idempotent.
        /// Returns how many were granted.
        /// </summary>
        public int EvaluateRetroactive()
        {
            // RetroAwarded keeps growing across calls until a profile reset, so the count returned
            // is the difference.
            int before = RetroAwarded.Count;
            Evaluate(null, retro: true);
            return RetroAwarded.Count - before;
        }

        /// <summary>
        /// Also bound to Progressed, so progress updates trigger the same full pass as kills.
        /// </summary>
        void OnKill() => Evaluate(null, false);
        void OnSession(SessionSummary s) => Evaluate(s, false);
        void OnLevel(int level) => Evaluate(null, false);
        void OnUnlocked(UnlockKind kind, string id) => Evaluate(null, false);

        /// <summary>
        /// Reentrancy-guarded and iterative: granting an achievement can itself add an XP award
        /// (via <see cref="Earn"/>) that asks for another evaluation, so passes repeat while
        /// requested, up to four in total.
        /// </summary>
        public void Evaluate(SessionSummary session, bool retro)
        {
            // A nested call only flags another pass; the outer loop picks it up after the current
            // pass finishes.
            if (_evaluating) { _again = true; return; }
            _evaluating = true;
            try
            {
                for (int pass = 0; ; pass++)
                {
                    _again = false;
                    Fill(session);
                    var all = AchievementCatalog.All;
                    for (int i = 0; i < all.Count; i++)
                    {
                        var def = all[i];
                        // Earn adds to _earned at once, so a definition is never granted twice,
                        // even within one pass.
                        if (_earned.ContainsKey(def.Id)) continue;
                        // Session-only definitions are skipped when there is no session, so retro
                        // and kill-driven passes never grant them.
                        if (def.SessionOnly && session == null) continue;
                        // A progress function that throws reads as 0; for lower-is-better
                        // definitions 0 is never met.
                        if (def.IsMet(def.Evaluate(_ctx))) Earn(def, retro);
                    }
                    // Passes 0 to 3: at most four in total; a request made during the fourth is
                    // dropped.
                    if (!_again || pass >= 3) break;
                }
            }
            finally { _evaluating = false; }
        }

        void Fill(SessionSummary session)
        {
            _ctx.Profile = Profile;
            _ctx.Stats = Profile.stats;
            _ctx.Session = session;
        }

        void Earn(AchievementDefinition def, bool retro)
        {
            // Cache and profile are updated before any event is raised, so handlers that query
            // IsEarned or re-enter Evaluate see it as earned.
            var rec = new EarnedAchievement { id = def.Id, date = PlayerStats.Now(), retro = retro };
            _earned[def.Id] = rec;
            Profile.achievements.Add(rec);
            // Only marks dirty; saving is left to the caller.
            _progression.MarkDirty();
            if (retro) RetroAwarded.Add(def);
            Earned?.Invoke(def, retro);
            GameEvents.RaiseAchievementEarned(def.Id);
            // XP comes last: a level-up it triggers re-enters Evaluate and only sets _again.
            if (def.Xp > 0) _progression.AwardXp(def.Xp, "achievement");
        }

        // ---------------- rewards ----------------

        /// <summary>Whether the profile owns this reward, i.e. it came from an earned achievement.</summary>
        public bool Owns(RewardKind kind, string id)
        {
            // Ownership is derived from earned achievements, never stored per reward; a reward no
            // longer listed by any earned definition stops being owned.
            var all = AchievementCatalog.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (!_earned.ContainsKey(all[i].Id)) continue;
                var rs = all[i].Rewards;
                for (int r = 0; r < rs.Count; r++)
                    if (rs[r].Kind == kind && rs[r].Id == id) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first definition listing the reward, whether or not it is earned.
        /// </summary>
        public static AchievementDefinition SourceOf(RewardKind kind, string id)
        {
            var all = AchievementCatalog.All;
            for (int i = 0; i < all.Count; i++)
            {
                var rs = all[i].Rewards;
                for (int r = 0; r < rs.Count; r++)
                    if (rs[r].Kind == kind && rs[r].Id == id) return all[i];
            }
            return null;
        }

        /// <summary>Finishes applicable to this weapon id — weapon-specific first, then universal.</summary>
        public static List<WeaponFinish> FinishesFor(string weaponId)
        {
            var list = new List<WeaponFinish>();
            var all = WeaponFinishes.All;
            for (int i = 0; i < all.Count; i++) if (all[i].WeaponId == weaponId) list.Add(all[i]);
            for (int i = 0; i < all.Count; i++) if (all[i].WeaponId == null) list.Add(all[i]);
            return list;
        }

        public string EquippedFinishId(string weaponId)
        {
            // Returns the first matching entry; SetFinish keeps at most one entry per weapon.
            foreach (var p in Profile.cosmetics.finishes)
                if (p.key == weaponId) return p.value;
            return null;
        }

        public bool SetFinish(string weaponId, string finishId)
        {
            if (string.IsNullOrEmpty(weaponId)) return false;
            var list = Profile.cosmetics.finishes;
            // Null, empty or "factory" removes the entry and needs no ownership check.
            if (string.IsNullOrEmpty(finishId) || finishId == "factory")
            {
                list.RemoveAll(p => p.key == weaponId);
            }
            else
            {
                // Existence and fit are checked before ownership.
                if (!WeaponFinishes.TryGet(finishId, out var fin) || !fin.FitsWeapon(weaponId)) return false;
                if (!Owns(RewardKind.WeaponFinish, finishId)) return false;
                list.RemoveAll(p => p.key == weaponId);
                list.Add(new StringPair { key = weaponId, value = finishId });
            }
            _progression.MarkDirty();
            // Saves immediately rather than waiting for the next save point.
            _progression.SaveIfDirty();
            return true;
        }

        WeaponFinish EquippedFinish(string weaponId)
        {
            var id = EquippedFinishId(weaponId);
            if (id == null || !WeaponFinishes.TryGet(id, out var fin)) return null;
            // Ownership is checked again here, so a saved finish that is no longer owned resolves
            // to null.
            return Owns(RewardKind.WeaponFinish, id) ? fin : null;
        }

        public List<CrosshairColorDef> OwnedCrosshairColors()
        {
            var list = new List<CrosshairColorDef>();
            var all = CosmeticCatalog.CrosshairColors;
            for (int i = 0; i < all.Count; i++)
                if (Owns(RewardKind.CrosshairColor, all[i].Id)) list.Add(all[i]);
            return list;
        }

        public List<TitleDef> OwnedTitles()
        {
            var list = new List<TitleDef>();
            var all = CosmeticCatalog.Titles;
            for (int i = 0; i < all.Count; i++)
                if (Owns(RewardKind.Title, all[i].Id)) list.Add(all[i]);
            return list;
        }

        /// <summary>The equipped title's display name, or null. Cosmetic only — no scoring channel.</summary>
        public string TitleName
        {
            get
            {
                var id = Profile.cosmetics.title;
                // Same check as for finishes: a saved title that is no longer owned shows nothing.
                if (string.IsNullOrEmpty(id) || !Owns(RewardKind.Title, id)) return null;
                return CosmeticCatalog.FindTitle(id)?.Name;
            }
        }

        public bool SetTitle(string titleId)
        {
            if (!string.IsNullOrEmpty(titleId) && !Owns(RewardKind.Title, titleId))
                return false;
            // Null is stored as empty, which clears the title; clearing needs no ownership check.
            Profile.cosmetics.title = titleId ?? string.Empty;
            _progression.MarkDirty();
            _progression.SaveIfDirty();
            return true;
        }

        /// <summary>
        /// Runs before scene load even when domain reload is disabled, so a stale Current never
        /// carries into the next play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Current = null;
    }
}
