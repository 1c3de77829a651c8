/*
 * The host advances one shared waves simulation through a stub mode host, scaling enemy counts and
 * boss health to the number of players in the world. Tick waits until every player is in the
 * world, or 12 seconds have passed, then wires up the simulation and starts the run. After that,
 * each tick advances the waves, detects new wave starts, updates downed players' revive and
 * bleed-out state, and publishes a fixed array of run values into the host's networked list.
 * Players at zero health are downed rather than killed, and the run ends once no player in the
 * world is alive.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Modes.Waves;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Co-op Waves. The host runs one shared waves simulation for the whole room. This mode
    /// scales it to the player count, downs and revives players, and publishes the run state.
    /// </summary>
    public sealed class CoopWavesMode : NetMode
    {
        public const string ModeIdValue = "mp_waves";
        /// <summary>
        /// Length of the downed window, in host-clock seconds, before a player bleeds out.
        /// </summary>
        public const float DownSeconds = 15f;
        public const float ReviveSeconds = 3f;
        public const float ReviveRange = 2.5f;
        /// <summary>
        /// Number of published value slots. Slots 0 to 8 are recomputed every tick, and slot 9 is
        /// set only when the run is overrun.
        /// </summary>
        public const int ValueCount = 10;

        /// <summary>
        /// Set in OnMatchStart so other code can reach the active mode.
        /// </summary>
        public static CoopWavesMode Current { get; private set; }

        public static readonly NetModeInfo ModeInfo = new NetModeInfo(
            ModeIdValue, "Co-op Waves",
            "Hold out together against the husks and bosses. Revive downed teammates.",
            available: true, teamBased: true,
            create: () => new CoopWavesMode(), scoreLabel: "WAVE");

        // Boss max-HP scale, recomputed from the player count each wave start.
        public float BossHealthScale { get; private set; } = 1f;

        public override NetModeInfo Info => ModeInfo;
        public override float SpawnProtection => 2f;

        /// <summary>
        /// These are cached from CoopWorld.Current and replaced when that instance changes, which
        /// also makes Begin run again.
        /// </summary>
        CoopWorld _world;
        WavesMode _waves;
        /// <summary>
        /// Stub passed to WavesMode.Enter and Tick; it supplies Time.time as the clock, no stats,
        /// and empty session hooks.
        /// </summary>
        readonly FakeHost _fake = new FakeHost();
        /// <summary>
        /// Revive progress in seconds for each downed client id.
        /// </summary>
        readonly Dictionary<ulong, float> _revive = new Dictionary<ulong, float>();
        /// <summary>
        /// Host-clock deadline for each downed client, up to which a revive hold counts; each hold
        /// message pushes it 0.3 seconds ahead.
        /// </summary>
        readonly Dictionary<ulong, double> _reviveHeld = new Dictionary<ulong, double>();
        readonly Dictionary<ulong, ulong> _reviver = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Position where each client was downed; it is the revive anchor and the respawn spot.
        /// </summary>
        readonly Dictionary<ulong, Vector3> _downAt = new Dictionary<ulong, Vector3>();
        readonly List<ulong> _scratch = new List<ulong>(8);
        bool _entered;
        bool _over;
        int _lastWave;
        double _start;
        readonly int[] _values = new int[ValueCount];

        sealed class FakeHost : HeadPoper.Modes.IModeHost
        {
            public HeadPoper.Modes.SessionStats Stats => null;
            public float Now => Time.time;
            public void BeginSession() { }
            public void EndSession() { }
        }

        public bool Over => _over;

        /// <summary>
        /// Players never damage each other through this path; enemy damage to players goes through
        /// DamagePlayer.
        /// </summary>
        public override bool CanDamage(NetPlayer attacker, NetPlayer victim) => false;

        /// <summary>
        /// World and waves are looked up lazily in Tick, because Tick does nothing until a
        /// CoopWorld with waves exists.
        /// </summary>
        public override void OnMatchStart()
        {
            Current = this;
            _start = NetClock.HostNow;
            _entered = _over = false;
            _world = null;
            _waves = null;
        }

        public override void OnPlayerEntered(NetPlayer player)
        {
            base.OnPlayerEntered(player);
            // A late joiner gets a full world snapshot; the host player is skipped.
            if (_world != null && !player.IsHostPlayer) _world.SendFullState(player.OwnerClientId);
        }

        public override void OnPlayerLeft(NetPlayer player)
        {
            // Clears the leaving client's revive progress and down position.
            _revive.Remove(player.OwnerClientId);
            _downAt.Remove(player.OwnerClientId);
        }

        public override bool ResolveShot(NetPlayer shooter, in FireMessage m, Vector3 direction,
            Weapons.WeaponDefinition def, double viewTime, ushort rewindMs)
        {
            if (_world == null) return true;
            // A local shooter is resolved at the current host time, and remote shooters at their
            // reported view time so the rewind matches what they saw.
            _world.ResolveShot(shooter, in m, direction, def, shooter.IsLocal ? NetClock.HostNow : viewTime, rewindMs);
            return true;
        }

        public override Vector3 ChooseSpawn(NetPlayer player, IReadOnlyList<Vector3> candidates, System.Random random)
        {
            if (candidates == null || candidates.Count == 0) return Vector3.zero;
            // The centroid of living teammates with a pose; if there are none, it falls back to
            // the first candidate.
            Vector3 centroid = candidates[0];
            int n = 0;
            Vector3 sum = Vector3.zero;
            var all = NetPlayer.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == player || !all[i].Alive.Value || all[i].Poses.IsEmpty) continue;
                sum += all[i].Poses.Latest.Position; n++;
            }
            if (n > 0) centroid = sum / n;

            // Score is distance to the centroid, plus 100 if any living teammate stands within 1.6
            // of the candidate, plus 0–2 of random jitter. For example, an open spot 5 away scores
            // 5–7, while a crowded spot 1 away scores 101–103, so the open spot wins.
            int best = 0;
            float bestScore = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                float score = Vector3.Distance(candidates[i], centroid);
                bool crowded = false;
                for (int j = 0; j < all.Count; j++)
                    if (all[j] != player && all[j].Alive.Value && !all[j].Poses.IsEmpty &&
                        Vector3.Distance(all[j].Poses.Latest.Position, candidates[i]) < 1.6f) crowded = true;
                float s = score + (crowded ? 100f : 0f) + (float)random.NextDouble() * 2f;
                if (s < bestScore) { bestScore = s; best = i; }
            }
            return candidates[best];
        }

        public override void Tick(double now)
        {
            // After an overrun, nothing more is simulated or published.
            if (_over) return;
            var world = CoopWorld.Current;
            if (world == null || world.Waves == null) return;

            // A new world instance resets entry, so Begin wires up the new simulation.
            if (world != _world) { _world = world; _waves = world.Waves; _entered = false; }

            if (!_entered)
            {
                // Start waits for all players to be InWorld, but no longer than 12 host-clock
                // seconds after match start.
                if (!AllInWorld() && now - _start < 12.0) return;
                Begin();
            }

            _waves.Tick(_fake);
            // A new wave is detected by its number changing during Fighting; Begin resets
            // _lastWave to 0 so the first wave also triggers.
            if (_waves.Phase == WavePhase.Fighting && _waves.Wave != _lastWave)
            {
                _lastWave = _waves.Wave;
                OnWaveStarted();
            }

            TickPlayers(now);
            WriteValues(now);
        }

        bool AllInWorld()
        {
            var all = NetPlayer.All;
            // An empty player list counts as all in the world.
            for (int i = 0; i < all.Count; i++) if (!all[i].InWorld) return false;
            return true;
        }

        void Begin()
        {
            // Order matters: coop flags and husk targets are set, and scaling is applied, before
            // Enter. The cleared handler is subscribed before StartRun.
            _entered = true;
            _waves.Coop = true;
            _waves.Pickups = null;
            _world.Husks.Targets = _world;
            Scale();
            _waves.Enter(_fake);
            _waves.CoopWaveCleared += OnWaveCleared;
            _waves.StartRun();
            _lastWave = 0;
            NetLog.Test("coop-begin players=" + NetPlayer.All.Count + " startWave=" + _waves.Settings.startWave);
        }

        void Scale()
        {
            int n = 0;
            var all = NetPlayer.All;
            for (int i = 0; i < all.Count; i++) if (all[i].InWorld) n++;
            n = Mathf.Max(1, n);
            // Only players in the world count, with a minimum of 1. For example, 3 players give
            // CountScale 2.0, MaxAliveScale 1.7 and BossHealthScale 2.2; 5 players would give
            // MaxAliveScale 2.4, which is capped at 2.2.
            _waves.CountScale = 1f + 0.50f * (n - 1);
            _waves.MaxAliveScale = Mathf.Min(2.2f, 1f + 0.35f * (n - 1));
            BossHealthScale = 1f + 0.60f * (n - 1);
        }

        void OnWaveStarted()
        {
            // Rescaling here picks up joins and leaves. Every player in the world who is not
            // alive, downed ones included, is respawned at each wave start.
            Scale();
            var all = NetPlayer.All;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                p.Score.Value = _waves.Wave;        // "top wave reached" shares the Score column
                if (!p.Alive.Value && p.InWorld)
                {
                    Host.RespawnNow(p);
                    NetLog.Test("coop-wave-respawn client=" + p.OwnerClientId + " wave=" + _waves.Wave);
                }
            }
            NetLog.Test("coop-wave-start wave=" + _waves.Wave + " total=" + _waves.WaveTotal +
                        " boss=" + _waves.IsBossWave);
        }

        void OnWaveCleared(int wave)
        {
            NetLog.Test("coop-wave-cleared wave=" + wave);
            _world?.BroadcastWaveCleared(wave);
            // Every player is offered the per-wave regen; HealPlayer ignores players who are dead
            // or downed.
            float regen = _waves.Settings.regenPerWave;
            var all = NetPlayer.All;
            for (int i = 0; i < all.Count; i++) HealPlayer(all[i], regen);
        }

        void TickPlayers(double now)
        {
            var all = NetPlayer.All;
            int active = 0, alive = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (!p.InWorld) continue;
                active++;
                if (p.Alive.Value) alive++;
                // Only downed players go through the revive and bleed-out logic below; every
                // player in the world still counts toward active and alive.
                if (!p.IsDown) continue;

                ulong id = p.OwnerClientId;
                // A missing entry reads as zero progress.
                _revive.TryGetValue(id, out float progress);
                // A hold counts only until its deadline, so the reviver must keep sending holds.
                bool held = _reviveHeld.TryGetValue(id, out double until) && now <= until;
                // Progress rises one second per real second while held and falls twice as fast
                // otherwise. For example, releasing after 1.5 seconds returns it to 0 after 0.75
                // seconds.
                progress = held ? progress + Time.unscaledDeltaTime : Mathf.Max(0f, progress - Time.unscaledDeltaTime * 2f);
                _revive[id] = progress;

                // Published as a percentage; for example, 1.5 seconds of 3 gives 50.
                byte p100 = (byte)Mathf.Clamp(Mathf.RoundToInt(100f * progress / ReviveSeconds), 0, 100);
                if (p.ReviveProgress.Value != p100) p.ReviveProgress.Value = p100;

                if (progress >= ReviveSeconds)
                {
                    _revive.Remove(id);
                    // The revived player respawns at the down position, and the last recorded
                    // reviver gets credit.
                    var at = _downAt.TryGetValue(id, out var dp) ? dp : Vector3.zero;
                    Host.RespawnNow(p, at);
                    var rev = _reviver.TryGetValue(id, out ulong rv) ? NetPlayer.Find(rv) : null;
                    if (rev != null) rev.Revives.Value += 1;
                    NetLog.Test("coop-revived client=" + id + " by=" + (rev != null ? rev.OwnerClientId.ToString() : "-"));
                }
                else if (!held && now >= p.DownUntil.Value)
                {
                    // An active hold keeps a player from bleeding out even past DownUntil.
                    // Bleeding out leaves the player dead until the next wave start respawns them.
                    p.DownUntil.Value = -1;
                    p.ReviveProgress.Value = 0;
                    _revive.Remove(id);
                    NetLog.Test("coop-bled-out client=" + id);
                }
            }

            // An overrun needs at least one player in the world and none alive. It does not fire
            // again once the simulation is already in GameOver.
            if (active > 0 && alive == 0 && _waves.Phase != WavePhase.GameOver)
            {
                _over = true;
                _waves.EndCoop(_waves.Wave);
                // The final wave is recorded with a minimum of 1. The forced write publishes it
                // without recomputing slots 0 to 8.
                _values[9] = Mathf.Max(1, _waves.Wave);
                WriteValues(now, force: true);
                NetLog.Test("coop-overrun wave=" + _waves.Wave + " cleared=" + _waves.WavesCleared);
                Host.EndMatch(ulong.MaxValue);
            }
        }

        // Values are only written to the networked list when they change. The two clock values
        // (intermission end and banner expiry) are only republished when they drift materially.
        void WriteValues(double now, bool force = false)
        {
            // A forced write keeps slots 0 to 8 as last computed.
            if (!force)
            {
                _values[0] = _waves.Wave;
                _values[1] = (int)_waves.Phase;
                _values[2] = _waves.RemainingInWave;
                _values[3] = _waves.BossesRemaining;
                _values[4] = _waves.IsBossWave ? 1 : 0;
                _values[5] = _waves.WavesCleared;
                // Milliseconds since match start. Slot 6 becomes the match-relative time when the
                // intermission ends; for example, at 40.0 seconds with 5.2 seconds left, it is
                // 45200.
                int mark = Mathf.RoundToInt((float)(now - Host.State.MatchStart.Value) * 1000f);
                _values[6] = _waves.Phase == WavePhase.Intermission
                    ? mark + Mathf.RoundToInt(_waves.IntermissionRemaining * 1000f) : 0;
                // Banner expiry is the remaining fraction of the banner duration, added to the
                // same mark.
                _values[7] = _waves.BannerVisible
                    ? mark + Mathf.RoundToInt((1f - _waves.BannerProgress) * _waves.Settings.bannerSeconds * 1000f) : 0;
                _values[8] = _waves.NextWaveIsBoss ? 1 : 0;
            }

            var list = Host.State.ModeValues;
            for (int i = 0; i < ValueCount; i++)
            {
                // The list grows by appending on the first writes, so slot indices match list
                // indices.
                if (i >= list.Count) list.Add(_values[i]);
                else if (list[i] != _values[i])
                {
                    // Hot clocks tolerate ~150ms of drift before publishing.
                    if (i == 6 || i == 7)
                    {
                        // For example, a published 45200 and a new 45320 differ by 120, so nothing
                        // is sent; 45400 would be sent.
                        if (Math.Abs(list[i] - _values[i]) > 150) list[i] = _values[i];
                    }
                    else list[i] = _values[i];
                }
            }
        }

        public bool DamagePlayer(NetPlayer p, float amount, Vector3 from, Vector3 knock)
        {
            // Returns false when the damage is ignored. Health is clamped at zero, and reaching
            // zero downs the player instead of killing them.
            if (_over || p == null || !p.Alive.Value || p.IsProtected || amount <= 0f) return false;
            float hp = Mathf.Max(0f, p.Health.Value - amount);
            p.Health.Value = hp;
            _world?.SendDamage(p, amount, from, knock);
            if (hp <= 0f) Down(p);
            return true;
        }

        public void Knock(NetPlayer p, Vector3 velocity)
        {
            // Knockback with no damage reuses the damage message with an amount of 0.
            if (p != null && p.Alive.Value) _world?.SendDamage(p, 0f, Vector3.zero, velocity);
        }

        public void HealPlayer(NetPlayer p, float amount)
        {
            if (p == null || !p.Alive.Value || amount <= 0f) return;
            // Health is capped at 100; a player already at full health gets no update or heal
            // message.
            float hp = Mathf.Min(100f, p.Health.Value + amount);
            if (hp <= p.Health.Value) return;
            p.Health.Value = hp;
            _world?.SendHeal(p, amount);
        }

        void Down(NetPlayer p)
        {
            p.Alive.Value = false;
            p.RespawnAt = -1;
            p.Deaths.Value += 1;
            // Starts the window that TickPlayers checks against the host clock and resets any
            // revive progress.
            p.DownUntil.Value = NetClock.HostNow + DownSeconds;
            p.ReviveProgress.Value = 0;
            _revive.Remove(p.OwnerClientId);
            // The pose at this moment becomes the revive anchor and the respawn spot, or the
            // origin if there is no pose.
            _downAt[p.OwnerClientId] = p.Poses.IsEmpty ? Vector3.zero : p.Poses.Latest.Position;
            NetLog.Test("coop-down client=" + p.OwnerClientId + " wave=" + (_waves != null ? _waves.Wave : 0));
        }

        // A living teammate near an unconscious one is holding the revive.
        public void OnReviveHold(NetPlayer reviver, ulong targetId)
        {
            // The hold is rejected after the run is over, if the reviver is dead or has no pose,
            // or if the target is not down.
            var target = NetPlayer.Find(targetId);
            if (_over || reviver == null || target == null || !reviver.Alive.Value || !target.IsDown ||
                reviver.Poses.IsEmpty) return;
            if (!_downAt.TryGetValue(targetId, out var at)) return;
            // Only horizontal distance from the down position counts, with a limit of 3.
            var d = reviver.Poses.Latest.Position - at; d.y = 0f;
            if (d.magnitude > 3f) return;
            // The new-hold check is used only for logging.
            bool newHold = !_reviveHeld.ContainsKey(targetId) || NetClock.HostNow > _reviveHeld[targetId];
            // Each hold extends the deadline 0.3 seconds ahead; TickPlayers adds progress while
            // the host clock is within it.
            _reviveHeld[targetId] = NetClock.HostNow + 0.3;
            if (newHold)
                NetLog.Test("coop-revive-hold reviver=" + reviver.OwnerClientId + " target=" + targetId);
            _reviver[targetId] = reviver.OwnerClientId;
        }

        /// <summary>
        /// Returns the origin when no down position is recorded.
        /// </summary>
        public Vector3 DownPosition(ulong id) => _downAt.TryGetValue(id, out var v) ? v : Vector3.zero;
    }
}
