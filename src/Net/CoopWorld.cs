/*
 * Ties the co-op world together as one component. Configure records the session role, creates the
 * puppet root and registers one named-message handler per message name; on the host it also
 * subscribes to spawner, director, boss and chase events, and OnDestroy undoes each of these.
 * Every Update refreshes the player targets, records and sends poses on the host, then cleans up
 * despawned entities, expires predictions and runs revive; LateUpdate drives puppets on clients
 * and the spectator camera. The component also owns the entity tables, the replicated weapon and
 * ammo drops, husk target choice, the wave view read from match state, and the revive and spectate
 * overlay.
 */
namespace HeadPoper.Net
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using HeadPoper.Bosses;
    using HeadPoper.Core;
    using HeadPoper.Feedback;
    using HeadPoper.Modes.Waves;
    using HeadPoper.Player;
    using HeadPoper.Targets;
    using HeadPoper.Targets.Behaviours;
    using HeadPoper.Targets.Husks;
    using HeadPoper.UI;
    using HeadPoper.Weapons;
    using HeadPoper.Weapons.Pickups;
    using Unity.Collections;
    using Unity.Netcode;
    using UnityEngine;

    /// <summary>
    /// Co-operative waves, host-authoritative. The host owns every enemy and every drop; remote
    /// players run prediction, puppets and confirmation.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed partial class CoopWorld : MonoBehaviour, ITargetAuthority, Targets.Behaviours.IHuskTargets, IWaveView
    {
        /// <summary>
        /// Live drops keyed by host-assigned id on every machine; an entry leaves when its drop is
        /// taken.
        /// </summary>
        private readonly Dictionary<int, PickupBase> _drops = new Dictionary<int, PickupBase>();
        private int _dropSerial;
        private readonly System.Random _dropRng = new System.Random();

        private void OnHuskKilledHost(Husk husk, bool headshot)
        {
            // Host-only: rolls a possible drop for each husk kill.
            if (husk == null)
            {
                return;
            }

            // Drops ride the kill, visible to everyone: weapons rarely, ammo more often, both
            // more likely from brutes.
            var dropChanceScale = husk.Variant.kind == HuskKind.Brute ? 2.5f : 1f;
            // The weapon roll comes first, and ammo is rolled only when it fails, each roll
            // independent. Example: a walker drops a weapon 1.2% of the time and ammo about 0.988
            // × 6% ≈ 5.9%. A brute's 2.5 scale makes these 3% and about 14.6%.
            if (_dropRng.NextDouble() < 0.012 * dropChanceScale)
            {
                SpawnDropHost(false, husk.transform.position);
            }
            else if (_dropRng.NextDouble() < 0.06 * dropChanceScale)
            {
                SpawnDropHost(true, husk.transform.position);
            }
        }

        private void OnBossPhaseHost(Boss boss, int phase)
        {
            // Each boss phase change drops ammo 2.5 m to the boss's right.
            if (boss != null)
            {
                SpawnDropHost(true, boss.transform.position + boss.transform.right * 2.5f);
            }
        }

        private void OnBossLootHost(Boss boss)
        {
            // Host-only boss death loot: a weapon 1.8 m to the right, ammo 1.8 m to the left, and
            // 35 health for each player when a co-op waves mode is active.
            var c = boss.transform.position;
            var r = boss.transform.right;
            SpawnDropHost(false, c + r * 1.8f);
            SpawnDropHost(true, c - r * 1.8f);
            var waves = CoopWavesMode.Current;
            var players = NetPlayer.All;
            for (int i = 0; waves != null && i < players.Count; i++)
            {
                waves.HealPlayer(players[i], 35f);
            }
        }

        /// <summary>Host: choose weapon or ammo, spawn the authoritative object, tell everyone.
        /// Weapons exclude handguns.</summary>
        private void SpawnDropHost(bool ammo, Vector3 position)
        {
            string weapon = null;
            if (!ammo)
            {
                // The candidate list is rebuilt from the registered weapons on each call. If every
                // weapon is a handgun, nothing spawns and no id is spent.
                var pool = new List<string>();
                foreach (var d in WeaponRegistry.All)
                {
                    if (!WeaponRoster.IsHandgun(d.id))
                    {
                        pool.Add(d.id);
                    }
                }

                if (pool.Count == 0)
                {
                    return;
                }

                weapon = pool[_dropRng.Next(pool.Count)];
            }

            // The host spawns its own copy first and then broadcasts id, kind, weapon id (empty
            // for ammo) and position, the order OnDropMsg reads.
            var id = ++_dropSerial;
            SpawnDrop(id, ammo, weapon, position);
            using (var buffer = Writer(64))
            {
                buffer.WriteValueSafe(id);
                buffer.WriteValueSafe(ammo);
                buffer.WriteValueSafe(weapon ?? string.Empty);
                buffer.WriteValueSafe(position);
                SendAll(MDrop, buffer);
            }
        }

        private void OnDropMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            r.ReadValueSafe(out int id);
            r.ReadValueSafe(out bool ammo);
            r.ReadValueSafe(out string weapon);
            r.ReadValueSafe(out Vector3 position);
            SpawnDrop(id, ammo, weapon, position);
        }

        private void SpawnDrop(int id, bool ammo, string weapon, Vector3 position)
        {
            // A missing pickup provider or an id already present makes this a no-op, so a repeated
            // drop message creates no second copy.
            var provider = _rig != null && _rig.Interactor != null ? _rig.Interactor.Provider : null;
            if (provider == null || _drops.ContainsKey(id))
            {
                return;
            }

            // Casting from 1 m above over 4 m snaps the drop to any world floor within 3 m below
            // its position.
            if (Physics.Raycast(position + Vector3.up, Vector3.down, out var floor, 4f, Layers.WorldMask,
                    QueryTriggerInteraction.Ignore))
            {
                position = floor.point;
            }

            PickupBase drop = ammo
                ? provider.SpawnAmmo(position, 0.25f)
                : provider.SpawnWeapon(weapon, position);
            if (drop == null)
            {
                return;
            }

            drop.IsDropped = true;
            _drops[id] = drop;
            // The handler captures the id, so a pickup tells OnDropTaken which drop went.
            drop.Consumed += _ => OnDropTaken(id);
            Destroy(drop.gameObject, 30f); // did not interest anyone
            NetLog.Test("coop-drop id=" + id + " ammo=" + ammo + " weapon=" + weapon);
        }

        private void OnDropTaken(int id)
        {
            // Whoever takes a drop reports it. The host broadcasts gone at once, while a client
            // asks the host, which hides its own copy and broadcasts. The taker removes its entry
            // immediately, so the later gone message finds nothing left to hide there.
            if (_host)
            {
                BroadcastGone(id);
            }
            else
            {
                using (var buffer = Writer(8))
                {
                    buffer.WriteValueSafe(id);
                    SendHost(MTake, buffer);
                }
            }

            _drops.Remove(id);
        }

        private void OnTakeMsg(ulong sender, FastBufferReader r)
        {
            if (!_host)
            {
                return;
            }

            r.ReadValueSafe(out int id);
            if (_drops.TryGetValue(id, out var d) && d != null)
            {
                d.HideRemote();
            }

            _drops.Remove(id);
            BroadcastGone(id);
        }

        private void BroadcastGone(int id)
        {
            using (var buffer = Writer(8))
            {
                buffer.WriteValueSafe(id);
                SendAll(MGone, buffer);
            }
        }

        private void OnGoneMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            r.ReadValueSafe(out int id);
            if (_drops.TryGetValue(id, out var d) && d != null)
            {
                d.HideRemote();
            }

            _drops.Remove(id);
        }

        private void OnDamageMsg(ulong sender, FastBufferReader r)
        {
            // Damage and heals come only from the host, and the sign of the amount picks damage or
            // heal in ApplyLocalDamage.
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }

            r.ReadValueSafe(out float amount);
            r.ReadValueSafe(out Vector3 from);
            r.ReadValueSafe(out Vector3 knock);
            ApplyLocalDamage(amount, from, knock);
        }

        private void OnWaveMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            r.ReadValueSafe(out int wave);
            GameEvents.RaiseWaveCleared(wave);
        }

        private void OnReviveMsg(ulong sender, FastBufferReader r)
        {
            // Host-only: the sender becomes the reviving player, and the target's client id goes
            // to the waves mode, which runs the revive progress.
            if (!_host)
            {
                return;
            }

            r.ReadValueSafe(out ulong target);
            CoopWavesMode.Current?.OnReviveHold(NetPlayer.Find(sender), target);
        }

        /// <summary>
        /// Every connected player, local included, as a boss and husk target; _gone is scratch for
        /// removals.
        /// </summary>
        private readonly Dictionary<NetPlayer, CoopPlayerTarget> _players = new();
        private readonly List<NetPlayer> _gone = new(4);
        private float _nextReviveSend;

        private void SendReviveHold(ulong target)
        {
            // A hold is sent at most once per interval. On the host it goes straight to the waves
            // mode; otherwise it is sent unreliably, since the next repeat replaces a lost
            // message.
            if (Time.unscaledTime < _nextReviveSend)
            {
                return;
            }

            _nextReviveSend = Time.unscaledTime + 0.1f; // 10 Hz keeps the hold alive cheaply
            if (_host)
            {
                CoopWavesMode.Current?.OnReviveHold(NetPlayer.Local, target);
                return;
            }

            using (var buffer = Writer(8))
            {
                buffer.WriteValueSafe(target);
                SendHost(MRev, buffer, NetworkDelivery.Unreliable);
            }
        }

        private void RefreshPlayers()
        {
            // Adds and registers a target with BossTargets for each new NetPlayer, and ticks the
            // targets whose player is still spawned. Removals wait until after the loop because a
            // Dictionary cannot change while it is enumerated.
            foreach (var p in NetPlayer.All)
            {
                if (!_players.ContainsKey(p))
                {
                    var t = new CoopPlayerTarget(p, _rig);
                    _players[p] = t;
                    Bosses.BossTargets.Register(t);
                }
            }

            _gone.Clear();
            foreach (var kv in _players)
            {
                if (kv.Key == null || !kv.Key.IsSpawned)
                {
                    _gone.Add(kv.Key);
                }
                else
                {
                    kv.Value.Tick(Time.deltaTime);
                }
            }

            foreach (var k in _gone)
            {
                Bosses.BossTargets.Unregister(_players[k]);
                _players.Remove(k);
            }
        }

        private CoopPlayerTarget FindPlayer(int id)
        {
            // Linear search by target id; returns null when no player has it.
            foreach (var p in _players.Values)
            {
                if (p.Id == id)
                {
                    return p;
                }
            }

            return null;
        }

        // ---- IHuskTargets ----

        /// <summary>Nearest living player's id to a point (flat), or -1.</summary>
        public int Nearest(Vector3 from, out float flatDistance)
        {
            // Returns -1, with flatDistance left at float.MaxValue, when nobody is alive.
            int id = -1;
            flatDistance = float.MaxValue;
            foreach (var t in _players.Values)
            {
                if (!t.IsAlive)
                {
                    continue;
                }

                var dx = t.Feet.x - from.x;
                var dz = t.Feet.z - from.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < flatDistance)
                {
                    flatDistance = d;
                    id = t.Id;
                }
            }

            return id;
        }

        private readonly Dictionary<int, int> _assigned = new();

        /// <summary>Target the husk should chase: the nearest living player (height counts double),
        /// with a penalty per husk beyond two already chasing that player — counts refreshed twice a
        /// second — and a bonus for keeping the current target.</summary>
        public int Choose(Vector3 from, int current, bool excludeCurrent = false)
        {
            // Chase counts are rebuilt at most every 0.5 s from each active husk's ChaseBehaviour
            // target id, so scores can lag reassignments by up to half a second.
            if (Time.unscaledTime >= _nextAssignCount)
            {
                _nextAssignCount = Time.unscaledTime + 0.5f;
                _assigned.Clear();
                var all = Husks != null ? Husks.ActiveHusks : null;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    if (all[i] != null && all[i].Bot.Behaviour is ChaseBehaviour c)
                    {
                        _assigned.TryGetValue(c.TargetId, out var n);
                        _assigned[c.TargetId] = n + 1;
                    }
                }
            }

            int bestId = -1;
            float best = float.MaxValue;
            foreach (var t in _players.Values)
            {
                // With excludeCurrent set, the current target is skipped, so a husk can be pushed
                // onto someone else; the result is -1 when no other living player exists.
                if (!t.IsAlive || (excludeCurrent && t.Id == current))
                {
                    continue;
                }

                // Example: player A, 10 m away with 4 husks chasing, scores 10 + 2.5 × 2 = 15, and
                // player B, 13 m away with 1 husk, scores 13, so B wins. If A is already this
                // husk's target, A scores 11 and is kept. Doubling the height difference makes a
                // target on another level count as farther away.
                var delta = t.Feet - from;
                delta.y *= 2f;
                _assigned.TryGetValue(t.Id, out int n);
                float score = delta.magnitude + 2.5f * Mathf.Max(0, n - 2)
                              - (t.Id == current ? 4f : 0f);
                if (score < best)
                {
                    best = score;
                    bestId = t.Id;
                }
            }

            return bestId;
        }

        public bool TryGet(int id, out Vector3 feet)
        {
            // Feet are filled for any known player, but the result is true only while that player
            // is alive; negative ids never match.
            var t = id >= 0 ? FindPlayer(id) : null;
            feet = t != null ? t.Feet : Vector3.zero;
            return t != null && t.IsAlive;
        }

        public bool Strike(int id, float damage, Vector3 from)
        {
            // A husk strike reaches a player only through the active co-op waves mode, which
            // decides whether the damage lands; the result is false when the id or the mode is
            // missing.
            var t = FindPlayer(id);
            return t != null && CoopWavesMode.Current != null &&
                   CoopWavesMode.Current.DamagePlayer(t.Player, damage, from, Vector3.zero);
        }

        public float NearestPlayerDistance(Vector3 point)
        {
            // Flat distance to the closest living player, or float.MaxValue when nobody is alive.
            float best = float.MaxValue;
            foreach (var t in _players.Values)
            {
                if (t.IsAlive)
                {
                    var d = t.Feet - point;
                    d.y = 0f;
                    best = Mathf.Min(best, d.magnitude);
                }
            }

            return best;
        }

        // ---- IWaveView ----

        // Read straight off the replicated match state.
        private static int V(int i)
        {
            // Missing match state, or an index past the replicated list, reads as 0.
            var s = NetMatchState.Current;
            return s != null && s.ModeValues != null && i < s.ModeValues.Count ? s.ModeValues[i] : 0;
        }

        private static float UntilMs(int i)
        {
            // The slot holds a deadline in milliseconds after MatchStart. The result is the
            // seconds remaining, never negative, and 0 when the slot is 0 or unset. Example:
            // MatchStart 100.0 and a value of 125000 put the deadline at 225.0, so at host time
            // 220.5 this returns 4.5.
            var s = NetMatchState.Current;
            int v = V(i);
            return s == null || v <= 0 ? 0f : Mathf.Max(0f, (float)(s.MatchStart.Value + v / 1000.0 - NetClock.HostNow));
        }

        public WavePhase Phase => (WavePhase)V(1);
        public int Wave => V(0);
        public int RemainingInWave => V(2);
        public int BossesRemaining => V(3);
        public bool IsBossWave => V(4) != 0;
        public int WavesCleared => V(5);
        public float IntermissionRemaining => UntilMs(6);
        public bool BannerVisible => UntilMs(7) > 0f;

        public float BannerProgress
        {
            get
            {
                // Fills from 0 to 1 as the banner's time runs out, assuming 2.5 s when no waves
                // mode is attached. Example: 1.0 s remaining of 2.5 gives 0.6.
                float seconds = Waves != null ? Waves.Settings.bannerSeconds : 2.5f;
                return seconds > 0f ? 1f - Mathf.Clamp01(UntilMs(7) / seconds) : 1f;
            }
        }

        public bool NextWaveIsBoss => V(8) != 0;
        public static int OverrunWave => V(9);

        /// <summary>Switch off the hitbox colliders of every remote avatar so shots pass through
        /// teammates.</summary>
        private void DisableTeammateHitboxes()
        {
            // Runs every frame, so avatars that arrive later also lose their colliders; colliders
            // already disabled are left alone.
            var world = NetWorld.Current;
            if (world == null)
            {
                return;
            }

            foreach (var avatar in world.Avatars.Values)
            {
                if (avatar == null || avatar.Target == null)
                {
                    continue;
                }

                var boxes = avatar.Target.Hitboxes;
                for (int i = 0; i < boxes.Count; i++)
                {
                    if (boxes[i] != null && boxes[i].Collider != null && boxes[i].Collider.enabled)
                    {
                        boxes[i].Collider.enabled = false;
                    }
                }
            }
        }

        // ---- Revive + spectate ----

        private NetPlayer _reviveTarget;
        /// <summary>
        /// _spectating is the teammate followed while dead, and _localDownAt is the unscaled time
        /// the local player went down, or -1 while alive.
        /// </summary>
        private NetPlayer _spectating;
        private float _localDownAt = -1f;

        /// <summary>Treats the revive key as held, for a scripted driver.</summary>
        public static bool ScriptedReviveHeld { get; set; }

        public NetPlayer ReviveTarget => _reviveTarget;

        /// <summary>
        /// Returns the nearest downed avatar by flat distance inside the range. The search radius
        /// shrinks with each closer find, so null means nobody downed is inside the range.
        /// </summary>
        public NetPlayer NearestDowned(float range)
        {
            var world = NetWorld.Current;
            if (world == null || _rig == null)
            {
                return null;
            }

            NetPlayer best = null;
            var r = range;
            foreach (var kv in world.Avatars)
            {
                if (kv.Key == null || !kv.Key.IsDown || kv.Value == null)
                {
                    continue;
                }

                var d = kv.Value.transform.position - _rig.transform.position;
                d.y = 0f;
                if (d.magnitude < r)
                {
                    r = d.magnitude;
                    best = kv.Key;
                }
            }

            return best;
        }

        private void UpdateRevive()
        {
            var world = NetWorld.Current;
            // Reset every frame, so _reviveTarget names a downed teammate only while the local
            // player is alive and someone downed is within range.
            _reviveTarget = null;
            if (world == null)
            {
                return;
            }

            if (!world.LocalAlive)
            {
                // Only the first frame down is recorded, and UpdateSpectate measures its pause
                // from it.
                if (_localDownAt < 0f)
                {
                    _localDownAt = Time.unscaledTime;
                }

                return;
            }

            // Back alive, the down time and the spectated teammate are reset.
            _localDownAt = -1f;
            _spectating = null;
            _reviveTarget = NearestDowned(CoopWavesMode.ReviveRange);
            if (_reviveTarget == null)
            {
                return;
            }

            // Send revive intent while held; the host runs the progress.
            bool held = ScriptedReviveHeld;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // The hold counts when the E key is pressed with the window focused, or when a script
            // sets ScriptedReviveHeld.
            if (keyboard != null && keyboard[UnityEngine.InputSystem.Key.E].isPressed && Application.isFocused)
            {
                held = true;
            }

            if (held)
            {
                SendReviveHold(_reviveTarget.OwnerClientId);
            }
        }

        /// <summary>Death view: after a short pause on the body, follow a living teammate with an
        /// over-the-shoulder camera.</summary>
        private void UpdateSpectate()
        {
            var world = NetWorld.Current;
            // Runs only while the local player is down or dead and a rig with a camera exists.
            if (world == null || world.LocalAlive || _rig == null || _rig.Camera == null || _localDownAt < 0f)
            {
                return;
            }

            if (Time.unscaledTime - _localDownAt < 2.2f)
            {
                return; // settle on the body, no jarring cut the instant it goes grey
            }

            // When the followed teammate dies or loses its avatar, the choice is redone. The scan
            // keeps the last living teammate enumerated, not the nearest.
            if (_spectating == null || !_spectating.Alive.Value || _spectating.Avatar == null)
            {
                _spectating = null;
                foreach (var kv in world.Avatars)
                {
                    if (kv.Key != null && kv.Key.Alive.Value && kv.Value != null)
                    {
                        _spectating = kv.Key;
                    }
                }
            }

            if (_spectating == null || _spectating.Avatar == null)
            {
                return;
            }

            var target = _spectating.Avatar.transform;
            // Yaw comes from the teammate's newest replicated pose when one exists, otherwise from
            // the avatar transform.
            var yaw = _spectating.Poses.IsEmpty ? target.eulerAngles.y : _spectating.Poses.Latest.Yaw;
            var back = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            var focus = target.position + Vector3.up * 1.7f;
            // back holds the teammate's facing direction, so subtracting it places the camera 3.2
            // m behind and 0.7 m above a focus 1.7 m over their position.
            var want = focus - back * 3.2f + Vector3.up * 0.7f;
            // A 0.2 m sphere cast pulls the camera in front of any wall, keeping it at least 0.3 m
            // from the focus.
            if (Physics.SphereCast(focus, 0.2f, (want - focus).normalized, out var wall,
                    Vector3.Distance(focus, want), Layers.WorldMask, QueryTriggerInteraction.Ignore))
            {
                want = focus + (want - focus).normalized * Mathf.Max(0.3f, wall.distance - 0.1f);
            }

            var cam = _rig.Camera.transform;
            // Smoothing that does not depend on frame rate: at 60 fps about 15% of the remaining
            // gap closes each frame.
            cam.position = Vector3.Lerp(cam.position, want, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
            // Looks at a point 4 m ahead of the focus along the teammate's facing.
            cam.rotation = Quaternion.LookRotation(focus + back * 4f - cam.position, Vector3.up);
            AppServices.Current?.Rendering?.SetDeathBlend(0.25f);
        }

        public NetPlayer Spectating => _spectating;

        private GUIStyle _style;

        /// <summary>
        /// Draws one centred status line. While down or dead it shows down, bleed-out,
        /// being-revived or spectating text; while alive it shows the revive prompt or progress.
        /// Nothing is drawn once the match records an overrun wave.
        /// </summary>
        private void OnGUI()
        {
            var world = NetWorld.Current;
            var me = NetPlayer.Local;
            if (world == null || me == null || OverrunWave > 0)
            {
                return;
            }

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = true };
            }

            // Font size scales with screen height, so 1080 pixels gives 36.
            _style.fontSize = Mathf.RoundToInt(Screen.height / 30f);
            string line = null;
            if (!world.LocalAlive)
            {
                if (me.IsDown)
                {
                    // Bleed-out seconds round up, so 0.2 s left still reads 1.
                    int left = Mathf.CeilToInt(Mathf.Max(0f, (float)(me.DownUntil.Value - NetClock.HostNow)));
                    line = me.ReviveProgress.Value > 0
                        ? $"<color=#7CFF7C>BEING REVIVED  {me.ReviveProgress.Value}%</color>"
                        : $"<color=#FF5A3C>DOWN</color>  ·  BLEEDING OUT {left}s  ·  WAIT FOR A TEAMMATE";
                }
                else if (me.DownUntil.Value < 0)
                {
                    line = "BLED OUT  ·  BACK NEXT WAVE";
                }

                if (_spectating != null)
                {
                    line += "\n<size=" + (_style.fontSize * 2 / 3) + ">SPECTATING " + _spectating.Name.ToUpperInvariant() + "</size>";
                }
            }
            else if (_reviveTarget != null)
            {
                byte p = _reviveTarget.ReviveProgress.Value;
                line = p > 0
                    ? $"REVIVING {_reviveTarget.Name.ToUpperInvariant()}  {p}%"
                    : $"HOLD <color=#FFB347>[E]</color> TO REVIVE {_reviveTarget.Name.ToUpperInvariant()}";
            }

            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            // A shadow copy is drawn 2 px offset in translucent black, with colour tags stripped
            // so the shadow has no coloured segments.
            var rect = new Rect(0f, Screen.height * 0.62f, Screen.width, Screen.height * 0.14f);
            var shadow = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), StripColor(line), _style);
            GUI.color = shadow;
            GUI.Label(rect, line, _style);
        }

        /// <summary>
        /// Removes opening and closing color tags only; size tags stay.
        /// </summary>
        private static string StripColor(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s, "<color=[^>]*>|</color>", string.Empty);

        private float _nextAssignCount;

        // ===================================================================

        /// <summary>Scene-local handle to the active co-op world.</summary>
        public static CoopWorld Current { get; private set; }
        public WavesMode Waves { get; private set; }
        public HuskSpawner Husks { get; private set; }
        public BossDirector Director { get; private set; }

        private HeadPoper.Core.GameContext _ctx;
        private PlayerRig _rig;
        private bool _host;
        private CustomMessagingManager _cmm;
        private Transform _puppetRoot;
        private PlayerBossTarget _localBossTarget;
        /// <summary>
        /// Lists every message name registered in Configure so OnDestroy can unregister them all; a
        /// new message needs an entry in both places.
        /// </summary>
        private static readonly string[] Names =
        {
            MSpawn, MPose, MAtk, MHit, MBoss, MBEvt, MDrop, MGone, MDmg, MWave, MRev, MTake,
        };
        /// <summary>
        /// Id counter for husks and bosses on the host; clients take their ids from messages.
        /// </summary>
        private ushort _serial;
        /// <summary>
        /// 0.05 s between pose packets, so 20 per second, while Record samples at 40 Hz.
        /// </summary>
        private const float SendInterval = 0.05f;
        private float _nextSend;

        // messaging names
        private const string MSpawn = "hpc.spawn";
        private const string MPose = "hpc.pose";
        private const string MAtk = "hpc.atk";
        private const string MHit = "hpc.hit";
        private const string MBoss = "hpc.boss";
        private const string MBEvt = "hpc.bevt";
        private const string MDrop = "hpc.drop";
        private const string MGone = "hpc.gone";
        private const string MDmg = "hpc.dmg";
        private const string MWave = "hpc.wclr";
        private const string MRev = "hpc.rev";
        private const string MTake = "hpc.take";

        // ---- server state ----

        private sealed class Entity
        {
            /// <summary>
            /// Fields of one tracked husk or boss; Target, Root and Rig are resolved once in Add.
            /// </summary>
            public ushort Id;
            public bool IsBoss;
            public Husk Husk;
            public Boss Boss;
            public Target Target;
            public Transform Root;
            public Transform Rig;
            public HuskKind Kind;
            /// <summary>
            /// Host lag-compensation history: rings of Hist samples of time, root position and
            /// rotation, and rig local position and rotation, read from HHead for HCount entries.
            /// </summary>
            public readonly double[] HT = new double[Hist];
            public readonly Vector3[] HP = new Vector3[Hist];
            public readonly Quaternion[] HR = new Quaternion[Hist];
            public readonly Vector3[] HRP = new Vector3[Hist];
            public readonly Quaternion[] HRR = new Quaternion[Hist];
            public int HCount, HHead;
            public double LastRecord;
            /// <summary>
            /// The pose saved by Rewind and put back by Restore.
            /// </summary>
            public Vector3 SP, SRP;
            public Quaternion SR, SRR;
            /// <summary>
            /// The Time.time at which Cleanup removes the entity, or -1 until it dies.
            /// </summary>
            public float DespawnAt = -1f;
            /// <summary>
            /// Client snapshot buffer, oldest first, with BufCount valid entries.
            /// </summary>
            public readonly Snap[] Buf = new Snap[10];
            public int BufCount;
            /// <summary>
            /// Set while a predicted lethal headshot hides the husk ahead of the host's
            /// confirmation.
            /// </summary>
            public bool PredictedDead;
            /// <summary>
            /// The last stagger flag seen, kept for edge detection in ApplyPuppets.
            /// </summary>
            public bool Staggered;
        }

        /// <summary>
        /// Three indexes over the same entities, kept in step by Add and Remove.
        /// </summary>
        private readonly Dictionary<ushort, Entity> _entities = new();
        private readonly Dictionary<Target, Entity> _byTarget = new();
        private readonly Dictionary<Boss, Entity> _byBoss = new();
        /// <summary>
        /// Scratch list so Cleanup can remove entities outside the enumeration.
        /// </summary>
        private readonly List<Entity> _scratch = new(32);
        /// <summary>
        /// Sets the length of each history ring and the modulus of its slot arithmetic.
        /// </summary>
        private const int Hist = 40;

        // ---- client prediction bookkeeping ----

        private struct Prediction
        {
            /// <summary>
            /// Time is the unscaled time of the local hit; AckedAt stays -1 until the host
            /// acknowledges the shot.
            /// </summary>
            public int ShotId;
            public ushort Entity;
            public bool Lethal;
            public float Time;
            public float AckedAt;
        }

        private readonly List<Prediction> _predictions = new(16);

        // ---- shot capture (-hp-coop-shots <dir>): up to 30 screenshots, six seconds apart ----
        private float _nextShot = 8f;
        /// <summary>
        /// Static, so the command line is read once per process; if the argument appears twice, the
        /// last one wins.
        /// </summary>
        private static string _shotDir;
        private static bool _shotArgRead;
        private int _shotIndex;

        private void Capture()
        {
            if (!_shotArgRead)
            {
                _shotArgRead = true;
                var args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] == "-hp-coop-shots")
                    {
                        _shotDir = args[i + 1];
                    }
                }
            }

            // Nothing is captured in batch mode, before the next scheduled time, or after 30
            // files. The first capture comes 8 s after the level loads.
            if (_shotDir == null || Application.isBatchMode || Time.timeSinceLevelLoad < _nextShot || _shotIndex >= 30)
            {
                return;
            }

            _nextShot = Time.timeSinceLevelLoad + 6f;
            Directory.CreateDirectory(_shotDir);
            // Files are numbered from 01 with two digits.
            var path = Path.Combine(_shotDir, "coop_" + (++_shotIndex).ToString("00") + ".png");
            ScreenCapture.CaptureScreenshot(path);
            NetLog.Test("coop-shot " + path);
        }

        // ===================================================================
        // Attach
        // ===================================================================

        public void Configure(HeadPoper.Core.GameContext ctx, WavesMode waves, BossDirector director)
        {
            // Must run once before the world is used. It sets Current, reads the host or client
            // role from the session and creates the puppet root under the world root.
            Current = this;
            _ctx = ctx;
            _rig = ctx.Player;
            Waves = waves;
            Husks = waves != null ? waves.Husks : null;
            Director = director;
            var session = NetSession.Current;
            _host = session != null && session.IsHost;
            _puppetRoot = new GameObject("CoopPuppets").transform;
            _puppetRoot.SetParent(ctx.WorldRoot, false);
            // Without a messaging manager no handler is registered and every send becomes a no-op.
            _cmm = session != null && session.Manager != null ? session.Manager.CustomMessagingManager : null;
            if (_cmm != null)
            {
                _cmm.RegisterNamedMessageHandler(MSpawn, OnSpawnMsg);
                _cmm.RegisterNamedMessageHandler(MPose, OnPoseMsg);
                _cmm.RegisterNamedMessageHandler(MAtk, OnAttackMsg);
                _cmm.RegisterNamedMessageHandler(MHit, OnHitMsg);
                _cmm.RegisterNamedMessageHandler(MBoss, OnBossMsg);
                _cmm.RegisterNamedMessageHandler(MBEvt, OnBossEventMsg);
                _cmm.RegisterNamedMessageHandler(MDrop, OnDropMsg);
                _cmm.RegisterNamedMessageHandler(MGone, OnGoneMsg);
                _cmm.RegisterNamedMessageHandler(MDmg, OnDamageMsg);
                _cmm.RegisterNamedMessageHandler(MWave, OnWaveMsg);
                _cmm.RegisterNamedMessageHandler(MRev, OnReviveMsg);
                _cmm.RegisterNamedMessageHandler(MTake, OnTakeMsg);
            }

            // Only the host is the authority for boss events.
            BossEvents.IsAuthority = _host;
            if (director != null)
            {
                director.Networked = true;
            }

            WavesHud.Remote = this;
            _localBossTarget = _rig != null ? _rig.GetComponent<PlayerBossTarget>() : null;
            if (_localBossTarget != null)
            {
                _localBossTarget.enabled = false; // every player, local included, is a CoopPlayerTarget now
            }

            // Spawn, staging, decision, phase, attack and kill events are hooked only on the host,
            // since only the host creates and rules on enemies.
            if (_host)
            {
                GameEvents.TargetSpawned += OnTargetSpawnedHost;
                if (director != null)
                {
                    director.BossStaged += OnBossStagedHost;
                }

                BossEvents.Decision += OnDecisionHost;
                BossEvents.PhaseChanged += OnBossPhaseHost;
                ChaseBehaviour.Attack += OnAttackHost;
                if (Husks != null)
                {
                    Husks.HuskKilled += OnHuskKilledHost;
                }
            }

            // Every machine listens for shot acks, though only clients hold predictions.
            NetWorld.ShotAcked += OnShotAcked;
            NetLog.Test("coop-world host=" + _host);
        }

        private void OnDestroy()
        {
            // Reverses Configure. Removing a handler that was never added is a no-op for C#
            // events, so clients run the same unsubscribes. Boss events return to their
            // stand-alone defaults, and player targets are unregistered.
            if (_cmm != null)
            {
                foreach (var name in Names)
                {
                    _cmm.UnregisterNamedMessageHandler(name);
                }
            }

            GameEvents.TargetSpawned -= OnTargetSpawnedHost;
            if (Director != null)
            {
                Director.BossStaged -= OnBossStagedHost;
            }

            BossEvents.Decision -= OnDecisionHost;
            BossEvents.PhaseChanged -= OnBossPhaseHost;
            ChaseBehaviour.Attack -= OnAttackHost;
            if (Husks != null)
            {
                Husks.HuskKilled -= OnHuskKilledHost;
            }

            NetWorld.ShotAcked -= OnShotAcked;
            BossEvents.IsAuthority = true;
            BossEvents.MuteHits = false;
            if (WavesHud.Remote == (IWaveView)this)
            {
                WavesHud.Remote = null;
            }

            foreach (var p in _players.Values)
            {
                Bosses.BossTargets.Unregister(p);
            }

            _players.Clear();
            if (Current == this)
            {
                Current = null;
            }
        }

        private void Update()
        {
            // Player targets are refreshed first, so husk and boss targeting sees the current
            // players. The host records history before building poses, and pose packets go out
            // once per SendInterval.
            RefreshPlayers();
            if (_host)
            {
                Record();
                if (Time.unscaledTime >= _nextSend)
                {
                    _nextSend = Time.unscaledTime + SendInterval;
                    SendPoses();
                }
            }

            Cleanup();
            ExpirePredictions();
            Capture();
            DisableTeammateHitboxes();
            UpdateRevive();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, and the execution order attribute places this
            // component late, so puppets and the spectator camera are placed after other Update
            // work.
            if (!_host)
            {
                ApplyPuppets();
            }

            UpdateSpectate();
        }

        private void Cleanup()
        {
            // Collects entities whose root is gone or whose despawn time has passed, then removes
            // them outside the enumeration. Clients destroy husk puppet objects here, while the
            // host leaves its husk objects alone and no boss object is destroyed here.
            _scratch.Clear();
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || (e.DespawnAt > 0f && Time.time >= e.DespawnAt))
                {
                    _scratch.Add(e);
                }
            }

            foreach (var e in _scratch)
            {
                Remove(e);
                if (!_host && !e.IsBoss && e.Root != null)
                {
                    Destroy(e.Root.gameObject);
                }
            }
        }

        private void Remove(Entity e)
        {
            _entities.Remove(e.Id);
            if (e.Target != null)
            {
                _byTarget.Remove(e.Target);
            }

            if (e.Boss != null)
            {
                _byBoss.Remove(e.Boss);
            }
        }

        private Entity Add(ushort id, Husk husk, Boss boss)
        {
            // Registers an entity under its id, its target and, for a boss, the boss itself, then
            // sets this world as the target's authority and hooks Died. A husk must have a Bot
            // with a Target, and the rig comes from the boss rig or the husk.
            var e = new Entity { Id = id, Husk = husk, Boss = boss, IsBoss = boss != null };
            e.Target = boss != null ? boss.Target : husk.Bot.Target;
            e.Root = boss != null ? boss.transform : husk.transform;
            e.Rig = boss != null ? (boss.Rig != null ? boss.Rig.Rig : null) : husk.Rig;
            if (husk != null)
            {
                e.Kind = husk.Variant.kind;
            }

            e.Target.Authority = this;
            e.Target.Died += OnEntityDied;
            _entities[id] = e;
            _byTarget[e.Target] = e;
            if (boss != null)
            {
                _byBoss[boss] = e;
            }

            return e;
        }

        private void OnEntityDied(Target t)
        {
            // Unhooks Died and schedules the despawn: 6 s for a boss, 0.7 s for a husk. The host
            // also drops the boss loot.
            t.Died -= OnEntityDied;
            if (!_byTarget.TryGetValue(t, out var e))
            {
                return;
            }

            e.DespawnAt = Time.time + (e.IsBoss ? 6f : 0.7f);
            if (_host && e.IsBoss && e.Boss != null)
            {
                OnBossLootHost(e.Boss);
            }
        }

        /// <summary>Nearest visible living enemy head to an eye point, with a body point to aim at.</summary>
        public bool TryNearestEnemy(Vector3 eye, out Vector3 head, out Vector3 body, out float distance)
        {
            // Finds the closest head among living, non-predicted-dead entities with a clear world
            // line of sight, skipping husks whose head is detached. The body point is 1.6 m above
            // a boss's root, or the husk's body bone, or else 1 m above its root.
            head = body = Vector3.zero;
            distance = float.MaxValue;
            bool found = false;
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || !e.Target.IsAlive || e.PredictedDead)
                {
                    continue;
                }

                Transform bone = e.IsBoss
                    ? (e.Boss.Rig != null ? e.Boss.Rig.Head : null)
                    : (e.Husk.Bot.HeadDetached ? null : e.Husk.Bot.Head);
                if (bone == null)
                {
                    continue;
                }

                float d = Vector3.Distance(eye, bone.position);
                // The cheaper distance test runs before the line cast.
                if (d >= distance || Physics.Linecast(eye, bone.position, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                distance = d;
                head = bone.position;
                body = e.IsBoss
                    ? e.Root.position + Vector3.up * 1.6f
                    : e.Husk.Bot.Body != null ? e.Husk.Bot.Body.position : e.Root.position + Vector3.up;
                found = true;
            }

            return found;
        }

        // ---- messaging ----

        private bool Targets(out ulong[] targets)
        {
            // Recipients come from the host's relay list. The result is false when no host object
            // exists, which makes SendAll and SendPoses do nothing.
            targets = null;
            var host = NetHost.Current;
            return host != null && host.RelayTargets(ulong.MaxValue, out targets);
        }

        /// <summary>
        /// Sends reliably and in order unless another delivery is given; poses pass unreliable
        /// sequenced.
        /// </summary>
        private void SendAll(string name, FastBufferWriter w, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (_cmm == null || !Targets(out var targets))
            {
                return;
            }

            _cmm.SendNamedMessage(name, targets, w, delivery);
        }

        private void SendTo(string name, ulong client, FastBufferWriter w, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            // SendTo and SendHost skip the relay list and address one client id directly.
            if (_cmm != null)
            {
                _cmm.SendNamedMessage(name, client, w, delivery);
            }
        }

        private void SendHost(string name, FastBufferWriter w, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (_cmm != null)
            {
                _cmm.SendNamedMessage(name, NetworkManager.ServerClientId, w, delivery);
            }
        }

        /// <summary>
        /// A Temp-allocated writer that starts at size bytes and can grow to 16384; callers dispose
        /// it with using.
        /// </summary>
        private static FastBufferWriter Writer(int size = 128)
        {
            return new FastBufferWriter(size, Allocator.Temp, 16384);
        }
    }
}
