/*
 * Assembles a complete husk GameObject from a HuskVariant: a target with the variant's health, a
 * tilted rig holding capsule and sphere hitboxes, mesh visuals and two arms, then a Bot, a
 * NavMeshAgent and optional audio. The object is built while inactive and switched on only once
 * every component is wired, so their Unity start-up callbacks see a finished husk. Materials come
 * from the shared MaterialLibrary; the serial counter names each husk and varies its avoidance
 * priority.
 */
using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets.Behaviours;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Targets.Husks
{
    // Builds fully wired husks from a `HuskVariant`: body and head hitboxes, visuals,
    // arms, bot, nav agent and, when an audio director is set, husk audio.
    public sealed class HuskFactory
    {
        /// <summary>
        /// Shared by every husk kind, unlike body, head and arm colours, which come from the
        /// variant.
        /// </summary>
        static readonly Color ClothColor = new Color(0.23f, 0.2f, 0.17f);
        static readonly Color EyeColor = new Color(1f, 0.12f, 0.04f);
        const float Smoothness = 0.05f;

        readonly MaterialLibrary _materials;
        readonly BotContext _context;
        readonly int _agentTypeId;
        int _serial;

        public EnemyAudioDirector AudioDirector { get; set; }

        public HuskFactory(MaterialLibrary materials, BotContext context, int agentTypeId)
        {
            _materials = materials;
            _context = context;
            _agentTypeId = agentTypeId;
        }

        public Husk Create(HuskVariant variant, Vector3 feetPosition, Quaternion rotation,
            Transform parent)
        {
            // The serial is read for the name and then incremented, so the first husk is named
            // with 0 and the counter is 1 afterwards.
            var go = new GameObject($"Husk_{variant.kind}_{_serial++}");
            go.SetActive(false);                          // body gets added before the bot wakes
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(feetPosition, rotation);

            var target = go.AddComponent<Target>();
            target.Configure(variant.maxHealth);

            var rig = new GameObject("Rig").transform;
            rig.SetParent(go.transform, false);
            // Tilting the rig rather than the root leans body, head and arms together while the
            // root keeps the feet position and the facing passed in.
            rig.localRotation = Quaternion.Euler(variant.hunchDegrees, 0f, 0f);

            // Only the head hitbox gets a visible material; the body hitbox renderer is hidden and
            // its look comes from the attached body mesh.
            var head = _materials.GetEmissive(variant.headColor, 0.22f, 0.25f);
            var materials = new[]
            {
                _materials.Get(variant.bodyColor, 0.15f, 0f),       // [0] skin
                _materials.Get(ClothColor, Smoothness, 0f),       // [1] cloth
                _materials.Get(variant.armColor * 0.85f, 0.2f, 0f)  // [2] sleeves
            };

            // Body. The capsule primitive is 2 units tall, so scale.y = height * 0.5.
            var bodyGo = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            bodyGo.name = "Body";
            bodyGo.transform.SetParent(rig, false);
            var bodyDiameter = variant.bodyRadius * 2f;
            bodyGo.transform.localPosition = new Vector3(0f, variant.bodyHeight * 0.5f, 0f);
            bodyGo.transform.localScale = new Vector3(bodyDiameter, variant.bodyHeight * 0.5f, bodyDiameter);
            // A null material disables the capsule's own renderer, leaving it as an invisible
            // collider on the hitbox layer.
            SetupHitbox(bodyGo, target, HitZone.Body, material: null);
            BotFactory.AttachVisual("BodyVisual", rig, FigureMeshes.HuskBody(variant), materials,
                true);

            // Head.
            var headGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            headGo.name = "Head";
            headGo.transform.SetParent(rig, false);
            // The head sits at HeadCenterHeight and is pushed forward by headForward; for the
            // default walker that is 1.45 + 0.02 + 0.15 = 1.62 m up and 0.06 m forward.
            headGo.transform.localPosition = new Vector3(0f, variant.HeadCenterHeight, variant.headForward);
            headGo.transform.localScale = Vector3.one * variant.headDiameter;
            SetupHitbox(headGo, target, HitZone.Head, head);
            BotFactory.AttachVisual("Face", headGo.transform, FigureMeshes.HuskFace(), new[]
            {
                _materials.GetEmissive(EyeColor, 4f, 0.5f),
                _materials.Get(new Color(0.08f, 0.07f, 0.06f), 0.1f, 0f)
            }, false);

            var armL = CreateArm("ArmL", rig, variant, side: -1f, materials);
            var armR = CreateArm("ArmR", rig, variant, side:  1f, materials);

            var bot = go.AddComponent<Bot>();
            bot.Initialize(target, bodyGo.transform, headGo.transform, _context);

            var agent = go.AddComponent<NavMeshAgent>();
            // The agent is added disabled; nothing in this factory turns it on.
            agent.enabled = false;
            agent.agentTypeID = _agentTypeId;
            // Never below 0.3 m; a default walker gets 0.28 + 0.08 = 0.36 m.
            agent.radius = Mathf.Max(0.3f, variant.bodyRadius + 0.08f);
            // Reaches the top of the head: for the walker 1.62 + 0.15 = 1.77 m.
            agent.height = variant.HeadCenterHeight + variant.headDiameter * 0.5f;
            agent.baseOffset = 0f;
            agent.speed = variant.speed;
            agent.acceleration = variant.speed * 6f;
            // With zero angular speed and updateRotation off, the agent never turns the transform;
            // it only moves it.
            agent.angularSpeed = 0f;
            agent.updateRotation = false;
            agent.updateUpAxis = false;
            agent.autoBraking = false;
            agent.autoRepath = true;
            agent.stoppingDistance = 0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            // Uses the already-incremented serial, so values cycle through 30 to 70; the first
            // husk gets 30 + 17 % 41 = 47, the second 30 + 34 = 64.
            agent.avoidancePriority = 30 + (_serial * 17) % 41;

            var husk = go.AddComponent<Husk>();
            husk.Initialize(bot, variant, agent, rig, armL, armR);

            HuskAudio huskAudio = null;
            if (AudioDirector != null)
            {
                huskAudio = go.AddComponent<HuskAudio>();
                huskAudio.Initialize(AudioDirector, variant, target);
            }

            // Audio is initialised before activation and the spawn sound is played only after the
            // object is live.
            go.SetActive(true);
            if (huskAudio != null)
                huskAudio.PlaySpawn();
            return husk;
        }

        /// <summary>
        /// Builds one arm pivot under the rig at the shoulder, posed at rest, with the arm mesh
        /// attached; the returned transform is handed to the Husk so it can be re-posed later.
        /// </summary>
        Transform CreateArm(string name, Transform rig, HuskVariant variant, float side, Material[] materials)
        {
            var arm = new GameObject(name).transform;
            arm.SetParent(rig, false);
            // Shoulders sit just outside the body, 0.7 of the arm radius past its surface and 0.12
            // m below its top; for the walker that is x = ±0.3255 and y = 1.33.
            arm.localPosition = new Vector3(side * (variant.bodyRadius + variant.armRadius * 0.7f),
                variant.bodyHeight - 0.12f, 0f);
            arm.localRotation = RestArmRotation(variant, side);
            BotFactory.AttachVisual("Mesh", arm, FigureMeshes.HuskArm(variant), materials, true);
            return arm;
        }

        /// <summary>
        /// Pitches the arm forward by the given degrees and rolls it 6 degrees, with the roll sign
        /// set by side (-1 left, 1 right).
        /// </summary>
        public static Quaternion ArmRotation(float forwardDegrees, float side) =>
            Quaternion.Euler(-forwardDegrees, 0f, side * 6f);

        public static Quaternion RestArmRotation(HuskVariant variant, float side) =>
            ArmRotation(variant.armForwardDegrees, side);

        /// <summary>
        /// Puts the primitive on the hitbox layer and links its collider to the target with the
        /// given zone.
        /// </summary>
        static void SetupHitbox(GameObject go, Target target, HitZone zone, Material material)
        {
            go.layer = Layers.Hitbox;
            var renderer = go.GetComponent<MeshRenderer>();
            if (material != null)
                renderer.sharedMaterial = material;
            else
                renderer.enabled = false;
            go.AddComponent<Hitbox>().Configure(target, zone, 1f);
        }
    }
}
