/*
 * Host-side replication for co-op. Spawned husks and staged bosses get fresh serial ids and are
 * announced to every client, and boss decisions and husk attacks are forwarded as events. Record
 * samples every entity into a history ring, and SendPoses packs a quantised pose packet. Player
 * damage and heals go to the owning client, or straight to the local rig. ResolveShot raycasts a
 * client's shot against the scene rewound to the shooter's view time, accumulates damage per
 * entity and restores the scene. It then applies and broadcasts one ruling for each entity struck.
 */
namespace HeadPoper.Net
{
    using System;
    using System.Collections.Generic;
    using HeadPoper.Audio;
    using HeadPoper.Bosses;
    using HeadPoper.Core;
    using HeadPoper.Feedback;
    using HeadPoper.Modes.Waves;
    using HeadPoper.Targets;
    using HeadPoper.Targets.Behaviours;
    using HeadPoper.Targets.Husks;
    using HeadPoper.UI;
    using HeadPoper.Weapons;
    using Unity.Collections;
    using Unity.Netcode;
    using UnityEngine;

    // ===========================================================================================
    // The host half: spawns, boss staging, poses, player damage and lag-compensated shots.
    // ===========================================================================================
    public sealed partial class CoopWorld
    {

        private void OnTargetSpawnedHost(Target t)
        {
            // Only husks are registered here. Targets without a Husk component and targets already
            // tracked are skipped.
            if (t == null || _byTarget.ContainsKey(t) || !t.TryGetComponent(out Husk husk))
            {
                return; // bosses are staged, not spawner-ticked
            }

            // Husks and bosses draw ids from the same counter, so each id names a single entity on
            // every machine.
            var e = Add(++_serial, husk, null);
            using (var buffer = Writer())
            {
                WriteSpawn(buffer, e);
                SendAll(MSpawn, buffer);
            }
        }

        /// <summary>
        /// This field order is what OnSpawnMsg reads back.
        /// </summary>
        private static void WriteSpawn(FastBufferWriter w, Entity e)
        {
            w.WriteValueSafe(e.Id);
            var k = (byte)e.Kind;
            w.WriteValueSafe(k);
            var position = e.Root.position;
            w.WriteValueSafe(position);
            var yaw = e.Root.eulerAngles.y;
            w.WriteValueSafe(yaw);
        }

        private void OnBossStagedHost(Boss boss, Vector3 spot, float delay)
        {
            // Scale boss health for the crowd when the co-op mode asks for it.
            var waves = CoopWavesMode.Current;
            // Example: 5000 max health with a scale of 1.5 becomes 7500, while scales of 1.01 or
            // less leave health unchanged. Scaling happens before WriteBoss, so clients receive
            // the scaled maximum.
            if (waves != null && waves.BossHealthScale > 1.01f)
            {
                boss.Target.Configure(boss.Target.MaxHealth * waves.BossHealthScale);
            }

            var e = Add(++_serial, null, boss);
            using (var buffer = Writer())
            {
                WriteBoss(buffer, e, spot, delay); // WriteBoss carries cycle/wave/paired for multi-cycle rebuilds
                SendAll(MBoss, buffer);
                NetLog.Test("coop-boss-spawn id=" + e.Id + " boss=" + boss.Definition.Id + " hp=" + boss.Target.MaxHealth.ToString("0"));
            }
        }

        /// <summary>
        /// This field order is what OnBossMsg reads back. Spot and delay are parameters because a
        /// late-join copy sends the boss's present position with a delay already elapsed.
        /// </summary>
        private static void WriteBoss(FastBufferWriter w, Entity e, Vector3 spot, float delay)
        {
            var boss = e.Boss;
            w.WriteValueSafe(e.Id);
            w.WriteValueSafe(boss.Definition.Id);
            var s = boss.Scaling; // identical level, identical stats, everywhere
            w.WriteValueSafe(s.Health);
            w.WriteValueSafe(s.Cadence);
            w.WriteValueSafe(s.Damage);
            w.WriteValueSafe(s.Speed);
            w.WriteValueSafe(s.Cycle);
            float maxHp = boss.Target.MaxHealth;
            w.WriteValueSafe(maxHp);
            // Current health too: a rebuild must not hand the player a fresh boss's health, and a
            // client first meeting a boss mid-fight should show its current phase.
            float cur = boss.Target.Health;
            w.WriteValueSafe(cur);
            w.WriteValueSafe(spot);
            float yaw = boss.transform.eulerAngles.y;
            w.WriteValueSafe(yaw);
            w.WriteValueSafe(delay);
            int wave = boss.Wave;
            w.WriteValueSafe(wave);
            bool paired = boss.Paired;
            w.WriteValueSafe(paired);
        }

        /// <summary>Late joiner: replicate what exists now.</summary>
        public void SendFullState(ulong client)
        {
            // Each living entity goes to the joining client in its own message through the usual
            // spawn and boss writers, so the client builds it with the same handlers as a live
            // spawn. Dead or destroyed entities are skipped.
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || !e.Target.IsAlive)
                {
                    continue;
                }

                using (var buffer = Writer())
                {
                    if (e.IsBoss)
                    {
                        WriteBoss(buffer, e, e.Root.position, -10f); // already live
                        SendTo(MBoss, client, buffer);
                    }
                    else
                    {
                        WriteSpawn(buffer, e);
                        SendTo(MSpawn, client, buffer);
                    }
                }
            }

            NetLog.Test("coop-full-state client=" + client + " entities=" + _entities.Count);
        }

        /// <summary>
        /// Finds the boss by NetId by scanning the tracked bosses, where a later match overrides an
        /// earlier one. The decision is then forwarded under the entity id that clients know.
        /// </summary>
        private void OnDecisionHost(BossAbilityEvent e)
        {
            Boss boss = null;
            foreach (var b in _byBoss.Keys)
            {
                if (b != null && b.NetId == e.BossId)
                {
                    boss = b;
                }
            }

            if (boss == null || !_byBoss.TryGetValue(boss, out var entity))
            {
                return;
            }

            using (var buffer = Writer())
            {
                buffer.WriteValueSafe(entity.Id);
                // Index and step are narrowed to bytes for the wire, and OnBossEventMsg reads them
                // back as bytes.
                var ai = (byte)e.AbilityIndex;
                buffer.WriteValueSafe(ai);
                var st = (byte)e.Step;
                buffer.WriteValueSafe(st);
                var tgt = e.TargetId;
                buffer.WriteValueSafe(tgt);
                buffer.WriteValueSafe(e.Origin);
                buffer.WriteValueSafe(e.Point);
                buffer.WriteValueSafe(e.Facing);
                var seed = e.Seed;
                buffer.WriteValueSafe(seed);
                var ph = e.Phase;
                buffer.WriteValueSafe(ph);
                SendAll(MBEvt, buffer);
                NetLog.Test("coop-boss-ability id=" + entity.Id + " ability=" + e.AbilityId + " step=" + e.Step + " target=" + e.TargetId);
            }
        }

        private void OnAttackHost(Husk husk, bool strike, bool connects)
        {
            // Husks that are not registered send nothing.
            if (husk == null || !_byTarget.TryGetValue(husk.Bot.Target, out var e))
            {
                return;
            }

            using (var buffer = Writer(8))
            {
                buffer.WriteValueSafe(e.Id);
                // Packs the two flags into the single mode byte that OnAttackMsg decodes.
                byte mode = (byte)(strike ? (connects ? 2 : 1) : 0);
                buffer.WriteValueSafe(mode);
                SendAll(MAtk, buffer);
            }
        }

        // ---- poses ----

        // Quantised: positions in centimetres, yaw 16 bit, pose angles in 1.5° steps, bob in
        // millimetres — 15 bytes per husk.
        private const float Scale = 100f;
        /// <summary>
        /// Worked scales: 12.34 m is sent as 1234, and -15° as -10.
        /// </summary>
        private const float RotScale = 1.5f;

        /// <summary>
        /// Samples each entity's root and rig into its history ring at most once every 25 ms of
        /// host time; Rewind reads these samples back.
        /// </summary>
        private void Record()
        {
            double now = NetClock.HostNow;
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || now - e.LastRecord < 0.025) // 40 Hz: the history covers about a second
                {
                    continue;
                }

                e.LastRecord = now;
                // The new slot sits one past the newest. Example: with head 5 and a full count of
                // 40 it writes slot 5, overwriting the oldest, and moves head to 6. With count 10
                // it writes slot 15 and count becomes 11.
                int slot = (e.HHead + e.HCount) % Hist;
                if (e.HCount == Hist)
                {
                    e.HHead = (e.HHead + 1) % Hist;
                }
                else
                {
                    e.HCount++;
                }

                e.HT[slot] = now;
                e.HP[slot] = e.Root.position;
                e.HR[slot] = e.Root.rotation;
                e.HRP[slot] = e.Rig != null ? e.Rig.localPosition : Vector3.zero;
                e.HRR[slot] = e.Rig != null ? e.Rig.localRotation : Quaternion.identity;
            }
        }

        /// <summary>
        /// Positions are stored in centimetres and clamped to the short range, so a coordinate
        /// beyond about ±327.67 m saturates.
        /// </summary>
        private static short Q(float v)
        {
            return (short)Mathf.Clamp(Mathf.RoundToInt(v * Scale), short.MinValue, short.MaxValue);
        }

        /// <summary>
        /// Angles are stored in 1.5° steps and clamped to ±127, so anything beyond ±190.5°
        /// saturates.
        /// </summary>
        private static sbyte QA(float deg)
        {
            return (sbyte)Mathf.Clamp(Mathf.RoundToInt(deg / RotScale), -127, 127);
        }

        /// <summary>
        /// Sends one pose packet holding every living entity, husks first and then bosses, in the
        /// order OnPoseMsg reads. Nothing is built when there are no recipients or no living
        /// entities.
        /// </summary>
        private void SendPoses()
        {
            if (!Targets(out _))
            {
                return;
            }

            var husks = 0;
            var bosses = 0;
            // A first pass counts the entities, so the header can carry both counts before any
            // record is written.
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || !e.Target.IsAlive)
                {
                    continue;
                }

                if (e.IsBoss)
                {
                    bosses++;
                }
                else
                {
                    husks++;
                }
            }

            if (husks + bosses == 0)
            {
                return;
            }

            // A starting-size estimate of a header plus about 15 bytes per husk and 16 per boss;
            // the writer can still grow.
            using (var buffer = Writer(16 + husks * 15 + bosses * 16))
            {
                double now = NetClock.HostNow;
                buffer.WriteValueSafe(now);
                // Each count is capped at 255 to fit a byte. Each writing loop uses the same
                // filter and stops at 255 records, so the header matches the records that follow.
                byte hb = (byte)Mathf.Min(husks, 255);
                buffer.WriteValueSafe(hb);
                byte bb = (byte)Mathf.Min(bosses, 255);
                buffer.WriteValueSafe(bb);
                int sent = 0;
                foreach (var e in _entities.Values)
                {
                    if (e.Root == null || !e.Target.IsAlive || e.IsBoss)
                    {
                        continue;
                    }

                    if (sent >= 255)
                    {
                        break;
                    }

                    sent++;

                    var p = e.Root.position;
                    // Pose angles come from the chase behaviour. A husk running any other
                    // behaviour sends zero roll, lean and bob, with both arms at the variant's
                    // forward angle.
                    var c = e.Husk.Bot.Behaviour as ChaseBehaviour;
                    buffer.WriteValueSafe(e.Id);
                    { var px = Q(p.x); buffer.WriteValueSafe(px); }
                    { var py = Q(p.y); buffer.WriteValueSafe(py); }
                    { var pz = Q(p.z); buffer.WriteValueSafe(pz); }
                    var yaw = (ushort)Mathf.RoundToInt(Mathf.Repeat(e.Root.eulerAngles.y, 360f) / 360f * 65535f);
                    buffer.WriteValueSafe(yaw);
                    { var roll = QA(c != null ? c.PoseRoll : 0f); buffer.WriteValueSafe(roll); }
                    { var lean = QA(c != null ? c.PoseLean : 0f); buffer.WriteValueSafe(lean); }
                    // Bob is sent in millimetres, clamped to 0–255. hb is reused as scratch once
                    // its header byte is written.
                    hb = (byte)Mathf.Clamp(Mathf.RoundToInt((c != null ? c.PoseBob : 0f) * 1000f), 0, 255);
                    buffer.WriteValueSafe(hb);
                    { var al = QA(c != null ? c.PoseArmL : e.Husk.Variant.armForwardDegrees); buffer.WriteValueSafe(al); }
                    { var ar = QA(c != null ? c.PoseArmR : e.Husk.Variant.armForwardDegrees); buffer.WriteValueSafe(ar); }
                }

                sent = 0;
                foreach (var e in _entities.Values)
                {
                    if (e.Root == null || !e.Target.IsAlive || !e.IsBoss)
                    {
                        continue;
                    }

                    if (sent >= 255)
                    {
                        break;
                    }

                    sent++;

                    var p = e.Root.position;
                    buffer.WriteValueSafe(e.Id);
                    { var px = Q(p.x); buffer.WriteValueSafe(px); }
                    { var py = Q(p.y); buffer.WriteValueSafe(py); }
                    { var pz = Q(p.z); buffer.WriteValueSafe(pz); }
                    var yaw = (ushort)Mathf.RoundToInt(Mathf.Repeat(e.Root.eulerAngles.y, 360f) / 360f * 65535f);
                    buffer.WriteValueSafe(yaw);
                    float hp = e.Target.Health;
                    buffer.WriteValueSafe(hp);
                    // ApplyPuppets decodes these bits.
                    byte flags = 0;
                    if (e.Boss.HeadExposed)
                    {
                        flags |= 1;
                    }

                    if (e.Boss.Invulnerable)
                    {
                        flags |= 2;
                    }

                    if (e.Boss.Brain != null && e.Boss.Brain.Staggered)
                    {
                        flags |= 4;
                    }

                    buffer.WriteValueSafe(flags);
                }

                // A stale pose is worthless: send unreliable, sequenced.
                SendAll(MPose, buffer, NetworkDelivery.UnreliableSequenced);
                // Payload bytes and message counts build up over a 10 s window. Dividing by 10
                // gives per-second figures, and both counters then reset.
                _poseBytes += buffer.Length;
                _poseMsgs++;
                if (Time.unscaledTime >= _nextBwLog)
                {
                    _nextBwLog = Time.unscaledTime + 10f;
                    // Payload only, not transport overhead.
                    NetLog.Test("coop-bw poseBytesPerSec=" + (_poseBytes / 10) + " msgsPerSec=" + (_poseMsgs / 10) +
                                " husks=" + husks + " bosses=" + bosses);
                    _poseBytes = _poseMsgs = 0;
                }
            }
        }

        private int _poseBytes;
        private int _poseMsgs;
        private float _nextBwLog;

        // ---- player authority ----

        public void BroadcastWaveCleared(int wave)
        {
            // The host raises the event locally and then tells the clients, which raise it in
            // OnWaveMsg.
            GameEvents.RaiseWaveCleared(wave);
            using (var buffer = Writer(8))
            {
                buffer.WriteValueSafe(wave);
                SendAll(MWave, buffer);
            }
        }

        public void SendDamage(NetPlayer p, float amount, Vector3 from, Vector3 knock)
        {
            // The host's own player needs no message, so its damage is applied directly.
            if (p.IsLocal)
            {
                ApplyLocalDamage(amount, from, knock);
                return;
            }

            using (var buffer = Writer(40))
            {
                // The field order matches OnDamageMsg.
                buffer.WriteValueSafe(amount);
                buffer.WriteValueSafe(from);
                buffer.WriteValueSafe(knock);
                SendTo(MDmg, p.OwnerClientId, buffer);
            }
        }

        public void SendHeal(NetPlayer p, float amount)
        {
            // A heal travels as negative damage with zero origin and knockback, and
            // ApplyLocalDamage routes negative amounts to Heal.
            SendDamage(p, -amount, Vector3.zero, Vector3.zero);
        }

        private void ApplyLocalDamage(float amount, Vector3 from, Vector3 knock)
        {
            // Nothing is applied without a rig and health component, or while the local player is
            // not alive. A positive amount damages, a negative one heals, and zero only applies
            // knockback.
            if (_rig == null || _rig.Health == null)
            {
                return;
            }

            var world = NetWorld.Current;
            if (world == null || !world.LocalAlive)
            {
                return;
            }

            if (amount > 0f)
            {
                _rig.Health.Invulnerable = false; // the host's ruling, not the local shield-gated filter
                _rig.Health.ApplyDamage(amount, from);
            }
            else if (amount < 0f)
            {
                _rig.Health.Heal(-amount);
            }

            // Knockback with a magnitude of 0.1 or less (squared 0.01) is ignored.
            if (knock.sqrMagnitude > 0.01f && _rig.Motor != null)
            {
                _rig.Motor.AddImpulse(knock);
            }
        }

        // ---- lag compensation ----

        private void Rewind(double time)
        {
            // Moves each entity that has history to where it stood at the given time, saving its
            // present pose first so Restore can undo the move.
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || e.HCount == 0)
                {
                    continue;
                }

                e.SP = e.Root.position;
                e.SR = e.Root.rotation;
                if (e.Rig != null)
                {
                    e.SRP = e.Rig.localPosition;
                    e.SRR = e.Rig.localRotation;
                }

                // a ends as the newest sample at or before the time and b as the first sample
                // after it. History runs from oldest to newest starting at HHead.
                int a = -1;
                int b = -1;
                for (int i = 0; i < e.HCount; i++)
                {
                    int slot = (e.HHead + i) % Hist;
                    if (e.HT[slot] <= time)
                    {
                        a = slot;
                    }
                    else
                    {
                        b = slot;
                        break;
                    }
                }

                // A time before all history ends up using the oldest sample alone. A time after
                // all history uses the newest sample alone, since b then equals a.
                if (a < 0)
                {
                    a = e.HHead;
                }

                if (b < 0)
                {
                    b = a;
                }

                // Example: samples at 10.000 and 10.025 with a time of 10.010 give f = 0.4.
                float f = b == a ? 0f : Mathf.Clamp01((float)((time - e.HT[a]) / (e.HT[b] - e.HT[a])));
                e.Root.SetPositionAndRotation(Vector3.Lerp(e.HP[a], e.HP[b], f), Quaternion.Slerp(e.HR[a], e.HR[b], f));
                if (e.Rig != null)
                {
                    e.Rig.localPosition = Vector3.Lerp(e.HRP[a], e.HRP[b], f);
                    e.Rig.localRotation = Quaternion.Slerp(e.HRR[a], e.HRR[b], f);
                }
            }

            // Pushes the moved transforms into the physics scene, so the raycasts that follow hit
            // the rewound colliders.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Puts back the poses that Rewind saved. It must follow every Rewind, which ResolveShot
        /// guarantees with its finally block.
        /// </summary>
        private void Restore()
        {
            foreach (var e in _entities.Values)
            {
                if (e.Root == null || e.HCount == 0)
                {
                    continue;
                }

                e.Root.SetPositionAndRotation(e.SP, e.SR);
                if (e.Rig != null)
                {
                    e.Rig.localPosition = e.SRP;
                    e.Rig.localRotation = e.SRR;
                }
            }

            Physics.SyncTransforms();
        }

        /// <summary>
        /// Host-side ruling for one fired shot. With lag compensation on, entities are rewound to
        /// the shooter's view time for the raycasts and restored afterwards, even if a pellet
        /// throws. Each pellet can strike at most one entity. Results are summed per entity, and
        /// each entity then gets one CoopHit applied here and broadcast to clients.
        /// </summary>
        public void ResolveShot(NetPlayer shooter, in FireMessage m, Vector3 dir, WeaponDefinition def, double viewTime,
            ushort rewindMs)
        {
            var host = NetHost.Current;
            bool rewind = host != null && host.LagCompensation;
            if (rewind)
            {
                Rewind(viewTime);
            }

            _acc.Clear();
            // Pellets are capped at 32. A single-pellet weapon fires exactly along dir, while the
            // others derive each pellet from the shared spread seed and the pellet index.
            var pellets = Mathf.Min(def.PelletCount, 32);
            var src = new DamageSource(def.id, m.ShotId, pellets);
            BossEvents.MuteHits = true; // boss hit cues are replayed on confirmation
            try
            {
                for (int p = 0; p < pellets; p++)
                {
                    var d = pellets == 1 ? dir : SpreadModel.PelletDirection(dir, m.SpreadSeed, p, def.pelletSpread);
                    // Raycast results are unordered and limited to the 16 slots of _hits, so they
                    // are sorted nearest first.
                    var n = Physics.RaycastNonAlloc(m.Origin, d, _hits, def.range, Layers.ShotMask, QueryTriggerInteraction.Ignore);
                    Array.Sort(_hits, 0, n, HitComparer.Instance);
                    for (int i = 0; i < n; i++)
                    {
                        var col = _hits[i].collider;
                        if (!col.TryGetComponent(out Hitbox box))
                        {
                            if (col.gameObject.layer != Layers.Debris)
                            {
                                break; // world geometry stops the pellet; debris does not
                            }

                            continue;
                        }

                        // Hitboxes of untracked or dead targets let the pellet continue to the
                        // next hit.
                        if (box.Target == null || !_byTarget.TryGetValue(box.Target, out var e) || !e.Target.IsAlive)
                        {
                            continue;
                        }

                        // A target's Filter, when set, has the final say on the pellet's damage.
                        float dmg = def.DamageFor(box.Zone, box.DamageMultiplier);
                        if (e.Target.Filter != null)
                        {
                            dmg = e.Target.Filter(box, dmg, src);
                        }

                        var acc = _acc.TryGetValue(e, out var a) ? a : default;
                        // The first pellet sets the representative zone, point, direction and boss
                        // hit kind. A later head pellet replaces them once, so any head pellet
                        // makes the ruling a headshot. Kind is read after the filter has run.
                        if (acc.Pellets == 0 || (box.Zone == HitZone.Head && acc.Zone != HitZone.Head))
                        {
                            acc.Zone = box.Zone;
                            acc.Point = _hits[i].point;
                            acc.Dir = d;
                            acc.Kind = BossEvents.LastMutedKind;
                        }

                        acc.Damage += dmg;
                        acc.Pellets++;
                        _acc[e] = acc;
                        // The first tracked hitbox consumes the pellet.
                        break;
                    }
                }
            }
            finally
            {
                // Unmuting and restoring run even when an exception escapes, so the scene is never
                // left rewound.
                BossEvents.MuteHits = false;
                if (rewind)
                {
                    Restore();
                }
            }

            foreach (var kv in _acc)
            {
                var e = kv.Key;
                var acc = kv.Value;
                // Example: 80 health and 120 accumulated damage give after = 0, dealt = 80 and a
                // kill. Infinite damage is always a kill.
                float before = e.Target.Health;
                // Infinite damage is an instant kill.
                float after = float.IsInfinity(acc.Damage) ? 0f : Mathf.Max(0f, before - acc.Damage);
                float dealt = before - after;
                bool killed = after <= 0f;

                // Stats count one hit per entity per shot, however many pellets struck it.
                shooter.Hits.Value++;
                if (acc.Zone == HitZone.Head)
                {
                    shooter.HeadHits.Value++;
                }

                if (e.IsBoss)
                {
                    shooter.BossDamage.Value += Mathf.RoundToInt(dealt);
                }

                if (killed)
                {
                    shooter.Kills.Value++;
                    if (acc.Zone == HitZone.Head)
                    {
                        shooter.HeadshotKills.Value++;
                    }
                }

                var hit = new CoopHit
                {
                    Shooter = shooter.OwnerClientId,
                    Entity = e.Id,
                    ShotId = m.ShotId,
                    Zone = (byte)acc.Zone,
                    Weapon = m.Weapon,
                    Pellets = (byte)Mathf.Min(255, acc.Pellets),
                    Killed = killed,
                    Damage = dealt,
                    HealthAfter = after,
                    Point = acc.Point,
                    Direction = acc.Dir,
                    Kind = (byte)acc.Kind,
                };
                NetLog.Test("coop-hit shooter=" + shooter.OwnerClientId + " entity=" + e.Id + (e.IsBoss ? " boss" : " husk") +
                            " shot=" + m.ShotId + " zone=" + acc.Zone + " dmg=" + dealt.ToString("0") + " hp=" + after.ToString("0") +
                            " killed=" + killed + " rewindMs=" + rewindMs);
                // The host applies its own ruling through the same path clients use before
                // broadcasting it.
                ApplyHit(hit);
                using (var buffer = Writer(80))
                {
                    hit.Write(buffer);
                    SendAll(MHit, buffer);
                }
            }
        }

        /// <summary>
        /// Running total for one entity during a single shot.
        /// </summary>
        private struct Acc
        {
            public float Damage;
            public int Pellets;
            public HitZone Zone;
            public Vector3 Point, Dir;
            public BossHitKind Kind;
        }

        /// <summary>
        /// Scratch buffers reused for every shot; _hits caps each pellet's ray at 16 colliders.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private readonly Dictionary<Entity, Acc> _acc = new();

        /// <summary>
        /// Orders raycast hits by ascending distance.
        /// </summary>
        private sealed class HitComparer : IComparer<RaycastHit>
        {
            public static readonly HitComparer Instance = new HitComparer();

            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }
    }
}
