using System;
using System.Collections.Generic;
using UnityEngine;
using HeadPoper.Stats;

namespace HeadPoper.Progression {
    /// <summary>
    /// Per-challenge progression. The challenge itself is authored data;
    /// what lives here is how well the player has done at it.
    /// </summary>
    [Serializable]
    public sealed class ChallengeProgress {
        public string id;
        public bool completed;
        public int stars;
        public float bestValue;
        public int attempts;
    }

    /// <summary>
    /// Both of these exist purely to keep JsonUtility happy with maps. Dictionary
    /// serializes as nothing at all.
    /// </summary>
    [Serializable]
    public sealed class IntEntry {
        public string key;
        public int value;
    }

    [Serializable]
    public sealed class StringPair {
        public string key;
        public string value;
    }

    /// <summary>
    /// One earned achievement. `retro` marks one awarded after the fact.
    /// </summary>
    [Serializable]
    public sealed class EarnedAchievement {
        public string id;
        public long date;
        public bool retro;
    }

    /// <summary>
    /// Tower Defense's own progression, kept on the profile. Cores persist
    /// between runs.
    /// </summary>
    [Serializable]
    public sealed class DefenseProfile {
        public int cores;
        public int coresEarned;
        public int runs;
        public int bestWave;
        public int helmetsPopped;
        public int towersBuilt;
        public int bossKills;
        public int bestPerfectStreak;
        public int maxLevel3Towers;
        public List<string> perks = new List<string>();
    }

    /// <summary>
    /// Cosmetic ownership.
    /// </summary>
    [Serializable]
    public sealed class CosmeticState {
        public string title;
        public List<StringPair> finishes = new List<StringPair>();
    }

    [Serializable]
    public sealed class PlayerProfile {
        // Profiles older than this are archived and started fresh on load.
        public const int CurrentVersion = 3;

        public int version = CurrentVersion;
        public int level = 1;
        public int xp;
        public string loadoutPrimary;
        public string loadoutSecondary;
        public bool migratedPlayerPrefs;
        public int lifetimeKills;
        public int lifetimeHeadshotKills;
        public int lifetimeShots;

        public List<string> unlockedWeapons = new List<string>();
        public List<string> unlockedArenas = new List<string>();
        public List<ChallengeProgress> challenges = new List<ChallengeProgress>();

        // Mode id -> best score.
        public List<IntEntry> bestScores = new List<IntEntry>();

        // Every number this game knows about the player. See PlayerStats.
        public PlayerStats stats = new PlayerStats();

        // Earned achievements, cosmetics and Tower Defense progress.
        public List<EarnedAchievement> achievements = new List<EarnedAchievement>();
        public CosmeticState cosmetics = new CosmeticState();
        public DefenseProfile defense = new DefenseProfile();

        /// <summary>
        /// Leaves every collection non-null, level at least 1 and xp at least 0, so callers need no
        /// null checks.
        /// </summary>
        public void Normalize() {
            if (unlockedWeapons == null) unlockedWeapons = new List<string>();
            if (unlockedArenas == null) unlockedArenas = new List<string>();
            if (challenges == null) challenges = new List<ChallengeProgress>();
            if (bestScores == null) bestScores = new List<IntEntry>();
            if (stats == null) stats = new PlayerStats();
            stats.Normalize();
            // An achievement with no id is dropped.
            if (achievements == null) achievements = new List<EarnedAchievement>();
            achievements.RemoveAll(a => a == null || string.IsNullOrEmpty(a.id));
            if (cosmetics == null) cosmetics = new CosmeticState();
            if (cosmetics.finishes == null) cosmetics.finishes = new List<StringPair>();
            if (defense == null) defense = new DefenseProfile();
            if (defense.perks == null) defense.perks = new List<string>();
            if (level < 1) level = 1;
            if (xp < 0) xp = 0;
        }

        public bool HasWeapon(string id) { return unlockedWeapons.Contains(id); }
        public bool HasArena(string id) { return unlockedArenas.Contains(id); }

        /// <summary>
        /// A mode with no entry returns 0, the same as a stored best of 0.
        /// </summary>
        public int GetBestScore(string modeId) {
            for (int i = 0; i < bestScores.Count; i++) {
                if (bestScores[i].key == modeId) return bestScores[i].value;
            }
            return 0;
        }

        /// <summary>
        /// Overwrites unconditionally, even with a lower score. The caller decides whether it is a
        /// best.
        /// </summary>
        public void SetBestScore(string modeId, int score) {
            for (int i = 0; i < bestScores.Count; i++) {
                if (bestScores[i].key == modeId) { bestScores[i].value = score; return; }
            }
            bestScores.Add(new IntEntry { key = modeId, value = score });
        }

        public ChallengeProgress FindChallenge(string challengeId) {
            for (int i = 0; i < challenges.Count; i++) {
                if (challenges[i].id == challengeId) return challenges[i];
            }
            return null;
        }

        /// <summary>
        /// Returns the first match, so duplicate ids are never added through here.
        /// </summary>
        public ChallengeProgress GetOrCreateChallenge(string challengeId) {
            ChallengeProgress c = FindChallenge(challengeId);
            if (c != null) return c;
            c = new ChallengeProgress { id = challengeId };
            challenges.Add(c);
            return c;
        }
    }

    /// <summary>
    /// Owns the save file: where it lives, reading it, writing it and
    /// keeping its backup.
    /// </summary>
    public sealed class ProfileStore {
        public const string FileName = "profile.json";

        // Command-line override of the file's location.
        public const string PathArgument = "-profilePath";

        // The first profile version this build keeps.
        public const int FreshStartVersion = 3;

        public ProfileStore(string path) {
            Path = path;
        }

        public string Path { get; }
        /// <summary>
        /// Temp and backup sit beside the profile, so the swap stays within one directory.
        /// </summary>
        private string TempPath { get { return Path + ".tmp"; } }
        private string BackupPath { get { return Path + ".bak"; } }

        public static ProfileStore CreateDefault() {
            return new ProfileStore(ResolveDefaultPath());
        }

        public static string ResolveDefaultPath() {
            // Must run before the file is first looked for.
            HeadPoper.Core.LegacyDataMigration.EnsureRun();

            string[] args = Environment.GetCommandLineArgs();
            // Stopping one short ignores the flag when it is the last argument. The flag matches
            // case-insensitively, an empty value is skipped and the search goes on, and the first
            // usable value wins.
            for (int i = 0; i < args.Length - 1; i++) {
                if (!string.Equals(args[i], PathArgument, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(args[i + 1])) continue;

                // A relative path resolves against the working directory.
                return System.IO.Path.GetFullPath(args[i + 1]);
            }

            return System.IO.Path.Combine(Application.persistentDataPath, FileName);
        }

        public bool Exists { get { return System.IO.File.Exists(Path); } }

        public PlayerProfile Load(out bool isNew) {
            // The backup is read only when the main file is missing, empty or unreadable.
            PlayerProfile loaded = TryRead(Path) ?? TryRead(BackupPath);
            // A pre-v3 profile is archived once and replaced with a fresh one.
            if (loaded != null && loaded.version < PlayerProfile.CurrentVersion) {
                // Only the main file is archived. A profile read from the backup alone leaves no
                // archive.
                ArchiveForFreshStart();
                loaded = null;
                // Record it, so a fresh start can be told apart from no profile at all.
                WasFreshStarted = true;
            }
            // True both after a fresh start and when no profile existed.
            isNew = loaded == null;
            if (loaded == null) loaded = new PlayerProfile();

            Migrate(loaded);
            loaded.Normalize();
            return loaded;
        }

        public bool Save(PlayerProfile profile) {
            try {
                string dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

                // Stamped on every save, so a profile from a newer build is written back as this
                // version.
                profile.version = PlayerProfile.CurrentVersion;

                // Write-then-swap rather than writing in place: a crash
                // mid-write must never be able to produce a reset profile.
                System.IO.File.WriteAllText(TempPath, JsonUtility.ToJson(profile, true));
                if (System.IO.File.Exists(Path)) {
                    try {
                        // Moves the temp file into place and the old profile into the backup in
                        // one call.
                        System.IO.File.Replace(TempPath, Path, BackupPath, true);
                    } catch (Exception e) when (e is PlatformNotSupportedException || e is System.IO.IOException) {
                        // File.Replace is not available everywhere; fall back to
                        // keeping the old copy by hand.
                        System.IO.File.Copy(Path, BackupPath, true);
                        System.IO.File.Delete(Path);
                        System.IO.File.Move(TempPath, Path);
                    }
                } else {
                    // The first save has nothing to back up.
                    System.IO.File.Move(TempPath, Path);
                }
                return true;
            } catch (Exception e) {
                Debug.LogError("[HeadPoper] Could not save profile to '" + Path + "': " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the save and its backups.
        /// </summary>
        public void Delete() {
            // Only IOException is swallowed. Other failures propagate to the caller.
            TryDelete(Path);
            TryDelete(BackupPath);
            TryDelete(TempPath);
        }

        private static PlayerProfile TryRead(string path) {
            try {
                if (!System.IO.File.Exists(path)) return null;
                string json = System.IO.File.ReadAllText(path);
                // A blank file is treated as missing, so Load tries the backup.
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonUtility.FromJson<PlayerProfile>(json);
            } catch (Exception e) {
                // JsonUtility throws rather than returning null on malformed
                // input - a corrupt file must never take the game down.
                Debug.LogWarning("[HeadPoper] Profile '" + path + "' unreadable (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Steps the profile's version forward. Load starts any pre-v3
        /// profile fresh before this runs, so the steps only stamp the version.
        /// </summary>
        private static void Migrate(PlayerProfile profile) {
            // Load has already replaced any profile older than CurrentVersion, so these steps only
            // stamp the version.
            if (profile.version < 1) { profile.version = 1; }
            if (profile.version < 2) { profile.version = 2; }
            if (profile.version < 3) { profile.version = 3; }
            // A profile from the future is better deserialised than destroyed.
            if (profile.version > PlayerProfile.CurrentVersion) {
                Debug.LogWarning("[HeadPoper] Profile version " + profile.version +
                    " is newer than this build (" + PlayerProfile.CurrentVersion +
                    "); unknown fields will be dropped on save.");
            }
        }

        public static bool WasFreshStarted { get; private set; }

        private void ArchiveForFreshStart() {
            try {
                // One archive, never overwritten - a second reset must not destroy the first one.
                string archive = Path + ".pre-v0.6.json";
                if (System.IO.File.Exists(Path) && !System.IO.File.Exists(archive)) {
                    System.IO.File.Copy(Path, archive);
                }
                Debug.Log("[HeadPoper] Fresh start: older profile archived to '" + archive + "'.");
            } catch (Exception e) {
                Debug.LogWarning("[HeadPoper] Fresh start: could not archive the old profile (" + e.Message + ").");
            }
        }

        private static void TryDelete(string path) {
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch (System.IO.IOException) { }
        }
    }
}
