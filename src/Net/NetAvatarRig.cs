using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// The body drawn for a remote player: the combat mannequin in the player's colour, a visored
    /// head, the held gun, a nameplate with a health bar and the spawn-protection bubble. The two
    /// hitboxes are the sphere and capsule the host traces (<see cref="NetHitTest"/>, <see
    /// cref="AvatarShape"/>) and stay upright on the root, so a local hit and the host's verdict
    /// agree; only the visuals lean, aim and fall.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetAvatarRig : MonoBehaviour
    {
        private const float ShoulderHeight = 1.38f;
        private const float PlateHeight = 2.05f;
        private const float BarWidth = 0.56f;
        private const float BarHeight = 0.045f;
        /// <summary>Stride phase per metre moved: about one step every 0.8 m.</summary>
        private const float StridePerMetre = 3.9f;
        private const float FlashSeconds = 0.05f;
        private const float ShieldFadeSeconds = 0.2f;
        private const float ShieldFlashSeconds = 0.3f;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color JointColor = new Color(0.15f, 0.16f, 0.19f);
        private static readonly Color VisorColor = new Color(0.06f, 0.07f, 0.09f);
        private static readonly Color FlashColor = new Color(1f, 0.78f, 0.42f);
        private static readonly Color BarBackColor = new Color(0.05f, 0.05f, 0.06f);
        private static readonly Color BarHealthyColor = new Color(0.35f, 0.95f, 0.45f);
        private static readonly Color BarLowColor = new Color(1f, 0.3f, 0.22f);

        // Hand rest positions in the aim pivot's space (the right shoulder line): carried at the
        // chest, or raised to the eye line when aiming.
        private static readonly Vector3 HipHand = new Vector3(0.2f, -0.12f, 0.32f);
        private static readonly Vector3 AimHand = new Vector3(0.06f, 0.1f, 0.4f);
        private static readonly Vector3 ShieldScale = new Vector3(1.15f, 2f, 1.15f);

        /// <summary>
        /// A unit sphere (radius 0.5) and a unit box, shared by every rig: heads, the flash, the
        /// bubble and the health bar are scaled copies.
        /// </summary>
        private static Mesh _sphere;
        private static Mesh _box;

        private MaterialLibrary _materials;
        private Transform _visual;
        private Transform _aim;
        private Transform _head;
        private Transform _hand;
        private Transform _muzzle;
        private Transform _flash;
        private Transform _shield;
        private Transform _plate;
        private Transform _barFill;
        private MeshRenderer _figure;
        private MeshRenderer _headRenderer;
        private MeshRenderer _barRenderer;
        private Material _shieldMaterial;
        private TextMesh _label;
        private GunRig _gun;
        private Color _color;

        private bool _visible = true;
        private bool _plateWanted;
        private bool _dead;
        private bool _headshot;
        private float _deathTime;
        private Vector3 _fallAxis = Vector3.right;
        private float _stride;
        private float _reload;
        private float _kick;
        private float _flashUntil;
        private float _shieldLevel;
        private float _shieldFlash;

        public SphereCollider HeadCollider { get; private set; }
        public CapsuleCollider BodyCollider { get; private set; }

        /// <summary>The held gun's muzzle, or a point ahead of the empty hand.</summary>
        public Transform Muzzle => _gun != null && _gun.Muzzle != null ? _gun.Muzzle : _muzzle;

        /// <summary>
        /// Builds the body under <paramref name="parent"/> with its feet at the parent's origin.
        /// </summary>
        public static NetAvatarRig Create(Transform parent, MaterialLibrary materials, Color color, string name)
        {
            var go = new GameObject("Avatar");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<NetAvatarRig>();
            rig.Build(materials, color, name);
            return rig;
        }

        private void Build(MaterialLibrary materials, Color color, string name)
        {
            _materials = materials;
            _color = color;
            Transform root = transform;

            // Hitboxes: the head sphere sits just above the body capsule, as on the host.
            var head = Node("HeadHitbox", root, new Vector3(0f, AvatarShape.HeadCenterY, 0f));
            head.gameObject.layer = Layers.Hitbox;
            HeadCollider = head.gameObject.AddComponent<SphereCollider>();
            HeadCollider.radius = AvatarShape.HeadRadius;
            float bodyHeight = AvatarShape.BodyTop - AvatarShape.BodyBottom;
            var body = Node("BodyHitbox", root, new Vector3(0f, AvatarShape.BodyBottom + bodyHeight * 0.5f, 0f));
            body.gameObject.layer = Layers.Hitbox;
            BodyCollider = body.gameObject.AddComponent<CapsuleCollider>();
            BodyCollider.radius = AvatarShape.BodyRadius;
            BodyCollider.height = bodyHeight;
            BodyCollider.direction = 1;

            // Everything drawn hangs off one node with its origin at the feet, so a fall pivots
            // there.
            _visual = Node("Visual", root, Vector3.zero);
            _figure = BotFactory.AttachVisual("Mannequin", _visual,
                FigureMeshes.Mannequin(AvatarShape.BodyTop, AvatarShape.BodyRadius), FigureMaterials(color), shadows: true)
                .GetComponent<MeshRenderer>();

            // The head is a unit sphere scaled to the hitbox, so the visor fits it as it fits a
            // bot's head.
            _head = Node("Head", _visual, new Vector3(0f, AvatarShape.HeadCenterY, 0f));
            _head.localScale = Vector3.one * (AvatarShape.HeadRadius * 2f);
            _headRenderer = BotFactory.AttachVisual("Skull", _head, Sphere(), new[] { HeadMaterial(color) }, shadows: true)
                .GetComponent<MeshRenderer>();
            BotFactory.AttachVisual("Visor", _head, FigureMeshes.Visor(), new[] { materials.Get(VisorColor, 0.85f) }, shadows: false);

            _aim = Node("Aim", _visual, new Vector3(0f, ShoulderHeight, 0f));
            _hand = Node("Hand", _aim, HipHand);
            _muzzle = Node("Muzzle", _hand, new Vector3(0f, 0.03f, 0.3f));

            _flash = BotFactory.AttachVisual("MuzzleFlash", _visual, Sphere(), new[] { materials.GetEmissive(FlashColor, 6f) }, shadows: false);
            _flash.localScale = Vector3.one * 0.12f;
            _flash.gameObject.SetActive(false);

            // The bubble owns its material: its alpha follows the fade and the flash.
            _shieldMaterial = materials.CreateAlphaBlended(null, ShieldColor(0f));
            _shield = BotFactory.AttachVisual("Shield", root, Sphere(), new[] { _shieldMaterial }, shadows: false);
            _shield.localPosition = new Vector3(0f, ShieldScale.y * 0.5f - 0.05f, 0f);
            _shield.localScale = ShieldScale;
            _shield.gameObject.SetActive(false);

            // Nameplate: the name over a health bar, turned to the camera each frame.
            _plate = Node("Plate", root, new Vector3(0f, PlateHeight, 0f));
            var label = Node("Name", _plate, new Vector3(0f, 0.13f, 0f));
            _label = label.gameObject.AddComponent<TextMesh>();
            _label.text = name;
            _label.fontSize = 48;
            _label.characterSize = 0.035f;
            _label.anchor = TextAnchor.MiddleCenter;
            _label.alignment = TextAlignment.Center;
            _label.fontStyle = FontStyle.Bold;
            _label.color = color;
            var back = BotFactory.AttachVisual("BarBack", _plate, Box(), new[] { materials.GetUnlit(BarBackColor) }, shadows: false);
            back.localScale = new Vector3(BarWidth + 0.03f, BarHeight + 0.025f, 0.01f);
            // The fill grows from the bar's left end: its pivot is scaled, its box sits right of it.
            _barFill = Node("BarFill", _plate, new Vector3(-BarWidth * 0.5f, 0f, -0.008f));
            var fill = BotFactory.AttachVisual("Fill", _barFill, Box(), new[] { materials.GetUnlit(BarHealthyColor) }, shadows: false);
            fill.localPosition = new Vector3(0.5f, 0f, 0f);
            _barRenderer = fill.GetComponent<MeshRenderer>();
            SetHealthFraction(1f);
            _plate.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            DestroyGun();
            if (_shieldMaterial != null) { Destroy(_shieldMaterial); }
        }

        // === Looks ===

        public void SetName(string name) => _label.text = name;

        public void SetNameplateVisible(bool visible)
        {
            _plateWanted = visible;
            RefreshPlate();
        }

        public void SetColor(Color color)
        {
            _color = color;
            _figure.sharedMaterials = FigureMaterials(color);
            _headRenderer.sharedMaterial = HeadMaterial(color);
            _label.color = color;
        }

        /// <summary>Shows or hides the drawn body. The hitboxes are the caller's to switch.</summary>
        public void SetVisible(bool visible)
        {
            if (_visible == visible) { return; }
            _visible = visible;
            _visual.gameObject.SetActive(visible);
            if (!visible) { _shield.gameObject.SetActive(false); }
            RefreshPlate();
        }

        /// <summary>0..1 of full health, shown on the nameplate's bar.</summary>
        public void SetHealthFraction(float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            _barFill.localScale = new Vector3(BarWidth * fraction, BarHeight, 0.012f);
            // The bar turns red at a third of full health or less.
            _barRenderer.sharedMaterial = _materials.GetUnlit(fraction <= 0.34f ? BarLowColor : BarHealthyColor);
        }

        /// <summary>
        /// Replaces the held gun with the model for <paramref name="viewmodelId"/> in
        /// <paramref name="finish"/>; no id leaves the hand empty.
        /// </summary>
        public void SetWeapon(string viewmodelId, string finish)
        {
            DestroyGun();
            if (string.IsNullOrEmpty(viewmodelId)) { return; }
            _gun = GunModels.Build(viewmodelId, _hand, _materials, 0, false, finish);
            // The gun's meshes were built for this rig alone and go with it.
            OwnedMeshes.Attach(_gun.Root);
        }

        private void DestroyGun()
        {
            if (_gun == null) { return; }
            if (_gun.Root != null) { Destroy(_gun.Root); }
            for (int i = 0; i < _gun.OwnedMaterials.Count; i++)
            {
                if (_gun.OwnedMaterials[i] != null) { Destroy(_gun.OwnedMaterials[i]); }
            }
            _gun = null;
        }

        // === Events ===

        public void PlayFire()
        {
            _kick = 1f;
            if (!_visible || _dead) { return; }
            _flash.position = Muzzle.position;
            _flash.gameObject.SetActive(true);
            _flashUntil = Time.time + FlashSeconds;
        }

        /// <summary>A hit the spawn protection absorbed: the bubble flares.</summary>
        public void FlashShield() => _shieldFlash = 1f;

        /// <summary>
        /// Fades the spawn-protection bubble toward <paramref name="on"/> and lets a flare die
        /// down. Called every frame.
        /// </summary>
        public void UpdateShield(bool on, float deltaTime)
        {
            _shieldLevel = Mathf.MoveTowards(_shieldLevel, on ? 1f : 0f, deltaTime / ShieldFadeSeconds);
            _shieldFlash = Mathf.MoveTowards(_shieldFlash, 0f, deltaTime / ShieldFlashSeconds);
            float alpha = 0.16f * _shieldLevel + 0.4f * _shieldFlash;
            bool show = _visible && alpha > 0.005f;
            if (_shield.gameObject.activeSelf != show) { _shield.gameObject.SetActive(show); }
            if (!show) { return; }
            _shieldMaterial.SetColor(BaseColorId, ShieldColor(alpha));
            _shield.localScale = ShieldScale * (1f + 0.06f * _shieldFlash);
        }

        /// <summary>
        /// Topples the body away from the shot, pivoting at the feet. A headshot falls faster and
        /// throws the head back.
        /// </summary>
        public void Die(bool headshot, Vector3 direction)
        {
            _dead = true;
            _headshot = headshot;
            _deathTime = 0f;
            Vector3 away = transform.InverseTransformDirection(direction);
            away.y = 0f;
            // With no usable direction the body falls backwards.
            if (away.sqrMagnitude < 1e-4f) { away = Vector3.back; }
            // Turning about up × away carries the top of the body toward away.
            _fallAxis = Vector3.Cross(Vector3.up, away.normalized);
            _flash.gameObject.SetActive(false);
            RefreshPlate();
        }

        /// <summary>Stands the body back up; the next pose places it.</summary>
        public void Revive()
        {
            _dead = false;
            _visual.localPosition = Vector3.zero;
            _visual.localRotation = Quaternion.identity;
            _head.localRotation = Quaternion.identity;
            RefreshPlate();
        }

        // === Animation ===

        /// <summary>Leans and bobs the body with its movement and carries the gun for aim,
        /// sprint, reload and draw. A fallen body ignores poses.</summary>
        public void SetPose(in AvatarPose pose)
        {
            if (_dead) { return; }
            float dt = Time.deltaTime;
            Vector3 v = pose.LocalVelocity;
            float speed = new Vector2(v.x, v.z).magnitude;
            _stride += speed * dt * StridePerMetre;
            // Full stride motion at a run of 4 m/s; none in the air.
            float move = pose.Grounded ? Mathf.Clamp01(speed / 4f) : 0f;

            float lean = Mathf.Clamp(v.z * 1.5f, -6f, 10f) + pose.SprintBlend * 8f;
            float tilt = Mathf.Clamp(-v.x * 1.5f, -8f, 8f) + Mathf.Sin(_stride) * 3f * move;
            _visual.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Cos(_stride)) * 0.03f * move, 0f);
            _visual.localRotation = Quaternion.Euler(lean, 0f, tilt);

            // Positive pitch looks down. The gun follows the view; the head takes most of it.
            float pitch = Mathf.Clamp(pose.Pitch, -80f, 80f);
            _aim.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            _head.localRotation = Quaternion.Euler(pitch * 0.6f, 0f, 0f);

            _reload = Mathf.MoveTowards(_reload, pose.Reloading ? 1f : 0f, dt / 0.15f);
            // Sprinting carries the gun low and across unless aiming; a draw brings it up from
            // below.
            float low = pose.SprintBlend * (1f - pose.AimBlend);
            float draw = 1f - Mathf.Clamp01(pose.DrawBlend);
            Vector3 hand = Vector3.Lerp(HipHand, AimHand, pose.AimBlend);
            hand += new Vector3(-0.04f * low, -0.05f * low - 0.14f * draw, -0.06f * draw - 0.05f * _kick);
            _hand.localPosition = hand;
            _hand.localRotation = Quaternion.Euler(35f * low + 60f * draw + 20f * _reload - 8f * _kick,
                -25f * low, 35f * _reload);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            _kick = Mathf.MoveTowards(_kick, 0f, dt / 0.12f);
            if (_flash.gameObject.activeSelf && Time.time >= _flashUntil) { _flash.gameObject.SetActive(false); }

            if (_dead)
            {
                // Accelerates like a fall and stops just short of flat.
                _deathTime += dt;
                float t = Mathf.Clamp01(_deathTime / (_headshot ? 0.35f : 0.5f));
                _visual.localRotation = Quaternion.AngleAxis(86f * t * t, _fallAxis);
                if (_headshot) { _head.localRotation = Quaternion.Euler(-40f * t, 0f, 0f); }
            }

            if (_plate.gameObject.activeSelf)
            {
                Camera cam = Camera.main;
                // Forward points away from the camera, the way a TextMesh reads the right way round.
                if (cam != null) { _plate.rotation = Quaternion.LookRotation(_plate.position - cam.transform.position, Vector3.up); }
            }
        }

        // === Helpers ===

        private void RefreshPlate()
        {
            bool show = _plateWanted && _visible && !_dead;
            if (_plate.gameObject.activeSelf != show) { _plate.gameObject.SetActive(show); }
        }

        /// <summary>Slot order is the mannequin's: body, joints, plates.</summary>
        private Material[] FigureMaterials(Color color)
        {
            return new[]
            {
                _materials.Get(color, 0.30f),
                _materials.Get(JointColor, 0.35f, 0.2f),
                _materials.Get(Color.Lerp(color, Color.white, 0.45f), 0.40f),
            };
        }

        private Material HeadMaterial(Color color) => _materials.Get(Color.Lerp(color, Color.white, 0.25f), 0.45f);

        private Color ShieldColor(float alpha)
        {
            Color c = Color.Lerp(_color, Color.white, 0.5f);
            c.a = alpha;
            return c;
        }

        private static Transform Node(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private static Mesh Sphere()
        {
            // A destroyed mesh compares equal to null, so it is rebuilt.
            if (_sphere == null) { _sphere = Shared(new MeshBuilder().Sphere(Vector3.zero, 0.5f, 14, 9), "AvatarSphere"); }
            return _sphere;
        }

        private static Mesh Box()
        {
            if (_box == null) { _box = Shared(new MeshBuilder().Box(Vector3.zero, Vector3.one), "AvatarBox"); }
            return _box;
        }

        private static Mesh Shared(MeshBuilder builder, string name)
        {
            Mesh mesh = builder.ToMesh(name);
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Runs before scene load at every play start, so no mesh from a previous session is
        /// handed out when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _sphere = null;
            _box = null;
        }
    }
}
