/*
 * Runs the host side of a networked match. It moves the shared NetMatchState through the Lobby,
 * Match and Results phases, resets player counters at match start, and hands mode-specific
 * decisions to a NetMode that StartMatch creates and ReturnToLobby drops. Tick drives the timed
 * work: it refreshes link paths at most once a second, respawns dead players whose timer has
 * passed, re-enables pickup pads and returns to the lobby after results. Player snapshots are
 * checked by AcceptSnapshot against a speed bound computed once in the constructor. Shots go
 * through ResolveFire, which rewinds targets to the shooter's view time, sums pellet damage per
 * victim and applies it once.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using Unity.Collections;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Host authority: lobby/match state machine, arena flow, and server modes.
    /// It owns no player simulation - that stays local - but it can relocate a
    /// player while respawning and is the referee for damage.
    /// </summary>
    public sealed class NetHost
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose only while it still points at this
        /// instance, so a newer host created before the old one is disposed stays registered.
        /// </summary>
        public static NetHost Current { get; private set; }

        private readonly NetSession _session;
        /// <summary>
        /// Shared random source passed to the mode's spawn choice.
        /// </summary>
        private readonly System.Random _random = new System.Random();
        /// <summary>
        /// Scratch list reused by RelayTargets and cleared on each call, so its contents only hold
        /// until the next call.
        /// </summary>
        private readonly List<ulong> _targets = new List<ulong>(8);

        /// <summary>
        /// Null in the lobby; StartMatch creates it and ReturnToLobby drops it, so match logic
        /// checks it before use.
        /// </summary>
        private NetMode _mode;

        /// <summary>
        /// When false, ResolveFire tests shots against the current time instead of the shooter's
        /// rewound view time.
        /// </summary>
        public bool LagCompensation { get; set; } = true;

        /// <summary>
        /// Multiplier on the per-second speed bound that absorbs timing jitter.
        /// </summary>
        private const float MaxSpeedSlack = 1.3f;
        /// <summary>
        /// Flat allowance in world units added to both the horizontal and vertical movement checks;
        /// BuildSpawnCandidates also uses it as the height tolerance for bot spawn points.
        /// </summary>
        private const float MaxSpeedExtra = 0.75f;

        /// <summary>
        /// Results screen length: the command-line value when it is positive, otherwise 20 seconds.
        /// </summary>
        private static float ResultsSeconds => NetCli.ResultsSeconds > 0f ? NetCli.ResultsSeconds : 20f;

        /// <summary>
        /// Largest horizontal distance a player can cover in one second: walk speed
        /// times the fastest weapon's move multiplier times the sprint multiplier.
        /// Legit movement must always pass, so this errs generous; only movement a
        /// player could not produce is rejected.
        /// </summary>
        private readonly float _maxSpeed;

        public NetHost(NetSession session)
        {
            _session = session;
            Current = this;

            // weaponBoost starts at 1, so weapons slower than 1 never lower the bound; e.g. walk
            // 5, best weapon 1.2 and sprint 1.5 give 9 units per second.
            MovementSettings move = new MovementSettings();
            float weaponBoost = 1f;
            foreach (WeaponDefinition w in WeaponRegistry.All)
            {
                weaponBoost = Mathf.Max(weaponBoost, w.moveSpeedMultiplier);
            }
            _maxSpeed = move.walkSpeed * weaponBoost * move.sprintSpeedMultiplier;

            // -1 in _padRespawn means no pending respawn, and Tick skips negative entries.
            for (int i = 0; i < PadCount; i++)
            {
                _padRespawn[i] = -1d;
            }
        }

        /// <summary>
        /// The session's replicated match state; it may be null, so every caller checks it first.
        /// </summary>
        public NetMatchState State => _session.Match;
        public NetMode Mode => _mode;

        /// <summary>
        /// Only clears the static reference; it does not end a running match.
        /// </summary>
        public void Dispose()
        {
            if (Current == this)
            {
                Current = null;
            }
        }

        // Lobby ---------------------------------------------------------------

        /// <summary>Apply host-chosen options from the Custom Match panel.</summary>
        public void ApplySettings(string modeId, string arenaId, int maxPlayers, int scoreLimit, int timeLimitSeconds)
        {
            // Settings only change in the lobby. An empty id or a negative number leaves that
            // setting untouched, while a zero time limit is stored and makes StartMatch set no end
            // time.
            NetMatchState s = State;
            if (s == null || s.CurrentPhase != NetPhase.Lobby)
            {
                return;
            }

            bool modeChanged = false;
            if (!string.IsNullOrEmpty(modeId) && modeId != s.Mode)
            {
                NetModeInfo info = NetModeCatalog.Get(modeId);
                // The id comparison rejects a catalog entry that differs from the one requested,
                // and an unavailable mode is ignored.
                if (info != null && info.Id == modeId && info.Available)
                {
                    s.ModeId.Value = new FixedString32Bytes(modeId);
                    modeChanged = true;
                }
            }

            if (!string.IsNullOrEmpty(arenaId) && arenaId != s.Arena)
            {
                AppServices app = AppServices.Current;
                // With no AppServices the arena id is accepted unchecked; otherwise it must exist
                // in the arena registry.
                if (app == null || app.Arenas.TryGet(arenaId, out _))
                {
                    s.ArenaId.Value = new FixedString32Bytes(arenaId);
                    // An arena change also counts as a change of what is played, so it resets
                    // readiness too.
                    modeChanged = true;
                }
            }

            if (maxPlayers > 0)
            {
                // The maximum cannot drop below 2 or below the current player count, so it never
                // excludes players already connected; e.g. with 5 joined, a request of 3 stores 5.
                int floor = Mathf.Max(2, NetPlayer.All.Count);
                s.MaxPlayers.Value = (byte)Mathf.Clamp(maxPlayers, floor, NetSession.MaxPlayersCap);
            }
            if (scoreLimit >= 0)
            {
                // Score is clamped to 0..999 and time to 0..3600 seconds, which keeps both values
                // within short range.
                s.ScoreLimit.Value = (short)Mathf.Clamp(scoreLimit, 0, 999);
            }
            if (timeLimitSeconds >= 0)
            {
                s.TimeLimit.Value = (short)Mathf.Clamp(timeLimitSeconds, 0, 3600);
            }

            // Changing what is being played resets consent: everyone re-readies
            // for the new match.
            if (modeChanged)
            {
                // Only the mode or arena resets readiness; limit changes alone leave players
                // ready.
                IReadOnlyList<NetPlayer> players = NetPlayer.All;
                for (int i = 0; i < players.Count; i++)
                {
                    players[i].Ready.Value = false;
                }
            }

            NetLog.Test($"lobby-settings mode={s.Mode} arena={s.Arena} max={s.MaxPlayers.Value} kills={s.ScoreLimit.Value} time={s.TimeLimit.Value}" + (modeChanged ? " ready-reset" : string.Empty));
        }

        public bool CanStart(out string reason)
        {
            // The host player never has to ready up, and every other player must. The reason names
            // the first unready player found.
            reason = null;
            NetMatchState s = State;
            if (s == null || s.CurrentPhase != NetPhase.Lobby)
            {
                reason = "A match is already running.";
                return false;
            }

            IReadOnlyList<NetPlayer> players = NetPlayer.All;
            for (int i = 0; i < players.Count; i++)
            {
                if (!players[i].IsHostPlayer && !players[i].Ready.Value)
                {
                    reason = $"Waiting for {players[i].Name} to ready up.";
                    return false;
                }
            }
            return true;
        }

        public void StartMatch()
        {
            // Only a lobby can start a match; readiness is not checked here but separately in
            // CanStart.
            NetMatchState s = State;
            if (s == null || s.CurrentPhase != NetPhase.Lobby)
            {
                return;
            }

            NetModeInfo info = NetModeCatalog.Get(s.Mode);
            // An unavailable mode falls back to free-for-all.
            if (!info.Available)
            {
                info = FfaMode.ModeInfo;
            }

            _mode = info.Create();
            // The mode is bound to this host before any of its callbacks run.
            _mode.Bind(this);

            double now = NetClock.HostNow;
            IReadOnlyList<NetPlayer> roster = NetPlayer.All;
            // Every player is reset to zero stats and not alive. WorldMatch -1 means no one has
            // loaded the new world, so nobody spawns until OnWorldReady reports it.
            for (int i = 0; i < roster.Count; i++)
            {
                NetPlayer p = roster[i];
                p.Kills.Value = 0;
                p.Deaths.Value = 0;
                p.Score.Value = 0;
                p.HeadshotKills.Value = 0;
                p.Hits.Value = 0;
                p.HeadHits.Value = 0;
                p.Revives.Value = 0;
                p.BossDamage.Value = 0;
                p.DownUntil.Value = 0d;
                p.ReviveProgress.Value = 0;
                p.Team.Value = 0;
                p.Alive.Value = false;
                p.Health.Value = 100f;
                p.RespawnAt = -1d;
                p.WorldMatch.Value = -1;
            }

            for (int i = 0; i < PadCount; i++)
            {
                _padRespawn[i] = -1d;
            }

            // Setting all 32 bits makes every pad start available.
            s.PadsAvailable.Value = uint.MaxValue;
            s.ModeValues.Clear();
            // ulong.MaxValue marks that there is no winner yet.
            s.Winner.Value = ulong.MaxValue;
            s.MatchStart.Value = now;
            // A time limit of 0 gives MatchEnd 0, meaning no deadline; e.g. 300 seconds started at
            // host time 1000 ends at 1300.
            s.MatchEnd.Value = s.TimeLimit.Value > 0 ? now + s.TimeLimit.Value : 0d;
            // Bumping the id makes OnWorldReady ignore reports that still carry the previous
            // match's id.
            s.MatchId.Value = s.MatchId.Value + 1;
            // Clearing the cache makes the first respawn rebuild spawn candidates from the arena
            // that is now loaded.
            _spawns.Clear();

            // OnMatchStart runs before the phase flips, so the mode sees the reset state while the
            // phase still reads Lobby.
            _mode.OnMatchStart();
            s.Phase.Value = NetPhase.Match;
            NetLog.Test($"match-start id={s.MatchId.Value} mode={info.Id} arena={s.Arena} players={roster.Count} kills={s.ScoreLimit.Value} time={s.TimeLimit.Value}");
        }

        public void EndMatch(ulong winner)
        {
            // Only valid during a match. Results last ResultsSeconds, after which Tick calls
            // ReturnToLobby, and pending respawn timers are cancelled.
            NetMatchState s = State;
            if (s == null || s.CurrentPhase != NetPhase.Match)
            {
                return;
            }

            s.Winner.Value = winner;
            s.ResultsUntil.Value = NetClock.HostNow + ResultsSeconds;
            IReadOnlyList<NetPlayer> roster = NetPlayer.All;
            for (int i = 0; i < roster.Count; i++)
            {
                roster[i].RespawnAt = -1d;
            }
            s.Phase.Value = NetPhase.Results;
            // Find may return null for an id that belongs to no player, and the log then shows '-'
            // and 0 kills.
            NetPlayer found = NetPlayer.Find(winner);
            NetLog.Test($"match-end id={s.MatchId.Value} winner={winner} name={(found != null ? found.Name : "-")} kills={(found != null ? found.Kills.Value : 0)}");
        }

        public void ReturnToLobby()
        {
            // Works from Match or Results. Dropping the mode stops Tick's match work and makes
            // ResolveFire and OnWorldReady ignore input until the next StartMatch.
            NetMatchState s = State;
            if (s == null || s.CurrentPhase == NetPhase.Lobby)
            {
                return;
            }

            IReadOnlyList<NetPlayer> roster = NetPlayer.All;
            for (int i = 0; i < roster.Count; i++)
            {
                roster[i].Alive.Value = false;
                // Readiness is cleared, so everyone must ready up again before CanStart passes.
                roster[i].Ready.Value = false;
                roster[i].RespawnAt = -1d;
                roster[i].WorldMatch.Value = -1; // local world must reload for next match
            }
            s.Phase.Value = NetPhase.Lobby;
            _mode = null;
        }

        // Tick ----------------------------------------------------------------

        public void Tick()
        {
            NetMatchState s = State;
            if (s == null)
            {
                return;
            }

            double now = NetClock.HostNow;

            IReadOnlyList<NetPlayer> players = NetPlayer.All;
            // The host player has no network round trip, so its ping is pinned to 0 on every tick.
            for (int i = 0; i < players.Count; i++)
            {
                NetPlayer p = players[i];
                if (p.IsHostPlayer)
                {
                    p.PingMs.Value = 0;
                }
            }

            // The link check uses unscaled time, so pausing or slowing the game clock does not
            // stall it.
            if (Time.unscaledTime >= _nextLinkCheck)
            {
                UpdateLinks(players);
            }

            if (s.CurrentPhase == NetPhase.Match && _mode != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    NetPlayer p = players[i];
                    // A player respawns only after dying with a pending timer and once their world
                    // is loaded; a RespawnAt of -1 or 0 never triggers it.
                    if (!p.Alive.Value && p.RespawnAt > 0d && now >= p.RespawnAt && p.InWorld)
                    {
                        Respawn(p);
                    }
                }

                // Pads whose respawn time has passed get their bit set again and their timer reset
                // to -1; e.g. pad 3 due at 40.0 with now at 40.2 sets bit value 8. The shared
                // value is written only when a bit changed.
                uint padMask = s.PadsAvailable.Value;
                for (int i = 0; i < PadCount; i++)
                {
                    if (_padRespawn[i] < 0d || now < _padRespawn[i])
                    {
                        continue;
                    }
                    _padRespawn[i] = -1d;
                    padMask |= 1u << i;
                }
                if (padMask != s.PadsAvailable.Value)
                {
                    s.PadsAvailable.Value = padMask;
                }

                // The mode ticks after respawns and pad updates for this frame have been applied.
                _mode.Tick(now);
            }
            else if (s.CurrentPhase == NetPhase.Results && s.ResultsUntil.Value > 0d && now >= s.ResultsUntil.Value)
            {
                // A ResultsUntil of 0 never ends the results screen.
                ReturnToLobby();
            }
        }

        // Links ---------------------------------------------------------------

        private float _nextLinkCheck;
        /// <summary>
        /// Separate timers: link paths refresh every second, while their log lines are written
        /// every five seconds.
        /// </summary>
        private float _nextLinkLog;

        private void UpdateLinks(IReadOnlyList<NetPlayer> all)
        {
            // The next check is scheduled before the work, so a check runs at most once per
            // second.
            _nextLinkCheck = Time.unscaledTime + 1f;
            INetTransportProvider provider = _session.Provider;
            bool log = Time.unscaledTime >= _nextLinkLog;
            if (log)
            {
                _nextLinkLog = Time.unscaledTime + 5f;
            }

            for (int i = 0; i < all.Count; i++)
            {
                NetPlayer p = all[i];
                // The host player has no link. For others, a provider that reports link info is
                // asked, a LAN provider always means LAN, and anything else is Unknown.
                NetLinkPath path = p.IsHostPlayer
                    ? NetLinkPath.Unknown
                    : (provider is INetLinkInfo info ? info.GetLinkPath(p.OwnerClientId)
                        : provider is LanTransportProvider ? NetLinkPath.Lan : NetLinkPath.Unknown);

                // Written only when changed.
                if (p.LinkPath.Value != path)
                {
                    p.LinkPath.Value = path;
                }

                if (log && !p.IsHostPlayer)
                {
                    NetLog.Test($"link client={p.OwnerClientId} name={p.Name} path={path} ping={p.PingMs.Value}");
                }
            }
        }

        // World readiness -----------------------------------------------------

        public void OnWorldReady(NetPlayer p, int matchId)
        {
            NetMatchState s = State;
            // Reports carrying another match id, or arriving outside the Match phase or without a
            // mode, are ignored.
            if (s == null || s.CurrentPhase != NetPhase.Match || matchId != s.MatchId.Value || _mode == null)
            {
                return;
            }

            // first is true only the first time this player reports this match, so OnPlayerEntered
            // runs once per match; a repeated report still respawns a dead player.
            bool first = p.WorldMatch.Value != matchId;
            p.WorldMatch.Value = matchId;
            NetLog.Test($"world-ready client={p.OwnerClientId} name={p.Name} match={matchId}");

            if (first)
            {
                _mode.OnPlayerEntered(p);
            }

            if (!p.Alive.Value)
            {
                Respawn(p);
            }
        }

        public void OnPlayerLeft(NetPlayer p)
        {
            // No-op in the lobby, where the mode is null.
            _mode?.OnPlayerLeft(p);
        }

        public void RespawnNow(NetPlayer p, Vector3? at = null)
        {
            // Public entry that forces an immediate respawn, optionally at a fixed position.
            Respawn(p, at);
        }

        private void Respawn(NetPlayer p, Vector3? at = null)
        {
            // Candidates are built only on the first respawn after StartMatch clears them.
            BuildSpawnCandidates();
            // The position is chosen in order: the explicit position, then the mode's choice, then
            // the first candidate, then the origin.
            Vector3 position = at ?? (_mode != null ? _mode.ChooseSpawn(p, _spawns, _random) : _spawns.Count > 0 ? _spawns[0] : Vector3.zero);
            Vector3 anchor = GameContext.Current != null && GameContext.Current.Arena != null
                ? GameContext.Current.Arena.InnerBounds.center : Vector3.zero;
            // Facing is derived from the spawn point and the centre of the arena's inner bounds,
            // or the origin without an arena.
            float yaw = NetMode.SpawnYaw(position, anchor);

            p.DownUntil.Value = 0d;
            p.ReviveProgress.Value = 0;
            // Life goes up with 16-bit wrap. AcceptSnapshot drops snapshots whose Life differs, so
            // updates sent during the previous life are discarded.
            ushort life = (ushort)(p.Life.Value + 1);
            p.Life.Value = life;
            p.Health.Value = 100f;
            p.Alive.Value = true;
            p.RespawnAt = -1d;
            // Spawn protection lasts the mode's value, or 2 seconds without a mode; ResolveFire
            // clears it as soon as this player fires.
            p.ProtectedUntil.Value = NetClock.HostNow + (_mode != null ? _mode.SpawnProtection : 2f);
            // Clearing HasAccepted makes the next snapshot a fresh baseline, because the teleport
            // would otherwise count as a speed violation.
            p.HasAccepted = false;
            p.SpeedStrikes = 0;
            // Pose history restarts at the spawn point, so lag-compensated hits never sample
            // positions from the previous life.
            p.Poses.Clear();
            p.Poses.Add(new PlayerSnapshot { Time = NetClock.HostNow, Position = position, Yaw = yaw, Life = life, Weapon = NetWeapons.None });

            p.SendRespawn(position, yaw, life);

            // The forward ray measures open space in front of the new eye position, up to 50
            // units, and is used only for the log line.
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float clear = Physics.Raycast(position + Vector3.up * AvatarShape.EyeHeight, forward, out RaycastHit hit, 50f, Layers.WorldMask, QueryTriggerInteraction.Ignore) ? hit.distance : 50f;
            NetLog.Test($"respawn client={p.OwnerClientId} life={life} pos={position.ToString("F1")} yaw={yaw.ToString("0")} clear={clear.ToString("0.0")}");
        }

        // Spawn points --------------------------------------------------------

        private const int PadCount = 32;
        /// <summary>
        /// Spawn candidates, cached until StartMatch clears them.
        /// </summary>
        private readonly List<Vector3> _spawns = new List<Vector3>(PadCount);
        /// <summary>
        /// Per-pad host time at which the pad returns; -1 means nothing is pending.
        /// </summary>
        private readonly double[] _padRespawn = new double[PadCount];

        private void BuildSpawnCandidates()
        {
            // A non-empty list is reused as is, so the candidates reflect the arena at the first
            // respawn of the match.
            if (_spawns.Count > 0)
            {
                return;
            }

            ArenaInfo arena = GameContext.Current != null ? GameContext.Current.Arena : null;
            // Without an arena the origin is the only candidate, and because the list is then
            // non-empty it stays that way until the next match.
            if (arena == null)
            {
                _spawns.Add(Vector3.zero);
                return;
            }

            // The player spawn is always first, so Respawn's fallback without a mode uses it.
            float floor = arena.PlayerSpawnPosition.y;
            _spawns.Add(arena.PlayerSpawnPosition);
            IReadOnlyList<SpawnPoint> bots = arena.BotSpawnPoints;
            for (int i = 0; i < bots.Count; i++)
            {
                Vector3 pos = bots[i].Position;
                // Bot points more than 0.75 units above or below the player spawn height are
                // skipped, as are points where a capsule 0.4 to 1.4 units up with radius 0.3
                // overlaps world geometry.
                if (Mathf.Abs(pos.y - floor) > MaxSpeedExtra)
                {
                    continue;
                }
                if (Physics.CheckCapsule(pos + Vector3.up * 0.4f, pos + Vector3.up * 1.4f, 0.3f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                _spawns.Add(pos);
            }
        }

        // Movement validation -------------------------------------------------

        public bool AcceptSnapshot(NetPlayer p, ref PlayerSnapshot s)
        {
            // Snapshots from a dead player or from an older life are rejected before any timing
            // check.
            if (!p.Alive.Value || s.Life != p.Life.Value)
            {
                return false;
            }

            double now = NetClock.HostNow;
            // Timestamps more than 0.25 s ahead of or 2 s behind host time are replaced with now,
            // so a bad client clock cannot stretch or shrink the elapsed time used below.
            if (s.Time > now + 0.25 || s.Time < now - 2d)
            {
                s.Time = now;
            }

            // The first snapshot of a life only sets the baseline and is accepted.
            if (!p.HasAccepted)
            {
                p.HasAccepted = true;
                p.LastAcceptedTime = s.Time;
                p.LastAcceptedPosition = s.Position;
                return true;
            }

            // Out-of-order or duplicate timestamps are dropped.
            if (s.Time <= p.LastAcceptedTime)
            {
                return false;
            }

            // The command-line switch skips the speed check but still advances the baseline.
            if (NetCli.NoSpeedCheck)
            {
                p.LastAcceptedTime = s.Time;
                p.LastAcceptedPosition = s.Position;
                return true;
            }

            // dt has a floor of one sixtieth of a second. Example: a bound of 9 and dt 0.1 allow 9
            // × 1.3 × 0.1 + 0.75 = 1.92 units horizontally. Vertically only upward motion is
            // capped, at 9 × dt + 0.75, so falls are never limited.
            float dt = Mathf.Max((float)(s.Time - p.LastAcceptedTime), 1f / 60f);
            Vector3 delta = s.Position - p.LastAcceptedPosition;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            float allowed = _maxSpeed * MaxSpeedSlack * dt + MaxSpeedExtra;

            // A rejected snapshot keeps the old baseline, so the next one is measured from the
            // last accepted position over the longer interval. On the third strike the player is
            // sent back to that position and the count restarts.
            if (horizontal > allowed || delta.y > 9f * dt + MaxSpeedExtra)
            {
                p.SpeedStrikes++;
                NetLog.Test($"speed-violation client={p.OwnerClientId} moved={horizontal.ToString("F2")} allowed={allowed.ToString("F2")} strikes={p.SpeedStrikes}");
                if (p.SpeedStrikes >= 3)
                {
                    p.SpeedStrikes = 0;
                    p.SendCorrection(p.LastAcceptedPosition);
                }
                return false;
            }

            // Each accepted snapshot removes one strike, so only violations that outnumber good
            // updates reach three.
            if (p.SpeedStrikes > 0)
            {
                p.SpeedStrikes--;
            }
            p.LastAcceptedTime = s.Time;
            p.LastAcceptedPosition = s.Position;
            return true;
        }

        // Voice relay targets -------------------------------------------------

        /// <summary>
        /// Every connected client except the server and the excluded one.
        /// </summary>
        public bool RelayTargets(ulong exclude, out ulong[] targets)
        {
            _targets.Clear();
            // Client id 0 is skipped as the server, along with the excluded sender.
            foreach (ulong id in _session.Manager.ConnectedClientsIds)
            {
                if (id != exclude && id != 0ul)
                {
                    _targets.Add(id);
                }
            }

            targets = null;
            if (_targets.Count == 0)
            {
                return false;
            }

            // Cached per size: the host may send one relayed frame per remote talker
            // per tick, and allocating here made steady GC pressure.
            int size = _targets.Count;
            // The same array is returned for every call with the same count, so a caller must
            // finish with it before the next call overwrites its contents.
            if (!_targetArrays.TryGetValue(size, out targets))
            {
                targets = new ulong[size];
                _targetArrays[size] = targets;
            }
            for (int i = 0; i < size; i++)
            {
                targets[i] = _targets[i];
            }
            return true;
        }

        /// <summary>
        /// Arrays keyed by target count, reused across RelayTargets calls.
        /// </summary>
        private readonly Dictionary<int, ulong[]> _targetArrays = new Dictionary<int, ulong[]>();

        // Combat --------------------------------------------------------------

        private readonly Dictionary<int, (ulong victim, float damage, int pellets, HitZone zone, Vector3 point, Vector3 dir, Vector3 normal)> _acc =
            new Dictionary<int, (ulong, float, int, HitZone, Vector3, Vector3, Vector3)>();

        public void ResolveFire(NetPlayer shooter, in FireMessage m)
        {
            NetMatchState s = State;
            WeaponDefinition def = NetWeapons.Get(m.Weapon);
            // Shots that cannot be resolved are still acknowledged, so the shooter is not left
            // waiting for them.
            if (s == null || s.CurrentPhase != NetPhase.Match || _mode == null || def == null || !shooter.Alive.Value || !shooter.InWorld || GameContext.Current == null)
            {
                NetLog.Test($"shot-dropped shooter={shooter.OwnerClientId} shot={m.ShotId} alive={shooter.Alive.Value}");
                shooter.SendShotAck(m.ShotId);
                return;
            }

            // Firing ends the shooter's own spawn protection.
            if (shooter.ProtectedUntil.Value > 0d)
            {
                shooter.ProtectedUntil.Value = 0d;
            }

            // A direction with squared length 0.5 or less is replaced by world forward; any other
            // is normalised.
            Vector3 direction = m.Direction.sqrMagnitude > 0.5f ? m.Direction.normalized : Vector3.forward;
            var fx = new ShotFxMessage { Shooter = shooter.OwnerClientId, Origin = m.Origin, Direction = direction, SpreadSeed = m.SpreadSeed, Weapon = m.Weapon };
            if (RelayTargets(shooter.OwnerClientId, out ulong[] fxTargets))
            {
                shooter.BroadcastShotFx(fx, fxTargets);
            }

            // For a shooter on another machine, the host's own world is told to show the shot; a
            // local shooter's shot is not replayed here.
            if (!shooter.IsLocal)
            {
                NetWorld.Current?.OnRemoteShot(fx);
            }

            // View time is clamped to at most one second in the past and never in the future, or
            // forced to now when lag compensation is off; e.g. now 50.0 and view 49.88 give a 120
            // ms rewind.
            double now = NetClock.HostNow;
            double viewTime = m.ViewTime;
            if (viewTime > now)
            {
                viewTime = now;
            }
            if (viewTime < now - 1d)
            {
                viewTime = now - 1d;
            }
            if (!LagCompensation)
            {
                viewTime = now;
            }
            ushort rewindMs = (ushort)Mathf.Clamp((float)((now - viewTime) * 1000d), 0f, ushort.MaxValue);

            // A mode that returns true has handled the shot fully, and per-player hit resolution
            // is skipped.
            if (_mode.ResolveShot(shooter, in m, direction, def, viewTime, rewindMs))
            {
                shooter.SendShotAck(m.ShotId);
                return;
            }

            // Maps a player's index in NetPlayer.All to that player's summed damage, pellet count
            // and best hit for this shot.
            _acc.Clear();
            // Pellet count is capped at 32.
            int pellets = Mathf.Min(def.PelletCount, PadCount);
            IReadOnlyList<NetPlayer> all = NetPlayer.All;

            for (int pi = 0; pi < pellets; pi++)
            {
                // A single pellet uses the aimed direction; otherwise each pellet's direction is
                // derived from the client's spread seed and the pellet index.
                Vector3 dir = pellets == 1 ? direction : SpreadModel.PelletDirection(direction, m.SpreadSeed, pi, def.pelletSpread);

                float worldDist = def.range;
                // World geometry limits reach, so players behind the first wall hit are out of
                // range.
                if (Physics.Raycast(m.Origin, dir, out RaycastHit blockHit, def.range, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    worldDist = blockHit.distance;
                }

                int hitSlot = -1;
                float bestDist = worldDist;
                HitZone bestZone = HitZone.Body;
                Vector3 bestNormal = Vector3.zero;

                // bestDist shrinks after each hit, so the nearest player along the ray wins and a
                // farther one behind them is not chosen.
                for (int i = 0; i < all.Count; i++)
                {
                    NetPlayer target = all[i];
                    if (target == shooter || !target.Alive.Value || !target.InWorld || !_mode.CanDamage(shooter, target))
                    {
                        continue;
                    }
                    // Targets are tested at a pose sampled from their history near viewTime, with
                    // a 0.05 tolerance.
                    if (!target.Poses.Sample(viewTime, out PlayerSnapshot pose, 0.05f))
                    {
                        continue; // no history near that time: do not guess
                    }
                    if (!NetHitTest.Raycast(m.Origin, dir, pose.Position, bestDist, out float dist, out HitZone zone, out Vector3 normal))
                    {
                        continue;
                    }
                    if (dist >= bestDist)
                    {
                        continue;
                    }
                    hitSlot = i;
                    bestDist = dist;
                    bestZone = zone;
                    bestNormal = normal;
                }

                if (hitSlot < 0)
                {
                    // A pellet that hits no player is offered to the mode for other targets,
                    // limited to the distance to the wall.
                    _mode.ResolveExtraTargets(shooter, m.Origin, dir, worldDist);
                    continue;
                }

                // Each pellet deals its zone's damage. A head pellet replaces an earlier body
                // record's zone, point and direction, so one headshot makes the whole shot count
                // as a head hit.
                float raw = def.DamageFor(bestZone, 1f);
                Vector3 point = m.Origin + dir * bestDist;
                if (_acc.TryGetValue(hitSlot, out var cur))
                {
                    cur.damage += raw;
                    cur.pellets++;
                    if (bestZone == HitZone.Head && cur.zone != HitZone.Head)
                    {
                        cur.zone = HitZone.Head;
                        cur.point = point;
                        cur.dir = dir;
                        cur.normal = bestNormal;
                    }
                    _acc[hitSlot] = cur;
                }
                else
                {
                    _acc[hitSlot] = (all[hitSlot].OwnerClientId, raw, 1, bestZone, point, dir, bestNormal);
                }
            }

            // Apply accumulated damage once per victim per shot.
            foreach (var pair in _acc)
            {
                var rec = pair.Value;
                // The victim is looked up again by id and skipped if gone or already dead.
                NetPlayer victim = NetPlayer.Find(rec.victim);
                if (victim == null || !victim.Alive.Value)
                {
                    continue;
                }
                // Spawn-protected victims take no damage, and the shot does not add to the
                // shooter's hit counts.
                if (victim.IsProtected)
                {
                    NetLog.Test($"hit-blocked spawn-protection shooter={shooter.OwnerClientId} victim={rec.victim}");
                    continue;
                }

                float before = victim.Health.Value;
                // dealt holds health after the hit, floored at 0, and infinite damage sets it
                // straight to 0. E.g. 100 health and 3 pellets of 12 leave 64 with no kill; 40
                // summed against 30 health leaves 0 and kills.
                float dealt = float.IsInfinity(rec.damage) ? 0f : Mathf.Max(0f, before - rec.damage);
                bool killed = dealt <= 0f;

                victim.Health.Value = dealt;
                // Hits are counted once per victim per shot, not once per pellet.
                shooter.Hits.Value++;
                if (rec.zone == HitZone.Head)
                {
                    shooter.HeadHits.Value++;
                }

                if (killed)
                {
                    victim.Alive.Value = false;
                    // Tick respawns the victim once host time passes now plus the mode's delay and
                    // their world is loaded.
                    victim.RespawnAt = now + _mode.RespawnDelay;
                }

                // Reported damage is capped at the health the victim had, so overkill is not
                // reported, and infinite damage reports the full remaining health.
                var fire = new HitEventMessage
                {
                    Shooter = shooter.OwnerClientId,
                    Victim = rec.victim,
                    ShotId = m.ShotId,
                    Zone = (byte)rec.zone,
                    Weapon = m.Weapon,
                    Pellets = (byte)Mathf.Min(255, rec.pellets),
                    Killed = killed,
                    Damage = Mathf.Min(before, float.IsInfinity(rec.damage) ? before : rec.damage),
                    HealthAfter = dealt,
                    Point = rec.point,
                    Direction = rec.dir,
                    ShooterPosition = m.Origin,
                    RewindMs = rewindMs,
                };

                NetLog.Test($"hit shooter={shooter.OwnerClientId} victim={rec.victim} shot={m.ShotId} zone={rec.zone} dmg={fire.Damage.ToString("0")} hp={dealt.ToString("0")} killed={killed} rewindMs={rewindMs} weapon={def.id}");

                if (killed)
                {
                    // The kill reaches the mode before the hit event is broadcast.
                    _mode.OnKill(shooter, victim, rec.zone == HitZone.Head);
                }

                shooter.BroadcastHit(fire);
            }

            // Every path through this method ends in exactly one acknowledgement for the shot id.
            shooter.SendShotAck(m.ShotId);
        }

        // Pickups -------------------------------------------------------------

        public void TakePad(NetPlayer p, int pad)
        {
            NetMatchState s = State;
            // Out-of-range indices and pads already taken are ignored, so of two claims on one pad
            // only the first succeeds.
            if (s == null || s.CurrentPhase != NetPhase.Match || pad < 0 || pad >= PadCount)
            {
                return;
            }

            uint bit = 1u << pad;
            if ((s.PadsAvailable.Value & bit) == 0)
            {
                return;
            }

            // Clearing the bit marks the pad taken; Tick sets it again once the pad's respawn time
            // has passed.
            s.PadsAvailable.Value &= ~bit;
            _padRespawn[pad] = NetClock.HostNow + NetPickups.RespawnSeconds(pad);
        }

        // Moderation ----------------------------------------------------------

        public void Kick(ulong clientId)
        {
            // Client id 0 is never kicked.
            if (clientId == 0ul)
            {
                return;
            }
            NetLog.Test($"kick client={clientId}");
            _session.Manager.DisconnectClient(clientId, "You were kicked by the host.");
        }
    }
}
