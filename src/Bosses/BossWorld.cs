/*
 * Holds the shared runtime pieces that boss attacks use: the telegraph component, a hazard root
 * for projectiles and zones, three particle materials, one pooled one-shot emitter per effect
 * kind, and fading point lights. Configure creates all of these, so it must run before any other
 * instance member is used. Static helpers snap points to world geometry, apply radial damage to
 * boss targets on the authority and play sound cues through the shared player. Update fades and
 * removes flash lights, and OnDestroy destroys the materials this component created.
 */
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets.Behaviours;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Each value keys one pooled emitter built in Configure. Burst does nothing for a kind that
    /// has no emitter.
    /// </summary>
    /// <summary>
    /// Boss effects world: boss particle materials, pooled burst emitters,
    /// short-lived flash lights, the telegraph renderers and the hazard layer.
    /// </summary>
    public sealed class BossWorld : MonoBehaviour
    {
        /// <summary>
        /// Soft dot texture shared by the two soft particle materials.
        /// </summary>
        private Texture2D _soft;
        /// <summary>
        /// One emitter per effect kind, reused by every Burst of that kind; each call moves and
        /// reshapes it, so all bursts of one kind share its particle cap.
        /// </summary>
        private readonly Dictionary<BossFxKind, ParticleSystem> _bursts = new Dictionary<BossFxKind, ParticleSystem>(8);
        /// <summary>
        /// Flash lights that are still fading; Update drops an entry once its life ends or its
        /// light is gone.
        /// </summary>
        private readonly List<FlashLight> _lights = new List<FlashLight>(4);
        /// <summary>
        /// Only materials passed through Own are listed here, and OnDestroy destroys exactly these.
        /// </summary>
        private readonly List<Material> _ownedMaterials = new List<Material>(6);

        public MaterialLibrary Materials { get; private set; }
        public Telegraphs Telegraphs { get; private set; }
        public Transform HazardRoot { get; private set; }

        public Material SoftAlpha { get; private set; }
        public Material SoftAdditive { get; private set; }
        public Material HardAlpha { get; private set; }

        public void Configure(MaterialLibrary materials)
        {
            Materials = materials;

            // The telegraph object is a child of this one, so it is destroyed together with the
            // world.
            var tel = new GameObject(nameof(Telegraphs));
            tel.transform.SetParent(transform, false);
            Telegraphs = tel.AddComponent<Telegraphs>();
            Telegraphs.Configure(materials);

            // Projectiles, hazard zones and shockwaves parent themselves under this root, so
            // destroying the world also removes any that are still active.
            HazardRoot = new GameObject("Hazards").transform;
            HazardRoot.SetParent(transform, false);

            _soft = ProceduralTextures.SoftDot();
            // The two soft materials differ only in the additive flag; the hard material is
            // created with no texture.
            SoftAlpha = Own(materials.CreateParticle(false, _soft));
            SoftAdditive = Own(materials.CreateParticle(true, _soft));
            HardAlpha = Own(materials.CreateParticle(false, null));

            // Arguments after the material are the particle cap, min and max lifetime, min and max
            // speed, min and max size, gravity modifier and end size multiplier. Example: Chunks
            // fall with gravity 2.2 and shrink to 0.4 of their size, while Dust rises slightly
            // with gravity −0.05 and grows to 2.4 times its size.
            _bursts[BossFxKind.Dust] = Create("Dust", SoftAlpha, 400, .6f, 1.2f, 1.5f, 4f, .5f, 1.1f, -.05f, 2.4f);
            _bursts[BossFxKind.Chunks] = Create("Chunks", HardAlpha, 300, .7f, 1.3f, 4f, 10f, .08f, .22f, 2.2f, .4f);
            _bursts[BossFxKind.Poison] = Create("Poison", SoftAlpha, 500, .9f, 1.8f, .6f, 2.4f, .6f, 1.4f, -.12f, 2.2f);
            _bursts[BossFxKind.Sparks] = Create("Sparks", SoftAdditive, 300, .15f, .4f, 4f, 11f, .04f, .1f, 1.5f, .3f);
            _bursts[BossFxKind.Fire] = Create("Fire", SoftAdditive, 300, .25f, .6f, 2f, 9f, .6f, 1.6f, -.2f, 2.2f);
            // Flash particles have zero speed, so they stay where they are emitted and only grow
            // during a life of at most 0.14 s.
            _bursts[BossFxKind.Flash] = Create("Flash", SoftAdditive, 32, .08f, .14f, 0f, 0f, 3f, 5f, 0f, 2.4f);
            _bursts[BossFxKind.Embers] = Create("Embers", SoftAdditive, 300, .8f, 1.8f, .5f, 3.5f, .05f, .12f, -.35f, .5f);
            _bursts[BossFxKind.Smoke] = Create("Smoke", SoftAlpha, 300, 1.2f, 2.4f, .4f, 1.8f, 1f, 2.2f, -.08f, 2.6f);

        }

        /// <summary>
        /// Registers a created material for destruction in OnDestroy and returns it, so creating
        /// and registering happen in one expression.
        /// </summary>
        private Material Own(Material m)
        {
            _ownedMaterials.Add(m);
            return m;
        }

        // ---- terrain / targeting ---------------------------------------

        public static float GroundY(Vector3 p)
        {
            // Casts down from 2.5 above the point over 9 units against the world mask, ignoring
            // triggers, so ground from 2.5 above to 6.5 below is found. With no hit, the original
            // height is kept. Example: a point at y 1 over a floor at y −3 snaps to −3.
            if (UnityEngine.Physics.Raycast(p + Vector3.up * 2.5f, Vector3.down,
                    out var hit, 9f, BotMotionProbe.WorldMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return p.y;
        }

        public static Vector3 OnGround(Vector3 p)
        {
            p.y = GroundY(p);
            return p;
        }

        /// <summary>Damage + knock targets within a radius and height band.
        /// Authority only.</summary>
        public static int Blast(Vector3 center, float radius, float damage, float knockback,
            float maxHeight = 2.5f, float upward = 2.5f)
        {
            // Only the authority applies damage; anywhere else the call returns 0 without touching
            // any target.
            if (!BossEvents.IsAuthority) return 0;
            int hits = 0;
            var all = BossTargets.All;
            for (int i = 0; i < all.Count; i++)
            {
                var t = all[i];
                if (!t.IsAlive) continue;
                var f = t.Feet;
                float h = f.y - center.y;
                // Feet must be between 1.5 below the centre and maxHeight above it, and distance
                // is then measured in the horizontal plane only, so the tested volume is a
                // cylinder.
                if (h > maxHeight || h < -1.5f) continue;
                float dx = f.x - center.x, dz = f.z - center.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > radius) continue;
                // The returned count includes only targets for which ApplyHazardDamage returns
                // true, but knockback is applied to every target inside the cylinder.
                if (t.ApplyHazardDamage(damage, center)) hits++;
                if (knockback > 0f)
                {
                    // A target within 0.05 of the centre has no usable direction and is pushed
                    // along world forward.
                    Vector3 dir = d > .05f ? new Vector3(dx / d, 0, dz / d) : Vector3.forward;
                    t.Knockback(dir * knockback + Vector3.up * upward);
                }
            }
            return hits;
        }

        // ---- effects ----------------------------------------------------

        /// <summary>One-shot directional burst from the shared emitter of the
        /// given kind.</summary>
        public void Burst(BossFxKind kind, Vector3 position, Vector3 direction,
            int count, Color color, float coneAngle = 35f, float radius = .2f)
        {
            // Counts of zero or less and kinds without an emitter are ignored. The emitter
            // simulates in world space, so particles already emitted stay in place when it is
            // moved for the next call.
            if (count <= 0 || !_bursts.TryGetValue(kind, out var ps)) return;
            // The cone points along the direction; a near-zero direction falls back to identity,
            // which aims along world forward.
            ps.transform.SetPositionAndRotation(position, direction.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(direction) : Quaternion.identity);
            var shape = ps.shape;
            shape.angle = coneAngle;
            // Radius is kept at 0.01 or more, so the cone never gets a zero radius.
            shape.radius = Mathf.Max(.01f, radius);
            // Only the start colour is set per call; lifetime, speed and size come from the
            // emitter's main settings, and applyShapeToPosition places particles on the reshaped
            // cone.
            var em = new ParticleSystem.EmitParams
            {
                startColor = color,
                applyShapeToPosition = true,
            };
            ps.Emit(em, count);
        }

        /// <summary>
        /// Emits upward from just above the ground with an 85-degree cone, so particles spread
        /// almost flat across the given radius.
        /// </summary>
        public void GroundBurst(BossFxKind kind, Vector3 center, float radius, int count, Color color)
            => Burst(kind, center + Vector3.up * .1f, Vector3.up, count, color, 85f, radius);

        public void Flash(Vector3 position, Color color, float intensity, float range, float life)
        {
            var go = new GameObject("BossFlash");
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            // Life is clamped to at least 0.05 s so the fade division in Update stays finite; Peak
            // holds the starting intensity that the fade scales down from.
            _lights.Add(new FlashLight { Light = l, Born = Time.time, Life = Mathf.Max(.05f, life), Peak = intensity });
        }

        /// <summary>
        /// Stored by value; Update never writes an entry back because it changes only the
        /// referenced light's intensity.
        /// </summary>
        private struct FlashLight
        {
            public Light Light;
            public float Born, Life, Peak;
        }

        /// <summary>Looping particles attached to a parent, emitted from a
        /// horizontal circle of the given radius.</summary>
        public ParticleSystem CreateLooping(string name, Transform parent, Color color,
            float radius, float rate, Vector2 lifetime, Vector2 size, float rise,
            bool additive = false)
        {
            // The particle cap covers the most particles alive at once, rate times longest
            // lifetime, with 30% headroom plus 8. Example: rate 10 with lifetime up to 2 gives 26
            // + 8 = 34. Rise is passed negated as the gravity modifier, so a positive rise makes
            // particles drift upward.
            var ps = Create(name, additive ? SoftAdditive : SoftAlpha,
                Mathf.CeilToInt(rate * lifetime.y * 1.3f) + 8,
                lifetime.x, lifetime.y, .05f, .35f, size.x, size.y, -rise, 1.6f, parent, looping: true);
            var main = ps.main;
            main.startColor = color;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 1f;
            // Rotating the circle by −90 degrees about x lays it flat in the parent's horizontal
            // plane.
            shape.rotation = new Vector3(-90f, 0, 0);
            // Create has already enabled emission for looping emitters and left them stopped, so
            // the rate is set here before Play starts them.
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = rate;
            ps.Play();
            return ps;
        }

        private ParticleSystem Create(string effectName, Material material, int max,
            float lifeMin, float lifeMax, float speedMin, float speedMax,
            float sizeMin, float sizeMax, float gravity, float sizeEnd,
            Transform parent = null, bool looping = false)
        {
            var go = new GameObject("Fx_" + effectName);
            go.transform.SetParent(parent != null ? parent : transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before it is configured, because settings such
            // as duration cannot be changed while it is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            // One-shot emitters also loop, with emission off, so they keep running and accept Emit
            // calls at any time.
            main.loop = true;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = gravity;

            var emission = ps.emission;
            // Emission is on only for looping emitters; one-shot kinds get particles solely
            // through Emit in Burst.
            emission.enabled = looping;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = .2f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 12% of life, eases to 0.8 by 55% and fades out at the
            // end; the colour keys are white, so each particle keeps its start colour.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0),
                    new GradientColorKey(Color.white, 1),
                },
                new[]
                {
                    new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .12f),
                    new GradientAlphaKey(.8f, .55f), new GradientAlphaKey(0, 1),
                });
            col.color = gradient;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size over life eases from 1 to sizeEnd times the start size.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0, 1, 1, sizeEnd));

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.minParticleSize = 0f;
            // A maximum screen size of 2 lets particles grow to twice the viewport size before
            // they are clamped.
            r.maxParticleSize = 2f;

            // Only one-shot emitters are started here; looping ones are started by CreateLooping
            // once their emission settings are complete.
            if (!looping) ps.Play();
            return ps;
        }

        private void Update()
        {
            float now = Time.time;
            // Iterates backwards so that RemoveAt does not skip the entry after a removed one.
            for (int i = _lights.Count - 1; i >= 0; i--)
            {
                var f = _lights[i];
                if (f.Light == null) { _lights.RemoveAt(i); continue; }
                float t = (now - f.Born) / f.Life;
                if (t >= 1f)
                {
                    Destroy(f.Light.gameObject);
                    _lights.RemoveAt(i);
                    continue;
                }
                // Quadratic fall-off: halfway through its life the light is at a quarter of Peak.
                f.Light.intensity = f.Peak * (1f - t) * (1f - t);
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _ownedMaterials.Count; i++)
                if (_ownedMaterials[i] != null) Destroy(_ownedMaterials[i]);
            _ownedMaterials.Clear();
        }

        /// <summary>Cue playback is cosmetic and is skipped silently when there
        /// is no clip or no shared player.</summary>
        public static void PlayAt(AudioClip clip, Vector3 position, float volume = 1f, float spatial = .85f)
        {
            if (clip == null || SfxPlayer.Shared == null) return;
            SfxPlayer.Shared.Play(clip, volume, spatial, position);
        }

        public static void Play2D(AudioClip clip, float volume)
        {
            if (clip == null || SfxPlayer.Shared == null) return;
            SfxPlayer.Shared.Play2D(clip, volume);
        }
    }
}
