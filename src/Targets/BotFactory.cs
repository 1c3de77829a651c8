/*
 * Builds each bot in code: a root holding Target and Bot, a scaled capsule for the body and a
 * scaled sphere for the head, each given a Hitbox that reports to the same Target, and extra
 * visual meshes hung beneath them. Materials are fetched once in the constructor and shared by
 * every bot this factory creates. Create sets up health before building parts, then passes body,
 * head and the shared context to Bot.Initialize, and adds step audio bound to that Target last.
 * The body primitive's renderer is switched off so it acts only as a collider, while a separate
 * mannequin mesh draws the figure.
 */
using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Targets
{
    /// <summary>
    /// Constructs bot GameObjects with procedural capsule+sphere bodies and per-part hitboxes.
    /// </summary>
    public sealed class BotFactory
    {
        private readonly BotBlueprint _blueprint;
        private readonly BotContext _context;
        private readonly Material[] _figureMaterials;
        private readonly Material _headMaterial;        // emissive readout
        private readonly Material _visorMaterial;       // flat dark glass
        /// <summary>
        /// Only feeds the GameObject name; each Create increments it, so one factory names its bots
        /// Bot_0, Bot_1, Bot_2 and so on.
        /// </summary>
        private int _serial;

        public BotFactory(BotBlueprint blueprint, MaterialLibrary materials, Palette palette, BotContext context)
        {
            _blueprint = blueprint;
            _context   = context;
            // Becomes the mannequin renderer's sharedMaterials, which Unity maps to submeshes by
            // index: body colour, a dark metallic tone, then the body colour moved 45% toward
            // white.
            _figureMaterials = new[]
            {
                materials.Get(palette.botBody, smoothness: 0.30f),
                materials.Get(new Color(0.15f, 0.16f, 0.19f), smoothness: 0.35f, metallic: 0.2f),
                materials.Get(Color.Lerp(palette.botBody, Color.white, 0.45f), smoothness: 0.40f),
            };
            // Applied straight to the head primitive's renderer, so unlike the body the head
            // hitbox mesh stays visible.
            _headMaterial   = materials.GetEmissive(palette.botHead, smoothness: 0.45f, intensity: 0.35f);
            _visorMaterial  = materials.Get(new Color(0.06f, 0.07f, 0.09f), smoothness: 0.85f);
        }

        public BotBlueprint Blueprint => _blueprint;
        public BotContext   Context   => _context;

        /// <summary>
        /// Spawns a bot with its feet at <paramref name="feetPosition"/>.
        /// </summary>
        public Bot Create(Vector3 feetPosition, Quaternion rotation, Transform parent)
        {
            // The parent is set with local values kept, but SetPositionAndRotation then works in
            // world space, so feetPosition and rotation are world values whatever the parent is.
            var root = new GameObject($"Bot_{_serial++}");
            root.transform.SetParent(parent, worldPositionStays: false);
            root.transform.SetPositionAndRotation(feetPosition, rotation);

            var target = root.AddComponent<Target>();
            target.Configure(_blueprint.maxHealth);

            // Body capsule - Primitive is 2 units tall at scale 1, 1 unit wide.
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            body.transform.SetParent(root.transform, worldPositionStays: false);
            float bodyDiameter = _blueprint.bodyRadius * 2f;
            body.transform.localPosition = new Vector3(0f, _blueprint.bodyHeight * 0.5f, 0f);
            // Unity's capsule is 2 units tall at scale 1, so a Y scale of bodyHeight * 0.5 gives
            // full height bodyHeight, and centring at half height puts its base at the root. With
            // defaults: Y scale 0.725, centre 0.725, X/Z scale 0.56.
            body.transform.localScale    = new Vector3(bodyDiameter, _blueprint.bodyHeight * 0.5f, bodyDiameter);
            // Passing no material disables the body's renderer, leaving only its collider for
            // hits.
            SetupHitbox(body, target, HitZone.Body, null, _blueprint.bodyDamageMultiplier);
            AttachMannequin(body.transform);

            // Head sphere. The sphere's pivot is its CENTRE - so the bot's aim point sits here.
            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            head.transform.SetParent(root.transform, worldPositionStays: false);
            // Defaults give a centre of 1.45 + 0.02 + 0.15 = 1.62. The sphere primitive is 1 unit
            // across, so scaling by headDiameter gives 0.3 and its bottom sits at 1.47, just clear
            // of the capsule top at 1.45.
            head.transform.localPosition = new Vector3(0f, _blueprint.HeadCenterHeight, 0f);
            head.transform.localScale    = Vector3.one * _blueprint.headDiameter;
            SetupHitbox(head, target, HitZone.Head, _headMaterial, 1f);

            // The head's emissive readout rides its hitbox mesh; the visor sits on top of it.
            AttachVisual("Visor", head.transform, FigureMeshes.Visor(), new[] { _visorMaterial }, shadows: false);

            // Added after the parts exist so Initialize can receive them; Initialize also hooks
            // the Target's death event.
            var bot = root.AddComponent<Bot>();
            bot.Initialize(
                target: target,
                body: body.transform,
                head: head.transform,
                context: _context);

            root.AddComponent<BotStepAudio>().Initialize(target);

            return bot;
        }

        /// <summary>
        /// Attaches the figure mesh to the body primitive. The primitive supplies the collider;
        /// the figure hangs off it with scale and position undone.
        /// </summary>
        private void AttachMannequin(Transform body)
        {
            Transform t = AttachVisual("Mannequin", body, FigureMeshes.Mannequin(_blueprint.bodyHeight, _blueprint.bodyRadius), _figureMaterials, shadows: true);
            // A child of the body inherits its scale and offset; inverting both puts the mannequin
            // back at unit scale with its origin on the root, where its mesh is built from
            // bodyHeight and bodyRadius.
            Vector3 parentScale = body.localScale;
            Vector3 parentPos   = body.localPosition;
            t.localScale    = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
            // With defaults the body sits at y 0.725 with Y scale 0.725, so the local Y is -0.725
            // / 0.725 = -1, which after the parent's scale becomes -0.725 in root space.
            t.localPosition = new Vector3(-parentPos.x / parentScale.x, -parentPos.y / parentScale.y, -parentPos.z / parentScale.z);
        }

        internal static Transform AttachVisual(string name, Transform parent, Mesh mesh,
                                              Material[] materials, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, worldPositionStays: false);
            // Layers aren't inherited, so visual children are put on layer 0 (Default) rather than
            // the Hitbox layer their parent part uses.
            go.layer = 0;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Shared materials are assigned, so every bot's visuals reference the factory's
            // material instances.
            mr.sharedMaterials = materials;
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On
                                 : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private static void SetupHitbox(GameObject go, Target target, HitZone zone,
                                        Material material, float multiplier)
        {
            // Keeps the primitive's own collider and puts it on the Hitbox layer; the Hitbox then
            // routes hits for this zone to the shared Target with the given damage multiplier.
            go.layer = Layers.Hitbox;
            var renderer = go.GetComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            else renderer.enabled = false; // collider-only node
            var hitbox = go.AddComponent<Hitbox>();
            hitbox.Configure(target, zone, multiplier);
        }
    }
}
