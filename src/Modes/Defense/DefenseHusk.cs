/*
 * Adds the defense mode's per-enemy layer on top of a husk, and the path by which towers damage
 * targets. Configure must run first: it stores the husk's data, seats a helmet model on the head
 * and installs Filter as the target's damage filter. Player head shots then chip the helmet
 * through ChipHelmet until PopHelmet throws it off as a physics prop, and only then reach the
 * skull. Tower damage goes through DefenseDamage.Apply instead, which reduces health directly and
 * reports kills through TowerKill.
 */
using HeadPoper.Core;
using HeadPoper.Targets;
using UnityEngine;
using Husk = HeadPoper.Targets.Husks.Husk;

namespace HeadPoper.Modes.Defense {
    /// <summary>
    /// The defense layer on top of a <see cref="Husk"/>: a physical helmet, the towers' debuffs and the
    /// mode's own damage rules.
    /// </summary>
    public sealed class DefenseHusk : MonoBehaviour {
        public Husk Husk { get; private set; }
        public DefenseKind Kind { get; private set; }
        public DefenseEnemyDef Def { get; private set; }
        public int LaneIndex { get; private set; }

        /// <summary>Helmet hit points left — what a head shot has to chip through before it touches the skull.</summary>
        public int HelmetHits { get; private set; }
        public int HelmetMax { get; private set; }
        public bool HasHelmet => HelmetHits > 0;
        public float Progress { get; set; }

        /// <summary>The strongest current slow fraction.</summary>
        public float Slow { get; set; }
        public float SlowShownUntil { get; set; }

        /// <summary>Until then the husk stays stunned.</summary>
        public float StunUntil { get; set; }

        public bool Leaked { get; set; }
        public bool KilledByTower { get; set; }
        public bool IsAlive => Husk != null && Husk.Bot.Target.IsAlive;

        public static event System.Action<DefenseHusk, bool> HelmetPopped;
        public static event System.Action<DefenseHusk, int> HelmetChipped;

        GameObject _helmet;
        DefenseSettings _settings;

        public void Configure(Husk husk, DefenseKind kind, DefenseEnemyDef def, int lane, int helmetHits,
                              DefenseSettings settings) {
            Husk = husk;
            Kind = kind;
            Def = def;
            LaneIndex = lane;
            // Both start at the same count so the helmet's state can be shown as hits left out of
            // the maximum.
            HelmetMax = HelmetHits = helmetHits;
            _settings = settings;
            husk.Bot.Target.Filter = Filter;
            // Walker, Runner and Brute get a null key, and every other kind gets "def_" plus its
            // lowercased name.
            husk.Bot.Target.EnemyKey = kind == DefenseKind.Walker || kind == DefenseKind.Runner || kind == DefenseKind.Brute
                ? null : "def_" + kind.ToString().ToLowerInvariant();
            if (helmetHits > 0 && husk.Bot.Head != null) {
                var models = DefenseArtProvider.Models ?? DefensePlaceholders.Models;
                // Two helmet hits make one visual tier, capped at 3: 1 hit gives tier 0, 5 hits
                // give tier 2, and 8 hits give tier 3.
                int tier = Mathf.Clamp(helmetHits / 2, 0, 3);
                _helmet = models.BuildHelmet(husk.Variant.headDiameter, tier, husk.Bot.Head,
                                             DefenseWorld.Materials);
                if (_helmet != null) {
                    var t = _helmet.transform;
                    t.SetParent(husk.Bot.Head, false);
                    t.localPosition = Vector3.zero;
                    t.localRotation = Quaternion.identity;
                    // the seated piece is scaled against the head's diameter, and its colliders are removed
                    float cs = Mathf.Max(0.01f, husk.Variant.headDiameter);
                    t.localScale = Vector3.one / cs;
                    // Removing them means bullets still land on the head hitbox, so Filter sees a
                    // head zone instead of the helmet's own collider.
                    foreach (var c in _helmet.GetComponentsInChildren<Collider>())
                        Destroy(c);
                }
            }
        }

        /// <summary>The defense damage rules for a hit: a blocking helmet, the head damage, the body multiplier.</summary>
        float Filter(Hitbox hitbox, float damage, in DamageSource source) {
            if (hitbox.Zone == HitZone.Head) {
                // While any helmet hits are left, a head shot removes exactly one of them and
                // deals no damage.
                if (HelmetHits > 0) {
                    ChipHelmet(1, byPlayer: true, source.Pellets > 1 ? 1 : 1);
                    return 0;
                }
                // When headDamage is set, infinite damage becomes exactly headDamage, and other
                // hits are raised to at least half of it. With headDamage 40, a 10 hit becomes 20
                // while a 30 hit stays 30.
                return Def.headDamage > 0 ? (float.IsInfinity(damage) ? Def.headDamage
                                                                      : Mathf.Max(damage, Def.headDamage * 0.5f))
                                          : damage;
            }
            // Every hit on a zone other than the head is scaled by the def's body multiplier.
            return damage * Def.playerBodyMultiplier;
        }

        /// <summary>Chips the helmet. Returns whether it's now gone.</summary>
        public bool ChipHelmet(int hits, bool byPlayer, int pellets = 1) {
            // Returns false without side effects when there is no helmet, the hit count is not
            // positive, or the husk is dead.
            if (HelmetHits <= 0 || hits <= 0 || !IsAlive) return false;
            HelmetHits = Mathf.Max(0, HelmetHits - hits);
            // If the husk has no head bone, the effects play 1.6 units above the husk's own
            // origin.
            Vector3 at = Husk.Bot.Head != null ? Husk.Bot.Head.position : transform.position + Vector3.up * 1.6f;
            if (HelmetHits > 0) {
                DefenseWorld.Play("helmet_ping", at, byPlayer ? 1f : 0.5f);
                DefenseWorld.Sparks(at, 6);
                HelmetChipped?.Invoke(this, HelmetHits);
                return false;
            }
            // Only the hit that takes the count to zero pops the helmet, so the pop sound and the
            // event fire once.
            PopHelmet(at, byPlayer);
            return true;
        }

        void PopHelmet(Vector3 at, bool byPlayer) {
            DefenseWorld.Play("helmet_pop", at, 1f);
            DefenseWorld.Sparks(at, 16);
            if (_helmet != null) {
                var t = _helmet.transform;
                var was = t.lossyScale;
                // The helmet is detached while keeping its world position, and the scale it had
                // while worn is then written back as its local scale.
                t.SetParent(DefenseWorld.Root, true);
                t.localScale = was;
                _helmet.layer = Layers.Debris;
                var sc = _helmet.AddComponent<SphereCollider>();
                // Dividing by the scale makes the collider's world radius equal half the head
                // diameter. A diameter of 0.25 at scale 4 gives a local radius of 0.03125.
                sc.radius = 0.5f * Husk.Variant.headDiameter / Mathf.Max(0.01f, was.x);
                var rb = _helmet.AddComponent<Rigidbody>();
                rb.mass = 0.4f;
                // The helmet is pushed away from the player's eye. Without a player eye the
                // expression reduces to the husk's forward direction.
                Vector3 away = (at - (DefenseWorld.PlayerEye != null ? DefenseWorld.PlayerEye.position : at - transform.forward))
                               .normalized;
                rb.linearVelocity = away * 3.5f + Vector3.up * 4.5f + Random.insideUnitSphere;
                rb.angularVelocity = Random.insideUnitSphere * 14f;
                Destroy(_helmet, 4f);
                // Clearing the field stops OnDestroy from destroying the flying helmet early.
                _helmet = null;
            }
            // The one-second stun only happens when the player popped the helmet and the PopStun
            // setting is on.
            if (byPlayer && _settings != null && _settings.PopStun) StunUntil = Time.time + 1f;
            HelmetPopped?.Invoke(this, byPlayer);
        }

        void OnDestroy() {
            if (_helmet != null) Destroy(_helmet);
        }

        /// <summary>
        /// Clears the static subscribers when the subsystems load, so handlers from an earlier play
        /// session do not stay attached.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            HelmetPopped = null;
            HelmetChipped = null;
        }
    }

    /// <summary>The tower path into a target: raw damage, the boss's own filter, and a kill-credit event.</summary>
    public static class DefenseDamage {
        /// <summary>A tower killed a target.</summary>
        public static event System.Action<Target, string, bool> TowerKill;

        /// <summary>Tower damage into a target — the head or the first other hitbox. Returns whether it killed.</summary>
        public static bool Apply(Target target, float damage, Vector3 direction, string towerId, bool headshot = false) {
            if (target == null || !target.IsAlive || damage <= 0f) return false;
            Hitbox hb = null;
            for (int i = 0; i < target.Hitboxes.Count; i++) {
                var h = target.Hitboxes[i];
                // This picks the first hitbox whose head-ness matches headshot: a head for head
                // shots, otherwise the first hitbox that is not a head.
                if (h.Zone == HitZone.Head == headshot) { hb = h; break; }
            }
            if (hb == null && target.Hitboxes.Count > 0) hb = target.Hitboxes[0];
            // A boss runs his own filter, attributed as the tower shot, with his hit events muted.
            var boss = target.GetComponent<Bosses.Boss>();
            // Only bosses run their filter on tower damage, and the try/finally resets MuteHits
            // even if the filter throws.
            if (boss != null && target.Filter != null && hb != null) {
                Bosses.BossEvents.MuteHits = true;
                try { damage = target.Filter(hb, damage, new DamageSource(towerId, 0, 1)); }
                finally { Bosses.BossEvents.MuteHits = false; }
            }
            float newHp = target.Health - damage;
            // A hit that leaves health above zero only sets the new value, and a boss then updates
            // its phase to match it.
            if (newHp > 0f) {
                target.SetHealthSilently(newHp);
                if (boss != null) boss.SyncPhase();
                return false;
            }
            var husk = target.GetComponent<DefenseHusk>();
            // The flag is set before DieRemote so that code reacting to the death can tell a tower
            // kill apart.
            if (husk != null) husk.KilledByTower = true;
            Vector3 p = hb != null ? hb.transform.position : target.transform.position + Vector3.up;
            // A direction that is nearly zero falls back to Vector3.forward, so normalizing never
            // divides by zero.
            target.DieRemote(hb, p, direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward, headshot);
            TowerKill?.Invoke(target, towerId, headshot);
            return true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => TowerKill = null;
    }
}
