/*
 * Draws shot feedback in world space: a fixed ring of LineRenderer tracer streaks and a single
 * dynamic mesh that holds bullet-hole quads. Configure must run first, since it builds the tracer
 * pool, both materials and the decal mesh, and subscribes to the weapon's Fired event. OnFired
 * reads the weapon's last impacts, starts one tracer per impact and adds a hole on plain static
 * surfaces. RemoteTracer does the same for shots from other sources. Each LateUpdate moves the
 * active streaks forward, fades old holes by lowering vertex alpha, and uploads the changed mesh
 * arrays.
 */
using System;
using HeadPoper.Core;
using HeadPoper.Core.Rendering;
using HeadPoper.Player;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Feedback
{
    /// <summary>
    /// Serializable lets Unity store and edit these settings as a nested field.
    /// </summary>
    [Serializable]
    public sealed class ShotEffectSettings
    {
        /// <summary>
        /// Configure raises tracerPool to at least 4; when every slot is busy, the oldest streak is
        /// reused.
        /// </summary>
        [Header("Tracers")]
        public int tracerPool = 32;
        [Tooltip("Streak speed (m/s). Hitscan: purely visual.")]
        public float tracerSpeed = 520f;
        /// <summary>
        /// A new streak's head starts at 0.6 of this length from the muzzle.
        /// </summary>
        [Tooltip("Streak length (metres).")]
        public float tracerLength = 7f;
        public float tracerWidth = 0.014f;
        [Tooltip("Pellet tracers are thinner.")]
        public float pelletWidthScale = 0.55f;
        public Color tracerColor = new Color(1f, 0.82f, 0.55f);
        [Tooltip("HDR multiplier (blooms).")]
        public float tracerIntensity = 3.5f;
        /// <summary>
        /// Compared with the full distance from the tracer origin to the impact point.
        /// </summary>
        [Tooltip("Skip tracers closer than this to the muzzle (they would just flash).")]
        public float minTracerDistance = 1.5f;

        /// <summary>
        /// decalCapacity is raised to at least 8 quads. With lifetime 14 and fade 2.5, a hole
        /// starts to fade at 11.5 s and is gone at 14 s.
        /// </summary>
        [Header("Bullet holes")]
        public int decalCapacity = 128;
        public float decalSize = 0.075f;
        public float pelletDecalSize = 0.05f;
        public float decalLifetime = 14f;
        public float decalFade = 2.5f;
    }

    /// <summary>
    /// World-space shot feedback that does not belong to the viewmodel: travelling tracer streaks and
    /// persistent bullet holes. Everything is pooled or capacity-bounded; nothing allocates per shot.
    /// </summary>
    public sealed class ShotEffects : MonoBehaviour
    {
        public static ShotEffects Current { get; private set; }

        /// <summary>
        /// Stored by value in an array and always changed through ref, so updates land in the array
        /// slot.
        /// </summary>
        private struct Tracer
        {
            public LineRenderer Line;
            public Vector3 Start;
            public Vector3 Direction;
            public float Distance;
            public float BornAt;
            public bool Active;
        }

        private ShotEffectSettings _settings;
        private HitscanWeapon _weapon;
        private PlayerRig _player;
        private Material _tracerMaterial;
        private Material _decalMaterial;

        private Tracer[] _tracers;
        /// <summary>
        /// Ring index of the tracer slot used next.
        /// </summary>
        private int _nextTracer;

        /// <summary>
        /// Four vertices, four UVs and four colours per quad, plus one birth time per quad in
        /// _decalBorn. A vertex alpha of 0 marks a free slot, and _decalsDirty means vertex
        /// positions must be uploaded again.
        /// </summary>
        private Mesh _decalMesh;
        private Vector3[] _decalVertices;
        private Vector2[] _decalUvs;
        private Color32[] _decalColors;
        private float[] _decalBorn;
        private int _nextDecal;
        private bool _decalsDirty;

        /// <summary>
        /// materials is dereferenced, so it must not be null; a null settings falls back to
        /// defaults. The tracer material is created before the lines because each line shares it.
        /// </summary>
        public void Configure(ShotEffectSettings settings, MaterialLibrary materials, HitscanWeapon weapon, PlayerRig player)
        {
            _settings = settings ?? new ShotEffectSettings();
            _weapon = weapon;
            _player = player;
            _tracerMaterial = materials.CreateAdditive(ProceduralTextures.Streak(), _settings.tracerColor, _settings.tracerIntensity);
            _tracers = new Tracer[Mathf.Max(4, _settings.tracerPool)];
            for (int i = 0; i < _tracers.Length; i++)
            {
                _tracers[i].Line = CreateLine(i);
            }

            _decalMaterial = materials.CreateAlphaBlended(ProceduralTextures.BulletHole(), Color.white);
            BuildDecalMesh();

            if (_weapon != null)
            {
                // Unsubscribed again in OnDestroy.
                _weapon.Fired += OnFired;
            }
        }

        /// <summary>
        /// The most recently enabled instance becomes Current.
        /// </summary>
        private void OnEnable() => Current = this;
        private void OnDisable()
        {
            if (Current == this) Current = null;
        }

        /// <summary>Draws a tracer, plus a bullet hole on a static world surface, for a shot not fired by the bound weapon.</summary>
        public void RemoteTracer(Vector3 from, Vector3 to, bool pellet, Collider hitCollider, Vector3 normal)
        {
            SpawnTracer(from, to, pellet);
            // The hole is placed at the end point to.
            if (hitCollider != null && IsDecalSurface(hitCollider))
            {
                AddDecal(to, normal, pellet ? _settings.pelletDecalSize : _settings.decalSize);
            }
        }

        private void OnDestroy()
        {
            if (_weapon != null)
            {
                _weapon.Fired -= OnFired;
            }
            if (_tracerMaterial != null) Destroy(_tracerMaterial);
            if (_decalMaterial != null) Destroy(_decalMaterial);
            if (_decalMesh != null) Destroy(_decalMesh);
        }

        private void OnFired(ShotInfo shot)
        {
            // More than one impact per shot counts as a pellet shot, which gives thinner tracers
            // and smaller holes.
            int impacts = _weapon.LastImpactCount;
            bool pellets = impacts > 1;
            // Tracers leave the barrel, not the eye.
            Vector3 origin = shot.Origin + (shot.Direction * 0.5f);
            // When a viewmodel is present, its out value replaces the fallback origin, which lies
            // 0.5 m along the shot direction.
            if (_player != null && _player.Viewmodel != null)
            {
                _player.Viewmodel.TryGetTracerOrigin(out origin);
            }

            for (int i = 0; i < impacts; i++)
            {
                HitscanWeapon.PelletImpact impact = _weapon.GetImpact(i);
                SpawnTracer(origin, impact.Point, pellets);
                // Holes go only on hits that struck no hitbox and landed on a decal surface.
                if (impact.DidHit && impact.Hitbox == null && IsDecalSurface(impact.Collider))
                {
                    AddDecal(impact.Point, impact.Normal, pellets ? _settings.pelletDecalSize : _settings.decalSize);
                }
            }
        }

        /// <summary>
        /// Only non-trigger colliders on layer 0 with no attached Rigidbody qualify. The hole quads
        /// live in one world-space mesh, so a hole on a moving body would stay behind in the air.
        /// </summary>
        private static bool IsDecalSurface(Collider collider)
        {
            return collider != null && !collider.isTrigger && collider.gameObject.layer == 0 && collider.attachedRigidbody == null;
        }

        // ----- tracers ------------------------------------------------------------------------

        private LineRenderer CreateLine(int index)
        {
            GameObject go = new GameObject("Tracer_" + index);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sharedMaterial = _tracerMaterial;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Lines stay hidden until SpawnTracer places one.
            line.enabled = false;
            return line;
        }

        private void SpawnTracer(Vector3 from, Vector3 to, bool pellet)
        {
            Vector3 span = to - from;
            float distance = span.magnitude;
            // Very short shots are skipped, and skipping them also ensures the division by
            // distance below works on a nonzero value.
            if (distance < _settings.minTracerDistance)
            {
                return;
            }

            // The ref writes straight into the pooled slot, overwriting whatever streak was there.
            ref Tracer tracer = ref _tracers[_nextTracer];
            _nextTracer = (_nextTracer + 1) % _tracers.Length;
            tracer.Start = from;
            tracer.Direction = span / distance;
            tracer.Distance = distance;
            tracer.BornAt = Time.time;
            tracer.Active = true;

            float width = _settings.tracerWidth * (pellet ? _settings.pelletWidthScale : 1f);
            // The tail end is 0.6 times as wide as the head end, so the streak tapers toward the
            // muzzle.
            tracer.Line.startWidth = width * 0.6f;
            tracer.Line.endWidth = width;
            UpdateTracer(ref tracer, 0f); // first frame already at the head position
            tracer.Line.enabled = true;
        }

        /// <summary>
        /// Example with length 7, speed 520 and distance 50: at age 0 the head is at 4.2 and the
        /// tail at 0; at 0.05 s they are at 30.2 and 23.2; at 0.1 s the head is capped at 50 and
        /// the tail sits at 43. Because the head is capped, the tail stays one length short of the
        /// end, so the branch below fires only when the length is 0.01 or less.
        /// </summary>
        private void UpdateTracer(ref Tracer t, float age)
        {
            float head = Mathf.Min(t.Distance, (_settings.tracerLength * 0.6f) + (age * _settings.tracerSpeed));
            float tail = Mathf.Max(0f, head - _settings.tracerLength);
            if (tail >= t.Distance - 0.01f)
            {
                t.Active = false;
                t.Line.enabled = false;
                return;
            }

            t.Line.SetPosition(0, t.Start + (t.Direction * tail));
            t.Line.SetPosition(1, t.Start + (t.Direction * head));
        }

        private void LateUpdate()
        {
            if (_tracers != null)
            {
                float now = Time.time;
                for (int i = 0; i < _tracers.Length; i++)
                {
                    if (_tracers[i].Active)
                    {
                        UpdateTracer(ref _tracers[i], now - _tracers[i].BornAt);
                        // Retires a streak once its travel time plus 0.03 s has passed; for 50 m
                        // at 520 m/s that is about 0.126 s.
                        if (_tracers[i].Active && (now - _tracers[i].BornAt) > (_tracers[i].Distance / _settings.tracerSpeed) + 0.03f)
                        {
                            _tracers[i].Active = false;
                            _tracers[i].Line.enabled = false;
                        }
                    }
                }
            }

            UpdateDecals();
        }

        // ----- bullet holes -------------------------------------------------------------------

        private void BuildDecalMesh()
        {
            // Vertices start at zero and colours at alpha 0, so every quad begins invisible and
            // UpdateDecals skips it. Triangles and UVs never change after this point.
            int quads = Mathf.Max(8, _settings.decalCapacity);
            _decalVertices = new Vector3[quads * 4];
            _decalUvs = new Vector2[quads * 4];
            _decalColors = new Color32[quads * 4];
            _decalBorn = new float[quads];
            int[] triangles = new int[quads * 6];

            for (int q = 0; q < quads; q++)
            {
                int v = q * 4;
                int t = q * 6;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
                _decalUvs[v] = new Vector2(0f, 0f);
                _decalUvs[v + 1] = new Vector2(0f, 1f);
                _decalUvs[v + 2] = new Vector2(1f, 1f);
                _decalUvs[v + 3] = new Vector2(1f, 0f);
            }

            _decalMesh = new Mesh { name = "BulletHoles" };
            _decalMesh.MarkDynamic();
            _decalMesh.vertices = _decalVertices;
            _decalMesh.uv = _decalUvs;
            _decalMesh.colors32 = _decalColors;
            _decalMesh.triangles = triangles;
            // The mesh is dynamic and its quads are rewritten anywhere in the world, so its own bounds say
            // nothing about where the geometry is: culling by it would hide every hole aimed away from world origin.
            _decalMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);

            GameObject holder = new GameObject("BulletHoles");
            holder.transform.SetParent(transform, false);
            holder.AddComponent<MeshFilter>().sharedMesh = _decalMesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _decalMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void AddDecal(Vector3 point, Vector3 normal, float size)
        {
            // A zero normal gives no surface plane, so no hole is added.
            if (normal.sqrMagnitude < 0.000001f)
            {
                return;
            }
            normal.Normalize();

            // Reuse the oldest slot: capacity-bounded.
            int slot = _nextDecal;
            // Once the ring wraps around, the oldest hole is overwritten.
            _nextDecal = (_nextDecal + 1) % _decalBorn.Length;

            // The helper axis switches to forward on nearly horizontal surfaces, so the cross
            // product never runs on parallel vectors.
            Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            float rotation = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // For size 0.075, the half-width falls between 0.030 and about 0.043.
            float half = size * UnityEngine.Random.Range(0.8f, 1.15f) * 0.5f;
            Vector3 axisU = (tangent * Mathf.Cos(rotation) + bitangent * Mathf.Sin(rotation)) * half;
            // The normal is a unit vector and axisU is perpendicular to it, so axisV is
            // perpendicular to both and has the same length, which makes the quad square.
            Vector3 axisV = Vector3.Cross(normal, axisU);
            Vector3 center = point + (normal * 0.006f); // Lifted clear of the surface.

            int v = slot * 4;
            _decalVertices[v] = center - axisU - axisV;
            _decalVertices[v + 1] = center - axisU + axisV;
            _decalVertices[v + 2] = center + axisU + axisV;
            _decalVertices[v + 3] = center + axisU - axisV;
            for (int i = 0; i < 4; i++)
            {
                // Full alpha marks the slot as live for UpdateDecals.
                _decalColors[v + i] = new Color32(255, 255, 255, 255);
            }
            _decalBorn[slot] = Time.time;
            _decalsDirty = true;
        }

        private void UpdateDecals()
        {
            if (_decalMesh == null)
            {
                return;
            }

            float now = Time.time;
            bool alphaChanged = false;
            // Holes younger than fadeStart keep full alpha. After that, alpha falls in a straight
            // line to 0 over decalFade seconds; with the defaults, age 12.75 gives 0.5, which is
            // 127.
            float fadeStart = _settings.decalLifetime - _settings.decalFade;
            for (int q = 0; q < _decalBorn.Length; q++)
            {
                int v = q * 4;
                if (_decalColors[v].a == 0)
                {
                    continue;
                }
                float age = now - _decalBorn[q];
                if (age < fadeStart)
                {
                    continue;
                }
                // The Max guards against dividing by zero when decalFade is 0.
                byte alpha = (byte)(Mathf.Clamp01(1f - ((age - fadeStart) / Mathf.Max(0.01f, _settings.decalFade))) * 255f);
                if (alpha != _decalColors[v].a)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        _decalColors[v + i].a = alpha;
                    }
                    if (alpha == 0)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // A faded quad is collapsed to one point so it draws nothing.
                            _decalVertices[v + i] = Vector3.zero;
                        }
                        _decalsDirty = true;
                    }
                    alphaChanged = true;
                }
            }

            if (_decalsDirty)
            {
                _decalMesh.vertices = _decalVertices;
                _decalsDirty = false;
                // New holes write colours without setting alphaChanged, so every vertex upload
                // also sends the colours.
                alphaChanged = true;
            }
            if (alphaChanged)
            {
                _decalMesh.colors32 = _decalColors;
            }
        }

        /// <summary>Clears every decal.</summary>
        public void ClearDecals()
        {
            // Does nothing before Configure. The cleared arrays are uploaded by the next
            // UpdateDecals, and _nextDecal is left where it was.
            if (_decalColors == null)
            {
                return;
            }
            for (int i = 0; i < _decalColors.Length; i++)
            {
                _decalColors[i].a = 0;
                _decalVertices[i] = Vector3.zero;
            }
            _decalsDirty = true;
        }
    }
}
