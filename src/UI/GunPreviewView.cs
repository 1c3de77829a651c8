using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// A gun model shown inside the UI. The gun is built by GunModels with its finish on a small
    /// stage of its own, far below the arena, where a camera renders it into a texture that a
    /// RawImage shows. The detail view is the first-person look (hands on, hip pose); the small
    /// view is the bare gun turned to show its side. A locked gun is shown dimmed.
    /// </summary>
    public sealed class GunPreviewView : MonoBehaviour
    {
        /// <summary>
        /// Stages sit 500 m under the arena and 10 m apart, so no world camera reaches them and
        /// no preview camera (far plane a few metres) sees another stage's gun.
        /// </summary>
        private static readonly Vector3 StageOrigin = new Vector3(0f, -500f, 0f);
        private const float StageSpacing = 10f;
        private static readonly Color LockedTint = new Color(0.30f, 0.32f, 0.38f, 0.55f);
        private static readonly List<int> FreeSlots = new List<int>(8);
        private static int _slots;

        private RawImage _image;
        private RenderTexture _texture;
        private GameObject _stage;
        private Camera _camera;
        private Transform _pivot;
        private GunRig _rig;
        private bool _detail;
        private int _slot = -1;
        private string _weaponId;
        private string _finishId;

        public RectTransform Rect => (RectTransform)transform;

        public static GunPreviewView Create(RectTransform parent, Vector2 size, bool detail, string name)
        {
            var rt = UiKit.Rect(name, parent);
            rt.sizeDelta = size;
            var view = rt.gameObject.AddComponent<GunPreviewView>();
            view.Build(size, detail);
            return view;
        }

        private void Build(Vector2 size, bool detail)
        {
            _detail = detail;
            _image = gameObject.AddComponent<RawImage>();
            // The card or tile under the preview takes the clicks.
            _image.raycastTarget = false;
            _image.enabled = false;

            // One texel per canvas unit; the detail view gets twice that so the large render stays
            // sharp.
            float scale = detail ? 2f : 1f;
            _texture = new RenderTexture(Mathf.Max(16, Mathf.CeilToInt(size.x * scale)),
                Mathf.Max(16, Mathf.CeilToInt(size.y * scale)), 24);
            _texture.name = "GunPreview_" + name;
            _image.texture = _texture;

            if (FreeSlots.Count > 0)
            {
                _slot = FreeSlots[FreeSlots.Count - 1];
                FreeSlots.RemoveAt(FreeSlots.Count - 1);
            }
            else _slot = _slots++;

            _stage = new GameObject("GunPreviewStage_" + name);
            var app = AppServices.Current;
            // The stage lives beside the app's other objects, not under the canvas, so the UI
            // scale never touches the model.
            if (app != null && app.Root != null) _stage.transform.SetParent(app.Root, false);
            _stage.transform.position = StageOrigin + new Vector3(_slot * StageSpacing, 0f, 0f);

            int layer = Layers.Viewmodel;
            var settings = new ViewmodelSettings();
            var cam = new GameObject("Camera");
            cam.transform.SetParent(_stage.transform, false);
            _camera = cam.AddComponent<Camera>();
            _camera.cullingMask = 1 << layer;
            // Cleared to transparent so the panel behind the RawImage shows around the gun.
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.nearClipPlane = settings.nearClip;
            _camera.farClipPlane = 4f;
            _camera.aspect = size.x / Mathf.Max(1f, size.y);
            _camera.fieldOfView = detail ? settings.fieldOfView : 24f;
            _camera.targetTexture = _texture;

            // Key and fill are short-range point lights, so they light this gun and nothing else.
            AddLight(new Vector3(0.6f, 0.7f, -0.5f), new Color(1f, 0.96f, 0.9f), 2.2f);
            AddLight(new Vector3(-0.7f, 0.1f, 0.3f), new Color(0.55f, 0.75f, 1f), 1.1f);

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(_stage.transform, false);

            _stage.SetActive(isActiveAndEnabled);
        }

        private void AddLight(Vector3 position, Color color, float intensity)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(_stage.transform, false);
            go.transform.localPosition = position;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = 3f;
        }

        public void Set(string weaponId, string finishId, bool locked)
        {
            if (_image == null) return;
            _image.color = locked ? LockedTint : Color.white;
            // Only a different gun or finish rebuilds the model; the lock is only a tint.
            if (_rig != null && weaponId == _weaponId && finishId == _finishId) return;
            _weaponId = weaponId;
            _finishId = finishId;
            Clear();
            var app = AppServices.Current;
            if (string.IsNullOrEmpty(weaponId) || app == null || app.Materials == null)
            {
                _image.enabled = false;
                return;
            }

            _rig = GunModels.Build(weaponId, _pivot, app.Materials, Layers.Viewmodel, _detail, finishId);
            // The meshes were made for this model alone and go with it.
            OwnedMeshes.Attach(_rig.Root);
            if (_detail) PoseFirstPerson();
            else PoseSide();
            _image.enabled = true;
        }

        /// <summary>
        /// The gun at its hip pose in front of the eye, as it is held in play, with the camera at
        /// the eye turned to look at the middle of the gun.
        /// </summary>
        private void PoseFirstPerson()
        {
            ViewmodelProfile profile = _rig.Profile;
            _pivot.localPosition = profile.hipPosition;
            _pivot.localRotation = Quaternion.Euler(profile.hipEuler);
            _rig.Root.transform.localPosition = Vector3.zero;
            _rig.Root.transform.localRotation = Quaternion.identity;

            Vector3 muzzle = _rig.Muzzle != null ? _rig.Muzzle.localPosition : new Vector3(0f, 0.03f, 0.3f);
            // Midway from the grip to the muzzle, in the stage's (eye's) space.
            Vector3 centre = profile.hipPosition + _pivot.localRotation * (muzzle * 0.5f);
            _camera.transform.localPosition = Vector3.zero;
            _camera.transform.localRotation = Quaternion.LookRotation(centre.normalized, Vector3.up);
            // Narrowed from the play field of view until the gun, muzzle to grip plus a margin,
            // spans the width of the view. A pistol at 0.4 m needs about 40 degrees across.
            float across = Mathf.Atan((muzzle.magnitude + 0.12f) * 0.65f / centre.magnitude);
            float vertical = 2f * Mathf.Atan(Mathf.Tan(across) / Mathf.Max(0.01f, _camera.aspect)) * Mathf.Rad2Deg;
            _camera.fieldOfView = Mathf.Clamp(vertical, 15f, new ViewmodelSettings().fieldOfView);
            _camera.farClipPlane = 2f;
        }

        /// <summary>
        /// The bare gun turned side-on, muzzle to the right and slightly toward the viewer,
        /// centred and backed off until it fills the view with a margin.
        /// </summary>
        private void PoseSide()
        {
            _pivot.localPosition = Vector3.zero;
            _pivot.localRotation = Quaternion.Euler(0f, 100f, 0f);
            _rig.Root.transform.localPosition = Vector3.zero;
            _rig.Root.transform.localRotation = Quaternion.identity;

            if (!ModelBounds(out Bounds bounds)) bounds = new Bounds(Vector3.zero, new Vector3(0.6f, 0.2f, 0.1f));
            // The bounds were taken in stage space; undoing the pivot's turn moves their centre
            // onto the pivot.
            _rig.Root.transform.localPosition = -(Quaternion.Inverse(_pivot.localRotation) * bounds.center);

            Vector3 half = bounds.extents * 1.15f;
            float tan = Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float fit = Mathf.Max(half.y, half.x / Mathf.Max(0.01f, _camera.aspect));
            float distance = fit / tan + half.z;
            _camera.transform.localPosition = new Vector3(0f, 0f, -distance);
            _camera.transform.localRotation = Quaternion.identity;
            _camera.farClipPlane = distance + half.z * 2f + 1f;
        }

        /// <summary>The model's mesh bounds in stage space; false when it has no mesh.</summary>
        private bool ModelBounds(out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            Transform stage = _stage.transform;
            foreach (var filter in _rig.Root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                // All eight corners, so a rotated part is enclosed whole.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = stage.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!any) bounds = new Bounds(p, Vector3.zero);
                    else bounds.Encapsulate(p);
                    any = true;
                }
            }
            return any;
        }

        private void Clear()
        {
            if (_rig == null) return;
            for (int i = 0; i < _rig.OwnedMaterials.Count; i++)
                if (_rig.OwnedMaterials[i] != null) Destroy(_rig.OwnedMaterials[i]);
            Destroy(_rig.Root);
            _rig = null;
        }

        private void OnEnable()
        {
            if (_stage != null) _stage.SetActive(true);
        }

        private void OnDisable()
        {
            if (_stage != null) _stage.SetActive(false);
        }

        private void LateUpdate()
        {
            // A screen faded out stays active, so its previews stop rendering until a canvas group
            // above them (screen, panel, reveal) fades back in.
            bool seen = _rig != null;
            for (Transform t = transform; seen && t != null; t = t.parent)
                if (t.TryGetComponent(out CanvasGroup group) && group.alpha <= 0.001f) seen = false;
            if (_camera.enabled != seen) _camera.enabled = seen;
        }

        private void OnDestroy()
        {
            Clear();
            if (_camera != null) _camera.targetTexture = null;
            if (_stage != null) Destroy(_stage);
            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }
            if (_slot >= 0) FreeSlots.Add(_slot);
            _slot = -1;
        }

        /// <summary>
        /// Runs before scene load, so stage slots from an earlier play session in the editor are
        /// not carried over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            FreeSlots.Clear();
            _slots = 0;
        }
    }
}
