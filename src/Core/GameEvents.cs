/*
 * Defines the payload structs for shots, hits and boss kills, plus a static hub of events that
 * gameplay systems raise and listen to. Each event has a Raise method that does nothing when there
 * are no subscribers; otherwise it calls every handler synchronously, in subscription order.
 * Payloads are readonly structs that the Raise methods take with in, so the caller's value is
 * passed by reference. ClearAll removes every subscriber when play starts.
 */
using System;
using HeadPoper.Core.Flow;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Core
{
    /// <summary>
    /// Describes one fired shot. DidHit is true when the shot hit any collider, while HitTarget is
    /// true only when a Hitbox was struck.
    /// </summary>
    public readonly struct ShotInfo
    {
        public readonly Vector3 Origin;
        public readonly Vector3 Direction;
        public readonly float SpreadDegrees;
        public readonly bool DidHit;
        public readonly Vector3 Point;
        public readonly Vector3 Normal;
        public readonly Collider Collider;
        public readonly Hitbox Hitbox;
        public readonly string WeaponId;
        public readonly int ShotId;
        public readonly int Pellets;
        public readonly int PelletsOnTarget;

        /// <summary>
        /// Pellets below 1 become 1. A negative pelletsOnTarget, which is the default, is derived
        /// from the hitbox: 1 when a Hitbox was hit, otherwise 0. So a 6-pellet shot with 4 pellets
        /// on target must pass 4 itself.
        /// </summary>
        public ShotInfo(Vector3 origin, Vector3 direction, float spreadDegrees, bool didHit,
            Vector3 point, Vector3 normal, Collider collider, Hitbox hitbox,
            string weaponId = null, int shotId = 0, int pellets = 1, int pelletsOnTarget = -1)
        {
            Origin = origin;
            Direction = direction;
            SpreadDegrees = spreadDegrees;
            DidHit = didHit;
            Point = point;
            Normal = normal;
            Collider = collider;
            Hitbox = hitbox;
            WeaponId = weaponId;
            ShotId = shotId;
            Pellets = pellets < 1 ? 1 : pellets;
            PelletsOnTarget = pelletsOnTarget >= 0 ? pelletsOnTarget : (hitbox != null ? 1 : 0);
        }

        public bool HitTarget => Hitbox != null;
    }

    /// <summary>
    /// Carries the weapon and shot behind a piece of damage into HitInfo; Pellets is kept at 1 or
    /// more.
    /// </summary>
    public readonly struct DamageSource
    {
        public readonly string WeaponId;
        public readonly int ShotId;
        public readonly int Pellets;

        public DamageSource(string weaponId, int shotId, int pellets = 1)
        {
            WeaponId = weaponId;
            ShotId = shotId;
            Pellets = pellets < 1 ? 1 : pellets;
        }

        /// <summary>
        /// Returns a new value on each access: no weapon, shot id 0 and one pellet.
        /// </summary>
        public static DamageSource None => new DamageSource(null, 0, 1);
    }

    /// <summary>
    /// Result of damage applied to a target, combining the hit geometry with the DamageSource
    /// fields that the constructor copies in.
    /// </summary>
    public readonly struct HitInfo
    {
        public readonly Target Target;
        public readonly Hitbox Hitbox;
        public readonly HitZone Zone;
        public readonly Vector3 Point;
        public readonly Vector3 Normal;
        public readonly Vector3 Direction;
        public readonly float Damage;
        public readonly bool Killed;
        public readonly string WeaponId;
        public readonly int ShotId;
        public readonly int Pellets;
        public readonly bool Presented;

        /// <summary>
        /// Presented defaults to false. The weapon id, shot id and pellet count come from source,
        /// so passing DamageSource.None leaves WeaponId null and ShotId at 0.
        /// </summary>
        public HitInfo(Target target, Hitbox hitbox, HitZone zone, Vector3 point,
            Vector3 normal, Vector3 direction, float damage, bool killed, in DamageSource source,
            bool presented = false)
        {
            Presented = presented;
            Target = target;
            Hitbox = hitbox;
            Zone = zone;
            Point = point;
            Normal = normal;
            Direction = direction;
            Damage = damage;
            Killed = killed;
            WeaponId = source.WeaponId;
            ShotId = source.ShotId;
            Pellets = source.Pellets;
        }

        /// <summary>
        /// Only HitZone.Head counts as a headshot.
        /// </summary>
        public bool IsHeadshot => Zone == HitZone.Head;
    }

    /// <summary>
    /// Summary of a finished boss fight, passed to BossDefeated; the constructor stores each
    /// argument unchanged.
    /// </summary>
    public readonly struct BossKillInfo
    {
        public readonly string BossId;
        public readonly string BossName;
        public readonly Target Target;
        public readonly float FightSeconds;
        public readonly bool Flawless;
        public readonly bool PrecisionOnly;
        public readonly int Hits;
        public readonly int PrecisionHits;
        public readonly int Wave;
        public readonly int Cycle;
        public readonly bool PairCompleted;
        public readonly int XpBonus;

        public BossKillInfo(string bossId, string bossName, Target target, float fightSeconds,
            bool flawless, bool precisionOnly, int hits, int precisionHits, int wave, int cycle,
            bool pairCompleted, int xpBonus)
        {
            BossId = bossId;
            BossName = bossName;
            Target = target;
            FightSeconds = fightSeconds;
            Flawless = flawless;
            PrecisionOnly = precisionOnly;
            Hits = hits;
            PrecisionHits = precisionHits;
            Wave = wave;
            Cycle = cycle;
            PairCompleted = pairCompleted;
            XpBonus = xpBonus;
        }
    }

    /// <summary>
    /// A handler that throws stops the handlers after it, and the exception reaches whoever called
    /// the Raise method. Listeners that outlive a play session have to subscribe again after
    /// ClearAll.
    /// </summary>
    public static class GameEvents
    {
        public static void RaiseBossSpawned(string bossId, Target target) => BossSpawned?.Invoke(bossId, target);

        public static void RaiseBossDefeated(in BossKillInfo info) => BossDefeated?.Invoke(info);

        public static event Action<ShotInfo> ShotFired;
        public static event Action<HitInfo> TargetHit;
        public static event Action<HitInfo> HitPredicted;
        public static event Action<Target, bool> TargetKilled;
        public static event Action<Target> TargetSpawned;
        public static event Action SessionStarted;
        public static event Action SessionEnded;
        public static event Action<bool> CursorLockChanged;
        public static event Action PauseRequested;

        /// <summary>
        /// Carries the damage amount and the position the damage came from.
        /// </summary>
        public static event Action<float, Vector3> PlayerDamaged;
        public static event Action PlayerDied;
        public static event Action<WeaponDefinition> WeaponEquipped;
        /// <summary>
        /// The arguments are the magazine count first, then the reserve count, as in
        /// RaiseAmmoChanged.
        /// </summary>
        public static event Action<int, int> AmmoChanged;
        public static event Action<WeaponDefinition, float> ReloadStarted;
        public static event Action<WeaponDefinition> ReloadFinished;
        public static event Action<WeaponDefinition> ReloadCancelled;
        public static event Action<WeaponDefinition> DryFired;
        public static event Action<bool> AdsChanged;
        public static event Action<bool> SprintChanged;

        public static event Action<int> WaveCleared;
        public static event Action<int, string> XpAwarded;
        public static event Action<int> LevelUp;
        public static event Action<UnlockKind, string> ItemUnlocked;
        public static event Action<FlowState> FlowStateChanged;
        public static event Action<bool> PickupCollected;
        public static event Action<string> AchievementEarned;

        public static event Action<string, Target> BossSpawned;
        public static event Action<BossKillInfo> BossDefeated;

        /// <summary>
        /// A separate event from TargetKilled, so listeners of one are not told about kills raised
        /// through the other.
        /// </summary>
        public static event Action<Target, bool> TargetKilledRemote;

        public static void RaiseTargetKilledRemote(Target target, bool wasHeadshot)
            => TargetKilledRemote?.Invoke(target, wasHeadshot);
        public static void RaiseShotFired(in ShotInfo shot) => ShotFired?.Invoke(shot);
        public static void RaiseTargetHit(in HitInfo hit) => TargetHit?.Invoke(hit);
        public static void RaiseHitPredicted(in HitInfo hit) => HitPredicted?.Invoke(hit);
        public static void RaiseTargetKilled(Target target, bool wasHeadshot) => TargetKilled?.Invoke(target, wasHeadshot);
        public static void RaiseTargetSpawned(Target target) => TargetSpawned?.Invoke(target);
        public static void RaiseSessionStarted() => SessionStarted?.Invoke();
        public static void RaiseSessionEnded() => SessionEnded?.Invoke();
        public static void RaiseCursorLockChanged(bool locked) => CursorLockChanged?.Invoke(locked);
        public static void RaisePauseRequested() => PauseRequested?.Invoke();
        public static void RaisePlayerDamaged(float amount, Vector3 fromPosition) => PlayerDamaged?.Invoke(amount, fromPosition);
        public static void RaisePlayerDied() => PlayerDied?.Invoke();
        public static void RaiseWeaponEquipped(WeaponDefinition weapon) => WeaponEquipped?.Invoke(weapon);
        public static void RaiseAmmoChanged(int mag, int reserve) => AmmoChanged?.Invoke(mag, reserve);
        public static void RaiseReloadStarted(WeaponDefinition weapon, float duration) => ReloadStarted?.Invoke(weapon, duration);
        public static void RaiseReloadFinished(WeaponDefinition weapon) => ReloadFinished?.Invoke(weapon);
        public static void RaiseReloadCancelled(WeaponDefinition weapon) => ReloadCancelled?.Invoke(weapon);
        public static void RaiseDryFired(WeaponDefinition weapon) => DryFired?.Invoke(weapon);
        public static void RaiseAdsChanged(bool aiming) => AdsChanged?.Invoke(aiming);
        public static void RaiseSprintChanged(bool sprinting) => SprintChanged?.Invoke(sprinting);
        public static void RaiseWaveCleared(int wave) => WaveCleared?.Invoke(wave);
        public static void RaiseXpAwarded(int amount, string reason) => XpAwarded?.Invoke(amount, reason);
        public static void RaiseLevelUp(int level) => LevelUp?.Invoke(level);
        public static void RaiseItemUnlocked(UnlockKind kind, string id) => ItemUnlocked?.Invoke(kind, id);
        public static void RaiseFlowStateChanged(FlowState state) => FlowStateChanged?.Invoke(state);
        public static void RaisePickupCollected(bool weapon) => PickupCollected?.Invoke(weapon);
        public static void RaiseAchievementEarned(string id) => AchievementEarned?.Invoke(id);

        /// <summary>
        /// Because it is public, it can also be called directly. At subsystem registration it runs
        /// before the first scene loads and drops every subscriber to every event, including
        /// subscribers left from an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void ClearAll()
        {
            ShotFired = null;
            TargetHit = null;
            HitPredicted = null;
            TargetKilled = null;
            TargetSpawned = null;
            SessionStarted = null;
            SessionEnded = null;
            CursorLockChanged = null;
            PauseRequested = null;
            PlayerDamaged = null;
            PlayerDied = null;
            WeaponEquipped = null;
            AmmoChanged = null;
            ReloadStarted = null;
            ReloadFinished = null;
            ReloadCancelled = null;
            DryFired = null;
            AdsChanged = null;
            SprintChanged = null;
            WaveCleared = null;
            XpAwarded = null;
            LevelUp = null;
            ItemUnlocked = null;
            FlowStateChanged = null;
            PickupCollected = null;
            AchievementEarned = null;
            BossSpawned = null;
            BossDefeated = null;
            TargetKilledRemote = null;
        }
    }
}
