using System;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Modes;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Progression
{
    /// <summary>
    /// Owns the player profile: XP, level, unlocks, loadout, best scores, lifetime stats — and
    /// implements the weapon-side interfaces (IWeaponUnlocks, ILoadoutSource). The service is
    /// read via Current; without a store it runs on an in-memory profile that is never saved.
    /// </summary>
    public sealed class ProgressionService : IWeaponUnlocks, ILoadoutSource
    {
        private readonly ProgressionSettings _settings;
        private readonly ProfileStore _store;
        private readonly ArenaRegistry _arenas;

        private PlayerProfile _profile;

        /// <summary>
        /// True when the store reported a fresh profile at boot (no store at all counts as fresh).
        /// </summary>
        public bool IsNewProfile { get; }
        public bool IsDirty { get; private set; }

        public static ProgressionService Current { get; set; }

        public ProgressionService(ProgressionSettings settings, ProfileStore store, ArenaRegistry arenas = null)
        {
            _settings = settings ?? new ProgressionSettings();
            _store = store;
            _arenas = arenas;
            // Stays true when there is no store; Load overwrites it otherwise.
            var fresh = true;
            _profile = store != null ? store.Load(out fresh) : new PlayerProfile();
            IsNewProfile = fresh;
            // Silent at boot: no level-up or unlock events and no save, though any catch-up still
            // marks the profile dirty.
            Reconcile(announce: false);
        }

        public ProgressionSettings Settings => _settings;
        public ProfileStore Store => _store;
        public PlayerProfile Profile => _profile;

        // --- Level and XP --------------------------------------------------

        public int Level => _profile.level;
        public int TotalXp => _profile.xp;
        /// <summary>
        /// With defaults, level 2 starts at 600 XP, so 900 total XP is 300 into level 2.
        /// </summary>
        public int XpIntoLevel => _profile.xp - _settings.TotalXpForLevel(_profile.level);

        /// <summary>XP the current level needs; 0 at the cap (progress pins to full).</summary>
        public int XpForCurrentLevel =>
            _profile.level < _settings.maxLevel ? _settings.XpForNextLevel(_profile.level) : 0;

        public float LevelProgress
        {
            get
            {
                int span = XpForCurrentLevel;
                // Example: 300 into level 2, which needs 1583, gives about 0.19. At the cap the
                // span is 0 and progress reads full.
                return span > 0 ? Mathf.Clamp01(XpIntoLevel / (float)span) : 1f;
            }
        }

        public void AwardXp(int amount, string reason)
        {
            // Zero and negative amounts are dropped, so XP never decreases here.
            if (amount <= 0) return;
            // Comparing against the headroom avoids computing an overflowing sum; the total
            // saturates at int.MaxValue instead of wrapping.
            _profile.xp = amount > int.MaxValue - _profile.xp ? int.MaxValue : _profile.xp + amount;
            IsDirty = true;
            GameEvents.RaiseXpAwarded(amount, reason);
            // With announce on, a level change raises events and saves right away.
            Reconcile(announce: true);
        }

        // --- Unlocks -------------------------------------------------------

        public bool IsWeaponUnlocked(string weaponId)
        {
            return !string.IsNullOrEmpty(weaponId) && _profile.HasWeapon(weaponId);
        }

        /// <summary>
        /// IWeaponUnlocks.AllowsPickupTrial: may a locked weapon arrive through a pickup this run?
        /// </summary>
        public bool AllowsPickupTrial(string weaponId) => _settings.allowPickupTrials;

        public bool IsArenaUnlocked(string arenaId)
        {
            if (string.IsNullOrEmpty(arenaId)) return false;
            // Without a registry any non-empty id counts as open. An owned arena stays open
            // whatever its gate says now.
            if (_arenas == null || _profile.HasArena(arenaId)) return true;
            int gate = ArenaUnlockLevel(arenaId);
            // An unknown id gives -1 and never opens; gate 0 opens at any level.
            return gate >= 0 && gate <= _profile.level;
        }

        /// <summary>
        /// The level gate on an arena; -1 for an id no arena has, so a stale selection can never
        /// look unlocked.
        /// </summary>
        public int ArenaUnlockLevel(string arenaId)
        {
            if (_arenas == null) return 0;
            if (!_arenas.TryGet(arenaId, out var arena)) return -1;
            // A negative unlockLevel reads as 0.
            return Mathf.Max(0, arena.unlockLevel);
        }

        public int WeaponUnlockLevel(string weaponId) => _settings.WeaponUnlockLevel(weaponId);

        public bool UnlockWeapon(string weaponId) => UnlockAndSave(UnlockKind.Weapon, weaponId);
        public bool UnlockArena(string arenaId) => UnlockAndSave(UnlockKind.Arena, arenaId);

        private bool UnlockAndSave(UnlockKind kind, string id)
        {
            // An id that is already owned writes nothing and returns false.
            if (!Unlock(kind, id, announce: true)) return false;
            Save();
            return true;
        }

        /// <summary>
        /// Marks a challenge complete and grants the content registered for it. Content grants
        /// stay additive for the same reason level unlocks are: nothing a player owns can be
        /// taken back by a settings change.
        /// </summary>
        public int UnlockByChallenge(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return 0;
            var c = _profile.GetOrCreateChallenge(challengeId);
            // Dirty only on the first completion. Later calls still rescan the table and save.
            if (!c.completed) { c.completed = true; IsDirty = true; }
            int granted = 0;
            var table = _settings.challengeUnlocks;
            for (int i = 0; table != null && i < table.Length; i++)
            {
                // Every row for this challenge is granted, so one challenge can unlock several
                // items; Unlock skips rows already owned.
                if (table[i].challengeId != challengeId) continue;
                if (Unlock(table[i].kind, table[i].id, announce: true)) granted++;
            }
            // Saves even when nothing new was granted.
            Save();
            return granted;
        }

        /// <summary>
        /// Records a completed attempt: stars ratchet up, best value takes the stat's better
        /// direction, and any result with stars grants the challenge's content. Returns the
        /// stored record.
        /// </summary>
        public ChallengeProgress RecordChallengeResult(string challengeId, int stars, float value,
            bool higherIsBetter = true)
        {
            var c = _profile.GetOrCreateChallenge(challengeId);
            // Read before the update so the first starred result always sets bestValue, whatever
            // the stored default would compare as.
            bool hadAnyStars = c.stars > 0;
            // Attempts count every call, including zero-star ones.
            c.attempts++;
            // Stars only ratchet up and are stored within 0..3; a reported 5 is kept as 3.
            if (stars > c.stars) c.stars = Mathf.Clamp(stars, 0, 3);
            // Zero-star results never touch bestValue.
            if (stars > 0 && (!hadAnyStars || (higherIsBetter ? value > c.bestValue : value < c.bestValue)))
                c.bestValue = value;
            IsDirty = true;
            // This path saves the profile. A zero-star attempt is only marked dirty.
            if (stars > 0) UnlockByChallenge(challengeId);
            return c;
        }

        // --- Loadout (ILoadoutSource) ---------------------------------------

        public string GetLoadoutWeapon(WeaponSlot slot)
        {
            // Any slot other than Primary reads the secondary pick.
            return slot == WeaponSlot.Primary ? _profile.loadoutPrimary : _profile.loadoutSecondary;
        }

        /// <summary>
        /// Stores a loadout pick, guarded to the one handgun slot. Fail-closed: unlocked only.
        /// </summary>
        public bool TrySetLoadout(WeaponSlot slot, string weaponId)
        {
            // Fits fails for every slot but Secondary, so the write below can only land in the
            // secondary slot.
            if (!Fits(weaponId, slot)) return false;
            _profile.loadoutSecondary = weaponId;
            IsDirty = true;
            Save();
            return true;
        }

        // --- Best scores ---------------------------------------------------

        public int GetBestScore(string modeId) => _profile.GetBestScore(modeId);

        /// <summary>Stores a best score; returns true when it beat the previous one.</summary>
        public bool TrySetBestScore(string modeId, int score)
        {
            // A tie is not a new best; the score must strictly exceed the stored one.
            if (score <= _profile.GetBestScore(modeId)) return false;
            _profile.SetBestScore(modeId, score);
            IsDirty = true;
            Save();
            return true;
        }

        /// <summary>
        /// One-time import of v1 PlayerPrefs best scores into the profile.
        /// Keep-the-better against whatever the profile already holds. Never dual-write afterwards.
        /// </summary>
        public bool MigrateLegacyBestScores()
        {
            if (_profile.migratedPlayerPrefs) return false;
            // The flag is set before the loop and saved even when nothing was imported, so the
            // import runs once per profile.
            _profile.migratedPlayerPrefs = true;
            IsDirty = true;
            bool imported = false;
            var modes = _settings.legacyBestScoreModes;
            for (int i = 0; modes != null && i < modes.Length; i++)
            {
                if (!BestScores.HasLegacy(modes[i])) continue;
                int legacy = BestScores.GetLegacy(modes[i]);
                // Keep the better of the legacy value and the profile value.
                if (legacy > _profile.GetBestScore(modes[i]))
                {
                    _profile.SetBestScore(modes[i], legacy);
                    imported = true;
                }
            }
            Save();
            return imported;
        }

        // --- Lifetime stats --------------------------------------------------

        public void RecordShot()
        {
            // Counters only mark dirty. The runner's autosave and the session-end save write them.
            _profile.lifetimeShots++;
            IsDirty = true;
        }

        public void RecordKill(bool headshot)
        {
            _profile.lifetimeKills++;
            if (headshot) _profile.lifetimeHeadshotKills++;
            IsDirty = true;
        }

        public void MarkDirty() => IsDirty = true;

        // --- Persistence ------------------------------------------------------

        /// <summary>Writes the profile now. Clears the dirty flag on success.</summary>
        public bool Save()
        {
            // With no store nothing is written and the profile stays dirty.
            if (_store == null) return false;
            bool ok = _store.Save(_profile);
            // A failed write leaves the flag set so the next SaveIfDirty retries.
            if (ok) IsDirty = false;
            return ok;
        }

        /// <summary>Saves only when something changed since the last write (focus loss, menu entry).</summary>
        public void SaveIfDirty()
        {
            if (IsDirty) Save();
        }

        /// <summary>Raised after the profile is replaced in place, so dependents drop cached references.</summary>
        public event Action ProfileReset;

        /// <summary>
        /// Wipes XP, levels, unlocks, challenges and loadout back to the new-profile state. The old file is archived
        /// before being overwritten — progression is the one thing here that cannot be re-earned by replaying, so the
        /// reset never simply destroys the only copy. Every dependent is told afterwards.
        /// </summary>
        public bool ResetProgress()
        {
            if (_store == null) return false;
            try
            {
                // Saved first so the copied file holds the latest in-memory state.
                Save();
                // Local time to the second. Two resets in the same second overwrite the same
                // archive.
                string path = _store.Path + ".reset-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                if (System.IO.File.Exists(_store.Path)) System.IO.File.Copy(_store.Path, path, overwrite: true);
                else System.IO.File.WriteAllText(path, JsonUtility.ToJson(_profile, prettyPrint: true));
            }
            catch (Exception e)
            {
                // Archiving failed, so the profile is left untouched.
                Debug.LogError("[HeadPoper] Reset aborted, could not archive the profile: " + e.Message);
                return false;
            }
            _profile = new PlayerProfile();
            _profile.Normalize();
            // The silent reconcile grants the level-1 unlocks and fills the handgun slot without
            // raising events.
            Reconcile(announce: false);
            Save();
            // Raised after the save so listeners see the reset profile both in memory and on disk.
            ProfileReset?.Invoke();
            return true;
        }

        /// <summary>
        /// Re-reads the profile from disk, discarding unsaved in-memory changes.
        /// </summary>
        public void Reload()
        {
            if (_store == null) return;
            // The fresh flag is discarded; IsNewProfile keeps its boot value.
            _profile = _store.Load(out _);
            // Cleared before Reconcile so only the changes it makes mark the profile dirty again.
            IsDirty = false;
            Reconcile(announce: false);
        }

        // --- Reconciliation ---------------------------------------------------

        /// <summary>
        /// Bumps the level from total XP, applies every level unlock the profile has reached and
        /// heals a loadout left pointing at something it can no longer hold. Idempotent: unlocks
        /// are additive and XP only grows, so this is safe on every boot, load and award.
        /// </summary>
        private void Reconcile(bool announce)
        {
            bool changed = false;
            // With defaults, 2000 XP gives level 2, because level 3 starts at 600 + 1583 = 2183.
            int target = _settings.LevelForXp(_profile.xp);
            // One level per step, so each level raises its own event and its unlocks announce in
            // order. The level never goes down here: a stored level above the XP target stays.
            while (_profile.level < target)
            {
                _profile.level++;
                changed = true;
                if (announce) GameEvents.RaiseLevelUp(_profile.level);
                changed |= ApplyLevelUnlocks(announce);
            }
            // Runs even when no level changed, so unlock gates lowered in settings reach existing
            // profiles.
            changed |= ApplyLevelUnlocks(announce);

            // Heals a secondary pick that is no longer a known, owned handgun. BestHandgun always
            // returns a non-null id.
            if (!Fits(_profile.loadoutSecondary, WeaponSlot.Secondary))
            {
                string best = BestHandgun();
                if (_profile.loadoutSecondary != best) { _profile.loadoutSecondary = best; changed = true; }
            }
            if (changed)
            {
                IsDirty = true;
                // Silent passes only mark dirty; the autosave writes them later.
                if (announce) Save();
            }
        }

        private bool ApplyLevelUnlocks(bool announce)
        {
            bool changed = false;
            int level = _profile.level;
            var weapons = _settings.weaponUnlockLevels;
            for (int i = 0; weapons != null && i < weapons.Length; i++)
            {
                // Weapon rows have no lower bound: a row at level 0 or below unlocks at any level.
                if (weapons[i].level <= level) changed |= Unlock(UnlockKind.Weapon, weapons[i].id, announce);
            }
            if (_arenas != null)
            {
                var arenas = _arenas.All;
                for (int i = 0; i < arenas.Count; i++)
                {
                    int gate = arenas[i].unlockLevel;
                    // Arenas gated at 0 or below are not stored, since IsArenaUnlocked already
                    // treats them as open.
                    if (gate > 0 && gate <= level) changed |= Unlock(UnlockKind.Arena, arenas[i].id, announce);
                }
            }
            return changed;
        }

        /// <returns>True when the unlock was new.</returns>
        private bool Unlock(UnlockKind kind, string id, bool announce)
        {
            if (string.IsNullOrEmpty(id)) return false;
            var list = kind == UnlockKind.Weapon ? _profile.unlockedWeapons : _profile.unlockedArenas;
            // Duplicates return false, raise no event and leave the dirty flag alone.
            if (list.Contains(id)) return false;
            list.Add(id);
            IsDirty = true;
            // Runs after the add so Fits sees the new weapon as owned.
            if (kind == UnlockKind.Weapon) EquipIfSlotEmpty(id);
            if (announce) GameEvents.RaiseItemUnlocked(kind, id);
            return true;
        }

        /// <summary>
        /// A newly owned handgun takes the secondary slot when it holds no usable gun. A slot that
        /// already holds a gun stays put (the player may have chosen). The primary slot never moves.
        /// </summary>
        private void EquipIfSlotEmpty(string weaponId)
        {
            if (!WeaponRoster.IsHandgun(weaponId)) return;
            // Fits reads the current secondary pick.
            if (Fits(_profile.loadoutSecondary, WeaponSlot.Secondary)) return;
            _profile.loadoutSecondary = weaponId;
            IsDirty = true;
        }

        // --- ILoadoutSource ---------------------------------------------------

        /// <summary>
        /// Only the secondary slot is resolved; the primary returns null.
        /// For the secondary, an empty or illegal stored pick degrades to the strongest unlocked
        /// handgun, so the holstered gun is one the player owns.
        /// </summary>
        public string ResolveLoadoutWeapon(WeaponSlot slot, string preferredDefault)
        {
            if (slot != WeaponSlot.Secondary) return null;
            string stored = GetLoadoutWeapon(slot);
            if (Fits(stored, slot)) return stored;
            return BestHandgun();
        }

        /// <summary>The strongest unlocked handgun; the Nickel when none is owned.</summary>
        public string BestHandgun()
        {
            // Roster order runs weakest to strongest, so walking top-down finds the best owned gun.
            var order = WeaponRoster.HandgunOrder;
            for (int i = order.Length - 1; i >= 0; i--)
                if (IsWeaponUnlocked(order[i])) return order[i];
            // Returned even when it is not unlocked, so the result is never null.
            return "nickel";
        }

        public int FirstUnlockLevelFor(WeaponSlot slot)
        {
            int first = -1;
            var table = _settings.weaponUnlockLevels;
            for (int i = 0; table != null && i < table.Length; i++)
            {
                // Lowest level across the whole table regardless of slot; -1 when the table is
                // null or empty.
                if (first < 0 || table[i].level < first) first = table[i].level;
            }
            return first;
        }

        /// <summary>Fail-closed check: known, the right slot kind, and unlocked.</summary>
        private bool Fits(string weaponId, WeaponSlot slot)
        {
            // Handguns in the secondary slot only, so a stale save can never resolve into anything else.
            return slot == WeaponSlot.Secondary
                && WeaponRoster.IsHandgun(weaponId)
                && WeaponRegistry.TryGet(weaponId, out var def)
                && def.slot == slot
                && IsWeaponUnlocked(weaponId);
        }

        /// <summary>
        /// SubsystemRegistration runs on entering play mode before any scene loads, so Current does
        /// not carry over from a previous run when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;
    }

    /// <summary>One serialized table row: a weapon id and the level that unlocks it.</summary>
    [Serializable]
    public struct LevelUnlock
    {
        /// <summary>
        /// Unity serializes these public fields by name; renaming one drops the value stored in
        /// existing settings assets.
        /// </summary>
        public string id;
        public int level;

        public LevelUnlock(string id, int level)
        {
            this.id = id;
            this.level = level;
        }
    }

    /// <summary>
    /// One serialized challenge reward row: completing the named challenge grants a weapon or
    /// arena. Level unlocks always apply on top; this is how content is pinned to a challenge.
    /// </summary>
    [Serializable]
    public struct ChallengeUnlock
    {
        public string challengeId;
        public UnlockKind kind;
        public string id;

        public ChallengeUnlock(string challengeId, UnlockKind kind, string id)
        {
            this.challengeId = challengeId;
            this.kind = kind;
            this.id = id;
        }
    }

    /// <summary>
    /// The progression economy. The XP curve is the tuning lever: level L needs base * L^exponent
    /// XP to reach the next, so the early levels land in minutes (level 10 is ~55k XP, a few hours
    /// in) while the whole 50-level ladder stretches much further. Every per-event reward is a
    /// field here, adjustable without touching any gameplay class.
    /// </summary>
    [Serializable]
    public sealed class ProgressionSettings
    {
        public const string RevolverChallengeId = "judge_trial";

        [Header("XP curve: XP to go from level L to L+1 = base * L^exponent")]
        [Tooltip("XP for level 1 -> 2.")]
        public int xpCurveBase = 600;
        [Tooltip("Growth of the per-level cost. 1.4 puts level 10 at ~55k XP (a few hours of play).")]
        public float xpCurveExponent = 1.4f;
        public int maxLevel = 50;

        [Header("XP rewards")]
        public int killXp = 10;
        [Tooltip("Added on top of killXp for a headshot kill.")]
        public int headshotKillBonusXp = 15;
        [Tooltip("One-tap streak values that pay a bonus (parallel to streakMilestoneXp).")]
        public int[] streakMilestones = { 5, 10, 15, 25, 50 };
        public int[] streakMilestoneXp = { 25, 50, 75, 150, 300 };
        [Tooltip("XP per wave cleared = this x wave number.")]
        public int waveClearXpPerWave = 50;
        [Tooltip("For finishing any scored session.")]
        public int sessionEndXp = 25;
        [Tooltip("Extra for beating a best score.")]
        public int newBestXp = 50;

        [Header("Unlocks")]
        [Tooltip("Handguns and the level they unlock at (level 1 = owned from the start). The handgun is the only " +
                 "weapon the player brings into a match; everything else is a one-magazine pickup. " +
                 "Unlocks are additive: raising a level here never takes a weapon away, " +
                 "and a profile at level N always owns every handgun gated at N or below.")]
        public LevelUnlock[] weaponUnlockLevels =
        {
            new LevelUnlock("nickel", 1),
            new LevelUnlock("revolver", 5),
            new LevelUnlock("pistol", 10),
            new LevelUnlock("volley", 15),
            new LevelUnlock("stinger", 20),
        };

        [Tooltip("Content granted by completing a challenge (none: handguns unlock by level only).")]
        public ChallengeUnlock[] challengeUnlocks = new ChallengeUnlock[0];

        [Tooltip("Pickups may hand out locked weapons for the current run.")]
        public bool allowPickupTrials = true;

        [Header("Persistence")]
        [Tooltip("Seconds between autosaves while there are unsaved changes.")]
        public float autosaveInterval = 20f;
        [Tooltip("Autosave interval while a session is being played (stats change every shot; " +
                 "sessions also save when they end).")]
        public float inSessionAutosaveInterval = 120f;
        [Tooltip("Mode ids whose v1 PlayerPrefs best scores are imported once.")]
        public string[] legacyBestScoreModes = { "free", "timed", "oneshot", "waves" };

        /// <summary>XP the given level needs before reaching the next one (level 1 -> 2 for the default).</summary>
        public int XpForNextLevel(int level)
        {
            // Levels below 1 cost as level 1, and every level costs at least 1 XP so LevelForXp
            // always advances. With defaults, level 1 needs 600, level 2 needs 1583 and level 10
            // needs about 15072.
            return Mathf.Max(1, Mathf.RoundToInt(xpCurveBase * Mathf.Pow(Mathf.Max(1, level), xpCurveExponent)));
        }

        /// <summary>Cumulative XP at which the given level starts (level 1 starts at 0).</summary>
        public int TotalXpForLevel(int level)
        {
            int xp = 0;
            // Level 1 or below starts at 0. With defaults, level 10 starts at about 55.4k XP.
            for (int l = 1; l < level; l++) xp += XpForNextLevel(l);
            return xp;
        }

        /// <summary>The level a profile sits at for a cumulative XP total.</summary>
        public int LevelForXp(int totalXp)
        {
            int level = 1;
            int required = 0;
            // Capped at maxLevel; a maxLevel of 1 or less always returns 1.
            while (level < maxLevel)
            {
                required += XpForNextLevel(level);
                if (totalXp < required) break;
                level++;
            }
            return level;
        }

        /// <summary>Table lookup for the gating level of a weapon id; -1 when the id is not gated.</summary>
        public int WeaponUnlockLevel(string weaponId)
        {
            return Find(weaponUnlockLevels, weaponId);
        }

        private static int Find(LevelUnlock[] table, string id)
        {
            if (table == null) return -1;
            for (int i = 0; i < table.Length; i++)
                if (table[i].id == id) return table[i].level;
            return -1;
        }
    }
}
