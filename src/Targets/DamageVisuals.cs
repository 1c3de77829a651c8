/*
 * Polls the target's health each frame, maps it to a stage from 0 to 3, and only on a change
 * rebuilds the look: it swaps renderer materials, toggles seams, scales the arm, updates plates
 * and starts or stops embers. The first successful Init gathers renderers and their original
 * materials, measures the body from hitboxes and picks seam parents; nothing else runs before it.
 * Hits come in separately through the Damaged event and only move the flash and a recycled scorch
 * mark. LateUpdate layers a breathing pose on the rig after animation and takes it off again at
 * the start of the next LateUpdate. Materials, meshes and the darkened-material cache are static
 * and shared by all instances.
 */
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Bosses;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Targets.Husks;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Targets
{
    /// <summary>Makes a target look wounded. Each hit leaves a scorch mark and a short
    /// flash. At 75%, 50% and 25% health the body darkens and glowing cracks appear.
    /// From the second stage the arm sags. In the last stage the rig heaves with each
    /// breath, the cracks burn hot and embers rise. The stage follows the current
    /// health fraction both ways. On a boss the armour plates crack with it, and each
    /// change into the last stage breaks one plate that is still intact.</summary>
    [DisallowMultipleComponent]
    public sealed class DamageVisuals : MonoBehaviour
    {
        // Darkened materials are shared across every target in the scene.
        private static readonly Dictionary<Material, Material[]> DarkCache = new Dictionary<Material, Material[]>();
        /// <summary>
        /// Colour multiplier indexed by stage; for example, stage 2 scales the base colour by 0.66
        /// before Dark blends it toward near-black.
        /// </summary>
        private static readonly float[] Darken = { 1f, 0.82f, 0.66f, 0.5f };
        /// <summary>
        /// Number of torso seams lit per stage, read from the start of _seams; the largest value
        /// equals SeamSlots.
        /// </summary>
        private static readonly int[] SeamsPerStage = { 0, 1, 3, 5 };

        // Seam layout on the torso: angle around the body, height fraction and roll.
        private static readonly float[] SeamAngle = { -22f, 28f, 60f, -62f, 4f, 100f, -100f, 180f };
        /// <summary>
        /// Fractions lerped between the seam band's low and high edges in BuildSeams.
        /// </summary>
        private static readonly float[] SeamHeight = { 0.55f, 0.35f, 0.7f, 0.45f, 0.18f, 0.5f, 0.6f, 0.5f };
        private static readonly float[] SeamRoll = { 12f, -18f, 28f, -30f, 5f, 15f, -10f, 0f };

        /// <summary>
        /// Scorch marks form a ring of six, so the seventh hit reuses the first mark.
        /// </summary>
        private const int MaxMarks = 6;
        private const int SeamSlots = 5;
        /// <summary>
        /// Flash lifetime in seconds; Update shrinks its scale from 0.45 to 0.1 across it.
        /// </summary>
        private const float FxFlash = 0.12f;

        /// <summary>
        /// Null until EnsureShared has built the shared materials.
        /// </summary>
        internal static Material DebrisMaterial => _debrisMat;

        private static MaterialLibrary _lib;
        private static Material _seamMat, _seamHotMat, _scorchMat, _flashMat, _debrisMat, _particleMat;
        private static Mesh _quad, _seamMesh;

        private Target _target;
        private Husk _husk;
        private bool _inited;
        /// <summary>
        /// Current stage 0 to 3, also used as the index into Darken, SeamsPerStage and each cache
        /// set.
        /// </summary>
        private int _stage;

        // Per-renderer originals, so the darkening stages reset exactly.
        private MeshRenderer[] _renderers;
        /// <summary>
        /// Entry i holds the material array of renderer i; stage 0 writes these back.
        /// </summary>
        private Material[][] _original;

        // Cracks follow the rig; marks and the flash sit under the target itself.
        private Transform _seamParent;
        private Transform[] _seams;
        /// <summary>
        /// Filled once, on the first ApplyPlates call for a boss; keys are armour parts whose
        /// raycast found a face.
        /// </summary>
        private Dictionary<BossPart, Transform> _plateSeams;
        private Transform[] _marks;
        /// <summary>
        /// Slot in _marks for the next hit; it wraps modulo MaxMarks.
        /// </summary>
        private int _nextMark;
        private Transform _flash;
        private float _flashUntil;
        /// <summary>
        /// Axis-aligned box in target-local space, built from the corners of non-head hitboxes.
        /// </summary>
        private Vector3 _boundsMin, _boundsMax;
        private float _torsoTop;
        private Transform _armMesh;
        private ParticleSystem _embers;
        private bool _poseApplied;
        /// <summary>
        /// _prePos and _preRot hold the rig pose before the layer; _lastPos and _lastRot hold what
        /// this script wrote.
        /// </summary>
        private Vector3 _prePos, _lastPos;
        private Quaternion _preRot, _lastRot;

        public int Stage => _stage;

        private void Awake()
        {
            _target = GetComponent<Target>();
            // The handler only places marks; stage changes come from Update.
            _target.Damaged += OnDamaged;
        }

        private void OnDestroy()
        {
            if (_target != null) _target.Damaged -= OnDamaged;
        }

        /// <summary>
        /// Thresholds are inclusive: 0.75 gives 1, exactly 0.5 gives 2, and 0 or below gives 3.
        /// </summary>
        private static int StageFor(float fraction)
        {
            if (fraction <= 0.25f) return 3;
            if (fraction <= 0.5f) return 2;
            if (fraction <= 0.75f) return 1;
            return 0;
        }

        private void Update()
        {
            // Init runs again each frame until the shared resources exist.
            if (!_inited) { Init(); if (!_inited) return; }

            if (_flash != null && _flash.gameObject.activeSelf)
            {
                // Example: with 0.06 s left the scale is 0.1 + 0.35 × 0.06 / 0.12 = 0.275.
                float left = _flashUntil - Time.time;
                if (left <= 0f) _flash.gameObject.SetActive(false);
                else _flash.localScale = Vector3.one * (0.1f + 0.35f * left / FxFlash);
            }

            // After death the last stage's materials and seams stay; only the ember emission
            // stops.
            if (!_target.IsAlive)
            {
                if (_embers != null && _embers.isEmitting) _embers.Stop();
                return;
            }

            // The stage is evaluated each frame against the current health fraction.
            int stage = StageFor(_target.Health / _target.MaxHealth);
            // Work happens only on a change, so materials are not reassigned every frame.
            if (stage == _stage) return;

            // Healing gives worse = false, so the visuals step back without a debris burst.
            bool worse = stage > _stage;
            _stage = stage;
            ApplyStage(worse);
        }

        private void LateUpdate()
        {
            // Animation scripts write the rig's local pose; the last-stage pose is
            // layered on after them.
            if (_husk == null || _husk.Rig == null) return;
            Transform rig = _husk.Rig;

            // Undo the layer only while the rig still holds the value this script wrote:
            // if something else has moved it since, that pose is left alone.
            if (_poseApplied && rig.localPosition == _lastPos && rig.localRotation == _lastRot)
            {
                // If animation did not write the rig this frame, it still holds last frame's
                // layered pose; restoring it keeps the offset from stacking up frame after frame.
                rig.localPosition = _prePos;
                rig.localRotation = _preRot;
            }
            _poseApplied = false;

            // Below the last stage, or once dead, the rig keeps its restored pose.
            if (_stage < 3 || !_target.IsAlive) return;

            _prePos = rig.localPosition;
            _preRot = rig.localRotation;
            // The instance ID shifts the phase so several last-stage targets are out of step;
            // |sin| at 2.3 rad/s repeats about every 1.37 s.
            float t = Time.time * 2.3f + GetInstanceID() * 0.37f;
            float breath = Mathf.Abs(Mathf.Sin(t));
            // The rig dips up to 0.07 units at the peak of each breath.
            rig.localPosition += new Vector3(0f, -0.07f * breath, 0f);
            // A fixed 14° pitch, plus a roll that swings between −8° and +8°.
            rig.localRotation = _preRot * Quaternion.Euler(14f, 0f, 8f * Mathf.Sin(t));
            _lastPos = rig.localPosition;
            _lastRot = rig.localRotation;

            _poseApplied = true;
        }

        private void Init()
        {
            EnsureShared();
            // Without the shader nothing is built and _inited stays false, so Update retries.
            if (_lib == null || _quad == null) return;
            _inited = true;
            TryGetComponent(out _husk);
            // Only enabled renderers with a material take part. Head renderers,
            // emissive materials and anything under a particle system are skipped.
            var gathered = new List<MeshRenderer>(16);
            // Passing false skips inactive children, so only currently active renderers are
            // gathered.
            foreach (var r in GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!r.enabled || r.sharedMaterial == null) continue;
                var hb = r.GetComponentInParent<Hitbox>();
                if (hb != null && hb.Zone == HitZone.Head) continue;
                if (r.sharedMaterial.IsKeywordEnabled("_EMISSION") || r.GetComponentInParent<ParticleSystem>() != null)
                    continue;
                gathered.Add(r);
            }
            _renderers = gathered.ToArray();
            _original = new Material[_renderers.Length][];
            // These arrays are what ApplyStage darkens and restores.
            for (int i = 0; i < _renderers.Length; i++) _original[i] = _renderers[i].sharedMaterials;

            // Body bounds in the target's own space (not renderer bounds — particles
            // and effect children throw those off).
            bool any = false;
            // Sentinels far outside any real body, so the first corner replaces them.
            _boundsMin = Vector3.one * 1e6f;
            _boundsMax = -Vector3.one * 1e6f;
            // MaxValue means no head hitbox has been seen.
            _torsoTop = float.MaxValue;
            var hbs = _target.Hitboxes;
            for (int i = 0; i < hbs.Count; i++)
            {
                var col = hbs[i].Collider;
                if (col == null) continue;
                var b = col.bounds;
                if (hbs[i].Zone == HitZone.Head)
                {
                    // Head hitboxes hang over the neck: keep the torso's top below.
                    _torsoTop = Mathf.Min(_torsoTop, transform.InverseTransformPoint(b.min).y);
                    continue;
                }
                // The bits of c pick min or max per axis; c = 5 (binary 101) gives max x, min y
                // and max z. Moving all eight world corners into local space keeps rotated
                // colliders fully inside the box.
                for (int c = 0; c < 8; c++)
                {
                    var corner = new Vector3(
                        (c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y,
                        (c & 4) == 0 ? b.min.z : b.max.z);
                    var local = transform.InverseTransformPoint(corner);
                    _boundsMin = Vector3.Min(_boundsMin, local);
                    _boundsMax = Vector3.Max(_boundsMax, local);
                    any = true;
                }
            }
            if (!any)
            {
                // Fallback body 0.6 wide, 1.2 tall and 0.4 deep, standing on the origin.
                _boundsMin = new Vector3(-0.3f, 0f, -0.2f);
                _boundsMax = new Vector3(0.3f, 1.2f, 0.2f);
            }
            // With no head, or a head above the box, the torso top is set at 80% of the height;
            // for bounds from 0 to 1.5 that is 1.2.
            if (_torsoTop > _boundsMax.y) _torsoTop = _boundsMin.y + (_boundsMax.y - _boundsMin.y) * 0.8f;
            // Keep cracks and effects a little below the head.
            _torsoTop = Mathf.Min(_torsoTop - 0.08f, _boundsMax.y);

            // Seams go under the rig when there is one, so they move with the breathing pose.
            _seamParent = _husk != null && _husk.Rig != null ? _husk.Rig : transform;
            // Only a child named "Mesh" under the right arm is scaled.
            _armMesh = _husk != null && _husk.RightArm != null ? _husk.RightArm.Find("Mesh") : null;

            // A target that is already wounded shows its stage right away.
            int stage = StageFor(_target.Health / _target.MaxHealth);
            // ApplyStage(false) shows a target that spawns wounded without a burst or a sound.
            if (_target.IsAlive && stage > 0)
            {
                _stage = stage;
                ApplyStage(false);
            }
        }

        private void ApplyStage(bool worse)
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null) continue;
                if (_stage == 0)
                {
                    // Stage 0 puts back the original arrays rather than cached copies.
                    _renderers[i].sharedMaterials = _original[i];
                    continue;
                }
                var src = _original[i];
                // Each renderer gets a new array, but its entries come from the static cache, so
                // renderers with the same source material share one darkened copy.
                var dark = new Material[src.Length];
                for (int j = 0; j < src.Length; j++) dark[j] = Dark(src[j], _stage);
                _renderers[i].sharedMaterials = dark;
            }

            // Seams burn hot only in stage 3.
            SetSeams(SeamsPerStage[_stage], _stage == 3);
            // From stage 2 the arm is squashed to 0.58 of its height; lower stages reset it to 1.
            if (_armMesh != null) _armMesh.localScale = new Vector3(1f, _stage >= 2 ? 0.58f : 1f, 1f);
            ApplyPlates();
            if (_stage >= 3) StartEmbers();
            else if (_embers != null) _embers.Stop();
            if (worse) CrossingBurst();
        }

        private void SetSeams(int count, bool hot)
        {
            // Seams are built the first time any are needed; a slot whose ray misses the body
            // stays null and is skipped.
            if (_seams == null && count > 0) BuildSeams();
            if (_seams == null) return;
            for (int i = 0; i < _seams.Length; i++)
            {
                if (_seams[i] == null) continue;
                bool on = i < count;
                _seams[i].gameObject.SetActive(on);
                // The material is set again on each activation, so a return from stage 3 cools the
                // seams.
                if (on) _seams[i].GetComponent<MeshRenderer>().sharedMaterial = hot ? _seamHotMat : _seamMat;
            }
        }

        private void BuildSeams()
        {
            _seams = new Transform[SeamSlots];
            Vector3 c = (_boundsMin + _boundsMax) * 0.5f;
            // The height runs from the body's bottom to the torso top.
            float h = _torsoTop - _boundsMin.y;
            // Stay in the upper torso — heights are body-relative so
            // slim and bulky bodies get cracks too.
            float yLo = _boundsMin.y + h * 0.58f, yHi = _boundsMin.y + h * 0.96f;
            // Example: h = 1.12 gives 0.336, kept between 0.2 and 1.2.
            float len = Mathf.Clamp(h * 0.3f, 0.2f, 1.2f);
            for (int i = 0; i < SeamSlots; i++)
            {
                float a = SeamAngle[i] * Mathf.Deg2Rad;
                Vector3 centre = transform.TransformPoint(
                    new Vector3(c.x, Mathf.Lerp(yLo, yHi, SeamHeight[i]), c.z));
                // A horizontal direction turned with the target; an angle of 0 points along its
                // forward axis.
                Vector3 dir = transform.rotation * new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                if (!SurfaceHit(centre, dir, out Vector3 p, out Vector3 n)) continue;
                // Lengths cycle through 1×, 1.15× and 1.3× by i % 3.
                _seams[i] = MakeSeam("DmgSeam_" + i, p, n, SeamRoll[i], len * (1f + 0.15f * (i % 3)), _seamParent);
            }
        }

        private Transform MakeSeam(string name, Vector3 point, Vector3 normal, float roll, float length,
            Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = _seamMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            var t = go.transform;
            t.SetParent(parent, false);
            // Lifting the seam 0.013 along the normal keeps it drawn over the surface.
            t.position = point + normal * 0.013f;
            // The mesh's z axis points along the normal, with up as reference, before the roll is
            // applied.
            t.rotation = Quaternion.LookRotation(normal, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
            // The width is half the length.
            t.localScale = new Vector3(length * 0.5f, length, 1f);
            // Created inactive; SetSeams or ApplyPlates turn it on.
            go.SetActive(false);
            return t;
        }

        private bool SurfaceHit(Vector3 centre, Vector3 dir, out Vector3 point, out Vector3 normal)
        {
            // Fallback values if no collider is hit; the false return tells callers to skip the
            // seam.
            point = centre;
            normal = dir;
            float best = float.MaxValue;
            // The ray starts 6 units out along dir and points back at the centre, so the nearest
            // hit is the outer surface on that side.
            var ray = new Ray(centre + dir * 6f, -dir);
            var hbs = _target.Hitboxes;
            for (int i = 0; i < hbs.Count; i++)
            {
                var col = hbs[i].Collider;
                // Head and plate colliders are skipped, so seams land on the body itself.
                if (col == null || hbs[i].Zone == HitZone.Head || hbs[i].name.StartsWith("Plate_")) continue;
                if (!col.Raycast(ray, out var hit, 12f) || hit.distance >= best) continue;
                best = hit.distance;
                point = hit.point;
                normal = hit.normal;
            }
            return best < float.MaxValue;
        }

        private void ApplyPlates()
        {
            // Only bosses have plates.
            if (!TryGetComponent<Boss>(out var boss)) return;
            var parts = boss.Parts;
            Vector3 bodyC = transform.TransformPoint((_boundsMin + _boundsMax) * 0.5f);
            if (_plateSeams == null)
            {
                _plateSeams = new Dictionary<BossPart, Transform>();
                for (int i = 0; i < parts.Count; i++)
                {
                    var p = parts[i];
                    if (p.Kind != BossPartKind.Armor || p.Hitbox == null || p.Hitbox.Collider == null) continue;
                    Vector3 pc = p.Hitbox.Collider.bounds.center;
                    Vector3 outward = (pc - bodyC);
                    outward.y = 0f;
                    // A plate almost centred on the body has no clear outward side, so it uses the
                    // target's forward axis.
                    outward = outward.sqrMagnitude < 0.01f ? transform.forward : outward.normalized;
                    // Seam on the plate's outward face, parented to the plate so
                    // it goes along with it.
                    var ray = new Ray(pc + outward * 4f, -outward);
                    // A plate whose face is missed gets no seam, and is not tried again once the
                    // dictionary exists.
                    if (!p.Hitbox.Collider.Raycast(ray, out var hit, 8f)) continue;
                    // Example: a plate 0.5 tall gives 0.4, kept between 0.25 and 1.
                    float len = Mathf.Clamp(p.Hitbox.Collider.bounds.size.y * 0.8f, 0.25f, 1f);
                    _plateSeams[p] = MakeSeam("DmgPlateSeam", hit.point, hit.normal, 15f, len, p.transform);
                }
            }
            foreach (var kv in _plateSeams)
            {
                if (kv.Key != null && kv.Value != null)
                    kv.Value.gameObject.SetActive(_stage >= 2 && !kv.Key.Broken);
            }
            if (_stage >= 3)
            {
                // Each ApplyStage call at stage 3 breaks the first intact armour part in list
                // order.
                for (int i = 0; i < parts.Count; i++)
                    if (parts[i].Kind == BossPartKind.Armor && !parts[i].Broken)
                    {
                        parts[i].Break();
                        break;
                    }
            }
        }

        private void CrossingBurst()
        {
            Vector3 c = transform.TransformPoint(new Vector3(
                (_boundsMin.x + _boundsMax.x) * 0.5f,
                Mathf.Lerp(_boundsMin.y, _torsoTop, 0.55f),
                (_boundsMin.z + _boundsMax.z) * 0.5f));
            // The radius is half the wider of the body's x and z extents.
            float r = Mathf.Max(_boundsMax.x - _boundsMin.x, _boundsMax.z - _boundsMin.z) * 0.5f;
            // Stage 2 throws five pieces and other stages four.
            DamageFx.Debris(c, r, _stage == 2 ? 5 : 4, transform.position.y);
            var clip = ProceduralSfx.BodyHit;
            // No sound plays if the clip is null.
            if (clip != null) AudioSource.PlayClipAtPoint(clip, c, 0.55f);
        }

        private void StartEmbers()
        {
            if (_embers == null)
            {
                // Built once and reused; later calls only restart it.
                var go = new GameObject("DmgEmbers");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(
                    (_boundsMin.x + _boundsMax.x) * 0.5f,
                    Mathf.Lerp(_boundsMin.y, _torsoTop, 0.4f),
                    (_boundsMin.z + _boundsMax.z) * 0.5f);
                _embers = go.AddComponent<ParticleSystem>();
                var main = _embers.main;
                main.loop = true;
                main.startLifetime = 0.9f;
                main.startSpeed = 0.45f;
                main.startSize = 0.1f;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.45f, 0.1f), new Color(0.25f, 0.2f, 0.18f));
                main.gravityModifier = -0.12f;
                main.maxParticles = 14;
                // World space leaves embers where they were emitted when the target moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = _embers.emission;
                emission.rateOverTime = 8f;
                var shape = _embers.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // The sphere radius is 40% of the body width, but at least 0.15.
                shape.radius = Mathf.Max(0.15f, (_boundsMax.x - _boundsMin.x) * 0.4f);
                var col = _embers.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = grad;
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = _particleMat;
            }
            // Restarts emission after Update or ApplyStage stopped it.
            if (!_embers.isPlaying) _embers.Play();
        }

        private void OnDamaged(Target t, HitInfo hit)
        {
            // Hits before Init, head hits and hits with no damage leave no mark.
            if (!_inited || hit.Zone == HitZone.Head || hit.Damage <= 0f) return;

            // Stages are computed per frame in Update; hits add scorch marks and flashes.
            Vector3 n = hit.Normal == Vector3.zero ? Vector3.up : hit.Normal;

            if (_flash == null)
            {
                var go = new GameObject("DmgFlash");
                go.AddComponent<MeshFilter>().sharedMesh = _quad;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _flashMat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                _flash = go.transform;
                _flash.SetParent(transform, false);
            }
            // A single flash quad is moved to the latest hit, and its timer restarts.
            _flash.position = hit.Point + n * 0.03f;
            _flash.rotation = Quaternion.LookRotation(n);
            _flash.gameObject.SetActive(true);
            _flashUntil = Time.time + FxFlash;

            // The ring is allocated on the first body hit.
            _marks ??= new Transform[MaxMarks];
            var m = _marks[_nextMark];
            if (m == null)
            {
                var go = new GameObject("DmgMark");
                go.AddComponent<MeshFilter>().sharedMesh = _quad;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _scorchMat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                m = _marks[_nextMark] = go.transform;
                m.SetParent(transform, false);
            }
            // Advancing before placing means the next hit overwrites the oldest mark.
            _nextMark = (_nextMark + 1) % MaxMarks;
            m.position = hit.Point + n * 0.015f;
            // A random spin around the normal keeps repeated marks from lining up.
            m.rotation = Quaternion.LookRotation(n) * Quaternion.Euler(0f, 0f, Random.value * 360f);
            m.localScale = Vector3.one * Random.Range(0.1f, 0.17f);
        }

        /// <summary>Per-stage darkened copy of a material, cached per source material.</summary>
        private static Material Dark(Material src, int stage)
        {
            // A null slot stays null in the darkened array.
            if (src == null) return null;
            if (!DarkCache.TryGetValue(src, out var set))
            {
                // Four slots, indexed by stage; ApplyStage only asks for stages 1 to 3.
                set = new Material[4];
                DarkCache[src] = set;
            }
            if (set[stage] != null) return set[stage];
            var m = new Material(src) { name = src.name + "_dmg" + stage };
            // The property is _BaseColor if the shader has it, otherwise _Color; if neither exists
            // the colour is left as is.
            int baseProp = m.HasProperty("_BaseColor") ? Shader.PropertyToID("_BaseColor") : Shader.PropertyToID("_Color");
            if (m.HasProperty(baseProp))
            {
                var c = m.GetColor(baseProp);
                // Example: white at stage 3 becomes 0.5 grey, then lerps 0.24 toward (0.08, 0.05,
                // 0.04), about 0.40 in red.
                m.SetColor(baseProp, Color.Lerp(c * Darken[stage],
                    new Color(0.08f, 0.05f, 0.04f), 0.08f * stage));
            }
            if (m.HasProperty("_Smoothness"))
                m.SetFloat("_Smoothness", m.GetFloat("_Smoothness") * 0.5f);
            set[stage] = m;
            return m;
        }

        internal static void EnsureShared()
        {
            // After the first successful build, later calls return at once.
            if (_seamMat != null && _quad != null && _seamHotMat != null) return;
            _lib ??= new MaterialLibrary();
            // With no shader the materials and meshes stay null and Init retries.
            if (_lib.Shader == null) return;
            _seamMat = _lib.GetEmissive(new Color(1f, 0.38f, 0.06f), 2.2f, 0.1f);
            _seamHotMat = _lib.GetEmissive(new Color(1f, 0.3f, 0.03f), 6f, 0.1f);
            _scorchMat = _lib.Get(new Color(0.03f, 0.02f, 0.02f), 0.05f, 0f);
            _flashMat = _lib.GetEmissive(new Color(1f, 0.85f, 0.45f), 6f, 0.1f);
            _debrisMat = _lib.Get(new Color(0.12f, 0.1f, 0.09f), 0.15f, 0f);
            _particleMat = _lib.CreateParticle(true, null);

            _quad = new Mesh { name = "DmgQuad" };
            _quad.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            // Two triangles make the unit quad used by the flash and the marks.
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateNormals();

            _seamMesh = BuildSeamMesh();
        }

        /// <summary>A zigzag ribbon — one open seam with a little side fracture:
        /// reads as a split, never as a screen-door grid.</summary>
        private static Mesh BuildSeamMesh()
        {
            // Backbone in unit space, then a flat quad along each hop.
            var pts = new[] {
                new Vector2(0.04f, 0.5f), new Vector2(-0.06f, 0.1f), new Vector2(0.06f, -0.2f),
                new Vector2(-0.02f, -0.5f), new Vector2(0.2f, -0.05f)
            };
            // A smaller side fracture splits off the main line partway down.
            var a = new[] { 0, 1, 2, 1 };
            // The pairs a[s] to b[s] give segments 0–1, 1–2 and 2–3 for the main line, and 1–4 for
            // the side fracture.
            var b = new[] { 1, 2, 3, 4 };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int s = 0; s < a.Length; s++)
            {
                var p0 = pts[a[s]];
                var p1 = pts[b[s]];
                var dir = (p1 - p0).normalized;
                // The perpendicular is a half-width: 0.02 for the main segments and 0.012 for the
                // side one.
                var perp = new Vector2(-dir.y, dir.x) * (s == 3 ? 0.012f : 0.02f);
                int v = verts.Count;
                verts.Add(new Vector3(p0.x - perp.x, p0.y - perp.y, 0f));
                verts.Add(new Vector3(p0.x + perp.x, p0.y + perp.y, 0f));
                verts.Add(new Vector3(p1.x + perp.x, p1.y + perp.y, 0f));
                verts.Add(new Vector3(p1.x - perp.x, p1.y - perp.y, 0f));
                // Four vertices and two triangles per segment, wound as listed here.
                tris.AddRange(new[] { v, v + 2, v + 1, v, v + 3, v + 2 });
            }
            var mesh = new Mesh { name = "DmgSeam" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
