/*
 * Builds a complete boss GameObject from a BossDefinition. It adds a Target whose health is
 * scaled, then a BossRig whose child "Rig" transform is the single local frame for every mesh,
 * hitbox, arm pivot and socket, then a Bot, a disabled NavMeshAgent, a Boss and a BossAudio.
 * Create picks one of four Build* routines by model kind; each fills a per-call Build record and
 * registers renderers, generated meshes and named transforms on the rig as it goes. The object
 * stays inactive until every component is initialized and is then activated once. Two public
 * helpers build projectile objects: a glob and a debris slab that can carry its own BossPart.
 */
using System;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Builds the boss figures: merged-mesh bodies, a readable forward on each, animation rigs and colliders.
    /// Bodies are assembled local to the rig, which sits at the boss's feet; BodyRoot / HeadRoot / WeakPoints /
    /// ArmL / ArmR / HandSocket are all local to that one frame.
    /// </summary>
    public sealed class BossFactory
    {
        /// <summary>
        /// The material library supplies every material used here; the context and world are only
        /// passed on to Bot.Initialize and Boss.Initialize.
        /// </summary>
        private readonly MaterialLibrary _materials;
        private readonly BotContext _context;
        private readonly BossWorld _world;

        /// <summary>
        /// Read once per Create call, so a change affects only bosses created afterwards.
        /// </summary>
        public int AgentTypeId { get; set; }
        /// <summary>
        /// Copied onto each new NavMeshAgent's radius; 0.9 unless set otherwise.
        /// </summary>
        public float AgentRadius { get; set; } = 0.9f;

        /// <summary>
        /// Indices into the array Palette returns and into MeshBuilder submeshes; Palette must list
        /// its materials in this order (skin, dark, bone, glow) or every figure picks up the wrong
        /// material.
        /// </summary>
        private const int Skin = 0, Dark = 1, Bone = 2, Glow = 3;

        /// <summary>
        /// Scratch state for one Create call, handed to the static helpers so they need no instance
        /// access. Body is set by the chosen Build* routine and later given to Bot; Boss is filled
        /// in only after building, so no helper can read it.
        /// </summary>
        private sealed class Build
        {
            public Boss Boss;
            public Target Target;
            public BossRig Rig;
            public Material[] Mats;
            public Material HeadMat;
            public Material CoreMat;
            public BossDefinition Def;
            public Transform Body;
        }

        /// <summary>
        /// Stores the three dependencies; no mesh or material work happens until Create.
        /// </summary>
        public BossFactory(MaterialLibrary materials, BotContext context, BossWorld world)
        {
            _materials = materials;
            _context = context;
            _world = world;
        }

        /// <summary>
        /// Order matters here: the model must be built before Bot gets the body and head, and all
        /// parts must exist before Boss registers them. feet and rotation are applied as the world
        /// pose after parenting.
        /// </summary>
        public Boss Create(BossDefinition def, BossScaling scaling, Vector3 feet, Quaternion rotation,
                           Transform parent)
        {
            // The name carries the definition id, and the same id prefixes every generated mesh
            // name in Visual.
            var go = new GameObject("Boss_" + def.Id);
            // While the object is inactive, Unity defers Awake and OnEnable of each added
            // component until activation at the end of Create, after every Initialize call has
            // run.
            go.SetActive(false);
            // worldPositionStays is false, but the next line sets the world pose directly, so feet
            // and rotation are world-space values whatever the parent's transform.
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(feet, rotation);

            var target = go.AddComponent<Target>();
            // Health is the definition's base times the scaling factor; for example MaxHealth 2000
            // with scaling.Health 1.5 gives a target of 3000.
            target.Configure(def.MaxHealth * scaling.Health);

            var rig = go.AddComponent<BossRig>();
            // Every builder parents its body mesh, hitboxes, arm pivots and sockets under this one
            // transform, so tilting it leans the whole figure around the feet.
            rig.Rig = new GameObject("Rig").transform;
            rig.Rig.SetParent(go.transform, false);

            // Mats is indexed by the Skin/Dark/Bone/Glow constants; HeadMat and CoreMat are
            // separate materials for the head sphere and weak spots.
            var b = new Build { Target = target, Rig = rig, Def = def };
            b.Mats = Palette(def);
            // The second argument is 3.2 for the Warden and 0.35 for every other model, so only
            // the Warden's head sphere is strongly lit.
            b.HeadMat = _materials.GetEmissive(HeadColor(def), def.Model == BossModelKind.Warden ? 3.2f : 0.35f, 0.3f);
            b.CoreMat = _materials.GetEmissive(def.Glow, 6f, 0.4f);

            // Any model kind other than the three named here, including Warden, is built by
            // BuildWarden.
            switch (def.Model)
            {
                case BossModelKind.Bloater: BuildBloater(b); break;
                case BossModelKind.Hurler: BuildHurler(b); break;
                case BossModelKind.Shrieker: BuildShrieker(b); break;
                default: BuildWarden(b); break;
            }
            // Captured after the builder has set its lean, so it records the per-model tilt (for
            // example 12° pitch for the Hurler) rather than identity.
            rig.RigRest = rig.Rig.localRotation;

            var bot = go.AddComponent<Bot>();
            // b.Body is the torso capsule each builder creates and rig.Head is the head sphere set
            // by Head(), so both must already exist here.
            bot.Initialize(target, b.Body, rig.Head, _context);
            bot.CustomDeath = true;

            // The agent is added disabled, so it does nothing until other code enables it.
            var agent = go.AddComponent<NavMeshAgent>();
            agent.enabled = false;
            agent.agentTypeID = AgentTypeId;
            agent.radius = AgentRadius;
            // Rotation and up-axis updates are switched off below along with a zero angular speed,
            // so the agent only moves the object while facing is left to other code.
            agent.height = 3f;
            agent.baseOffset = 0f;
            agent.speed = def.Speed;
            // Acceleration scales with speed: a definition speed of 4 gives an acceleration of 20.
            agent.acceleration = def.Speed * 5f;
            agent.angularSpeed = 0f;
            agent.updateRotation = false;
            agent.updateUpAxis = false;
            agent.autoBraking = true;
            agent.stoppingDistance = 0.3f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            // In Unity a lower value means higher avoidance priority (0 to 99), so agents with
            // larger numbers give way to the boss.
            agent.avoidancePriority = 10;

            // Boss receives every piece built above; its parts are registered right after, so
            // Initialize runs before any RegisterPart call.
            var boss = go.AddComponent<Boss>();
            boss.Initialize(def, scaling, target, bot, rig, agent, _world);
            b.Boss = boss;
            // The true argument is needed because the whole hierarchy is still inactive; without
            // it no parts would be found.
            foreach (var part in go.GetComponentsInChildren<BossPart>(true))
                boss.RegisterPart(part);
            // A core whose name matches an existing plate loses its hitbox: Core_Chest looks up
            // Plate_Chest. On the Warden all three cores start disabled; the Hurler's Core_Chest
            // has no Plate_Chest and stays hittable.
            foreach (var part in boss.Parts)
                if (part.PartName != null && part.PartName.StartsWith("Core_") && boss.FindPart(part.PartName.Replace("Core_", "Plate_")) != null)
                    part.Hitbox.SetActive(false);

            // Audio is created after Boss is initialized and handed the finished boss.
            var audio = go.AddComponent<BossAudio>();
            audio.Initialize(boss);
            boss.Audio = audio;

            // Activation runs the deferred Awake/OnEnable of every component added above.
            go.SetActive(true);
            return boss;
        }

        /// <summary>
        /// Returns four materials in Skin, Dark, Bone, Glow order. The colours depend on the model,
        /// and the Warden alone gets non-zero second and third arguments on its dark and bone
        /// entries and a larger second argument on dark (0.55 instead of 0.1).
        /// </summary>
        private Material[] Palette(BossDefinition def)
        {
            Color skin, dark, bone;
            switch (def.Model)
            {
                case BossModelKind.Bloater:
                    skin = new Color(0.58f, 0.62f, 0.36f); dark = new Color(0.22f, 0.2f, 0.15f); bone = new Color(0.78f, 0.74f, 0.58f);
                    break;
                case BossModelKind.Hurler:
                    skin = new Color(0.5f, 0.42f, 0.36f); dark = new Color(0.17f, 0.15f, 0.14f); bone = new Color(0.82f, 0.77f, 0.64f);
                    break;
                case BossModelKind.Shrieker:
                    skin = new Color(0.55f, 0.52f, 0.6f); dark = new Color(0.14f, 0.12f, 0.17f); bone = new Color(0.88f, 0.86f, 0.8f);
                    break;
                default:
                    skin = new Color(0.42f, 0.36f, 0.34f); dark = new Color(0.22f, 0.24f, 0.27f); bone = new Color(0.62f, 0.45f, 0.26f);
                    break;
            }
            return new[]
            {
                _materials.Get(skin, 0.15f, 0f),
                _materials.Get(dark, def.Model == BossModelKind.Warden ? 0.55f : 0.1f, def.Model == BossModelKind.Warden ? 0.7f : 0f),
                _materials.Get(bone, 0.3f, def.Model == BossModelKind.Warden ? 0.5f : 0f),
                _materials.GetEmissive(def.Glow, 4.5f, 0.3f),
            };
        }

        /// <summary>
        /// Colour for the head material built in Create; any model not listed, the Warden included,
        /// gets the last colour.
        /// </summary>
        private static Color HeadColor(BossDefinition def)
        {
            switch (def.Model)
            {
                case BossModelKind.Bloater: return new Color(0.78f, 0.82f, 0.5f);
                case BossModelKind.Hurler: return new Color(0.7f, 0.6f, 0.5f);
                case BossModelKind.Shrieker: return new Color(0.2f, 0.16f, 0.24f);
                default: return new Color(0.55f, 0.95f, 1f);
            }
        }

        /// <summary>Creates a visual object under a rig segment, registers its renderer, and returns its transform.</summary>
        private static Transform Visual(Build b, string name, Transform parent, MeshBuilder m, Material[] mats, bool shadows = true)
        {
            // Layer 0 keeps visuals off the hitbox layer. The mesh name is prefixed with the
            // definition id, the renderer is added to Visuals, and the generated mesh is read back
            // from the MeshFilter so it lands in OwnedMeshes.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = 0;
            var draw = m.ToRenderer(go, mats, "Boss_" + b.Def.Id + "_" + name, shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off);
            b.Rig.Visuals.Add(draw);
            b.Rig.OwnedMeshes.Add(go.GetComponent<MeshFilter>().sharedMesh);
            return go.transform;
        }

        private static Hitbox Hitbox(Build b, PrimitiveType type, string name, Transform parent, Vector3 pos,
                                     Vector3 scale, HitZone zone, Material visible)
        {
            // A Unity primitive comes with a collider of matching shape, so localScale sizes the
            // hit volume as well as the mesh.
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.layer = Layers.Hitbox;
            var r = go.GetComponent<MeshRenderer>();
            // With no material the renderer is disabled but the collider stays, which gives an
            // invisible hit volume; a visible one is also added to Visuals.
            if (visible != null) { r.sharedMaterial = visible; b.Rig.Visuals.Add(r); }
            else r.enabled = false;
            var hb = go.AddComponent<Hitbox>();
            // All hitboxes built here report to the one Target passed into Create.
            hb.Configure(b.Target, zone, 1f);
            return hb;
        }

        /// <summary>An invisible torso capsule that soaks body hits — most of the boss.</summary>
        private static Hitbox Capsule(Build b, string name, Transform parent, Vector3 center, float radius,
                                      float height)
        {
            // Unity's capsule primitive is 1 unit wide and 2 tall, hence radius times 2 and height
            // times 0.5; radius 1.08 and height 2.9 give scale (2.16, 1.45, 2.16), a capsule 2.16
            // wide and 2.9 tall around center.
            return Hitbox(b, PrimitiveType.Capsule, name, parent, center, new Vector3(radius * 2f, height * 0.5f, radius * 2f),
                          HitZone.Body, null);
        }

        private static void WeakSpot(Build b, string name, Transform parent, Vector3 pos, float diameter, float health)
        {
            // The sphere primitive has a diameter of 1, so scaling by diameter gives that size.
            // Weak spots use the Head hit zone and the core material.
            var hb = Hitbox(b, PrimitiveType.Sphere, name, parent, pos, Vector3.one * diameter, HitZone.Head, b.CoreMat);
            // A health of zero or less becomes float.MaxValue; the Hurler and Warden pass 0f here,
            // while the Bloater passes its definition's WeakSpotHealth.
            hb.gameObject.AddComponent<BossPart>().Configure(BossPartKind.WeakSpot, name, hb, health > 0f ? health : float.MaxValue);
            b.Rig.Glow.Add(hb.GetComponent<MeshRenderer>());
            // Registered under its own name, the same name Create uses when pairing cores with
            // plates.
            b.Rig.Add(name, hb.transform);
        }

        private static void Head(Build b, Vector3 pos, float diameter, bool face = true)
        {
            // The head sphere sits directly under the rig, uses the Head zone and the head
            // material, and becomes rig.Head, which Create then hands to Bot.
            var hb = Hitbox(b, PrimitiveType.Sphere, "Head", b.Rig.Rig, pos, Vector3.one * diameter, HitZone.Head, b.HeadMat);
            b.Rig.Head = hb.transform;
            if (!face) return;
            // The optional face child uses two materials in submesh order glow then dark, casts no
            // shadow, and is added only to the Glow list.
            var faceGo = new GameObject("Face");
            faceGo.transform.SetParent(hb.transform, false);
            faceGo.AddComponent<MeshFilter>().sharedMesh = FigureMeshes.HuskFace();
            var fr = faceGo.AddComponent<MeshRenderer>();
            fr.sharedMaterials = new[] { b.Mats[Glow], b.Mats[Dark] };
            fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.Rig.Glow.Add(fr);
        }

        private static Transform ArmPivot(Build b, string name, Vector3 shoulder, float restDegrees, float side)
        {
            // Each pivot sits at the shoulder and starts in the rest pose from
            // BossBrain.ArmRotation, so the arm mesh built under it hangs at restDegrees on the
            // given side.
            var pivot = new GameObject(name).transform;
            pivot.SetParent(b.Rig.Rig, false);
            pivot.localPosition = shoulder;
            pivot.localRotation = BossBrain.ArmRotation(restDegrees, side, 0f);
            return pivot;
        }

        /// <summary>Deterministic per-boss random for embellishments, so rebuilds look identical.</summary>
        private static System.Random Seeded(BossDefinition def)
        {
            // Masking clears the sign bit, so the hash always gives a non-negative seed.
            return new System.Random(def.Id.GetHashCode() & 0x7fffffff);
        }

        // ------------------------------------------------------------------ descriptive figures

        /// <summary>
        /// The Bloater — a towering sphere of bloated flesh slung between hooked arms, a row of teeth across
        /// the front, glowing pustules as weak spots.
        /// </summary>
        private static void BuildBloater(Build b)
        {
            // A 4° forward pitch on the rig tips the whole figure; ArmRest feeds both pivots
            // below.
            var rig = b.Rig;
            rig.Rig.localRotation = Quaternion.Euler(4f, 0f, 0f);
            rig.ArmRest = 30f;

            var rack = new MeshBuilder();
            // The seeded generator is used only for the blister positions and sizes.
            var rand = Seeded(b.Def);
            // stubby legs, each ending in a heavy foot
            for (int side = -1; side <= 1; side += 2)
            {
                // side runs -1 then +1, mirroring each leg and foot across x.
                rack.Submesh(Skin).CylinderBetween(
                    new Vector3(side * 0.45f, 1.0f, 0.0f), new Vector3(side * 0.52f, 0.14f, 0.05f), 0.32f, 9, false, 0f, 0.25f);
                rack.Submesh(Dark).Box(new Vector3(side * 0.52f, 0.10f, 0.14f), new Vector3(0.52f, 0.20f, 0.7f), 0.06f);
            }

            // the body — a great sphere slightly flattened front to back, its top swollen and hanging a little
            rack.Submesh(Skin).Sphere(new Vector3(0f, 1.75f, 0.1f), 1.15f, 16, 11, false, new Vector3(1.05f, 0.92f, 1.0f));
            // The swollen top sits higher and further back than the main sphere, giving the
            // hanging silhouette.
            rack.Sphere(new Vector3(0f, 2.5f, -0.18f), 0.82f, 12, 8, false, new Vector3(1.12f, 0.78f, 1f));
            rack.Sphere(new Vector3(0f, 2.82f, 0.32f), 0.44f, 10, 6, false, Vector3.zero);

            // dark bands strapping the body
            rack.Submesh(Dark).Tube(new Vector3(0f, 1.22f, 0.08f), Quaternion.Euler(90f, 0f, 0f), 1.13f, 1.00f, 0.15f, 20);
            // Second, narrower band higher up; both bands use the dark submesh selected on the
            // line above.
            rack.Tube(new Vector3(0f, 2.18f, 0.06f), Quaternion.Euler(90f, 0f, 0f), 1.07f, 0.95f, 0.12f, 20);
            // a row of teeth across the front
            for (int i = 0; i < 7; i++)
            {
                // Seven teeth from height 1.35 to 2.01 in steps of 0.11.
                float a = 1.35f + i * 0.11f;
                // s follows the front of the body sphere, centred at 1.75 with a vertical
                // half-extent of about 1.06 (1.15 × 0.92). At a = 1.35: (1.35 − 1.75)/1.06 ≈
                // −0.377, squared ≈ 0.142, sqrt(0.858) ≈ 0.926, × 1.05 + 0.12 ≈ 1.09.
                float s = 1.05f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((a - 1.75f) / 1.06f, 2f))) + 0.12f;
                rack.Box(new Vector3(-0.18f, a, s), new Vector3(0.26f, 0.035f, 0.05f), Quaternion.Euler(0f, 0f, 18f), 0f);
            }

            // glowing blisters ringed with bone across the body
            for (int i = 0; i < 26; i++)
            {
                // over the crown and front, never on the hanging back
                float az = (float)rand.NextDouble() * Mathf.PI * 1.6f - 2.5132742f + 1.5707964f;
                // The azimuth above spans −0.3π to 1.3π, which leaves a 72° gap centred on −π/2
                // where sin is −1, the back. Heights fall between 1.2 and 2.3.
                float be = 1.2f + (float)rand.NextDouble() * 1.1f;
                // This is the body's radius at that height, with the same profile as the teeth;
                // clamping at 0.05 keeps the root positive and gives a minimum radius of about
                // 0.24.
                float r = 1.08f * Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((be - 1.75f) / 1.06f, 2f)));
                var at = new Vector3(Mathf.Cos(az) * r * 1.05f, be, Mathf.Sin(az) * r + 0.1f);
                // Blister radii fall between 0.05 and 0.16.
                float size = 0.05f + (float)rand.NextDouble() * 0.11f;
                rack.Submesh(Glow).Sphere(at, size, 7, 5, false, Vector3.zero);
                // The bone ring is 1.35 times larger, flattened in y, and pulled slightly toward
                // the rig origin so the glow sits proud of it.
                rack.Submesh(Bone).Sphere(at - at.normalized * size * 0.3f, size * 1.35f, 7, 4, false, new Vector3(1f, 0.5f, 1f));
            }

            // two dark spikes on the back, each tipped with a glow
            for (int s = -1; s <= 1; s += 2)
            {
                // Spikes rise up and back from each shoulder blade; the glow tip sits exactly at
                // the top end.
                var lo = new Vector3(s * 0.38f, 2.55f, -0.72f);
                var hi = new Vector3(s * 0.50f, 3.35f, -1.05f);
                rack.Submesh(Dark).CylinderBetween(lo, hi, 0.13f, 8, false, 0.01f, 0.1f);
                rack.Submesh(Glow).Sphere(hi, 0.12f, 7, 5, false, Vector3.zero);
            }

            // The merged body is one renderer and is also registered under the name BodyVisual.
            var body = Visual(b, "BodyVisual", rig.Rig, rack, b.Mats);
            rig.Add("BodyVisual", body);
            // Centre 1.45 and height 2.9 put the torso capsule from the feet up to 2.9.
            b.Body = Capsule(b, "Body", rig.Rig, new Vector3(0f, 1.45f, 0.05f), 1.08f, 2.9f).transform;
            Head(b, new Vector3(0f, 3.05f, 0.45f), 0.62f);
            // Four pustules use the definition's WeakSpotHealth; a value of zero or less makes
            // them effectively unbreakable (see WeakSpot).
            WeakSpot(b, "Pustule_Front", rig.Rig, new Vector3(0.45f, 1.95f, 1.10f), 0.52f, b.Def.WeakSpotHealth);
            WeakSpot(b, "Pustule_Low", rig.Rig, new Vector3(-0.55f, 1.45f, 1.04f), 0.48f, b.Def.WeakSpotHealth);
            WeakSpot(b, "Pustule_Side", rig.Rig, new Vector3(1.16f, 1.9f, 0.05f), 0.48f, b.Def.WeakSpotHealth);
            WeakSpot(b, "Pustule_Back", rig.Rig, new Vector3(-0.3f, 2.3f, -1.05f), 0.52f, b.Def.WeakSpotHealth);

            for (int s = -1; s <= 1; s += 2)
            {
                // Shoulders sit at x = ±1.05, height 2.25; the arm mesh is authored from the pivot
                // downward.
                var pivot = ArmPivot(b, s < 0 ? "ArmL" : "ArmR", new Vector3(s * 1.05f, 2.25f, 0.2f), rig.ArmRest, s);
                var arm = new MeshBuilder();
                // bent arm
                arm.Submesh(Skin).CylinderBetween(Vector3.zero, new Vector3(0f, -0.55f, 0.08f), 0.22f, 8, false, 0f, 0.18f);
                // Elbow ball between the upper and lower arm cylinders, which stay on the skin
                // submesh.
                arm.Sphere(new Vector3(0f, -0.58f, 0.09f), 0.17f, 7, 5, false, Vector3.zero);
                arm.CylinderBetween(new Vector3(0f, -0.58f, 0.09f), new Vector3(0f, -1.0f, 0.22f), 0.17f, 8, false, 0f, 0.13f);
                // three bone barbs
                for (int k = -1; k <= 1; k++)
                {
                    // k = −1, 0, 1 spreads three barbs across the hand, each angling outward by k.
                    var tip = new Vector3(k * 0.07f, -1.05f, 0.25f);
                    arm.Submesh(Bone).BoxBetween(tip, tip + new Vector3(k * 0.02f, -0.16f, 0.08f), new Vector2(0.05f, 0.05f), 0.01f, Vector3.zero);
                }
                // The arm mesh is a child of the pivot so it rotates with it; unlike the Hurler
                // and Warden, this arm gets no hitbox capsule.
                Visual(b, "Mesh", pivot, arm, b.Mats);
                if (s < 0) rig.ArmL = pivot; else rig.ArmR = pivot;
            }
            // The socket sits high and in front of the head, local to the rig.
            rig.HandSocket = Socket(rig, new Vector3(0f, 3.4f, 0.8f));
        }

        /// <summary>
        /// The Hurler — wide and low like a trench mortar, a trough across the top for the shells, a furnace
        /// muzzle, heavy hooked arms, scrap plate lashed on with glowing straps.
        /// </summary>
        private static void BuildHurler(Build b)
        {
            var rig = b.Rig;
            rig.Rig.localRotation = Quaternion.Euler(12f, 0f, 0f);   // nose down, weight forward
            rig.ArmRest = 14f;                      // hooked arms trail down to either side of the chassis

            // One merged mesh holds the legs, chassis, hump, straps and fuse leads.
            var wide = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
            {
                // short, heavy legs ending in a broad foot
                var hip = new Vector3(side * 0.45f, 1.1f, -0.1f);
                // The knee pushes forward and outward of the hip and ankle, and each joint gets a
                // bone sphere.
                var knee = new Vector3(side * 0.62f, 0.58f, 0.15f);
                var ankle = new Vector3(side * 0.52f, 0.14f, 0f);
                wide.Submesh(Skin).CylinderBetween(hip, knee, 0.32f, 9, false, 0f, 0.27f);
                wide.Submesh(Bone).Sphere(knee, 0.26f, 8, 5, false, Vector3.zero);                    // the joint
                wide.Submesh(Skin).CylinderBetween(knee, ankle, 0.27f, 9, false, 0f, 0.22f);
                // Foot block on the dark submesh, mirrored by side like the legs.
                wide.Submesh(Dark).Box(new Vector3(side * 0.54f, 0.11f, 0.16f), new Vector3(0.55f, 0.22f, 0.8f), 0.06f); // foot
            }

            // the chassis — a low squat box, slightly tapered back
            wide.Submesh(Dark).Box(new Vector3(0f, 1.18f, -0.08f), new Vector3(1.05f, 0.42f, 0.72f), 0.06f);
            // the gun hump rising over the top, slightly forward of centre so the barrel sits above the body
            wide.Submesh(Skin).Frustum(new Vector3(0f, 1.95f, 0.05f), new Vector2(1.0f, 0.75f), new Vector2(2.15f, 1.15f),
                                       1.35f, new Vector2(0f, 0.22f), default(Quaternion));
            // the trough and two shoulder blocks
            wide.Sphere(new Vector3(0f, 2.62f, -0.18f), 0.78f, 12, 8, false, new Vector3(1.55f, 0.7f, 1.1f));
            // Two shoulder blocks toe in by side × 10° and tip back 8°; both stay on the skin
            // submesh.
            for (int side = -1; side <= 1; side += 2)
                wide.Box(new Vector3(side * 0.42f, 2.22f, 0.5f), new Vector3(0.72f, 0.55f, 0.26f),
                         Quaternion.Euler(-8f, side * 10f, 0f), 0.08f);
            // the muzzle
            wide.Submesh(Dark).Tube(new Vector3(0f, 2f, 0.66f), Quaternion.identity, 0.36f, 0.25f, 0.14f, 14);
            // the plate lashes: glowing straps across the body
            wide.Submesh(Glow);
            // This box and the next two land on the glow submesh selected just above.
            wide.Box(new Vector3(0.7f, 1.8f, 0.46f), new Vector3(0.05f, 0.5f, 0.03f), Quaternion.Euler(0f, 0f, 24f), 0f);
            wide.Box(new Vector3(-0.66f, 1.7f, 0.44f), new Vector3(0.05f, 0.42f, 0.03f), Quaternion.Euler(0f, 0f, -30f), 0f);
            wide.Box(new Vector3(0.2f, 2.4f, -0.78f), new Vector3(0.6f, 0.05f, 0.03f), Quaternion.Euler(0f, 0f, 12f), 0f);
            // The bone block is the powder hood; the fuse leads below stay on the bone submesh.
            wide.Submesh(Bone).Box(new Vector3(0f, 2.9f, 0.8f), new Vector3(0.58f, 0.13f, 0.22f),
                                   Quaternion.Euler(-10f, 0f, 0f), 0.04f);
            // the fuse leads — a pair of wires trailing off the powder hood
            for (int side = -1; side <= 1; side += 2)
                wide.CylinderBetween(new Vector3(side * 0.13f, 2.62f, 0.84f), new Vector3(side * 0.2f, 2.8f, 1.0f),
                                     0.045f, 6, false, 0f, 0.01f);

            Visual(b, "BodyVisual", rig.Rig, wide, b.Mats);
            // Capsule from about 0.1 to 2.9, a little narrower than the Bloater's.
            b.Body = Capsule(b, "Body", rig.Rig, new Vector3(0f, 1.5f, 0.05f), 0.88f, 2.8f).transform;

            // small head beside the armour
            Head(b, new Vector3(0f, 2.76f, 0.64f), 0.52f);
            // This core has no matching Plate_Chest, so Create leaves it hittable, and its 0f
            // health becomes float.MaxValue.
            WeakSpot(b, "Core_Chest", rig.Rig, new Vector3(0f, 2f, 0.62f), 0.44f, 0f);   // the regulator in the chest

            // hooked arms
            for (int s = -1; s <= 1; s += 2)
            {
                // Shoulders sit wider than the chassis at x = ±1.12, height 2.5.
                var pivot = ArmPivot(b, s < 0 ? "ArmL" : "ArmR", new Vector3(s * 1.12f, 2.5f, 0.1f), rig.ArmRest, s);
                var arm = new MeshBuilder();
                // joint block and limb
                arm.Submesh(Skin).Sphere(Vector3.zero, 0.4f, 9, 6, false, Vector3.zero);
                arm.CylinderBetween(Vector3.zero, new Vector3(0f, -0.82f, 0.05f), 0.31f, 8, false, 0f, 0.27f);
                arm.Submesh(Bone).Sphere(new Vector3(0f, -0.84f, 0.05f), 0.27f, 8, 5, false, Vector3.zero);
                // heavy forearm
                arm.Submesh(Skin).CylinderBetween(new Vector3(0f, -0.84f, 0.05f), new Vector3(0f, -1.75f, 0.18f),
                                                  0.37f, 9, false, 0f, 0.44f);
                // A dark bracer ring around the forearm, and a bone block below it as the fist.
                arm.Submesh(Dark).Tube(new Vector3(0f, -1.55f, 0.16f), Quaternion.Euler(90f, 0f, 0f), 0.47f, 0.37f, 0.24f, 12);
                arm.Submesh(Bone).Box(new Vector3(0f, -1.96f, 0.22f), new Vector3(0.66f, 0.5f, 0.62f), 0.09f);
                // a glowing strap across the forearm
                arm.Submesh(Glow).Box(new Vector3(0f, -1.2f, 0.47f), new Vector3(0.05f, 0.5f, 0.03f),
                                      Quaternion.Euler(0f, 0f, s * 14f), 0f);
                // Visual first, then the hitbox, both under the same pivot so mesh and collider
                // swing together.
                Visual(b, "Mesh", pivot, arm, b.Mats);
                // the arm soaks shots as Body
                Capsule(b, "ArmHitbox", pivot, new Vector3(0f, -1.3f, 0.14f), 0.40f, 1.6f);
                // s = −1 is always the left pivot and s = +1 the right.
                if (s < 0) rig.ArmL = pivot; else rig.ArmR = pivot;
            }
            // Held higher than on any other model, at 4.05 above the feet.
            rig.HandSocket = Socket(rig, new Vector3(0f, 4.05f, 0.25f));   // shell held high
        }

        /// <summary>
        /// The Shrieker — tall and lean, hunched forward off long thin shanks, a glowing maw behind a split
        /// mask, a bone crest along the spine, arms that reach far past her knees.
        /// </summary>
        private static void BuildShrieker(Build b)
        {
            var rig = b.Rig;
            // Mild 8° forward lean; ArmRest 22 sets the hanging angle of both long arms.
            rig.Rig.localRotation = Quaternion.Euler(8f, 0f, 0f);
            rig.ArmRest = 22f;

            // One merged mesh for the legs, torso, ribs, crest, neck and chest scars.
            var lean = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
            {
                // long stilt legs — skin shanks, bone knees, clawed paw
                var hip = new Vector3(side * 0.2f, 1.72f, -0.05f);
                // The knee sits forward of the hip and the ankle behind it, giving the reversed
                // stilt joint.
                var knee = new Vector3(side * 0.3f, 1.08f, 0.36f);   // knees kick forward, thighs angle back
                var ankle = new Vector3(side * 0.24f, 0.46f, -0.26f);
                var paw = new Vector3(side * 0.24f, 0.05f, 0.18f);
                lean.Submesh(Skin).CylinderBetween(hip, knee, 0.12f, 7, false, 0f, 0.09f);
                lean.Submesh(Bone).Sphere(knee, 0.09f, 6, 4, false, Vector3.zero);
                lean.Submesh(Skin).CylinderBetween(knee, ankle, 0.085f, 7, false, 0f, 0.06f);
                // The ankle-to-paw segment stays on the skin submesh from the line above.
                lean.CylinderBetween(ankle, paw, 0.06f, 6, false, 0f, 0.04f);
                // Three toes fan out by toe × 0.06 at the base and narrow toward the tip.
                for (int toe = -1; toe <= 1; toe++)
                    lean.Submesh(Bone).BoxBetween(paw + new Vector3(toe * 0.06f, 0f, 0f),
                                                  paw + new Vector3(toe * 0.03f, -0.02f, 0.2f), new Vector2(0.03f, 0.03f), 0f, Vector3.zero);
            }
            // lean torso with ribs close to the spine
            lean.Submesh(Dark).Box(new Vector3(0f, 1.76f, -0.04f), new Vector3(0.42f, 0.22f, 0.30f), 0.03f);   // pelvis
            // Torso frustum centred at 2.3, wider at the top (0.78) than at the pelvis end (0.34).
            lean.Submesh(Skin).Frustum(new Vector3(0f, 2.30f, 0f), new Vector2(0.34f, 0.24f), new Vector2(0.78f, 0.40f),
                                       1.1f, new Vector2(0f, 0.08f), default(Quaternion));
            // Every call up to the neck below uses the bone submesh selected here: the ribs and
            // the crest.
            lean.Submesh(Bone);
            for (int i = 0; i < 5; i++)
            {
                // Five ribs from 2.0 to 2.56, each wider and slightly further forward than the one
                // below.
                float y = 2.0f + i * 0.14f;
                lean.Box(new Vector3(0f, y, 0.16f + i * 0.02f), new Vector3(0.36f + i * 0.07f, 0.035f, 0.04f), 0.01f);
            }
            // crest along her back
            for (int i = 0; i < 6; i++)
            {
                // Six spines from 1.85 to 2.85, each slanting back and up.
                float y = 1.85f + i * 0.2f;
                lean.CylinderBetween(new Vector3(0f, y, -0.16f), new Vector3(0f, y + 0.18f, -0.5f + i * 0.02f), 0.055f, 6, false, 0f, 0.005f);
            }
            // neck, hinged forward
            lean.Submesh(Skin).CylinderBetween(new Vector3(0f, 2.8f, 0.05f), new Vector3(0f, 3.1f, 0.22f), 0.10f, 7, false, 0f, -1f);
            // glowing scars across the chest
            lean.Submesh(Glow);
            // Both scars use the glow submesh selected just above, tilted opposite ways.
            lean.Box(new Vector3(0.12f, 2.3f, 0.2f), new Vector3(0.03f, 0.55f, 0.02f), Quaternion.Euler(0f, 0f, 12f), 0f);
            lean.Box(new Vector3(-0.14f, 2.25f, 0.19f), new Vector3(0.03f, 0.45f, 0.02f), Quaternion.Euler(0f, 0f, -16f), 0f);

            Visual(b, "BodyVisual", rig.Rig, lean, b.Mats);
            // Narrow capsule (radius 0.42) from about 0.2 to 2.9.
            b.Body = Capsule(b, "Body", rig.Rig, new Vector3(0f, 1.55f, 0f), 0.42f, 2.7f).transform;

            // the skull, without a face
            Head(b, new Vector3(0f, 3.26f, 0.3f), 0.56f, false);
            // glowing maw inside the head
            var head = rig.Head;
            // The maw mesh has a single submesh and its own one-entry material array with the core
            // material, so it glows like the weak spots; shadows are off.
            var mawMesh = new MeshBuilder();
            mawMesh.Submesh(0).Sphere(new Vector3(0f, -0.12f, 0.30f), 0.26f, 10, 6, false, new Vector3(1f, 1.3f, 0.7f));
            var maw = Visual(b, "Maw", head, mawMesh, new[] { b.CoreMat }, false);
            // Registered under its name and added to the Glow list, as the face is for the other
            // models.
            rig.Add("Maw", maw);
            rig.Glow.Add(maw.GetComponent<Renderer>());

            // two mask halves over the face
            for (int side = -1; side <= 1; side += 2)
            {
                // Each mask half gets its own root under the head at x = ±0.48, so it can be moved
                // independently through its registered name.
                var maskRoot = new GameObject(side < 0 ? "MaskL" : "MaskR").transform;
                maskRoot.SetParent(head, false);
                maskRoot.localPosition = new Vector3(side * 0.48f, 0f, 0.12f);
                var mask = new MeshBuilder();
                // The pushed offset cancels the root's local position, so the boxes below are
                // written in head coordinates while the mesh pivots at the root; Pop below must
                // pair with this Push.
                mask.Push(new Vector3(-side * 0.48f, 0f, -0.12f), Quaternion.identity, 1f);
                // Main plate of the mask half, turned outward by side × 18°.
                mask.Submesh(Bone).Box(new Vector3(side * 0.27f, 0.05f, 0.50f), new Vector3(0.52f, 0.95f, 0.12f),
                                       Quaternion.Euler(0f, side * 18f, 0f), 0.03f);
                mask.Box(new Vector3(side * 0.40f, 0.25f, 0.36f), new Vector3(0.22f, 0.5f, 0.3f),
                         Quaternion.Euler(0f, side * 50f, 0f), 0.03f);
                mask.Box(new Vector3(side * 0.20f, 0.56f, 0.38f), new Vector3(0.42f, 0.14f, 0.3f),
                         Quaternion.Euler(-30f, side * 12f, 0f), 0.02f);
                // A glowing eye slit on the front of each half.
                mask.Submesh(Glow).Box(new Vector3(side * 0.2f, 0.18f, 0.575f), new Vector3(0.18f, 0.045f, 0.02f),
                                       Quaternion.Euler(0f, side * 18f, side * -12f), 0f);
                // A dark mouth slit close to the centre line.
                mask.Submesh(Dark).Box(new Vector3(side * 0.05f, -0.30f, 0.57f), new Vector3(0.06f, 0.35f, 0.02f), 0f);
                mask.Pop();
                Visual(b, "Mesh", maskRoot, mask, b.Mats);
                // Names match the GameObjects created above: MaskL for side −1 and MaskR for +1.
                rig.Add(side < 0 ? "MaskL" : "MaskR", maskRoot);
            }
            // hank of dark hair falling from the crown
            {
                // Seven strands from x = −0.36 to 0.36, hanging from behind the crown.
                var hair = new MeshBuilder();
                for (int i = 0; i < 7; i++)
                {
                    float x = -0.36f + i * 0.12f;
                    // Drop length swings between 0.65 and 1.15; for i = 1, sin(1.7) ≈ 0.99 gives a
                    // drop of about 1.15. The x × 1.3 at the tip fans the strands outward.
                    float drop = 0.9f + 0.25f * Mathf.Sin(i * 1.7f);
                    hair.Submesh(Dark).BoxBetween(new Vector3(x, 0.3f, -0.30f), new Vector3(x * 1.3f, 0.3f - drop, -0.75f),
                                                  new Vector2(0.09f, 0.025f), 0f, Vector3.zero);
                }
                // Parented to the head, so the hair follows any head movement.
                Visual(b, "Hair", head, hair, b.Mats);
            }

            for (int s = -1; s <= 1; s += 2)
            {
                // Narrow shoulders at x = ±0.46, height 2.76.
                var pivot = ArmPivot(b, s < 0 ? "ArmL" : "ArmR", new Vector3(s * 0.46f, 2.76f, 0f), rig.ArmRest, s);
                var arm = new MeshBuilder();
                // long loose arm reaching to her knees — bone shoulder, skin arm, claw hands
                arm.Submesh(Bone).Sphere(Vector3.zero, 0.11f, 7, 5, false, Vector3.zero);
                // Upper arm 0.88 long and forearm about 0.76, long enough to reach below the
                // knees.
                arm.Submesh(Skin).CylinderBetween(Vector3.zero, new Vector3(0f, -0.88f, 0.05f), 0.08f, 7, false, 0f, 0.065f);
                arm.Submesh(Bone).Sphere(new Vector3(0f, -0.9f, 0.05f), 0.075f, 6, 4, false, Vector3.zero);
                arm.Submesh(Skin).CylinderBetween(new Vector3(0f, -0.9f, 0.05f), new Vector3(0f, -1.66f, 0.14f), 0.065f, 7, false, 0f, 0.05f);
                // splayed claws
                for (int k = -1; k <= 1; k++)
                {
                    // Each claw has two segments: a first that angles out by k, then a tip that
                    // hooks forward.
                    var claw0 = new Vector3(k * 0.05f, -1.7f, 0.15f);
                    var claw1 = claw0 + new Vector3(k * 0.04f, -0.3f, 0.1f);
                    arm.Submesh(Bone).BoxBetween(claw0, claw1, new Vector2(0.035f, 0.035f), 0.005f, Vector3.zero);
                    arm.BoxBetween(claw1, claw1 + new Vector3(k * 0.02f, -0.2f, 0.18f), new Vector2(0.025f, 0.025f), 0.004f, Vector3.zero);
                }
                // No arm hitbox is added for this model.
                Visual(b, "Mesh", pivot, arm, b.Mats);
                if (s < 0) rig.ArmL = pivot; else rig.ArmR = pivot;
            }
            // Socket just in front of and above the head.
            rig.HandSocket = Socket(rig, new Vector3(0f, 3.4f, 0.6f));
        }

        // ------------------------------------------------------------------ armored figure

        /// <summary>
        /// The Warden — a knight in plate, a tabard where the chest plate ends, a helm, mail sleeves,
        /// gauntlets. Weak spots sit under the plates.
        /// </summary>
        private static void BuildWarden(Build b)
        {
            var rig = b.Rig;
            // Slight 5° lean; ArmRest 12 keeps the arms close to the body.
            rig.Rig.localRotation = Quaternion.Euler(5f, 0f, 0f);
            rig.ArmRest = 12f;

            // the rest under the plates: greaves, a gambeson, a belt and a pauldron of mail
            var under = new MeshBuilder();
            // Mirrored lower legs: greave, bone knee guard, a flared boot frustum and a foot
            // plate.
            for (int side = -1; side <= 1; side += 2)
            {
                // greaves showing between the boot-plates
                under.Submesh(Dark).Box(new Vector3(side * 0.42f, 0.88f, 0f), new Vector3(0.5f, 0.62f, 0.56f), 0.05f);
                // Knee guard, in front of the greave.
                under.Submesh(Bone).Box(new Vector3(side * 0.42f, 0.58f, 0.26f), new Vector3(0.38f, 0.26f, 0.14f), 0.04f);
                // Boot frustum, wider at its first end than its second.
                under.Submesh(Dark).Frustum(new Vector3(side * 0.42f, 0.32f, 0.02f), new Vector2(0.52f, 0.62f),
                                            new Vector2(0.42f, 0.48f), 0.48f, Vector2.zero, default(Quaternion));
                // foot plates flaring forward
                under.Box(new Vector3(side * 0.42f, 0.06f, 0.14f), new Vector3(0.55f, 0.12f, 0.8f), 0.04f);
            }
            // belt
            under.Submesh(Skin).Box(new Vector3(0f, 1.32f, 0.04f), new Vector3(1.12f, 0.40f, 0.76f), 0.04f);
            // gambeson wrapping the body between the plates
            under.Submesh(Dark).Frustum(new Vector3(0f, 2.05f, 0f), new Vector2(1.2f, 0.8f), new Vector2(1.7f, 1.05f),
                                        1.4f, Vector2.zero, default(Quaternion));
            // Bone tabard strip over the front of the belt.
            under.Submesh(Bone).Box(new Vector3(0f, 1.3f, 0.43f), new Vector3(0.5f, 0.22f, 0.06f), 0.02f);   // tabard strip
            // chain panels down the front of the gambeson
            for (int i = 0; i < 3; i++)
            {
                // Three columns of mail at x = −0.45, 0 and 0.45, four rows from 1.12 down to
                // 0.79, alternating rotation per row so the links interlock.
                float x = -0.45f + i * 0.45f;
                for (int row = 0; row < 4; row++)
                    under.Tube(new Vector3(x, 1.12f - row * 0.11f, 0.42f), Quaternion.Euler(0f, row % 2 == 0 ? 0f : 90f, 90f),
                               0.055f, 0.03f, 0.03f, 8, false, -1f, -1f, 0f);   // mail links
            }

            // the helm around the head
            var helm = new Vector3(0f, 3.05f, 0.25f);
            // Dark hood ring below the helm centre and a narrower ring above it; both stay on the
            // dark submesh.
            under.Submesh(Dark).Tube(helm + new Vector3(0f, -0.3f, 0f), Quaternion.Euler(90f, 0f, 0f), 0.44f, 0.38f, 0.10f, 16);   // hood
            under.Tube(helm + new Vector3(0f, 0.32f, 0f), Quaternion.Euler(90f, 0f, 0f), 0.36f, 0.28f, 0.08f, 16);                 // helm
            // bars of the helm cage
            for (int i = 0; i < 7; i++)
            {
                // Seven bars spaced evenly and offset by 0.22 rad; each runs from radius 0.41 at
                // 0.30 below the helm centre to 0.33 at 0.32 above, so the cage tapers upward.
                float ang = i / 7f * Mathf.PI * 2f + 0.22f;
                var p = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                under.CylinderBetween(helm + p * 0.41f + Vector3.down * 0.30f, helm + p * 0.33f + Vector3.up * 0.32f,
                                       0.035f, 6, false, 0f, -1f);
            }
            // Flattened dome closing the top of the helm.
            under.Sphere(helm + new Vector3(0f, 0.36f, 0f), 0.3f, 10, 5, false, new Vector3(1f, 0.45f, 1f));   // helm crown
            // Bone crest running front to back along the top.
            under.Submesh(Bone).Box(helm + new Vector3(0f, 0.55f, 0f), new Vector3(0.08f, 0.16f, 0.5f), 0.02f);   // crest

            // The helm and cage are part of this merged body mesh, while the head sphere built
            // below sits inside it without a face.
            Visual(b, "BodyVisual", rig.Rig, under, b.Mats);
            // Capsule from about 0.12 to 2.72.
            b.Body = Capsule(b, "Body", rig.Rig, new Vector3(0f, 1.42f, 0f), 0.9f, 2.6f).transform;
            Head(b, helm, 0.58f, face: false);

            // armour plates — each one is its own target; when a plate breaks its core underneath is exposed
            Plate(b, "Plate_Chest", new Vector3(0f, 2.12f, 0.55f), new Vector3(1.28f, 1.02f, 0.24f), false);
            // Shoulder plates are domes; the chest plate just above is a flat box.
            Plate(b, "Plate_ShoulderL", new Vector3(-0.98f, 2.72f, 0f), new Vector3(1.05f, 0.75f, 1.1f), true);
            Plate(b, "Plate_ShoulderR", new Vector3(0.98f, 2.72f, 0f), new Vector3(1.05f, 0.75f, 1.1f), true);
            // core weak points under the plates
            WeakSpot(b, "Core_Chest", rig.Rig, new Vector3(0f, 2.12f, 0.42f), 0.46f, 0f);
            // These cores sit at or behind their plates. Because plates named Plate_* now exist,
            // Create disables each Core_* hitbox, and the 0f health becomes float.MaxValue.
            WeakSpot(b, "Core_ShoulderL", rig.Rig, new Vector3(-0.95f, 2.74f, 0f), 0.48f, 0f);
            WeakSpot(b, "Core_ShoulderR", rig.Rig, new Vector3(0.95f, 2.74f, 0f), 0.48f, 0f);

            for (int s = -1; s <= 1; s += 2)
            {
                // Shoulders at x = ±1.05, height 2.5.
                var pivot = ArmPivot(b, s < 0 ? "ArmL" : "ArmR", new Vector3(s * 1.05f, 2.5f, 0f), rig.ArmRest, s);
                var arm = new MeshBuilder();
                // visible mail arm: sleeve down from the shoulder
                arm.Submesh(Skin).CylinderBetween(Vector3.zero, new Vector3(0f, -0.75f, 0f), 0.24f, 8, false, 0f, -1f);
                arm.Submesh(Dark).Box(new Vector3(0f, -1.15f, 0.06f), new Vector3(0.55f, 0.8f, 0.55f), 0.06f);   // gauntlet
                arm.Submesh(Bone).Box(new Vector3(0f, -0.84f, 0.06f), new Vector3(0.6f, 0.12f, 0.6f), 0.03f);     // wrist guard
                arm.Submesh(Dark).Box(new Vector3(0f, -1.68f, 0.12f), new Vector3(0.5f, 0.38f, 0.5f), 0.07f);     // fist

                // s > 0 is the right arm, matching the ArmR name, so the mace is always in the
                // right hand and the shield in the left.
                if (s > 0)
                {
                    // a mace in the right hand — wrapped shaft, head, flanges
                    for (int i = 0; i < 6; i++)
                        arm.Submesh(Bone).Tube(new Vector3(0f, -1.92f - i * 0.13f, 0.12f), Quaternion.Euler(0f, i % 2 == 0 ? 0f : 90f, 90f),
                                               0.07f, 0.04f, 0.035f, 8);                                          // shaft wrap
                    // Six wraps cover the shaft from −1.92 to −2.57, and the mace head sits just
                    // below the last one.
                    var top = new Vector3(0f, -2.82f, 0.12f);
                    arm.Submesh(Dark).Sphere(top, 0.30f, 10, 7, false, Vector3.zero);                                 // head
                    for (int i = 0; i < 8; i++)
                    {
                        // 0.785 is about π/4, so eight flanges go once around, tilted alternately
                        // up and down by 0.4 before normalizing.
                        float angle = i * 0.785f;
                        var d = new Vector3(Mathf.Cos(angle), i % 2 != 0 ? -0.4f : 0.4f, Mathf.Sin(angle));
                        arm.Submesh(Bone).CylinderBetween(top + d.normalized * 0.26f, top + d.normalized * 0.46f,
                                                           0.06f, 5, false, 0f, 0.005f);                          // flanges
                    }
                }
                else
                {
                    // left hand holds the kite shield
                    arm.Submesh(Dark).Box(new Vector3(0f, -1.25f, 0.36f), new Vector3(0.75f, 1.1f, 0.12f), 0.04f);
                    // Strap down the centre of the shield's face.
                    arm.Submesh(Bone).Box(new Vector3(0f, -1.25f, 0.43f), new Vector3(0.12f, 0.9f, 0.03f), 0.01f); // strap
                }
                Visual(b, "Mesh", pivot, arm, b.Mats);
                // the arm soaks shots as Body
                Capsule(b, "ArmHitbox", pivot, new Vector3(0f, -1.1f, 0.08f), 0.34f, 1.5f);
                // Both arms also get a Body-zone capsule under the pivot, on the line above.
                if (s < 0) rig.ArmL = pivot; else rig.ArmR = pivot;
            }
            rig.HandSocket = Socket(rig, new Vector3(0f, 3.6f, 0.6f));
        }

        /// <summary>
        /// A plate is its own GameObject under the rig, carrying mesh, collider, Hitbox and
        /// BossPart together. Its name must start with Plate_ for Create to disable the matching
        /// Core_ hitbox.
        /// </summary>
        private static void Plate(Build b, string name, Vector3 pos, Vector3 size, bool dome)
        {
            var go = new GameObject(name);
            go.transform.SetParent(b.Rig.Rig, false);
            go.transform.localPosition = pos;
            var mesh = new MeshBuilder();
            if (dome)
            {
                // A sphere of radius 0.5 scaled by size spans exactly size, so a 1.05 × 0.75 × 1.1
                // shoulder plate fills those extents.
                mesh.Submesh(Dark).Sphere(Vector3.zero, 0.5f, 12, 7, false, size);
                // Bone rim ring slightly below the dome's centre, sized from the plate's width.
                mesh.Submesh(Bone).Tube(new Vector3(0f, -size.y * 0.18f, 0f), Quaternion.Euler(90f, 0f, 0f),
                                        size.x * 0.52f, size.x * 0.44f, 0.08f, 16);   // raised rim
                // rivets
                for (int i = 0; i < 4; i++)
                {
                    // Four studs spaced about a quarter turn apart, starting at 0.4 rad.
                    float ang = i * 1.57f + 0.4f;
                    // tiny studs on the crown
                    mesh.Sphere(new Vector3(Mathf.Cos(ang) * size.x * 0.32f, size.y * 0.32f, Mathf.Sin(ang) * size.z * 0.32f),
                                0.05f, 6, 4, false, Vector3.zero);
                }
            }
            else
            {
                // Flat plate: a dark box of the full size, with the studs and ridge below on bone.
                mesh.Submesh(Dark).Box(Vector3.zero, size, 0.07f);
                mesh.Submesh(Bone);
                // six rivets in two rows
                for (int i = 0; i < 6; i++)
                {
                    // i % 3 − 1 gives columns −1, 0, 1, and i < 3 picks the top row; for the chest
                    // plate (1.28 × 1.02 × 0.24) the studs sit at x = ±0.49 or 0, y = ±0.37, z =
                    // 0.13.
                    float x = (i % 3 - 1) * size.x * 0.38f;
                    float y = (i < 3 ? 1f : -1f) * size.y * 0.36f;
                    mesh.Sphere(new Vector3(x, y, size.z * 0.5f + 0.01f), 0.05f, 6, 4, false, Vector3.zero);
                }
                // a central ridge
                mesh.Box(new Vector3(0f, 0f, size.z * 0.5f + 0.006f), new Vector3(size.x * 0.1f, size.y * 0.7f, 0.02f), 0.005f);
            }
            Visual(b, "Mesh", go.transform, mesh, b.Mats);

            // The domes get a collider 90% of the nominal size (1.05 becomes 0.945); flat plates
            // use the full size.
            go.AddComponent<BoxCollider>().size = dome ? size * 0.9f : size;
            go.layer = Layers.Hitbox;
            var hb = go.AddComponent<Hitbox>();
            // Hits on plates count as Body against the shared target, while the BossPart below
            // tracks the plate on its own.
            hb.Configure(b.Target, HitZone.Body, 1f);
            // Armor parts get float.MaxValue health here.
            go.AddComponent<BossPart>().Configure(BossPartKind.Armor, name, hb, float.MaxValue);
            // Registered under the plate's name, the same name Create uses for the core lookup.
            b.Rig.Add(name, go.transform);
        }

        private static Transform Socket(BossRig rig, Vector3 pos)
        {
            // A bare transform under the rig marking where held objects go; every builder calls
            // this once at the end.
            var t = new GameObject("HandSocket").transform;
            t.SetParent(rig.Rig, false);
            t.localPosition = pos;
            return t;
        }

        // ------------------------------------------------------------------ projectiles

        /// <summary>Thrown Bloater gob — a puffy ball with a sulphurous core.</summary>
        public GameObject CreateGlob(BossDefinition def, float size)
        {
            // The glob is not parented or linked to any boss.
            var go = new GameObject("Glob");
            var m = new MeshBuilder();
            // size is the glob's diameter: the main sphere's radius is size × 0.5, and the two
            // lumps scale with it.
            m.Submesh(0).Sphere(Vector3.zero, size * 0.5f, 10, 7, false, Vector3.zero);
            m.Submesh(1).Sphere(new Vector3(size * 0.28f, size * 0.1f, 0f), size * 0.2f, 6, 4, false, Vector3.zero);
            m.Sphere(new Vector3(-size * 0.22f, -size * 0.18f, size * 0.1f), size * 0.16f, 6, 4, false, Vector3.zero);
            // Material order matches the submeshes: 0 is the emissive glow for the main ball, 1 is
            // the olive colour for the two small lumps.
            m.ToRenderer(go, new[] { _materials.GetEmissive(def.Glow, 3.5f, 0.6f), _materials.Get(new Color(0.30f, 0.36f, 0.12f), 0.6f, 0f) },
                         "Glob", UnityEngine.Rendering.ShadowCastingMode.Off);
            go.AddComponent<OwnedMeshes>();
            return go;
        }

        /// <summary>
        /// A rock the Hurler has dug up and is holding above its head. It is part of the boss, so it has
        /// its own health: smash it on your way up and it falls short.
        /// </summary>
        public GameObject CreateDebris(int seed, Target target, float health, out BossPart part)
        {
            var go = new GameObject("Debris");
            // The same seed always produces the same slab.
            var rand = new System.Random(seed);
            var mesh = new MeshBuilder();
            // a slab of concrete, roughly a metre and a half across
            float sx = 1.1f + (float)rand.NextDouble() * 0.3f;
            float sy = 0.75f + (float)rand.NextDouble() * 0.25f;
            float sz = 0.9f + (float)rand.NextDouble() * 0.3f;
            mesh.Submesh(0).Box(Vector3.zero, new Vector3(sx, sy, sz),
                                Quaternion.Euler(4f, 10f, -6f), 0.1f);
            // a second, smaller lump wedged on top — the boss shoved anything it could lift
            mesh.Box(new Vector3(sx * 0.3f, sy * 0.45f, 0.1f), new Vector3(sx * 0.5f, sy * 0.4f, sz * 0.6f),
                     Quaternion.Euler(-12f, 30f, 8f), 0.06f);
            // and one hanging off the side
            mesh.Submesh(1).Box(new Vector3(-sx * 0.3f, -sy * 0.3f, sz * 0.2f), new Vector3(sx * 0.45f, sy * 0.35f, sz * 0.5f),
                                Quaternion.Euler(10f, -20f, 14f), 0.05f);
            // a bit of rebar sticking out
            mesh.Submesh(2).Box(new Vector3(0f, sy * 0.5f + 0.02f, 0f), new Vector3(sx * 0.9f, 0.05f, 0.08f),
                                Quaternion.Euler(0f, 30f, 0f), 0f);
            // Three materials, one for each of submeshes 0, 1 and 2: concrete, brown, and the dark
            // rebar with non-zero second and third arguments.
            mesh.ToRenderer(go, new[]
            {
                _materials.Get(new Color(0.45f, 0.43f, 0.4f), 0.1f, 0f),
                _materials.Get(new Color(0.42f, 0.3f, 0.2f), 0.1f, 0f),
                _materials.Get(new Color(0.25f, 0.25f, 0.27f), 0.5f, 0.6f),
            }, "Debris", UnityEngine.Rendering.ShadowCastingMode.On);
            go.AddComponent<OwnedMeshes>();

            // part is always assigned, and stays null when no target is given.
            part = null;
            // With a target, the slab becomes hittable: it goes on the hitbox layer and gets a
            // collider 5% larger than the main box, a Body-zone Hitbox and a Held BossPart.
            if (target != null)
            {
                go.layer = Layers.Hitbox;
                go.AddComponent<BoxCollider>().size = new Vector3(sx, sy, sz) * 1.05f;
                var hb = go.AddComponent<Hitbox>();
                hb.Configure(target, HitZone.Body, 1f);
                part = go.AddComponent<BossPart>();
                // health is passed through unchanged; unlike WeakSpot, there is no float.MaxValue
                // substitution for zero.
                part.Configure(BossPartKind.Held, "Held", hb, health);
            }
            return go;
        }
    }
}
