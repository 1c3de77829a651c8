/*
 * Puts the local player rig into a networked match. Each frame it reports world readiness, ends
 * the session once the host reaches Results, sends throttled snapshots while alive and updates
 * avatars for the other players. Local shots go to the host through the weapon's Fired event. Hits
 * on avatars are predicted at once and kept as pending entries until HandleHit confirms them,
 * OnShotAck clears the rest for that shot, or three seconds pass; a rejected lethal prediction
 * revives the avatar. Host hit events drive local damage and death, and remote shots are replayed
 * by retracing their pellets from a shared spread seed. Configure must run first, because Update
 * uses the rig and mode fields it sets.
 */
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Feedback;
using HeadPoper.Modes;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.UI;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// One rig is used both when playing alone and online. NetWorld sends that rig to the
    /// network host, draws everyone else's avatars, and reconciles the local shot prediction
    /// against the host's confirmations.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class NetWorld : MonoBehaviour
    {
        /// <summary>Current player palette: one color per match slot.</summary>
        private static readonly Color[] Palette =
{
            new Color(1f, 0.55f, 0.15f), new Color(0.2f, 0.75f, 1f),  new Color(0.45f, 0.95f, 0.4f),
            new Color(1f, 0.3f, 0.55f),  new Color(0.75f, 0.5f, 1f),  new Color(1f, 0.86f, 0.2f),
            new Color(0.2f, 0.95f, 0.8f), new Color(1f, 0.35f, 0.25f),
        };

        /// <summary>
        /// Set by Configure and cleared in OnDestroy only if it still points here; the static
        /// OnHitEvent reaches the live instance through it.
        /// </summary>
        public static NetWorld Current { get; private set; }

        /// <summary>Palette color assigned to a match slot.</summary>
        public static Color ColorFor(int index)
        {
            // Abs plus modulo maps any slot onto the 8 colors, so 9 gives entry 1 and -3 gives
            // entry 3.
            return Palette[Mathf.Abs(index) % Palette.Length];
        }

        /// <summary>
        /// Raised by OnShotAck before the shot's leftover predictions are rejected.
        /// </summary>
        public static event System.Action<int> ShotAcked;

        /// <summary>
        /// One avatar per remote player; UpdateAvatars removes entries whose player is destroyed or
        /// no longer spawned.
        /// </summary>
        private readonly Dictionary<NetPlayer, NetAvatar> _avatars =
            new Dictionary<NetPlayer, NetAvatar>();
        /// <summary>
        /// Holds the keys to remove, because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private readonly List<NetPlayer> _scratch = new List<NetPlayer>(8);
        private GameContext _ctx;
        private PlayerRig _rig;
        private ModeManager _modes;
        private NetMatchGameMode _mode;
        private int _matchId;
        private Transform _avatarRoot;
        /// <summary>
        /// Life number handed over at respawn; it goes into every snapshot, and the fallback death
        /// check only fires while the replicated Life still equals it.
        /// </summary>
        private ushort _life;
        private bool _alive;
        /// <summary>
        /// Unscaled time when the next snapshot may go out; zero makes the next alive Match frame
        /// send at once.
        /// </summary>
        private float _nextSend;
        /// <summary>
        /// Aim pivot offset captured at configure time and restored on every respawn.
        /// </summary>
        private Vector3 _eyeRest;

        public int MatchId => _matchId;
        public bool LocalAlive => _alive;
        public PlayerRig LocalRig => _rig;
        public IReadOnlyDictionary<NetPlayer, NetAvatar> Avatars => _avatars;

        public void Configure(GameContext ctx, ModeManager modes, NetMatchGameMode mode, int matchId)
        {
            Current = this;
            _ctx = ctx;
            _rig = ctx.Player;
            _modes = modes;
            _mode = mode;
            _matchId = matchId;

            _avatarRoot = new GameObject("NetAvatars").transform;
            _avatarRoot.SetParent(ctx.WorldRoot, false);
            _eyeRest = _rig.AimPivot.localPosition;

            // Paired with the unsubscribe in OnDestroy.
            _rig.Weapon.Fired += OnLocalFired;
            if (_rig.Health != null)
            {
                // Until the session spawns the player, local damage is blocked; HandleHit lifts
                // invulnerability only just before applying host-reported damage.
                _rig.Health.Invulnerable = true;
                _rig.Health.ResetHealth();
            }
            SetLocalAlive(false); // Hold the player until the session spawns them
        }

        private void OnDestroy()
        {
            // Teardown undoes Configure and death state: it unsubscribes, stops the death cam and
            // releases input suppression.
            if (_rig != null && _rig.Weapon != null) _rig.Weapon.Fired -= OnLocalFired;
            if (_rig != null && _rig.DeathCam != null) _rig.DeathCam.Stop();
            if (_rig != null && _rig.Input != null) _rig.Input.Suppressed = false;
            if (Current == this) Current = null;
        }

        private void Update()
        {
            NetSession session = NetSession.Current;
            NetMatchState state = NetMatchState.Current;
            NetPlayer local = NetPlayer.Local;
            if (session == null || state == null || local == null) return;

            // Re-sent every frame after the mode is entered until the replicated WorldMatch
            // reports this match id.
            if (_mode.Entered && local.WorldMatch.Value != _matchId)
                session.ReportWorldReady(_matchId);

            // Match over: end the session
            if (state.CurrentPhase == NetPhase.Results && _modes.HasMode && !_modes.SessionEnded)
            {
                // Closes the pause menu and unpauses before ending. The SessionEnded check makes
                // this run once.
                if (PauseMenu.Current != null && PauseMenu.Current.IsOpen) PauseMenu.Current.Close();
                if (_modes.IsPaused) _modes.SetPaused(false);
                _modes.EndSession();
            }

            // Killed without a hit event reaching us: the replicated state is the fallback
            if (_alive && !local.Alive.Value && local.Life.Value == _life)
                LocalDeath(ulong.MaxValue, false, Vector3.zero);

            // Dead: hold still and send nothing
            if (!_alive)
            {
                // Reapplied every frame while dead, so nothing else can re-enable movement or
                // firing until OnLocalRespawn.
                _rig.Input.Suppressed = true;
                _rig.Weapon.CanFire = false;
            }

            // Throttled to NetClock.SendRate and only during the Match phase; at a rate of 20,
            // snapshots go out every 50 ms.
            if (_alive && Time.unscaledTime >= _nextSend && state.CurrentPhase == NetPhase.Match)
            {
                _nextSend = Time.unscaledTime + 1f / NetClock.SendRate;
                local.SendSnapshot(LocalSnapshot());
            }

            // Avatars and prediction expiry keep updating even while the local player is dead.
            UpdateAvatars();
            ExpirePredictions();
        }

        /// <summary>
        /// Packs rig state into a snapshot. Aiming counts once the ADS blend passes half, and a
        /// missing weapon definition is indexed as null.
        /// </summary>
        private PlayerSnapshot LocalSnapshot()
        {
            SnapshotFlags flags = SnapshotFlags.None;
            if (_rig.Motor.IsGrounded) flags |= SnapshotFlags.Grounded;
            if (_rig.Motor.IsSprinting) flags |= SnapshotFlags.Sprinting;
            if (_rig.Ads != null && _rig.Ads.Blend > 0.5f) flags |= SnapshotFlags.Aiming;
            if (_rig.Weapon.IsReloading) flags |= SnapshotFlags.Reloading;
            if (_rig.Weapon.IsDrawing) flags |= SnapshotFlags.Drawing;
            return new PlayerSnapshot
            {
                Time = NetClock.HostNow,
                Position = _rig.transform.position,
                Yaw = _rig.Look.Yaw,
                Pitch = _rig.Look.Pitch,
                Flags = flags,
                Weapon = NetWeapons.Index(_rig.Weapon.Definition != null ? _rig.Weapon.Definition.id : null),
                Life = _life,
            };
        }

        /// <summary>
        /// First pass destroys avatars of players that are gone or despawned. Second pass creates
        /// avatars for any remote player lacking one and ticks every avatar with the same render
        /// time.
        /// </summary>
        private void UpdateAvatars()
        {
            _scratch.Clear();
            foreach (KeyValuePair<NetPlayer, NetAvatar> pair in _avatars)
                if (pair.Key == null || !NetPlayerAlive(pair.Key)) _scratch.Add(pair.Key);
            for (int i = 0; i < _scratch.Count; i++)
            {
                NetPlayer gone = _scratch[i];
                // The avatar may already be destroyed on the Unity side, so only a live one is
                // destroyed; the key is removed either way.
                if (_avatars.TryGetValue(gone, out NetAvatar avatar) && avatar != null)
                    Destroy(avatar.gameObject);
                _avatars.Remove(gone);
            }

            IReadOnlyList<NetPlayer> players = NetPlayer.All;
            double now = NetClock.RenderTime;
            for (int i = 0; i < players.Count; i++)
            {
                NetPlayer player = players[i];
                if (player.IsLocal) continue;
                // Also recreates an avatar that was destroyed. player.Avatar is the back-reference
                // that Reject, HandleHit and OnRemoteShot read.
                if (!_avatars.TryGetValue(player, out NetAvatar avatar) || avatar == null)
                {
                    avatar = NetAvatar.Create(player, this, _avatarRoot, _ctx.Materials);
                    _avatars[player] = avatar;
                    player.Avatar = avatar;
                }
                avatar.Tick(now, _matchId);
            }
        }

        private static bool NetPlayerAlive(NetPlayer p) => p != null && p.IsSpawned;

        /// <summary>
        /// Turning alive off also disables firing, but turning it on leaves CanFire to the caller.
        /// </summary>
        private void SetLocalAlive(bool alive)
        {
            _alive = alive;
            _rig.Input.Suppressed = !alive;
            if (_rig.Viewmodel != null) _rig.Viewmodel.Hidden = !alive;
            if (!alive) _rig.Weapon.CanFire = false;
        }

        /// <summary>Called when the local player spawns.</summary>
        public void OnLocalRespawn(Vector3 position, float yaw, ushort life)
        {
            // Life is stored first so the snapshot forced below carries the new life. The rig is
            // then reset in turn: camera, eye, position, view, weapon, inventory, aim and health.
            _life = life;
            _rig.DeathCam.Stop();
            _rig.AimPivot.localPosition = _eyeRest;
            _rig.Motor.Teleport(position);
            _rig.Look.SetAngles(yaw, 0f);
            _rig.Weapon.ResetState();
            _rig.Inventory.ResetToLoadout();
            _rig.Ads.ForceRelease();
            if (_rig.Health != null)
            {
                _rig.Health.ResetHealth();
                _rig.Health.Invulnerable = false;
            }
            SetLocalAlive(true);
            // Set after SetLocalAlive so a respawn during a pause or after the session ends stays
            // unable to fire.
            _rig.Weapon.CanFire = !_modes.IsPaused && !_modes.SessionEnded;
            _nextSend = 0f; // Announce the spawn point right away
            NetLog.Test("local-respawn life=" + life + " pos=" + position.ToString("F1"));
            NetEvents.RaiseLocalRespawned();
        }

        /// <summary>Host correction of the local position.</summary>
        public void OnCorrection(Vector3 position)
        {
            // Moves the motor only; view, weapon and alive state are left as they are.
            _rig.Motor.Teleport(position);
            NetLog.Test("correction pos=" + position.ToString("F1"));
        }

        private void LocalDeath(ulong killer, bool headshot, Vector3 direction)
        {
            // Guards against a double death, since the hit event and the replicated-state fallback
            // can both report it.
            if (!_alive) return;
            SetLocalAlive(false);
            // The death cam faces back along the killing shot. A near-zero direction, as from the
            // fallback, passes zero instead.
            _rig.DeathCam.Play(direction.sqrMagnitude > 0.0001f ? -direction : Vector3.zero);
            if (_rig.Health != null) _rig.Health.Invulnerable = true;
            NetLog.Test("local-death killer=" + killer + " headshot=" + headshot);
            NetEvents.RaiseLocalDied(killer, headshot);
        }

        // ----------------------------------------------------------------- combat

        private void OnLocalFired(ShotInfo shot)
        {
            NetPlayer local = NetPlayer.Local;
            // Shots fired while dead are dropped. The center direction and spread seed let the
            // host and other clients rebuild every pellet, and ViewTime stamps the render time the
            // shooter was seeing.
            if (!_alive || local == null) return;
            HitscanWeapon w = _rig.Weapon;
            local.SendFire(new FireMessage
            {
                ShotId = shot.ShotId,
                ViewTime = NetClock.RenderTime,
                Origin = shot.Origin,
                Direction = w.LastCenterDirection,
                SpreadSeed = w.LastSpreadSeed,
                Weapon = NetWeapons.Index(shot.WeaponId),
            });
        }

        /// <summary>
        /// A hit shown locally for one shot and victim, waiting for the host's verdict.
        /// </summary>
        private struct Prediction
        {
            public int ShotId;
            public ulong Victim;
            public HitZone Zone;
            public bool Lethal;
            public float Time;
        }

        private readonly List<Prediction> _predictions = new List<Prediction>(16);
        /// <summary>
        /// Last shot that produced shield feedback, so a multi-pellet shot into a protected player
        /// flashes once. MinValue lets the first shot through.
        /// </summary>
        private int _lastShieldShot = int.MinValue;

        /// <summary>Local hit prediction against an avatar. The host still confirms the hit.</summary>
        internal void OnPredictedHit(NetAvatar avatar, Hitbox hitbox, Vector3 point, Vector3 normal,
            Vector3 direction, float damage, in DamageSource source)
        {
            // Spawn protection is judged at the estimated host time when the shot arrives. With
            // HostNow 100.0 and RTT 0.2, the player counts as protected if ProtectedUntil is above
            // 100.1.
            if (avatar.Player.ProtectedUntil.Value > NetClock.HostNow + NetClock.SmoothedRtt * 0.5f)
            {
                // Protected: no prediction, only the one-off feedback below
                if (_lastShieldShot != source.ShotId)
                {
                    _lastShieldShot = source.ShotId;
                    NetEvents.RaiseShieldHit(new NetShieldHit(avatar.Player.OwnerClientId, point, hitbox.Zone == HitZone.Head));
                    avatar.FlashShield();
                    NetLog.Test("shield-hit shot=" + source.ShotId + " victim=" + avatar.Player.OwnerClientId + " zone=" + hitbox.Zone);
                }
                return;
            }

            // Lethal on infinite damage or damage within 0.01 of remaining health, so 49.995
            // against 50 counts as a kill.
            bool lethal = float.IsInfinity(damage) || damage >= avatar.Target.Health - 0.01f;
            // Every pellet that lands adds its own entry, so one shot can leave several for the
            // same victim.
            _predictions.Add(new Prediction
            {
                ShotId = source.ShotId,
                Victim = avatar.Player.OwnerClientId,
                Zone = hitbox.Zone,
                Lethal = lethal,
                Time = Time.unscaledTime,
            });

            HitInfo info = new HitInfo(avatar.Target, hitbox, hitbox.Zone, point, normal, direction,
                damage, lethal, in source, false);
            GameEvents.RaiseHitPredicted(in info);
            // The avatar shows death before the host confirms it; Reject or HandleHit undo this if
            // the host disagrees.
            if (lethal) avatar.PredictDeath(hitbox.Zone == HitZone.Head, direction);
            NetLog.Test("predict shot=" + source.ShotId + " victim=" + avatar.Player.OwnerClientId +
                " zone=" + hitbox.Zone + " lethal=" + lethal + " renderDelayMs=" +
                Mathf.RoundToInt(NetClock.RenderDelay * 1000f));
        }

        /// <summary>
        /// Linear scan that returns the first entry for this shot and victim, or -1.
        /// </summary>
        private int FindPrediction(int shotId, ulong victim)
        {
            for (int i = 0; i < _predictions.Count; i++)
                if (_predictions[i].ShotId == shotId && _predictions[i].Victim == victim) return i;
            return -1;
        }

        /// <summary>Host acknowledged a shot; predictions it did not confirm are rejected.</summary>
        public void OnShotAck(int shotId)
        {
            // Entries HandleHit already removed are unaffected; any still pending for this shot
            // are rejected. Iterating backwards keeps RemoveAt from skipping items.
            ShotAcked?.Invoke(shotId);
            for (int i = _predictions.Count - 1; i >= 0; i--)
                if (_predictions[i].ShotId == shotId)
                {
                    Reject(_predictions[i]);
                    _predictions.RemoveAt(i);
                }
        }

        private void ExpirePredictions()
        {
            // Pending predictions are rejected after three seconds of unscaled time without a
            // verdict.
            float now = Time.unscaledTime;
            for (int i = _predictions.Count - 1; i >= 0; i--)
                if (now - _predictions[i].Time >= 3f)
                {
                    Reject(_predictions[i]);
                    _predictions.RemoveAt(i);
                }
        }

        private void Reject(in Prediction p)
        {
            NetPlayer victim = NetPlayer.Find(p.Victim);
            NetLog.Test("rejected shot=" + p.ShotId + " victim=" + p.Victim + " zone=" + p.Zone);
            // Only lethal predictions change avatar state, so only they are reverted.
            if (p.Lethal && victim != null && victim.Avatar != null) victim.Avatar.RevertPredictedDeath();
        }

        // ------------------------------------------------------------- host events

        internal static void OnHitEvent(in HitEventMessage m)
        {
            // The kill feed event is raised even when no NetWorld instance exists.
            if (Current != null) Current.HandleHit(m);
            // Every client raises the kill for the feed
            if (m.Killed) NetEvents.RaiseKill(new NetKill(m.Shooter, m.Victim, m.Headshot, m.Weapon));
        }

        /// <summary>
        /// Handles three cases: the local player was hit, the local player was the shooter, or
        /// another player shot someone else.
        /// </summary>
        private void HandleHit(in HitEventMessage m)
        {
            NetPlayer local = NetPlayer.Local;
            NetPlayer victim = NetPlayer.Find(m.Victim);
            if (victim == null) return;
            WeaponDefinition weapon = NetWeapons.Get(m.Weapon);
            HitZone zone = (HitZone)m.Zone;

            if (local != null && victim == local)
            {
                if (_rig.Health != null && _alive)
                {
                    _rig.Health.Invulnerable = false;
                    // Damage applied is the gap to the host's health. From 80 down to HealthAfter
                    // 55 applies 25, and a kill applies all remaining health.
                    float delta = m.Killed ? _rig.Health.Current : Mathf.Max(0f, _rig.Health.Current - m.HealthAfter);
                    if (delta > 0f) _rig.Health.ApplyDamage(delta, m.ShooterPosition);
                }
                // Death follows the host even when the rig has no Health component.
                if (m.Killed) LocalDeath(m.Shooter, m.Headshot, m.Direction);
                return;
            }

            NetAvatar avatar = victim.Avatar;
            if (avatar == null) return;
            if (local != null && m.Shooter == local.OwnerClientId)
            {
                int predicted = FindPrediction(m.ShotId, m.Victim);
                // Presented only when a prediction exists for the same zone, so a predicted head
                // hit that the host scores as body is not presented.
                bool presented = predicted >= 0 && _predictions[predicted].Zone == zone;
                if (predicted >= 0) _predictions.RemoveAt(predicted);
                Hitbox hit = avatar.HitboxFor(zone);
                // The host did not kill the avatar, so its predicted death is undone.
                if (avatar.PredictedDead && !m.Killed) avatar.RevertPredictedDeath();
                if (!avatar.Target.IsAlive)
                    avatar.Target.SetHealthSilently(Mathf.Max(1f, m.HealthAfter + m.Damage));
                // The pellet count is clamped to 1..8 to fit the source's byte.
                avatar.Target.ApplyConfirmedHit(hit, m.Point, -m.Direction, m.Direction, m.Damage,
                    new DamageSource(weapon != null ? weapon.id : null, m.ShotId, (byte)Mathf.Clamp(m.Pellets, 1, 8)),
                    m.HealthAfter, presented);
                NetLog.Test("confirm shot=" + m.ShotId + " victim=" + m.Victim + " zone=" + zone +
                    " killed=" + m.Killed + " presented=" + presented + " rewindMs=" + m.RewindMs);
            }
            else if (ImpactParticles.Current != null)
                ImpactParticles.Current.PlayHit(m.Point, -m.Direction, m.Direction, m.Headshot);

            // Every path for a non-local victim ends here, so the host's health and death always
            // win over local state.
            avatar.SetHealth(m.HealthAfter);
            if (m.Killed) avatar.ConfirmDeath(m.Headshot, m.Direction);
        }

        // -------------------------------------------------------- other players

        public void OnRemoteShot(in ShotFxMessage m)
        {
            NetPlayer shooter = NetPlayer.Find(m.Shooter);
            // Own shots and unknown weapons are skipped.
            if (shooter == null || shooter.IsLocal) return;
            WeaponDefinition w = NetWeapons.Get(m.Weapon);
            if (w == null) return;

            NetAvatar avatar = shooter.Avatar;
            // Fallback muzzle 0.6 units along the shot, used when no active avatar rig exists.
            Vector3 muzzle = m.Origin + m.Direction * 0.6f;
            if (avatar != null && avatar.Rig != null && avatar.isActiveAndEnabled)
            {
                avatar.PlayFire();
                muzzle = avatar.Muzzle.position;
            }

            // Each pellet is retraced locally from the shared spread seed
            string viewmodelId = !string.IsNullOrEmpty(w.viewmodelId) ? w.viewmodelId : w.id;
            FeedbackSettings settings = FeedbackModule.Settings;
            // Uses volume 0.8 when no feedback settings exist, scaled by the gun's own loudness.
            float gunshotVolume = (settings != null ? settings.gunshotVolume : 0.8f) * ProceduralSfx.GunshotLoudness(viewmodelId);
            SfxPlayer.Shared?.Play(ProceduralSfx.GunshotFor(viewmodelId), gunshotVolume, 1f, muzzle);
            ShotEffects fx = ShotEffects.Current;
            if (fx == null) return;
            // At most 32 pellets are traced.
            int pellets = Mathf.Min(w.PelletCount, 32);
            for (int p = 0; p < pellets; p++)
            {
                // A single pellet follows the center direction; otherwise each direction comes
                // from the shared seed and the pellet index.
                Vector3 dir = pellets == 1 ? m.Direction
                    : SpreadModel.PelletDirection(m.Direction, m.SpreadSeed, p, w.pelletSpread);
                // Trigger colliders are ignored, and a miss ends the tracer at the weapon's full
                // range.
                bool hit = Physics.Raycast(m.Origin, dir, out RaycastHit ray, w.range, Layers.ShotMask, QueryTriggerInteraction.Ignore);
                Vector3 end = hit ? ray.point : m.Origin + dir * w.range;
                // The hit collider is passed only for Unity's Default layer 0.
                fx.RemoteTracer(muzzle, end, pellets > 1,
                    hit && ray.collider.gameObject.layer == 0 ? ray.collider : null,
                    hit ? ray.normal : Vector3.zero);
            }
        }
    }
}
