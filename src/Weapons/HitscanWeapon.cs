using System;
using UnityEngine;
using HeadPoper.Core;
using HeadPoper.Targets;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// Data-driven hitscan weapon: fire-rate state machine, shotgun patterns with one
    /// aggregated damage event per target, reloads and the shared spread model.
    /// The equipped <see cref="WeaponInstance"/> supplies the definition and ammo.
    /// </summary>
    public sealed class HitscanWeapon : MonoBehaviour
    {
        // Hard upper bound on pellets per shot.
        public const int MaxPellets = 32;

        [SerializeField] private WeaponSettings settings = new WeaponSettings();

        private readonly SpreadModel _spread = new SpreadModel();
        // Per-shot target accumulator, fixed-size so the fire path allocates nothing.
        private readonly TargetAccumulator[] _accumulators = new TargetAccumulator[MaxPellets];
        private readonly PelletImpact[] _impacts = new PelletImpact[MaxPellets];

        private ITriggerSource _trigger;
        private Transform _aim;
        private IRecoilReceiver _recoil;
        private IAimRecoilReceiver _aimRecoil;
        private IWeaponCarrier _carrier;
        private WeaponInstance _instance;
        private bool _infiniteReserve;

        private float _nextFireTime;
        private float _bufferedPressTime = float.NegativeInfinity;
        private float _readyTime;       // draw complete when Time.time >= this
        private float _drawStart;
        private int _burstRemaining;
        private float _nextBurstShotTime;
        private int _recoilIndex;
        private bool _reloading;
        private float _reloadStart;
        private float _reloadEnd;
        // Set by WeaponAds each frame; 0 hip, 1 fully aimed.
        public float AdsBlend { get; set; }

        private static int _shotCounter;

        /// <summary>Last shot id (0 = none yet); lets per-weapon views spawn each shot once.</summary>
        public static int LastShotId => _shotCounter;
        /// <summary>Center direction of the most recent shot (all pellets are seeded from it).</summary>
        public Vector3 LastCenterDirection { get; private set; }
        /// <summary>Per-shot seed used for the pellet cone (deterministic replay).</summary>
        public int LastSpreadSeed { get; private set; }
        public int LastImpactCount => _impactCount;
        public PelletImpact GetImpact(int index) => _impacts[index];

        private int _impactCount;

        /// <summary>
        /// One resolved pellet (up to <see cref="MaxPellets"/> per shot). <see cref="Collider"/> is the
        /// exact collider the ray struck; <see cref="Point"/>/<see cref="Normal"/> mirror that raycast hit,
        /// or the end of the weapon's range when nothing was hit.
        /// </summary>
        public struct PelletImpact
        {
            public bool DidHit;
            public Vector3 Point;
            public Vector3 Normal;
            public Vector3 Direction;
            public Collider Collider;
            public Hitbox Hitbox;
        }

        public bool CanFire { get; set; } = true;
        public WeaponSettings Settings => settings;
        public event System.Action<ShotInfo> Fired;
        public event System.Action<WeaponInstance> Equipped;

        public WeaponInstance Instance => _instance;
        public WeaponDefinition Definition => _instance?.Definition;
        public bool InfiniteReserve
        {
            get => _infiniteReserve;
            set
            {
                if (_infiniteReserve == value) return;
                _infiniteReserve = value;
                RaiseAmmo();
            }
        }
        public int Mag => _instance?.Mag ?? 0;
        /// <summary>
        /// -1 tells listeners the reserve is infinite; a pickup always reports its own real
        /// reserve, even with infinite reserve on.
        /// </summary>
        public int Reserve => (_infiniteReserve && !(_instance?.IsPickup ?? false)) ? -1 : (_instance?.Reserve ?? 0);
        public bool IsReloading => _reloading;
        /// <summary>
        /// The reload can start later than now when it begins during a draw, so progress stays at 0
        /// until the draw ends.
        /// </summary>
        public float ReloadProgress => _reloading && _reloadEnd > _reloadStart
            ? Mathf.Clamp01((Time.time - _reloadStart) / (_reloadEnd - _reloadStart))
            : 0f;
        public bool IsDrawing => Time.time < _readyTime;
        public float DrawProgress => _readyTime > _drawStart
            ? Mathf.Clamp01((Time.time - _drawStart) / (_readyTime - _drawStart))
            : 1f;
        public bool IsBursting => _burstRemaining > 0;
        /// <summary>
        /// True while a Bolt-mode weapon is cycling the bolt after a round (from fire until
        /// <see cref="_nextFireTime"/>).
        /// </summary>
        public bool IsCyclingBolt => Definition != null && Definition.fireMode == FireMode.Bolt && Time.time < _nextFireTime;
        /// <summary>
        /// Whether the weapon may not aim down sights this frame. Besides drawing/reload, a Bolt-mode sniper
        /// blocks aiming while it cycles (<see cref="IsCyclingBolt"/>) when its definition unscopes on bolt.
        /// </summary>
        public bool BlocksAds
        {
            get
            {
                WeaponDefinition def = Definition;
                if (def == null || !def.HasAds) return true;
                if (IsDrawing) return true;
                if (_reloading && !def.adsWhileReloading) return true;
                return def.boltUnscopes && IsCyclingBolt;
            }
        }

        private SpreadContext BuildContext()
        {
            SpreadContext context = new SpreadContext { AdsBlend = AdsBlend };
            if (_carrier != null)
            {
                Vector3 velocity = _carrier.Velocity;
                float horizontalSpeed = Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
                // Only horizontal speed counts, so jumping and falling add no movement spread.
                // Example: velocity (3, -5, 4) with BaseSpeed 5 gives fraction 1. A BaseSpeed of
                // 0.01 or less gives 0 to avoid a near-zero divide.
                context.MoveFraction = _carrier.BaseSpeed > 0.01f ? horizontalSpeed / _carrier.BaseSpeed : 0f;
                context.Airborne = !_carrier.IsGrounded;
                context.Sprint = _carrier.SprintBlend;
            }
            return context;
        }

        /// <summary>Current crosshair spread in degrees, including bloom and movement penalties.</summary>
        public float CurrentSpreadDegrees
        {
            get
            {
                SpreadContext context = BuildContext();
                return _spread.Evaluate(Time.time, context);
            }
        }

        /// <summary>
        /// Tangent of the cone containing the next shot's pellets at the crosshair plane: the spread cone
        /// plus each pellet's own reach.
        /// </summary>
        public float NextShotConeTan
        {
            get
            {
                WeaponDefinition def = Definition;
                float pelletSpread = def != null && def.PelletCount > 1 ? def.pelletSpread : 0f;
                return SpreadModel.ConeRadiusTan(CurrentSpreadDegrees, pelletSpread);
            }
        }

        /// <summary>
        /// Multiplier applied to the recoil sent to <see cref="IRecoilReceiver"/> / <see cref="IAimRecoilReceiver"/>,
        /// blended toward <see cref="WeaponDefinition.adsRecoilMultiplier"/> by <see cref="AdsBlend"/>.
        /// </summary>
        public float RecoilScale
        {
            get
            {
                WeaponDefinition def = Definition;
                return def == null ? 1f : def.AdsFactor(1f, def.adsRecoilMultiplier, AdsBlend);
            }
        }

        /// <summary>
        /// Fraction of <see cref="WeaponDefinition.fireInterval"/> remaining until the next shot is legal:
        /// 1 = just fired, 0 = ready. <c>0</c> without a definition or with no fire interval.
        /// </summary>
        public float CooldownFraction
        {
            get
            {
                WeaponDefinition def = Definition;
                if (def == null || def.fireInterval <= 0f) return 0f;
                return Mathf.Clamp01((_nextFireTime - Time.time) / def.fireInterval);
            }
        }

        public void Configure(WeaponSettings weaponSettings, ITriggerSource trigger, Transform aim,
            IRecoilReceiver recoil)
        {
            settings = weaponSettings ?? new WeaponSettings();
            _trigger = trigger;
            _aim = aim;
            _recoil = recoil;
        }

        public void BindCarrier(IWeaponCarrier carrier, IAimRecoilReceiver aimRecoil)
        {
            _carrier = carrier;
            _aimRecoil = aimRecoil;
        }

        public void SetTriggerSource(ITriggerSource trigger) => _trigger = trigger;

        public void Equip(WeaponInstance instance, bool instant)
        {
            // Cancel before replacing the instance so the cancel event names the weapon being put
            // away.
            CancelReload();
            _instance = instance;
            _spread.SetDefinition(instance?.Definition);
            _burstRemaining = 0;
            _recoilIndex = 0;
            // Zero so the first shot after equipping is gated only by the draw.
            _nextFireTime = 0f;
            _bufferedPressTime = float.NegativeInfinity;
            float now = Time.time;
            _drawStart = now;
            // A null instance counts as drawn at once. It returns below before any event is
            // raised.
            _readyTime = instant || instance == null ? now : now + Mathf.Max(0f, instance.Definition.swapTime);
            if (instance == null) return;
            GameEvents.RaiseWeaponEquipped(instance.Definition);
            RaiseAmmo();
            Equipped?.Invoke(instance);
        }

        /// <summary>Respawn/new-match reset: clean firing, draw, reload and spread state.</summary>
        public void ResetState()
        {
            CancelReload();
            _nextFireTime = 0f;
            _readyTime = _drawStart = 0f;
            _burstRemaining = 0;
            _recoilIndex = 0;
            _bufferedPressTime = float.NegativeInfinity;
            _spread.Reset();
        }

        /// <summary>Manual reload; ignored while unavailable, for pickups, with a full magazine or with no reserve left.</summary>
        public bool TryReload()
        {
            if (_instance == null || _reloading || !CanFire) return false;
            WeaponDefinition def = _instance.Definition;
            if (_instance.IsPickup || _instance.Mag >= def.magSize) return false;
            if (!_infiniteReserve && _instance.Reserve <= 0) return false;

            float now = Time.time;
            int needed = def.magSize - _instance.Mag;
            // Example: magSize 30, Mag 18, Reserve 8 gives needed 8, so the reload duration covers
            // only rounds that exist.
            if (!_infiniteReserve) needed = Mathf.Min(needed, _instance.Reserve);
            _burstRemaining = 0;
            _reloading = true;
            // A reload started mid-draw begins when the draw ends. The event's duration is
            // measured from now, so it includes the rest of the draw.
            _reloadStart = Mathf.Max(now, _readyTime);
            _reloadEnd = _reloadStart + def.ReloadDurationFor(needed);
            // The first per-round insertion waits for the start delay plus one round time.
            _nextRoundTime = _reloadStart + def.reloadStartTime + def.reloadRoundTime;
            GameEvents.RaiseReloadStarted(def, _reloadEnd - now);
            return true;
        }

        public void CancelReload()
        {
            if (!_reloading) return;
            _reloading = false;
            if (_instance != null) GameEvents.RaiseReloadCancelled(_instance.Definition);
        }

        private void Update()
        {
            if (_instance == null) return;
            // Drop the buffered press and any burst so nothing fires the moment firing is
            // re-enabled.
            if (_trigger == null || !CanFire)
            {
                _bufferedPressTime = float.NegativeInfinity;
                _burstRemaining = 0;
                return;
            }

            float now = Time.time;
            WeaponDefinition def = _instance.Definition;

            // One edge poll per frame feeds both the input buffer and the reload shoot-to-cancel.
            bool pressed = _trigger.TriggerPressed;
            // Recorded before the reload and draw checks, so a press made during either still
            // fires if it ends within inputBufferTime.
            if (pressed) _bufferedPressTime = now;

            if (_reloading)
            {
                TickReload(now, pressed);
                // A reload that ended this frame, or was cancelled by this press, falls through so
                // the shot can fire in the same frame.
                if (_reloading) return;
            }

            if (now < _readyTime) return;

            if (_burstRemaining > 0)
            {
                TickBurst(now);
                return;
            }

            // Buffered edge (held trigger for autos) gated by the next-fire clock — no separate
            // cooldown bookkeeping, so single-shot, manual bolt and shotgun all flow through here.
            bool wantsFire = now - _bufferedPressTime <= def.inputBufferTime
                || (def.fireMode == FireMode.Auto && _trigger.TriggerHeld);
            // A held trigger fires only in Auto. Other modes need a press no older than
            // inputBufferTime, so a press slightly early is kept rather than lost.
            if (!wantsFire || now < _nextFireTime) return;

            // Consume the press so one press yields at most one shot or one burst.
            _bufferedPressTime = float.NegativeInfinity;

            if (_instance.Mag <= 0)
            {
                HandleEmpty(now, def);
                return;
            }

            FireOnce(now);
            // FireOnce runs event handlers, so the instance is checked again before it is used.
            if (_instance == null) return;

            // A burst is started only if rounds remain after its first shot.
            if (def.fireMode == FireMode.Burst && def.burstCount > 1 && _instance.Mag > 0)
            {
                _burstRemaining = def.burstCount - 1;
                _nextBurstShotTime = now + def.burstInterval;
            }
            else if (def.fireMode == FireMode.Auto)
            {
                // Carry the remainder so a few ms of frame jitter can't drift the rhythm: edges land
                // near but not exactly at nextFireTime, and resetting it to now makes the cadence one
                // slot slower per dropped round under load. Capped at one interval so holding the
                // trigger still can't stack up shots.
                float anchor = _nextFireTime > 0f && now - _nextFireTime < def.fireInterval
                    ? _nextFireTime : now;
                // Example: interval 0.1 s, scheduled 1.00, this frame at 1.016 gives next 1.10,
                // not 1.116. After a gap of a full interval or more, the anchor restarts at now.
                _nextFireTime = anchor + def.fireInterval;
            }
            else _nextFireTime = now + def.fireInterval;
        }

        private void TickBurst(float now)
        {
            if (now < _nextBurstShotTime) return;
            WeaponDefinition def = _instance.Definition;
            if (_instance.Mag <= 0)
            {
                _burstRemaining = 0;
                // A burst cut short by an empty magazine still applies the full fire interval.
                _nextFireTime = now + def.fireInterval;
                return;
            }

            FireOnce(now);
            _burstRemaining--;
            if (_burstRemaining > 0 && _instance.Mag > 0)
            {
                _nextBurstShotTime += def.burstInterval;
                // At most one burst shot fires per frame. After a long frame the schedule moves up
                // to now instead of building a backlog.
                if (_nextBurstShotTime < now) _nextBurstShotTime = now;
            }
            else
            {
                _burstRemaining = 0;
                _nextFireTime = now + def.fireInterval;
            }
        }

        private void HandleEmpty(float now, WeaponDefinition def)
        {
            // If the auto reload starts, the dry-fire event is skipped.
            if (settings.autoReloadOnEmptyTrigger && TryReload()) return;
            GameEvents.RaiseDryFired(def);
            // At least 0.2 s between dry-fire events, so a held Auto trigger on an empty magazine
            // doesn't raise one every frame.
            _nextFireTime = now + Mathf.Max(0.2f, def.fireInterval);
        }

        private void TickReload(float now, bool pressed)
        {
            WeaponDefinition def = _instance.Definition;
            if (def.reloadStyle == ReloadStyle.PerRound)
            {
                // A loop, so a long frame can insert several rounds, each on its own scheduled
                // time.
                while (_reloading && now >= _nextRoundTime)
                {
                    // Stops when nothing could be inserted (reserve exhausted) or the magazine is
                    // full.
                    if (!InsertRounds(1) || _instance.Mag >= def.magSize)
                    {
                        FinishReload(); return;
                    }
                    if (!_infiniteReserve && _instance.Reserve <= 0) { FinishReload(); return; }
                    _nextRoundTime += def.reloadRoundTime;
                }
                // Shoot to cancel: interrupt between round insertions.
                if (_reloading && pressed && _instance.Mag > 0) FinishReload();
                return;
            }
            if (now >= _reloadEnd)
            {
                // InsertRounds clamps this to the reserve.
                InsertRounds(def.magSize - _instance.Mag);
                FinishReload();
            }
        }

        private bool InsertRounds(int count)
        {
            // Returns false when no round moved; the per-round loop uses that to end the reload.
            if (count <= 0) return false;
            int transfer = _infiniteReserve ? count : Mathf.Min(count, _instance.Reserve);
            if (transfer <= 0) return false;
            _instance.Mag += transfer;
            if (!_infiniteReserve) _instance.Reserve -= transfer;
            RaiseAmmo();
            return true;
        }

        private void FinishReload()
        {
            if (!_reloading) return;
            _reloading = false;
            GameEvents.RaiseReloadFinished(_instance.Definition);
        }

        /// <summary>
        /// Fires one trigger pull immediately, outside the trigger/buffer state machine, and restarts
        /// the next-fire clock.
        /// </summary>
        public void Fire()
        {
            if (_instance == null || _aim == null) return;
            float now = Time.time;
            _bufferedPressTime = float.NegativeInfinity;
            FireOnce(now);
            // The clock restarts from now, with none of the Auto remainder carry.
            _nextFireTime = now + _instance.Definition.fireInterval;
        }

        private void FireOnce(float now)
        {
            WeaponDefinition def = _instance.Definition;
            // One id per trigger pull, shared by the shot event and every damage source from it.
            // The counter is static, so ids are unique across all weapons.
            int shotId = ++_shotCounter;
            SpreadContext context = BuildContext();

            // Reset the punch pattern once recovery time has passed since the last shot.
            if (_spread.TimeSinceLastShot(now) > def.RecoveryTimeAt(context.AdsBlend)) _recoilIndex = 0;
            float sprayDegrees = _spread.TakeShot(now, in context);

            Vector3 origin = _aim.position;
            Vector3 right = _aim.right, up = _aim.up;
            Vector3 center = SpreadModel.ApplySpread(_aim.forward, right, up, sprayDegrees);
            // Pellet directions follow from this seed and the center. The center itself uses its
            // own random draw, so both are exposed for replay.
            int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            LastCenterDirection = center;
            LastSpreadSeed = seed;

            // Make sure collider positions match moved transforms before raycasting this pull.
            Physics.SyncTransforms();

            int hitPellets = 0, targetCount = 0;
            int bestHitIndex = -1, bestVisibleIndex = -1;
            // The cap keeps the impact and accumulator indices in bounds.
            int pelletCount = Mathf.Min(def.PelletCount, MaxPellets);
            _impactCount = pelletCount;

            // Each pellet raycasts on its own against the shot mask, ignoring triggers; pellets on
            // the same target accumulate into one hit.
            for (int i = 0; i < pelletCount; i++)
            {
                // A single pellet flies exactly along the center; pelletSpread applies only to
                // multi-pellet shots.
                Vector3 dir = pelletCount == 1 ? center : SpreadModel.PelletDirection(center, seed, i, def.pelletSpread);
                bool hit = Physics.Raycast(origin, dir, out RaycastHit hinfo, def.range, Layers.ShotMask,
                    QueryTriggerInteraction.Ignore);
                Hitbox hitbox = null;
                if (hit) hinfo.collider.TryGetComponent(out hitbox);

                _impacts[i] = new PelletImpact
                {
                    DidHit = hit,
                    Point = hit ? hinfo.point : origin + dir * def.range,
                    Normal = hit ? hinfo.normal : Vector3.zero,
                    Direction = dir,
                    Collider = hit ? hinfo.collider : null,
                    Hitbox = hitbox
                };

                // A hit on a dead target's hitbox counts only as a visible hit, not as damage.
                if (hitbox != null && hitbox.Target != null && hitbox.Target.IsAlive)
                {
                    hitPellets++;
                    if (bestHitIndex < 0) bestHitIndex = i;
                    targetCount = Accumulate(targetCount, hitbox, hinfo.point, hinfo.normal, dir,
                        def.DamageFor(hitbox.Zone, hitbox.DamageMultiplier));
                }
                else if (hit && bestVisibleIndex < 0)
                    bestVisibleIndex = i;
            }

            // The reported pellet is the first that hit a live target, else the first that hit
            // anything, else pellet 0.
            int primaryIndex = bestHitIndex >= 0 ? bestHitIndex
                : (bestVisibleIndex >= 0 ? bestVisibleIndex : 0);
            PelletImpact primary = _impacts[primaryIndex];
            ShotInfo shotInfo = new ShotInfo(origin, primary.Direction, sprayDegrees,
                primary.DidHit, primary.Point, primary.Normal, primary.Collider,
                bestHitIndex >= 0 ? primary.Hitbox : null,
                def.id, shotId, pelletCount, hitPellets);

            // Decremented after the shot info is built but before events, so listeners see the
            // post-shot ammo. The guard keeps Mag from going negative when Fire() is used.
            if (_instance.Mag > 0) _instance.Mag--;
            // The shot is announced before any damage is applied.
            GameEvents.RaiseShotFired(in shotInfo);
            Fired?.Invoke(shotInfo);

            // Single aggregated damage event per target; a head hit takes over the reported hitbox.
            for (int t = 0; t < targetCount; t++)
            {
                TargetAccumulator acc = _accumulators[t];
                // Clear the slot so it holds no target references between shots.
                _accumulators[t] = default;
                DamageSource source = new DamageSource(def.id, shotId, acc.Pellets);
                acc.Hitbox.ReceiveHit(acc.Point, acc.Normal, acc.Direction, acc.Damage, in source);
            }

            RaiseAmmo();
            float adsRecoil = RecoilScale;
            _recoil?.AddRecoil(new Vector2(
                UnityEngine.Random.Range(-1f, 1f) * def.recoilYawJitter,
                def.recoilPitch) * adsRecoil);
            Vector2[] pattern = def.aimRecoilPattern;
            if (_aimRecoil != null && pattern != null && pattern.Length > 0)
                _aimRecoil.AddAimRecoil(pattern[Mathf.Min(_recoilIndex, pattern.Length - 1)] * adsRecoil,
                    def.aimRecoilRecovery);
            _recoilIndex++;

            // Runs after the last round is spent, so the reload starts without another trigger
            // press.
            if (_instance.Mag == 0 && settings.autoReloadWhenEmptied) TryReload();
        }

        private int Accumulate(int count, Hitbox hitbox, Vector3 point, Vector3 normal,
            Vector3 direction, float damage)
        {
            Target target = hitbox.Target;
            for (int i = 0; i < count; i++)
            {
                // Linear search over at most MaxPellets entries, so no allocation.
                if (_accumulators[i].Target != target) continue;
                _accumulators[i].Damage += damage;
                _accumulators[i].Pellets++;
                // Damage still sums each pellet at its own zone. The reported location moves only
                // to the first head pellet, and only if the entry isn't a head hit already.
                if (hitbox.Zone == HitZone.Head && _accumulators[i].Hitbox.Zone != HitZone.Head)
                {
                    _accumulators[i].Hitbox = hitbox;
                    _accumulators[i].Point = point;
                    _accumulators[i].Normal = normal;
                    _accumulators[i].Direction = direction;
                }
                return count;
            }

            // Distinct targets never exceed the pellet count, which is capped at MaxPellets.
            _accumulators[count] = new TargetAccumulator
            {
                Target = target,
                Hitbox = hitbox,
                Point = point,
                Normal = normal,
                Direction = direction,
                Damage = damage,
                Pellets = 1
            };
            return count + 1;
        }

        public void RefreshAmmo() => RaiseAmmo();

        private void RaiseAmmo()
        {
            if (_instance != null) GameEvents.RaiseAmmoChanged(_instance.Mag, Reserve);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _shotCounter = 0;

        private float _nextRoundTime;

        private struct TargetAccumulator
        {
            public Target Target;
            public Hitbox Hitbox;
            public Vector3 Point, Normal, Direction;
            public float Damage;
            public int Pellets;
        }
    }

    [Serializable]
    public sealed class Loadout
    {
        public string primary;
        public string secondary = "nickel";

        public string Get(WeaponSlot slot) => slot == WeaponSlot.Primary ? primary : secondary;

        public void Set(WeaponSlot slot, string weaponId)
        {
            if (slot == WeaponSlot.Primary) primary = weaponId;
            else secondary = weaponId;
        }
    }
}
