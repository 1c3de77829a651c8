/*
 * Builds and drives client-side puppets from host messages. Spawn and boss messages create
 * entities through Add. Boss-event and attack messages replay abilities and audio cues on them.
 * Pose messages push dequantised snapshots into each entity's Buf. In each LateUpdate,
 * ApplyPuppets samples that buffer at NetClock.RenderTime, interpolating between the snapshots on
 * either side or briefly extrapolating past the newest, and writes the result to the transforms.
 * Each handler returns at once on the host and ignores any sender other than the server, and each
 * read sequence must mirror the matching writer in the host code.
 */
namespace HeadPoper.Net
{
    using System;
    using HeadPoper.Audio;
    using HeadPoper.Bosses;
    using HeadPoper.Core;
    using HeadPoper.Feedback;
    using HeadPoper.Modes.Waves;
    using HeadPoper.Targets;
    using HeadPoper.Targets.Behaviours;
    using HeadPoper.Targets.Husks;
    using Unity.Collections;
    using Unity.Netcode;
    using UnityEngine;

    // ===========================================================================================
    // The puppet half: husks and bosses are rebuilt from the host's spawn messages and driven by
    // its pose snapshots, interpolated slightly behind real time.
    // ===========================================================================================
    public sealed partial class CoopWorld
    {
        /// <summary>
        /// One received pose: host time, world position and yaw, plus either husk rig angles and
        /// bob or, for a boss, health and the flag bits that ApplyPuppets decodes.
        /// </summary>
        private struct Snap
        {
            public double T;
            public Vector3 P;
            public float Yaw;
            public float Roll;
            public float Lean;
            public float Bob;
            public float ArmL;
            public float ArmR;
            public float Hp;
            public byte Flags;
        }

        /// <summary>
        /// Maps a replicated kind to the variant used to build the puppet. Default WaveSettings are
        /// used when no waves mode is attached, and any kind other than Brute or Runner builds a
        /// walker.
        /// </summary>
        private HuskVariant VariantFor(HuskKind kind)
        {
            var s = Waves != null ? Waves.Settings : new WaveSettings();
            switch (kind)
            {
                case HuskKind.Brute:
                    return s.brute;
                case HuskKind.Runner:
                    return s.runner;
                default:
                    return s.walker;
            }
        }

        private void OnSpawnMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            // The read order matches WriteSpawn: id, kind byte, position, yaw.
            r.ReadValueSafe(out ushort id);
            r.ReadValueSafe(out byte kind);
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out float yaw);
            if (_entities.ContainsKey(id))
            {
                return; // snapshot already built it
            }

            SpawnPuppet(id, (HuskKind)kind, pos, yaw);
        }

        /// <summary>
        /// Creates a husk puppet under the puppet root and registers it under the host's id. It
        /// returns null when no spawner or factory is available, so callers must handle a missing
        /// entity.
        /// </summary>
        private Entity SpawnPuppet(ushort id, HuskKind kind, Vector3 pos, float yaw)
        {
            if (Husks == null || Husks.Factory == null)
            {
                return null;
            }

            var husk = Husks.Factory.Create(VariantFor(kind), pos, Quaternion.Euler(0f, yaw, 0f), _puppetRoot);
            if (husk.Agent != null)
            {
                husk.Agent.enabled = false; // puppets move by snapshots, not a NavMesh
            }

            var e = Add(id, husk, null);
            // Raising the spawn event lets local systems treat the puppet like any other spawned
            // target.
            GameEvents.RaiseTargetSpawned(e.Target);
            return e;
        }

        // A husk wrongly predicted dead: rebuild its puppet where it stood, at the health it had.
        private void RebuildPuppet(Entity e)
        {
            // Bosses are never rebuilt, and the host never rebuilds at all, because its husks are
            // the authoritative ones.
            if (_host || e.IsBoss || e.Root == null)
            {
                return;
            }
            // Position, yaw and health are read from the old object, so they must be captured
            // before it is destroyed.
            var pos = e.Root.position;
            var yaw = e.Root.eulerAngles.y;
            var health = e.Target.Health;
            Remove(e);
            e.Target.Died -= OnEntityDied;
            UnityEngine.Object.Destroy(e.Root.gameObject);
            // The fresh puppet reuses the same id, so later pose and hit messages land on it. Its
            // PredictedDead starts false, which lets ApplyPuppets drive it again.
            var fresh = SpawnPuppet(e.Id, e.Kind, pos, yaw);
            if (fresh == null)
            {
                return;
            }
            fresh.Target.SetHealthSilently(health);
            // Copying the snapshot buffer lets interpolation carry on at once instead of waiting
            // for new poses. Both buffers have the fixed length that Entity allocates.
            Array.Copy(e.Buf, fresh.Buf, e.Buf.Length);
            fresh.BufCount = e.BufCount;
        }

        // ---- bosses (host → client): the exact staging payload, plus phase restore ----

        private void OnBossMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            // The read order mirrors WriteBoss field for field.
            r.ReadValueSafe(out ushort id);
            r.ReadValueSafe(out string bossId);
            r.ReadValueSafe(out float hp);
            r.ReadValueSafe(out float cad);
            r.ReadValueSafe(out float dmg);
            r.ReadValueSafe(out float spd);
            r.ReadValueSafe(out int cycle);
            r.ReadValueSafe(out float maxHp);
            r.ReadValueSafe(out float curHp);
            r.ReadValueSafe(out Vector3 spot);
            r.ReadValueSafe(out float yaw);
            r.ReadValueSafe(out float delay);
            r.ReadValueSafe(out int wave);
            r.ReadValueSafe(out bool paired);
            var def = BossRoster.Get(bossId);
            // An unknown boss definition, a missing director or an id already present makes the
            // message a no-op, so a repeated boss message never stages a second puppet.
            if (def == null || Director == null || _entities.ContainsKey(id))
            {
                return;
            }

            // Uses the host's scaling values, so the puppet is staged with the same level stats as
            // on the host.
            var boss = Director.RemoteStage(def, new BossScaling(hp, cad, dmg, spd, cycle), spot, yaw, delay);
            if (boss == null)
            {
                return;
            }
            boss.Wave = wave;
            boss.Paired = paired;
            // Example: a boss with maxHp 7500 and curHp 3000 is configured to 7500 and then set to
            // 3000 without hit feedback. At full health the second step is skipped.
            boss.Target.Configure(maxHp); // level max health first, then carry the host's current
            if (curHp < maxHp)
            {
                boss.Target.SetHealthSilently(curHp); // multi-cycle rebuild, or a mid-phase join
            }

            // Registered only after staging succeeds, so a failed stage leaves no entity behind.
            Add(id, null, boss);
            NetLog.Test("coop-boss-puppet id=" + id + " boss=" + bossId + " hp=" + maxHp.ToString("0"));
        }

        private void OnBossEventMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            // The read order mirrors the writes in OnDecisionHost.
            r.ReadValueSafe(out ushort id);
            r.ReadValueSafe(out byte index);
            r.ReadValueSafe(out byte step);
            r.ReadValueSafe(out int targetId);
            r.ReadValueSafe(out Vector3 origin);
            r.ReadValueSafe(out Vector3 point);
            r.ReadValueSafe(out Vector3 facing);
            r.ReadValueSafe(out int seed);
            r.ReadValueSafe(out byte phase);
            if (!_entities.TryGetValue(id, out var e) || e.Boss == null || e.Boss.Brain == null)
            {
                return;
            }

            var brain = e.Boss.Brain;
            // An index outside the brain's ability list leaves AbilityId null rather than
            // throwing. The event is stamped with this client's Time.time, not the host's.
            var evt = new BossAbilityEvent
            {
                BossId = e.Boss.NetId,
                AbilityIndex = index,
                AbilityId = index < brain.Abilities.Count ? brain.Abilities[index].Def.id : null,
                Step = step,
                TargetId = targetId,
                Origin = origin,
                Point = point,
                Facing = facing,
                Seed = seed,
                Phase = phase,
                Time = Time.time,
            };
            brain.ApplyRemote(evt);
            NetLog.Test("coop-boss-event id=" + id + " ability=" + evt.AbilityId + " step=" + step);
        }

        // ---- husk attacks (host → client, reliable: cue parity) ----

        private void OnAttackMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            r.ReadValueSafe(out ushort id);
            r.ReadValueSafe(out byte mode);
            if (!_entities.TryGetValue(id, out var e) || e.Husk == null)
            {
                return;
            }

            var audio = e.Husk.GetComponent<HuskAudio>();
            if (audio == null)
            {
                return;
            }

            // Mode values come from OnAttackHost: 0 is a wind-up, 1 a strike that missed, 2 a
            // strike that connected.
            if (mode == 0)
            {
                audio.PlayWindUp();
            }
            else
            {
                audio.PlayStrike(mode == 2);
            }
        }

        // ---- poses (host → client, unreliable) ----

        private void OnPoseMsg(ulong sender, FastBufferReader r)
        {
            if (_host || sender != NetworkManager.ServerClientId)
            {
                return;
            }

            // Layout written by SendPoses: host time, husk count and boss count, then all husk
            // records followed by all boss records.
            r.ReadValueSafe(out double time);
            r.ReadValueSafe(out byte hc);
            r.ReadValueSafe(out byte bc);
            // Every snapshot time also feeds the clock that RenderTime is derived from.
            NetClock.ObserveSnapshot(time);
            for (int i = 0; i < hc; i++)
            {
                r.ReadValueSafe(out ushort id);
                r.ReadValueSafe(out short px);
                r.ReadValueSafe(out short py);
                r.ReadValueSafe(out short pz);
                r.ReadValueSafe(out ushort yaw);
                r.ReadValueSafe(out sbyte roll);
                r.ReadValueSafe(out sbyte lean);
                r.ReadValueSafe(out byte bob);
                r.ReadValueSafe(out sbyte armL);
                r.ReadValueSafe(out sbyte armR);
                // A record for an unknown id is read in full before it is skipped, which keeps the
                // reader aligned on the next record.
                if (!_entities.TryGetValue(id, out var e))
                {
                    continue;
                }

                // Undoes Q and QA. Example: px 1234 becomes 12.34 m, yaw 32768 about 180°, roll
                // -10 becomes -15° and bob 40 becomes 0.04 m.
                var s = new Snap
                {
                    T = time,
                    P = new Vector3(px, py, pz) / Scale,
                    Yaw = yaw / 65535f * 360f,
                    Roll = roll * RotScale,
                    Lean = lean * RotScale,
                    Bob = bob / 1000f,
                    ArmL = armL * RotScale,
                    ArmR = armR * RotScale,
                };
                Push(e, s);
            }

            for (int i = 0; i < bc; i++)
            {
                r.ReadValueSafe(out ushort id);
                r.ReadValueSafe(out short px);
                r.ReadValueSafe(out short py);
                r.ReadValueSafe(out short pz);
                r.ReadValueSafe(out ushort yaw);
                r.ReadValueSafe(out float hp);
                r.ReadValueSafe(out byte flags);
                if (!_entities.TryGetValue(id, out var e))
                {
                    continue;
                }

                // Boss records carry full-precision health and the flag byte but no rig pose, so
                // those Snap fields stay zero.
                var s = new Snap { T = time, P = new Vector3(px, py, pz) / Scale, Yaw = yaw / 65535f * 360f, Hp = hp, Flags = flags };
                Push(e, s);
            }
        }

        /// <summary>
        /// Keeps Buf in strictly increasing time order: a snapshot no newer than the newest is
        /// dropped as a duplicate or late arrival. When every slot is full, the oldest is shifted
        /// out first, so the buffer always holds the latest ones.
        /// </summary>
        private static void Push(Entity e, in Snap s)
        {
            if (e.BufCount > 0 && s.T <= e.Buf[e.BufCount - 1].T)
            {
                return;
            }

            if (e.BufCount == e.Buf.Length)
            {
                Array.Copy(e.Buf, 1, e.Buf, 0, e.Buf.Length - 1);
                e.BufCount--;
            }

            e.Buf[e.BufCount++] = s;
        }

        /// <summary>Sample a buffer; returns false if empty. Extrapolates briefly past the newest.</summary>
        private static bool Sample(Entity e, double time, out Snap s, out float speed)
        {
            s = default;
            speed = 0f;
            if (e.BufCount == 0)
            {
                return false;
            }

            // A render time before the oldest snapshot clamps to it, with zero speed.
            if (time <= e.Buf[0].T)
            {
                s = e.Buf[0];
                return true;
            }

            // Finds the first pair that straddles the render time. Example: snapshots at 1.00 and
            // 1.05 with render time 1.02 give f = 0.4, placing the pose 40% of the way from a to
            // b. Health and flags come from the later snapshot. Speed is the horizontal distance
            // between the pair over their time gap, with the gap floored at 1 ms.
            for (int i = 0; i < e.BufCount - 1; i++)
            {
                var a = e.Buf[i];
                var b = e.Buf[i + 1];
                if (time <= b.T)
                {
                    float f = (float)((time - a.T) / Math.Max(1e-4, b.T - a.T));
                    s = b;
                    s.P = Vector3.Lerp(a.P, b.P, f);
                    s.Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, f);
                    s.Roll = Mathf.Lerp(a.Roll, b.Roll, f);
                    s.Lean = Mathf.Lerp(a.Lean, b.Lean, f);
                    s.Bob = Mathf.Lerp(a.Bob, b.Bob, f);
                    s.ArmL = Mathf.Lerp(a.ArmL, b.ArmL, f);
                    s.ArmR = Mathf.Lerp(a.ArmR, b.ArmR, f);
                    var d = b.P - a.P;
                    d.y = 0f;
                    speed = d.magnitude / (float)Math.Max(1e-3, b.T - a.T);
                    return true;
                }
            }

            var last = e.Buf[e.BufCount - 1]; // extend last velocity ≤ 0.1 s
            s = last;
            // With two or more snapshots, the last velocity carries the position forward, capped
            // at 0.1 s. With a single snapshot the newest pose is held and speed stays zero.
            // Example: the last two snapshots 0.05 s and 0.5 m apart give 10 m/s, so a render time
            // 0.3 s past the newest moves the pose only 1 m ahead.
            if (e.BufCount >= 2)
            {
                var prev = e.Buf[e.BufCount - 2];
                float span = (float)(last.T - prev.T);
                float ahead = Mathf.Min((float)(time - last.T), 0.1f);
                if (span > 0.001f)
                {
                    var v = (last.P - prev.P) / span;
                    s.P = last.P + v * ahead;
                    v.y = 0f;
                    speed = v.magnitude;
                }
            }

            return true;
        }

        /// <summary>
        /// Client-only per-frame step: poses every living entity from its buffer at the shared
        /// render time.
        /// </summary>
        private void ApplyPuppets()
        {
            double rt = NetClock.RenderTime;
            foreach (var e in _entities.Values)
            {
                // Predicted-dead husks are not driven while they wait for the host's ruling.
                if (e.Root == null || !e.Target.IsAlive || e.PredictedDead)
                {
                    continue;
                }

                if (!Sample(e, rt, out var s, out var speed))
                {
                    continue;
                }

                e.Root.SetPositionAndRotation(s.P, Quaternion.Euler(0f, s.Yaw, 0f));
                if (!e.IsBoss)
                {
                    var husk = e.Husk;
                    // Bob shifts the rig up and down, lean and roll are applied on top of the
                    // rig's rest rotation, and the factory helper turns each arm angle into a
                    // rotation, with opposite signs for the left and right arms.
                    husk.Rig.localPosition = new Vector3(0f, s.Bob, 0f);
                    husk.Rig.localRotation = husk.RigRest * Quaternion.Euler(s.Lean, 0f, s.Roll);
                    husk.LeftArm.localRotation = HuskFactory.ArmRotation(s.ArmL, -1f);
                    husk.RightArm.localRotation = HuskFactory.ArmRotation(s.ArmR, 1f);
                }
                else
                {
                    var boss = e.Boss;
                    if (boss.Brain != null)
                    {
                        boss.Brain.PuppetSpeed = speed; // pose cadence follows the replicated speed
                    }

                    // The flag bits match SendPoses: 1 is head exposed, 2 invulnerable, 4
                    // staggered.
                    boss.HeadExposed = (s.Flags & 1) != 0;
                    boss.Invulnerable = (s.Flags & 2) != 0;
                    bool staggered = (s.Flags & 4) != 0;
                    // Staggers only on the rising edge of the flag, and not while the brain is
                    // already staggered, so a flag held across many snapshots triggers one
                    // stagger.
                    if (staggered && !e.Staggered && boss.Brain != null && !boss.Brain.Staggered)
                    {
                        boss.Brain.Stagger(2f, "STAGGERED");
                    }

                    e.Staggered = staggered;
                    // A snapshot can only lower health, by more than half a point and never to
                    // zero or below, so it never heals or kills the boss on its own.
                    if (s.Hp > 0f && s.Hp < boss.Target.Health - 0.5f)
                    {
                        boss.Target.SetHealthSilently(s.Hp);
                        boss.SyncPhase();
                    }
                }
            }
        }
    }
}
