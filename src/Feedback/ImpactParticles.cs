using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Feedback
{
    /// <summary>
    /// Pooled impact particles. Six particle systems (hard-quad chunks and sparks, soft flash, puffs and dust)
    /// emit bursts along the local +Z of their own object. No GC per hit: systems are created once and
    /// re-emitted with Emit(N).
    /// </summary>
    public sealed partial class ImpactParticles : MonoBehaviour
    {
        private FeedbackSettings _settings;
        private Material _hardMaterial;
        private Material _softMaterial;
        private Texture2D _softTexture;

        private ParticleSystem _headChunks; // wood chips + paint
        private ParticleSystem _headFlash;  // instant flash at the impact point
        private ParticleSystem _headPuff;
        private ParticleSystem _bodyPuff;
        private ParticleSystem _dust;
        private ParticleSystem _sparks;

        private HitscanWeapon _weapon;

    public bool IsReady { get; private set; }

        /// <summary>
        /// Stores settings first, but leaves IsReady false when no MaterialLibrary is given, so
        /// every hit handler and PlayHit return early.
        /// </summary>
        public void Configure(FeedbackSettings settings, MaterialLibrary materials, Color accent, Color headColor)
        {
            _settings = settings;
            if (materials == null)
            {
                Debug.LogError("[HeadPoper] ImpactParticles needs a MaterialLibrary; impact particles disabled.");
                return;
            }

            _softTexture = CreateSoftDot(32);
            // Both materials use the same blend mode. The soft one differs only by the radial dot
            // texture.
            _hardMaterial = materials.CreateParticle(additive: true, null);
            _hardMaterial.name = "Particles_Hard";
            _softMaterial = materials.CreateParticle(additive: true, _softTexture);
            _softMaterial.name = "Particles_Soft";

            // Lifts the accent 25% toward white. For example, accent (0.8, 0.2, 0) becomes (0.85,
            // 0.4, 0.25).
            Color woodAccent = Color.Lerp(accent, Color.white, 0.25f);
            // A two-colour MinMaxGradient picks each particle's start colour at random between the
            // pair. With sizeEnd 0.2 the chips shrink to a fifth of their size, and gravity 1.6
            // makes them fall.
            _headChunks = Create("HeadChunks", _hardMaterial, ParticleSystemRenderMode.Billboard, 256,
                new ParticleSystem.MinMaxCurve(0.35f, 0.6f), new ParticleSystem.MinMaxCurve(2.5f, 7f), new ParticleSystem.MinMaxCurve(0.035f, 0.075f),
                new ParticleSystem.MinMaxGradient(woodAccent, settings.headFlashColor), gravity: 1.6f, coneAngle: 38f, radius: 0.06f, sizeEnd: 0.2f);
            // Zero speed and zero cone keep the flash in place. It lives 0.06 to 0.08 s and grows
            // to 1.6 times its size. PlayHit emits one per headshot, so the cap of 16 allows 16
            // overlapping flashes.
            _headFlash = Create("HeadFlash", _softMaterial, ParticleSystemRenderMode.Billboard, 16,
                new ParticleSystem.MinMaxCurve(0.06f, 0.08f), new ParticleSystem.MinMaxCurve(0f, 0f), new ParticleSystem.MinMaxCurve(0.55f, 0.7f),
                new ParticleSystem.MinMaxGradient(settings.headFlashColor), gravity: 0f, coneAngle: 0f, radius: 0.001f, sizeEnd: 1.6f);
            // Negative gravity makes the puff drift slightly upward instead of falling.
            _headPuff = Create("HeadPuff", _softMaterial, ParticleSystemRenderMode.Billboard, 64,
                new ParticleSystem.MinMaxCurve(0.2f, 0.35f), new ParticleSystem.MinMaxCurve(0.6f, 1.8f), new ParticleSystem.MinMaxCurve(0.18f, 0.3f),
                new ParticleSystem.MinMaxGradient(WithAlpha(headColor, 0.8f), WithAlpha(accent, 0.7f)), gravity: -0.1f, coneAngle: 70f, radius: 0.08f, sizeEnd: 1.8f);
            _bodyPuff = Create("BodyPuff", _softMaterial, ParticleSystemRenderMode.Billboard, 96,
                new ParticleSystem.MinMaxCurve(0.15f, 0.28f), new ParticleSystem.MinMaxCurve(0.4f, 1.2f), new ParticleSystem.MinMaxCurve(0.08f, 0.16f),
                new ParticleSystem.MinMaxGradient(settings.bodyPuffColor), gravity: 0.2f, coneAngle: 50f, radius: 0.03f, sizeEnd: 1.5f);
            _dust = Create("Dust", _softMaterial, ParticleSystemRenderMode.Billboard, 96,
                new ParticleSystem.MinMaxCurve(0.25f, 0.45f), new ParticleSystem.MinMaxCurve(0.2f, 0.8f), new ParticleSystem.MinMaxCurve(0.05f, 0.11f),
                new ParticleSystem.MinMaxGradient(settings.dustColor), gravity: 0.15f, coneAngle: 45f, radius: 0.01f, sizeEnd: 1.8f);
            // The only Stretch system. Its streak length comes from velocityScale and lengthScale
            // in Create.
            _sparks = Create("Sparks", _hardMaterial, ParticleSystemRenderMode.Stretch, 96,
                new ParticleSystem.MinMaxCurve(0.06f, 0.14f), new ParticleSystem.MinMaxCurve(3f, 7f), new ParticleSystem.MinMaxCurve(0.008f, 0.016f),
                new ParticleSystem.MinMaxGradient(settings.sparkColor), gravity: 2f, coneAngle: 55f, radius: 0.005f, sizeEnd: 0.3f);
            // Set last, so the flag is true only once all six systems exist.
            IsReady = true;
        }

        /// <summary>
        /// Binds the weapon in use.
        /// </summary>
        /// <param name="weapon">the player's active HitscanWeapon</param>
        public void BindWeapon(HitscanWeapon weapon)
        {
            _weapon = weapon;
        }
        /// <summary>
        /// Holds the most recently enabled instance. OnDisable clears it only if it still points to
        /// this instance.
        /// </summary>
        public static ImpactParticles Current { get; private set; }

        private void OnEnable()
        {
            Current = this;
            // Subscriptions match OnDisable one for one, so a disabled component receives no
            // events.
            GameEvents.ShotFired += OnShotFired;
            GameEvents.TargetHit += OnTargetHit;
            // Predicted and confirmed hits share one handler. The Presented check lets a hit that
            // is already marked presented through without a second burst.
            GameEvents.HitPredicted += OnTargetHit;
        }

        private void OnDisable()
        {
            if (Current == this)
            {
                Current = null;
            }
            GameEvents.ShotFired -= OnShotFired;
            GameEvents.TargetHit -= OnTargetHit;
            GameEvents.HitPredicted -= OnTargetHit;
        }

        private void OnTargetHit(HitInfo hit)
        {
            if (!IsReady || hit.Presented)
            {
                return;
            }

            PlayHit(hit.Point, hit.Normal, hit.Direction, hit.IsHeadshot);
        }
        /// <summary>
        /// Emits a hit burst. Headshot: wooden chips along the incoming round, a flash just in front
        /// of the impact point and a coloured puff. Body: smoke puff along the surface normal.
        /// </summary>
        /// <param name="point">world position of the impact</param>
        /// <param name="normal">surface normal at point (unit vector)</param>
        /// <param name="direction">direction the round was travelling, used as puff axis for headshots</param>
        /// <param name="head">true = headshot FX; false = body FX</param>
        public void PlayHit(Vector3 point, Vector3 normal, Vector3 direction, bool head)
        {
            if (!IsReady)
            {
                return;
            }

            if (head)
            {
                // Wooden chips fly along the round, the flash faces back toward the shooter,
                // and the puff spreads along the round.
                Burst(_headChunks, point, direction + (Vector3.up * 0.35f), _settings.headChunkCount);
                // Pulls the flash back along the round, 5 cm when direction is unit length, so it
                // sits in front of the surface rather than inside it.
                Burst(_headFlash, point - (direction * 0.05f), -direction, 1);
                Burst(_headPuff, point, direction, _settings.headPuffCount);
                return;
            }

            // A normal shorter than 0.01 counts as missing, and the puff then points back along
            // the round.
            Vector3 axis = normal.sqrMagnitude > 0.0001f ? normal : -direction;
            // Starts the puff 2 cm off the surface along the chosen axis.
            Burst(_bodyPuff, point + (axis * 0.02f), axis, _settings.bodyPuffCount);
        }


        /// <summary>
        /// Repositions the particle system to the impact point, orients it along the
        /// supplied direction (so particles fly outward), then emits the requested
        /// particle count. Emits are gated by Max Particles per system (see Create()).
        /// </summary>
        /// <param name="system">the particle system to burst</param>
        /// <param name="position">world-space origin for the burst</param>
        /// <param name="direction">travel direction the particles should fan out along</param>
        /// <param name="count">number of particles to emit (capped by maxParticles)</param>
        private static void Burst(ParticleSystem system, Vector3 position, Vector3 direction, int count)
        {
            // Zero or negative counts from settings emit nothing.
            if (count <= 0)
            {
                return;
            }

            Transform t = system.transform;
            // A near-zero direction would make LookRotation meaningless. It falls back to
            // identity, which bursts along world +Z.
            Quaternion rot = direction.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            // The systems simulate in world space, so moving a shared system here does not drag
            // particles still alive from earlier bursts.
            t.SetPositionAndRotation(position, rot);
            // Particles beyond maxParticles alive at once are not added.
            system.Emit(count);
        }

        /// <summary>
        /// Creates one child particle system with the given render mode, particle cap, and
        /// shared material. Start color comes from `color`; alpha fades out over the second half
        /// of the lifetime; size eases from the start size to `sizeEnd` times it. The system plays
        /// continuously (loop=true) with emission disabled; bursts are forced via Burst()/Emit().
        /// </summary>
        /// <param name="effectName">GameObject name for the new particle system</param>
        /// <param name="material">shared particle material (from MaterialLibrary)</param>
        /// <param name="renderMode">Stretch for sparks, Billboard for everything else</param>
        /// <param name="maxParticles">hard cap on particles alive at once</param>
        /// <param name="lifetime">per-particle lifetime curve (min, max)</param>
        /// <param name="speed">per-particle initial speed curve (min, max)</param>
        /// <param name="size">per-particle initial size curve (min, max) in metres</param>
        /// <param name="color">start color of each particle</param>
        /// <param name="gravity">gravity multiplier per particle (0 = no gravity, positive = down)</param>
        /// <param name="coneAngle">cone emission angle in degrees around local +Z</param>
        /// <param name="radius">radius of the cone's emitting base (metres)</param>
        /// <param name="sizeEnd">multiplier on initial size at the end of lifetime;
        ///          values <1 shrink the particle, >1 expand it</param>
        /// <returns>the new particle system, already playing in loop mode</returns>
        private ParticleSystem Create(string effectName, Material material, ParticleSystemRenderMode renderMode, int maxParticles, ParticleSystem.MinMaxCurve lifetime, ParticleSystem.MinMaxCurve speed, ParticleSystem.MinMaxCurve size, ParticleSystem.MinMaxGradient color, float gravity, float coneAngle, float radius, float sizeEnd)
        {
            GameObject go = new GameObject(effectName);
            go.transform.SetParent(transform, false);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity rejects some main-module changes, such as duration, while a system is playing.
            // The new system is stopped and cleared before its modules are set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            // Looping with emission disabled keeps the system simulating forever but spawning
            // nothing on its own. Only Emit adds particles.
            main.loop = true;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Shape scaling applies the transform's scale to the emission shape only, not to
            // particle size.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = maxParticles; // bounds how many particles a single Emit() can add
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = color;
            // Random start rotation in radians, covering a full turn.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = gravity;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = coneAngle;
            shape.radius = radius;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha stays at 1 until half the lifetime, then falls linearly to 0. A 0.3 s particle
            // is opaque until 0.15 s. The white keys leave the start colour's RGB untouched.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // The constant 1 multiplies the curve, which eases from 1 to sizeEnd over the
            // lifetime.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, sizeEnd));

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = renderMode;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.alignment = ParticleSystemRenderSpace.View;
            // No minimum screen size, so distant chips and sparks are not enlarged.
            renderer.minParticleSize = 0f;
            if (renderMode == ParticleSystemRenderMode.Stretch)
            {
                // Stretch length adds a term proportional to speed. At 7 m/s, 0.035 contributes
                // 0.245 on top of the 1.5 length scale.
                renderer.velocityScale = 0.035f;
                renderer.lengthScale = 1.5f;
            }

            ps.Play();
            return ps;
        }

        /// <summary>
        /// Clones a color with the alpha channel overridden. Used to build the translucent
        /// start colors of the head puff.
        /// </summary>
        /// <param name="c">base color to clone</param>
        /// <param name="a">alpha value to apply (0 = fully transparent, 1 = fully opaque)</param>
        /// <returns>a new Color with alpha set; RGB same as input</returns>
        private static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>
        /// Generates a small radial-gradient texture used as the particle texture for the soft
        /// systems (flash, puffs, dust). Alpha is 1 at the centre falling to 0 at the edge
        /// (squared falloff), so particles render as soft blobs instead of hard square quads.
        /// </summary>
        /// <param name="size">square texture resolution</param>
        /// <returns>the generated "Particles_SoftDot" Texture2D</returns>
        private static Texture2D CreateSoftDot(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Particles_SoftDot",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };

            Color32[] pixels = new Color32[size * size];
            // For the 32 px texture the centre is 15.5, between pixels 15 and 16.
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    // Distances beyond 1, toward the corners, clamp so those pixels get alpha 0.
                    float distance = Mathf.Clamp01(Mathf.Sqrt((dx * dx) + (dy * dy)));
                    float alpha = 1f - distance;
                    // Squared falloff. Halfway out, alpha is 0.25, stored as 63.
                    pixels[(y * size) + x] = new Color32(255, 255, 255, (byte)(alpha * alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the texture cannot be rewritten
            // afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// This component owns the runtime materials and texture. The particle systems are children
        /// and go with the GameObject.
        /// </summary>
        private void OnDestroy()
        {
            if (_hardMaterial != null)
            {
                Destroy(_hardMaterial);
            }
            if (_softMaterial != null)
            {
                Destroy(_softMaterial);
            }
            if (_softTexture != null)
            {
                Destroy(_softTexture);
            }
        }
    }
}
