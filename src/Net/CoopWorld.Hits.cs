/*
 * Replicates shot results for co-op. The host's ResolveShot builds one CoopHit for each entity a
 * shot struck, applies it locally through ApplyHit and broadcasts it, and each client's OnHitMsg
 * feeds the same ApplyHit. On the shooter's own client, OnLocalHit first records a Prediction and
 * may hide a husk at once. ApplyHit later matches the host's ruling to that prediction by shot id
 * and entity, while OnShotAcked and ExpirePredictions drop guesses the host never confirmed. A
 * lethal headshot guess that the host overrules ends with RebuildPuppet restoring the husk at its
 * real health.
 */
namespace HeadPoper.Net
{
    using HeadPoper.Bosses;
    using HeadPoper.Core;
    using HeadPoper.Feedback;
    using HeadPoper.Modes.Waves;
    using HeadPoper.Targets;
    using HeadPoper.Targets.Behaviours;
    using HeadPoper.Targets.Husks;
    using HeadPoper.Weapons;
    using HeadPoper.Weapons.Pickups;
    using Unity.Netcode;
    using UnityEngine;

    // ===========================================================================================
    // Hit replication: the host resolves every shot and broadcasts the result; the shooter's
    // client predicts its own hits, and a rejected lethal prediction rebuilds the puppet at its
    // real health.
    // ===========================================================================================
    public sealed partial class CoopWorld : ITargetAuthority
    {
        /// <summary>
        /// Wire form of one host ruling for one shooter's shot against one entity. All pellets that
        /// struck that entity are folded into a single damage total, a representative zone, point
        /// and direction, and the target's health after the hit.
        /// </summary>
        private struct CoopHit
        {
            public ulong Shooter;
            public ushort Entity;
            public int ShotId;
            public byte Zone, Weapon, Pellets, Kind;
            public bool Killed;
            public float Damage, HealthAfter;
            public Vector3 Point, Direction;

            /// <summary>
            /// Write and Read must keep the same field order and types, so a new field goes at the
            /// same position in both. The callers' Writer(80) is only a starting size, because the
            /// writer can grow.
            /// </summary>
            public void Write(FastBufferWriter w)
            {
                w.WriteValueSafe(Shooter);
                w.WriteValueSafe(Entity);
                w.WriteValueSafe(ShotId);
                w.WriteValueSafe(Zone);
                w.WriteValueSafe(Weapon);
                w.WriteValueSafe(Pellets);
                w.WriteValueSafe(Kind);
                w.WriteValueSafe(Killed);
                w.WriteValueSafe(Damage);
                w.WriteValueSafe(HealthAfter);
                w.WriteValueSafe(Point);
                w.WriteValueSafe(Direction);
            }

            public static CoopHit Read(FastBufferReader r)
            {
                var h = new CoopHit();
                r.ReadValueSafe(out h.Shooter);
                r.ReadValueSafe(out h.Entity);
                r.ReadValueSafe(out h.ShotId);
                r.ReadValueSafe(out h.Zone);
                r.ReadValueSafe(out h.Weapon);
                r.ReadValueSafe(out h.Pellets);
                r.ReadValueSafe(out h.Kind);
                r.ReadValueSafe(out h.Killed);
                r.ReadValueSafe(out h.Damage);
                r.ReadValueSafe(out h.HealthAfter);
                r.ReadValueSafe(out h.Point);
                r.ReadValueSafe(out h.Direction);
                return h;
            }
        }

        private void OnHitMsg(ulong sender, FastBufferReader r)
        {
            // Rulings come only from the host; a message from any other sender is dropped unread.
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }

            ApplyHit(CoopHit.Read(r));
        }

        /// <summary>
        /// Picks the target's hitbox of the given zone whose transform lies nearest the hit point,
        /// comparing squared distances. When no box has that zone it falls back to the first box.
        /// It returns null only when the target has no hitboxes at all, and ApplyHit treats that as
        /// nothing to apply.
        /// </summary>
        private static Hitbox HitboxFor(Target t, HitZone zone, Vector3 point)
        {
            Hitbox best = null;
            float bestD = float.MaxValue;
            var boxes = t.Hitboxes;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (boxes[i] == null || boxes[i].Zone != zone)
                {
                    continue;
                }

                float d = (boxes[i].transform.position - point).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = boxes[i];
                }
            }

            if (best == null && boxes.Count > 0)
            {
                best = boxes[0]; // no box of that zone: fall back to the first
            }

            return best;
        }

        /// <summary>
        /// Applies one host ruling on this machine. Clients reach it through OnHitMsg and the host
        /// calls it straight from ResolveShot. Unknown entity ids are ignored, which covers rulings
        /// for entities already cleaned up here or never spawned here.
        /// </summary>
        private void ApplyHit(in CoopHit m)
        {
            if (!_entities.TryGetValue(m.Entity, out var e) || e.Target == null)
            {
                return;
            }

            var local = NetPlayer.Local;
            // The host never records a prediction. So when the host's own player fired,
            // FindPrediction finds nothing and the hit counts as not yet presented.
            bool firedBySelf = local != null && m.Shooter == local.OwnerClientId;
            var zone = (HitZone)m.Zone;
            var box = HitboxFor(e.Target, zone, m.Point);
            if (box == null)
            {
                return;
            }

            var weapon = NetWeapons.Get(m.Weapon);
            if (firedBySelf)
            {
                // The owner predicted its own hit: apply the host's ruling, telling the target
                // whether the hit was already presented.
                var pi = FindPrediction(m.ShotId, m.Entity);
                bool presented = pi >= 0;
                // A lethal guess that the host ruled survivable rebuilds the puppet once the
                // host's health is applied.
                bool rebuild = false;
                if (pi >= 0)
                {
                    // Example: the client guessed a lethal headshot (Lethal and PredictedDead) but
                    // the host reports Killed false. Rebuild becomes true, and the hidden husk
                    // comes back once ApplyConfirmedHit has set its health to HealthAfter.
                    rebuild = _predictions[pi].Lethal && !m.Killed && e.PredictedDead;
                    _predictions.RemoveAt(pi); // the host's ruling supersedes the guess either way
                }

                // The prediction was already removed above, so this early return leaves no stale
                // entry for ExpirePredictions.
                if (!e.Target.IsAlive)
                {
                    return;
                }
                if (e.IsBoss)
                {
                    BossEvents.RaiseHit(e.Boss, m.Damage, (BossHitKind)m.Kind, m.Point);
                }
                // The reversed shot direction serves as the surface normal. Presented tells the
                // target that the hit effects already played during prediction.
                e.Target.ApplyConfirmedHit(box, m.Point, -m.Direction, m.Direction, m.Damage, new DamageSource(weapon != null ? weapon.id : null, m.ShotId, m.Pellets), m.HealthAfter, presented);
                // The IsAlive check avoids rebuilding a husk that this confirmation itself killed.
                if (rebuild && e.Target.IsAlive)
                {
                    RebuildPuppet(e);
                }
                NetLog.Test("coop-confirm shot=" + m.ShotId + " entity=" + m.Entity + " zone=" + zone + " killed=" + m.Killed + " presented=" + presented);
            }
            else
            {
                if (!e.Target.IsAlive)
                {
                    return;
                }
                // Everyone sees every shot.
                ImpactParticles.Current?.PlayHit(m.Point, -m.Direction, m.Direction, zone == HitZone.Head);
                // For anyone else's shot the host's result is applied outright: a kill plays the
                // remote death, otherwise health is set without hit feedback.
                if (m.Killed)
                {
                    e.Target.DieRemote(box, m.Point, m.Direction, zone == HitZone.Head);
                }
                else
                {
                    e.Target.SetHealthSilently(m.HealthAfter);
                }
            }

            // Runs after either branch, so a boss whose health changed re-evaluates its phase.
            if (e.IsBoss && e.Boss != null && e.Target.IsAlive)
            {
                e.Boss.SyncPhase(); // phase crossings replicate through health
            }
        }

        // ===================================================================
        // Prediction: the owner's client removes the target the instant a shot connects,
        // confirms the host one packet later, and rebuilds the puppet if the host disagrees.
        // ===================================================================

        public void OnLocalHit(Target target, Hitbox hitbox, Vector3 point, Vector3 normal, Vector3 direction, float damage, in DamageSource source)
        {
            // Runs on a client when its own shot connects locally. The host, untracked targets and
            // husks already hidden by an earlier guess record nothing.
            if (_host || !_byTarget.TryGetValue(target, out var e) || e.PredictedDead)
            {
                return;
            }

            // Only husks can be guessed lethal: the damage must be infinite or reach within 0.01
            // of the remaining health. Example: 40 health and 39.995 damage counts as lethal.
            // Bosses are never guessed dead, and their predicted hit carries zero damage.
            var lethal = !e.IsBoss && (float.IsInfinity(damage) || damage >= target.Health - 0.01f);
            _predictions.Add(new Prediction
            {
                ShotId = source.ShotId,
                Entity = e.Id,
                Lethal = lethal,
                Time = Time.unscaledTime,
                AckedAt = -1f,
            });
            var hit = new HitInfo(target, hitbox, hitbox.Zone, point, normal, direction, e.IsBoss ? 0f : damage, lethal, in source);
            GameEvents.RaiseHitPredicted(hit);
            // Only a lethal head hit on a husk hides the puppet. A lethal body hit is still
            // recorded as Lethal, but the puppet stays visible until the host rules.
            if (lethal && hitbox.Zone == HitZone.Head && !_host && e.Husk != null)
            {
                e.PredictedDead = true; // hide the puppet until the host confirms
                var bot = e.Husk.Bot;
                GameEvents.RaiseTargetKilledRemote(target, wasHeadshot: true); // count it now, once (confirm skips presented kills)
                bot.DeathPresented = true;
            }
            NetLog.Test("coop-predict shot=" + source.ShotId + " entity=" + e.Id + " zone=" + hitbox.Zone + " lethal=" + lethal + " renderDelayMs=" + Mathf.RoundToInt(NetClock.RenderDelay * 1000f));
        }

        /// <summary>
        /// Returns the index of the first prediction for this shot and entity, or -1 if there is
        /// none.
        /// </summary>
        private int FindPrediction(int shotId, ushort entity)
        {
            for (int i = 0; i < _predictions.Count; i++)
            {
                if (_predictions[i].ShotId == shotId && _predictions[i].Entity == entity)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The host acknowledges a shot by id, and one shot can cover several entities for a spread
        /// weapon, so every matching prediction gets stamped. The AckedAt &lt; 0 check keeps the
        /// first ack time if the same ack arrives twice.
        /// </summary>
        private void OnShotAcked(int shotId)
        {
            for (int i = 0; i < _predictions.Count; i++)
            {
                if (_predictions[i].ShotId == shotId && _predictions[i].AckedAt < 0f)
                {
                    var p = _predictions[i];
                    p.AckedAt = Time.unscaledTime;
                    _predictions[i] = p;
                }
            }
        }

        /// <summary>Predictions the host acknowledged without a hit (after 0.3 s) or never ruled on
        /// (after 3 s) expire; a husk wrongly predicted dead is rebuilt at its real health.</summary>
        private void ExpirePredictions()
        {
            float now = Time.unscaledTime;
            // Walks backwards so that RemoveAt does not skip the entry that slides into the freed
            // index. Example: a prediction acked at 10.00 and still pending at 10.31 expires. One
            // recorded at 5.0 and never acked expires at 8.0.
            for (int i = _predictions.Count - 1; i >= 0; i--)
            {
                var p = _predictions[i];
                if ((p.AckedAt >= 0f && now - p.AckedAt > 0.3f) || now - p.Time >= 3f)
                {
                    _predictions.RemoveAt(i);
                    NetLog.Test("coop-rejected shot=" + p.ShotId + " entity=" + p.Entity);
                    // Only a lethal guess that hid a husk the host still has alive needs the
                    // rebuild.
                    if (p.Lethal && _entities.TryGetValue(p.Entity, out var e) && e.PredictedDead && e.Target.IsAlive)
                    {
                        RebuildPuppet(e);
                    }
                }
            }
        }
    }
}
