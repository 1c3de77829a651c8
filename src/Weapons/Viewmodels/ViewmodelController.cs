using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Weapons.Viewmodels
{
    /// <summary>
    /// The held gun: builds the equipped weapon's model with hands and its finish, poses it by
    /// its <see cref="ViewmodelProfile"/> between hip and sights, and adds kick, look sway,
    /// movement bob, the sprint pose, reload and draw motion, the action cycle, the muzzle flash
    /// and the weapon foley. It is drawn by its own overlay camera and hides while scoped.
    /// </summary>
    public sealed class ViewmodelController : MonoBehaviour, IMuzzleSource
    {
        [SerializeField] private float drawDrop = 0.22f;
        [SerializeField] private float drawPitchDegrees = 30f;
        [SerializeField] private float reloadDrop = 0.03f;
        [Tooltip("Seconds the reload pose takes to come in and to settle back.")]
        [SerializeField] private float reloadBlendTime = 0.15f;

        private HitscanWeapon _weapon;
        private WeaponAds _ads;
        private IWeaponCarrier _carrier;
        private Transform _aimPivot;
        private Camera _camera;
        private Camera _overlay;
        private MaterialLibrary _materials;
        private ViewmodelSettings _settings;
        private int _layer;

        /// <summary>
        /// One rig per viewmodel id, built on first equip and kept with the finish it was built
        /// with, so a changed finish rebuilds it on the next equip.
        /// </summary>
        private readonly Dictionary<string, GunRig> _rigs = new Dictionary<string, GunRig>(8);
        private readonly Dictionary<string, WeaponFinish> _rigFinishes = new Dictionary<string, WeaponFinish>(8);
        private GunRig _current;
        private bool _hidden;

        private Vector3 _kick, _kickVelocity;
        private Vector3 _swayPosition, _swayPositionVelocity;
        private Vector3 _swayEuler, _swayEulerVelocity;
        private Quaternion _lastAim = Quaternion.identity;
        private bool _wasGrounded = true;
        private float _lastVerticalSpeed;
        private float _bobPhase;
        private float _bobWeight;
        private float _strafeRoll;

        private float _reloadBlend;
        private float _reloadProgress;
        private float _reloadClock;
        private bool _wasReloading;
        private int _lastMag;
        private int _reloadCues;

        private bool _cycling;
        private int _cycleCues;

        private Transform _flash;
        private Light _flashLight;
        private Material _flashMaterial;
        private Mesh _flashMesh;
        private float _flashLeft;

        /// <summary>Hides the gun (death cam, build mode, capture shots); the overlay camera stays on.</summary>
        public bool Hidden
        {
            get => _hidden;
            set
            {
                _hidden = value;
                ApplyVisibility();
            }
        }

        public void Configure(HitscanWeapon weapon, WeaponAds ads, IWeaponCarrier carrier, Transform aimPivot,
            Camera camera, MaterialLibrary materials, RenderingService rendering, int layer, ViewmodelSettings settings)
        {
            _weapon = weapon;
            _ads = ads;
            _carrier = carrier;
            _aimPivot = aimPivot;
            _camera = camera;
            _materials = materials;
            _layer = layer;
            _settings = settings ?? new ViewmodelSettings();
            gameObject.layer = layer;
            if (_aimPivot != null) _lastAim = _aimPivot.rotation;

            BuildOverlayCamera(rendering);
            BuildFlash();

            _weapon.Equipped += OnEquipped;
            _weapon.Fired += OnFired;
            // The loadout is equipped before the viewmodel exists, so the gun already in hand is
            // built here; an instant equip plays no draw.
            if (_weapon.Instance != null) OnEquipped(_weapon.Instance);
        }

        /// <summary>
        /// The muzzle as the player sees it. The gun is drawn at the overlay's field of view, so
        /// the muzzle is moved to the point the world camera shows at the same place on screen.
        /// Without a visible gun it answers half a metre ahead of the eye.
        /// </summary>
        public bool TryGetTracerOrigin(out Vector3 origin)
        {
            Transform eye = _camera != null ? _camera.transform : transform;
            if (_current == null || _current.Muzzle == null || !_current.Root.activeInHierarchy)
            {
                origin = eye.position + eye.forward * 0.5f;
                return false;
            }

            Vector3 local = eye.InverseTransformPoint(_current.Muzzle.position);
            if (_camera != null && _overlay != null)
            {
                // Same depth, screen offset scaled by the ratio of the half-angle tangents. At 90°
                // world and 56° overlay the muzzle moves out by about 1.9 times.
                float scale = Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad)
                    / Mathf.Tan(_overlay.fieldOfView * 0.5f * Mathf.Deg2Rad);
                local.x *= scale;
                local.y *= scale;
            }
            origin = eye.TransformPoint(local);
            return true;
        }

        private void OnDestroy()
        {
            if (_weapon != null)
            {
                _weapon.Equipped -= OnEquipped;
                _weapon.Fired -= OnFired;
            }
            // The rig roots are children and go with this object (their meshes through
            // OwnedMeshes); the per-rig glass and the flash assets are freed here.
            foreach (GunRig rig in _rigs.Values) DestroyMaterials(rig);
            if (_flashMaterial != null) Destroy(_flashMaterial);
            if (_flashMesh != null) Destroy(_flashMesh);
        }

        private void BuildOverlayCamera(RenderingService rendering)
        {
            GameObject go = new GameObject("ViewmodelCamera");
            go.transform.SetParent(transform, false);
            go.layer = _layer;
            _overlay = go.AddComponent<Camera>();
            _overlay.fieldOfView = _settings.fieldOfView;
            _overlay.nearClipPlane = _settings.nearClip;
            _overlay.farClipPlane = _settings.farClip;
            _overlay.depth = _camera != null ? _camera.depth + 1f : 1f;
            // Set here as well so the gun still draws over the world without a rendering
            // service; AttachViewmodelCamera sets the same and stacks it on the world camera.
            _overlay.cullingMask = 1 << _layer;
            _overlay.clearFlags = CameraClearFlags.Depth;
            if (rendering != null) rendering.AttachViewmodelCamera(_overlay, 1 << _layer);
        }

        private void BuildFlash()
        {
            GameObject go = new GameObject("MuzzleFlash");
            go.transform.SetParent(transform, false);
            go.layer = _layer;
            // Two crossed quads facing along the barrel plus one facing the eye.
            MeshBuilder mesh = new MeshBuilder();
            mesh.QuadDoubleSided(new Vector3(-0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 1f), new Vector3(0.5f, 0f, 1f), new Vector3(0.5f, 0f, 0f));
            mesh.QuadDoubleSided(new Vector3(0f, -0.5f, 0f), new Vector3(0f, -0.5f, 1f), new Vector3(0f, 0.5f, 1f), new Vector3(0f, 0.5f, 0f));
            mesh.QuadDoubleSided(new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f));
            _flashMaterial = _materials.CreateAdditive(ProceduralTextures.MuzzleFlash(), Color.white, 4f);
            MeshRenderer renderer = mesh.ToRenderer(go, new[] { _flashMaterial }, "MuzzleFlash",
                UnityEngine.Rendering.ShadowCastingMode.Off, false);
            _flashMesh = go.GetComponent<MeshFilter>().sharedMesh;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            _flashLight = go.AddComponent<Light>();
            _flashLight.type = LightType.Point;
            _flashLight.range = _settings.flashLightRange;
            _flashLight.shadows = LightShadows.None;
            _flash = go.transform;
            go.SetActive(false);
        }

        private void OnEquipped(WeaponInstance instance)
        {
            // A null viewmodelId falls back to the definition id, as for pickups.
            var id = instance.Definition.viewmodelId ?? instance.Definition.id;
            var finish = WeaponFinishes.EquippedFor(id);
            if (_rigs.TryGetValue(id, out var rig) && _rigFinishes[id] != finish)
            {
                if (_flash.parent != transform) _flash.SetParent(transform, false);
                DestroyMaterials(rig);
                Destroy(rig.Root);
                _rigs.Remove(id);
                rig = null;
            }
            if (rig == null)
            {
                rig = GunModels.Build(id, transform, _materials, _layer, withHands: true);
                OwnedMeshes.Attach(rig.Root);
                _rigs[id] = rig;
                _rigFinishes[id] = finish;
            }

            if (_current != null && _current != rig) _current.Root.SetActive(false);
            _current = rig;
            if (_current.Muzzle != null)
            {
                _flash.SetParent(_current.Muzzle, false);
                _flash.localRotation = Quaternion.identity;
            }
            _flash.gameObject.SetActive(false);
            _flashLeft = 0f;

            // The new gun starts settled: no kick, reload or action cycle carried over.
            _kick = _kickVelocity = Vector3.zero;
            _reloadBlend = 0f;
            _wasReloading = false;
            _cycling = false;
            _lastMag = instance.Mag;
            ResetParts();
            ApplyVisibility();
            if (_weapon.IsDrawing) WeaponFoley.Play(FoleyCue.Draw);
        }

        private void OnFired(ShotInfo shot)
        {
            if (_current == null) return;
            var profile = _current.Profile;
            var blend = Smooth(_ads != null ? _ads.Blend : 0f);
            // Each shot displaces the recoil spring by one unit (the profile's peak values), less
            // when aimed; roll and yaw take a random side per shot.
            var scale = Mathf.Lerp(1f, profile.adsKickScale, blend);
            _kick += new Vector3(1f, Random.value < 0.5f ? -1f : 1f, Random.Range(-1f, 1f)) * scale;
            _kick = Vector3.Max(new Vector3(0f, -1.5f, -1.5f), Vector3.Min(_kick, new Vector3(1.5f, 1.5f, 1.5f)));

            _flashLeft = _settings.flashDuration;
            var size = 0.09f * profile.flashScale * Random.Range(0.85f, 1.15f);
            _flash.localScale = new Vector3(size, size, size * 1.6f);
            _flash.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            MaterialLibrary.SetHdrBaseColor(_flashMaterial, profile.flashColor, 4f);
            _flashLight.color = profile.flashColor;
            _flash.gameObject.SetActive(_current.Muzzle != null);

            if (profile.action == ActionAnimation.Pump || profile.action == ActionAnimation.Bolt)
            {
                _cycling = true;
                _cycleCues = 0;
            }
        }

        private void LateUpdate()
        {
            if (_current == null || _weapon == null) return;
            var dt = Time.deltaTime;
            var aim = _aimPivot != null ? _aimPivot.rotation : Quaternion.identity;
            var lookDelta = Quaternion.Inverse(_lastAim) * aim;
            _lastAim = aim;
            UpdateFlash(dt);
            // The pose pauses while the gun is out of sight and picks up where it left off.
            if (!ApplyVisibility()) return;

            var profile = _current.Profile;
            var blend = Smooth(_ads != null ? _ads.Blend : 0f);
            var motion = profile.swayScale * Mathf.Lerp(1f, _settings.adsMotionScale, blend);

            // Hip and sights.
            profile.AdsPose(out var adsPosition, out var adsRotation);
            var position = Vector3.Lerp(profile.hipPosition, adsPosition, blend);
            var rotation = Quaternion.Slerp(Quaternion.Euler(profile.hipEuler), adsRotation, blend);
            var euler = Vector3.zero;
            // The eyepiece disc would cover the sight picture, so it goes once half aimed.
            if (_current.Eyepiece != null && _current.Eyepiece.gameObject.activeSelf != blend < 0.5f)
                _current.Eyepiece.gameObject.SetActive(blend < 0.5f);
            _overlay.fieldOfView = Mathf.Lerp(_settings.fieldOfView, profile.adsFieldOfView, blend);

            // Recoil spring.
            Spring(ref _kick, ref _kickVelocity, Vector3.zero, _settings.recoilStiffness, _settings.recoilDamping, dt);
            position += new Vector3(0f, profile.kickUp * _kick.x, -profile.kickBack * _kick.x);
            euler += new Vector3(-profile.kickPitch * _kick.x, profile.kickYaw * _kick.z, profile.kickRoll * _kick.y);

            UpdateSway(lookDelta, motion, dt);
            position += _swayPosition;
            euler += _swayEuler;
            UpdateBob(motion, dt, ref position, ref euler);

            UpdateReload(dt);
            if (_reloadBlend > 0f)
            {
                // The gun rolls over and drops a little for the whole reload.
                position.y -= reloadDrop * _reloadBlend;
                euler.z += profile.reloadRoll * _reloadBlend;
                euler.x -= 8f * _reloadBlend;
            }

            if (_carrier != null)
            {
                var sprint = _carrier.SprintBlend * (1f - blend)
                    * Mathf.Lerp(1f, _settings.sprintPoseWhileReloading, _reloadBlend);
                position += _settings.sprintPosition * sprint;
                euler += _settings.sprintEuler * sprint;
            }

            var draw = _weapon.DrawProgress;
            if (draw < 1f)
            {
                var rise = 1f - Smooth(draw);
                position.y -= drawDrop * rise;
                euler.x += drawPitchDegrees * rise;
            }

            var root = _current.Root.transform;
            root.localPosition = position;
            root.localRotation = Quaternion.Euler(euler) * rotation;

            PoseParts(profile);
        }

        /// <summary>
        /// Shows the gun unless hidden or looking through a scope. Returns whether it is shown.
        /// </summary>
        private bool ApplyVisibility()
        {
            if (_current == null) return false;
            var visible = !_hidden && !(_ads != null && _ads.IsScoped);
            if (_current.Root.activeSelf != visible) _current.Root.SetActive(visible);
            return visible;
        }

        private void UpdateSway(Quaternion lookDelta, float motion, float dt)
        {
            // Each degree the view turns pushes the gun the other way; the springs pull it back.
            var delta = lookDelta.eulerAngles;
            var pitch = Mathf.DeltaAngle(0f, delta.x);
            var yaw = Mathf.DeltaAngle(0f, delta.y);
            _swayPosition += new Vector3(-yaw, pitch, 0f) * (_settings.swayPosition * motion);
            _swayEuler += new Vector3(-pitch, -yaw, yaw * 0.5f) * (_settings.swayRotation * motion);

            if (_carrier != null)
            {
                var grounded = _carrier.IsGrounded;
                // Landing dips the gun by the fall speed; leaving the ground upward lifts it.
                if (grounded && !_wasGrounded)
                    _swayPosition.y -= Mathf.Abs(Mathf.Min(0f, _lastVerticalSpeed)) * _settings.landKickPerMetrePerSecond * motion;
                else if (!grounded && _wasGrounded && _carrier.Velocity.y > 0.1f)
                    _swayPosition.y += _settings.jumpLift * motion;
                _wasGrounded = grounded;
                _lastVerticalSpeed = _carrier.Velocity.y;
            }

            var maxOffset = _settings.maxSwayOffset;
            var maxDegrees = _settings.maxSwayDegrees;
            _swayPosition = new Vector3(Mathf.Clamp(_swayPosition.x, -maxOffset, maxOffset),
                Mathf.Clamp(_swayPosition.y, -maxOffset, maxOffset), 0f);
            _swayEuler = new Vector3(Mathf.Clamp(_swayEuler.x, -maxDegrees, maxDegrees),
                Mathf.Clamp(_swayEuler.y, -maxDegrees, maxDegrees), Mathf.Clamp(_swayEuler.z, -maxDegrees, maxDegrees));
            Spring(ref _swayPosition, ref _swayPositionVelocity, Vector3.zero, _settings.swayStiffness, _settings.swayDamping, dt);
            Spring(ref _swayEuler, ref _swayEulerVelocity, Vector3.zero, _settings.swayStiffness, _settings.swayDamping, dt);
        }

        private void UpdateBob(float motion, float dt, ref Vector3 position, ref Vector3 euler)
        {
            var speedRatio = 0f;
            var side = 0f;
            var sprint = 0f;
            if (_carrier != null)
            {
                var velocity = _carrier.Velocity;
                var planar = Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
                var baseSpeed = Mathf.Max(0.1f, _carrier.BaseSpeed);
                sprint = _carrier.SprintBlend;
                if (_carrier.IsGrounded)
                {
                    speedRatio = Mathf.Clamp01(planar / baseSpeed);
                    // One full cycle (two steps) per bobStride metres, quicker when sprinting.
                    _bobPhase += planar * dt / Mathf.Max(0.1f, _settings.bobStride) * 2f * Mathf.PI
                        * Mathf.Lerp(1f, _settings.sprintBobRate, sprint);
                }
                if (_aimPivot != null) side = Mathf.Clamp(Vector3.Dot(velocity, _aimPivot.right) / baseSpeed, -1f, 1f);
            }

            // The weights ease in and out so the bob stops and starts without a jump.
            var ease = 1f - Mathf.Exp(-10f * dt);
            _bobWeight = Mathf.Lerp(_bobWeight, speedRatio, ease);
            _strafeRoll = Mathf.Lerp(_strafeRoll, side, ease);
            var amplitude = _bobWeight * motion * Mathf.Lerp(1f, _settings.sprintBobAmplitude, sprint);
            // Side to side once per cycle, down on each step.
            position.x += Mathf.Sin(_bobPhase) * _settings.bobHorizontal * amplitude;
            position.y -= Mathf.Abs(Mathf.Cos(_bobPhase)) * _settings.bobVertical * amplitude;
            euler.z += Mathf.Sin(_bobPhase) * _settings.bobRollDegrees * amplitude;
            euler.z -= _strafeRoll * _settings.strafeRollDegrees * motion;

            // Breathing at rest, fading out with movement.
            var breathe = _settings.breathe * motion * (1f - _bobWeight);
            position.y += Mathf.Sin(Time.time * 1.6f) * breathe;
            position.x += Mathf.Sin(Time.time * 0.8f) * breathe * 0.5f;
        }

        private void UpdateReload(float dt)
        {
            var reloading = _weapon.IsReloading;
            var wasReloading = _wasReloading;
            if (reloading && !wasReloading)
            {
                _reloadClock = 0f;
                _reloadCues = 0;
            }
            _wasReloading = reloading;
            if (reloading)
            {
                // The clock only runs once the draw is done, as the reload itself does.
                if (!_weapon.IsDrawing) _reloadClock += dt;
                _reloadProgress = _weapon.ReloadProgress;
            }
            // Progress and clock stay frozen while the pose settles back, so nothing jumps.
            var rate = dt / Mathf.Max(0.01f, reloadBlendTime);
            _reloadBlend = Mathf.MoveTowards(_reloadBlend, reloading ? 1f : 0f, rate);

            var mag = _weapon.Mag;
            // The last round goes in on the frame the reload ends.
            if ((reloading || wasReloading) && mag > _lastMag && _current.Profile.reload == ReloadAnimation.Shells)
                WeaponFoley.Play(FoleyCue.ShellIn);
            _lastMag = mag;
            if (!reloading) return;

            var p = _reloadProgress;
            switch (_current.Profile.reload)
            {
                case ReloadAnimation.Magazine:
                    Cue(ref _reloadCues, 0, p >= 0.15f, FoleyCue.MagOut);
                    Cue(ref _reloadCues, 1, p >= 0.68f, FoleyCue.MagIn);
                    if (_current.Profile.action != ActionAnimation.None)
                        Cue(ref _reloadCues, 2, p >= 0.85f, FoleyCue.Rack);
                    break;
                case ReloadAnimation.Cylinder:
                    Cue(ref _reloadCues, 0, p >= 0.08f, FoleyCue.CylinderOpen);
                    Cue(ref _reloadCues, 1, p >= 0.2f, FoleyCue.Eject);
                    Cue(ref _reloadCues, 2, p >= 0.55f, FoleyCue.Speedloader);
                    Cue(ref _reloadCues, 3, p >= 0.8f, FoleyCue.CylinderClose);
                    break;
            }
        }

        /// <summary>
        /// Moves the animated parts: magazine, support hand, hand item, cylinder and action.
        /// Everything is computed from rest each frame, so an interrupted reload or cycle leaves
        /// nothing out of place.
        /// </summary>
        private void PoseParts(ViewmodelProfile profile)
        {
            var rig = _current;
            var w = _reloadBlend;
            var p = _reloadProgress;
            var hand = 0f;
            var handPosition = rig.LeftHandReloadPosition;
            var handRotation = rig.LeftHandReloadRotation;
            var itemShown = false;
            var itemPosition = rig.HandItemTarget;
            var handOffset = rig.LeftHandReloadPosition - rig.HandItemTarget;

            switch (profile.reload)
            {
                case ReloadAnimation.Magazine:
                    if (rig.Mag != null)
                    {
                        // Out and away between 0.15 and 0.3, gone until 0.5, back in with the hand
                        // by 0.68.
                        var drop = p < 0.15f ? 0f
                            : p < 0.3f ? Smooth((p - 0.15f) / 0.15f) * 0.25f
                            : p < 0.5f ? 0.25f
                            : p < 0.68f ? (1f - Smooth((p - 0.5f) / 0.18f)) * 0.15f
                            : 0f;
                        drop *= w;
                        rig.Mag.localPosition = rig.MagRestPosition + rig.MagRestRotation * Vector3.down * drop;
                        rig.Mag.localRotation = rig.MagRestRotation;
                        var magShown = !(w > 0f && p >= 0.28f && p < 0.5f);
                        if (rig.Mag.gameObject.activeSelf != magShown) rig.Mag.gameObject.SetActive(magShown);
                        handPosition += rig.MagRestRotation * Vector3.down * (p < 0.5f ? Mathf.Min(drop, 0.15f) : drop);
                    }
                    hand = Smooth(p / 0.12f) * (1f - Smooth((p - 0.72f) / 0.15f));
                    break;
                case ReloadAnimation.Cylinder:
                    if (rig.Cylinder != null)
                    {
                        var swing = Smooth(p / 0.1f) * (1f - Smooth((p - 0.7f) / 0.1f)) * w;
                        rig.Cylinder.localRotation = rig.CylinderRestRotation * Quaternion.Euler(0f, 0f, 75f * swing);
                    }
                    // The loader rises from below to the cylinder, stays while the rounds drop
                    // in, then goes with the hand.
                    itemShown = w > 0f && p >= 0.3f && p < 0.7f;
                    var approach = 1f - Smooth((p - 0.3f) / 0.25f);
                    itemPosition = rig.HandItemTarget + new Vector3(0f, -0.12f, -0.05f) * approach;
                    handPosition = itemPosition + handOffset;
                    hand = Smooth((p - 0.15f) / 0.12f) * (1f - Smooth((p - 0.75f) / 0.15f));
                    break;
                case ReloadAnimation.Shells:
                {
                    // One round per reloadRoundTime after the start delay: up to the port, in,
                    // and back down for the next.
                    var def = _weapon.Definition;
                    var roundTime = def != null ? Mathf.Max(0.05f, def.reloadRoundTime) : 0.45f;
                    var start = def != null ? def.reloadStartTime : 0.35f;
                    var c = _reloadClock < start ? 0f : Mathf.Repeat(_reloadClock - start, roundTime) / roundTime;
                    var up = _reloadClock < start ? 0f : Smooth(c / 0.5f) * (1f - Smooth((c - 0.75f) / 0.25f));
                    var push = Smooth((c - 0.5f) / 0.2f);
                    itemShown = w > 0f && _reloadClock >= start && c < 0.7f;
                    itemPosition = rig.HandItemTarget + new Vector3(0f, -0.1f, 0f) * (1f - up) + Vector3.forward * 0.03f * push;
                    handPosition = itemPosition + handOffset;
                    hand = Smooth(_reloadClock / Mathf.Max(0.05f, start));
                    break;
                }
            }

            if (rig.HandItem != null)
            {
                var shown = itemShown && w > 0f;
                if (rig.HandItem.gameObject.activeSelf != shown) rig.HandItem.gameObject.SetActive(shown);
                rig.HandItem.localPosition = itemPosition;
                rig.HandItem.localRotation = rig.HandItemRotation;
            }

            var action = ActionOffset(profile);
            if (rig.LeftHand != null)
            {
                hand *= w;
                var restPosition = rig.LeftHandRestPosition;
                // A support hand on the pump rides with it.
                if (profile.action == ActionAnimation.Pump) restPosition += action;
                rig.LeftHand.localPosition = Vector3.Lerp(restPosition, handPosition, hand);
                rig.LeftHand.localRotation = Quaternion.Slerp(rig.LeftHandRestRotation, handRotation, hand);
            }
        }

        /// <summary>
        /// Poses the slide, pump or bolt and plays their foley; returns the action's offset.
        /// </summary>
        private Vector3 ActionOffset(ViewmodelProfile profile)
        {
            var rig = _current;
            if (rig.Action == null) return Vector3.zero;
            var back = 0f;
            var lift = 0f;
            if (profile.action == ActionAnimation.Slide)
            {
                back = Mathf.Clamp01(_kick.x);
            }
            else if (_cycling)
            {
                // The cycle runs over the time until the next shot is allowed.
                var c = 1f - _weapon.CooldownFraction;
                if (_weapon.CooldownFraction <= 0f) _cycling = false;
                if (profile.action == ActionAnimation.Pump)
                {
                    back = Smooth((c - 0.2f) / 0.25f) * (1f - Smooth((c - 0.55f) / 0.25f));
                    Cue(ref _cycleCues, 0, c >= 0.2f, FoleyCue.PumpBack);
                    Cue(ref _cycleCues, 1, c >= 0.55f, FoleyCue.PumpForward);
                }
                else if (profile.action == ActionAnimation.Bolt)
                {
                    lift = Smooth((c - 0.1f) / 0.15f) * (1f - Smooth((c - 0.75f) / 0.15f));
                    back = Smooth((c - 0.25f) / 0.2f) * (1f - Smooth((c - 0.55f) / 0.2f));
                    Cue(ref _cycleCues, 0, c >= 0.1f, FoleyCue.BoltUp);
                    Cue(ref _cycleCues, 1, c >= 0.25f, FoleyCue.BoltBack);
                    Cue(ref _cycleCues, 2, c >= 0.55f, FoleyCue.BoltForward);
                }
            }

            var offset = Vector3.back * (profile.actionTravel * back);
            rig.Action.localPosition = rig.ActionRestPosition + offset;
            rig.Action.localRotation = rig.ActionRestRotation * Quaternion.Euler(0f, 0f, 60f * lift);
            return offset;
        }

        private void UpdateFlash(float dt)
        {
            if (_flashLeft <= 0f) return;
            _flashLeft -= dt;
            if (_flashLeft <= 0f)
            {
                _flash.gameObject.SetActive(false);
                return;
            }
            _flashLight.intensity = _settings.flashLightIntensity * (_flashLeft / Mathf.Max(0.001f, _settings.flashDuration));
        }

        private void ResetParts()
        {
            var rig = _current;
            if (rig.Mag != null)
            {
                rig.Mag.localPosition = rig.MagRestPosition;
                rig.Mag.localRotation = rig.MagRestRotation;
                rig.Mag.gameObject.SetActive(true);
            }
            if (rig.LeftHand != null)
            {
                rig.LeftHand.localPosition = rig.LeftHandRestPosition;
                rig.LeftHand.localRotation = rig.LeftHandRestRotation;
            }
            if (rig.Action != null)
            {
                rig.Action.localPosition = rig.ActionRestPosition;
                rig.Action.localRotation = rig.ActionRestRotation;
            }
            if (rig.Cylinder != null) rig.Cylinder.localRotation = rig.CylinderRestRotation;
            if (rig.HandItem != null) rig.HandItem.gameObject.SetActive(false);
        }

        private static void DestroyMaterials(GunRig rig)
        {
            for (int i = 0; i < rig.OwnedMaterials.Count; i++)
                if (rig.OwnedMaterials[i] != null) Destroy(rig.OwnedMaterials[i]);
        }

        /// <summary>Plays a cue once per reload or cycle, the first frame its point is reached.</summary>
        private static void Cue(ref int played, int bit, bool reached, FoleyCue cue)
        {
            if (!reached || (played & (1 << bit)) != 0) return;
            played |= 1 << bit;
            WeaponFoley.Play(cue);
        }

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Damped spring toward target (stiffness in 1/s², damping as a ratio), stepped in slices
        /// of at most 1/120 s so a long frame cannot make it blow up.
        /// </summary>
        private static void Spring(ref Vector3 value, ref Vector3 velocity, Vector3 target, float stiffness, float damping, float dt)
        {
            var omega = Mathf.Sqrt(Mathf.Max(0f, stiffness));
            var steps = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));
            var h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                velocity += (-(stiffness * (value - target)) - 2f * damping * omega * velocity) * h;
                value += velocity * h;
            }
        }
    }
}
