/*
 * Drives an expanding ring attack from a point on the ground. Its radius grows at a constant speed
 * toward a maximum, while a band mesh, a scaled ground ring telegraph and dust puffs show its
 * progress. On the authority, each frame tests targets whose feet are near the current radius and
 * within a height window; each target is damaged at most once, and those whose damage is accepted
 * are also knocked back. The object destroys itself once the radius passes the maximum plus the
 * band width.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Expanding ground shockwave: cosmetic ring + ground dust + a radial hit
    /// band that damages and knocks each target once. Targets above the clear
    /// height are not hit, so the wave can be jumped.
    /// </summary>
    public sealed class ShockwaveRing : MonoBehaviour
    {
        /// <summary>
        /// Shared by every ring, built on first access and never destroyed here.
        /// </summary>
        private static Mesh _bandMesh;

        private BossWorld _world;
        private Vector3 _origin;
        private float _speed, _maxRadius, _band;
        private float _clearHeight, _damage, _knockback;
        private float _born;
        private Color _color;
        private MeshRenderer _renderer;
        private MaterialPropertyBlock _mpb;
        private TelegraphDecal _groundRing;
        private float _nextDust;
        /// <summary>
        /// Ids of targets this wave has already hit, so each one is tested and hit at most once per
        /// wave.
        /// </summary>
        private readonly List<int> _hit = new List<int>(4);

        /// <summary>
        /// Clamped to the maximum, while the radius used in Update keeps growing by one band width
        /// beyond it before the object is destroyed.
        /// </summary>
        public float Radius => Mathf.Min(_maxRadius, (Time.time - _born) * _speed);

        public static ShockwaveRing Spawn(BossWorld world, Vector3 origin, float speed,
            float maxRadius, float band, float clearHeight, float damage,
            float knockback, Color color)
        {
            var go = new GameObject("Shockwave");
            go.transform.SetParent(world.HazardRoot, false);
            origin = BossWorld.OnGround(origin);
            go.transform.position = origin;
            var sw = go.AddComponent<ShockwaveRing>();
            sw._world = world;
            sw._origin = origin;
            sw._speed = speed;
            sw._maxRadius = maxRadius;
            sw._band = band;
            sw._clearHeight = clearHeight;
            sw._damage = damage;
            sw._knockback = knockback;
            sw._color = color;
            sw._born = Time.time;
            // The property block gives each wave its own colour on the shared additive material
            // without creating a material instance.
            sw._mpb = new MaterialPropertyBlock();

            var body = new GameObject("Band");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = BandMesh;
            sw._renderer = body.AddComponent<MeshRenderer>();
            sw._renderer.sharedMaterial = world.SoftAdditive;
            sw._renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sw._renderer.receiveShadows = false;

            // Ground ring scaled with the wave to telegraph its path.
            sw._groundRing = world.Telegraphs.Ring(origin, .5f, color, maxRadius / speed + .2f);
            return sw;
        }

        private void Update()
        {
            float age = Time.time - _born;
            float r = age * _speed;
            float life = _maxRadius / _speed;
            // The wave lives until its radius passes maxRadius by one band width, so the band can
            // sweep past the outer edge.
            if (r >= _maxRadius + _band)
            {
                if (_groundRing != null) _groundRing.End(.1f);
                Destroy(gameObject);
                return;
            }

            // fade stays 1 for the first 75% of the time needed to reach maxRadius, then falls
            // linearly to 0 at that time. Example: life 2 s keeps fade at 1 until 1.5 s and gives
            // 0.5 at 1.75 s.
            float fade = 1f - Mathf.Clamp01((age - life * .75f) / (life * .25f));
            // The unit mesh is scaled horizontally by the radius, with a floor of 0.1, and its
            // height shrinks from 0.75 to 0.55 as it fades.
            transform.localScale = new Vector3(Mathf.Max(.1f, r), .55f + .2f * fade, Mathf.Max(.1f, r));
            // Colour is boosted 2.4 times and scaled down by fade; alpha is then reset to 1 so the
            // multiplication does not change it.
            var c = _color * (2.4f * fade);
            c.a = 1f;
            _mpb.SetColor("_BaseColor", c);
            _renderer.SetPropertyBlock(_mpb);
            if (_groundRing != null)
                _groundRing.transform.localScale = new Vector3(
                    r * 2f + _band, 1f, r * 2f + _band);

            // Dust puffs appear at a random angle on the current ring, no more than once every
            // 0.05 s and only after the radius exceeds 0.5.
            if (Time.time >= _nextDust && r > .5f)
            {
                _nextDust = Time.time + .05f;
                float a = Random.value * Mathf.PI * 2f;
                var p = _origin + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                _world.Burst(BossFxKind.Dust, p + Vector3.up * .1f, Vector3.up, 3,
                    new Color(.55f, .5f, .45f, .6f), 40f, .3f);
            }

            // Visuals run on every instance; hit tests run only on the authority.
            if (!BossEvents.IsAuthority) return;
            var all = BossTargets.All;
            for (int i = 0; i < all.Count; i++)
            {
                var t = all[i];
                if (!t.IsAlive || _hit.Contains(t.Id)) continue;
                var f = t.Feet;
                float h = f.y - _origin.y;
                // Targets more than _clearHeight above the origin have jumped clear, and those
                // more than 1 below are ignored.
                if (h > _clearHeight || h < -1f) continue;
                float dx = f.x - _origin.x, dz = f.z - _origin.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                // A hit needs the horizontal distance to be within half the band plus 0.3 of the
                // current radius. Example: radius 5 with band 1 hits from 4.2 to 5.8.
                if (Mathf.Abs(d - r) > _band * .5f + .3f) continue;
                // The id is recorded before damage is applied, so a target whose damage is refused
                // is still not tested again by this wave.
                _hit.Add(t.Id);
                // Knockback, with a fixed upward push of 3, is applied only when the damage call
                // returns true.
                if (t.ApplyHazardDamage(_damage, _origin) && _knockback > 0f)
                {
                    Vector3 dir = d > .05f ? new Vector3(dx / d, 0, dz / d) : Vector3.forward;
                    t.Knockback(dir * _knockback + Vector3.up * 3f);
                }
            }
        }

        /// <summary>Thin, slightly flared cylinder band of 64 double-sided
        /// quads, opaque at the base and fading out at the top.</summary>
        private static Mesh BandMesh
        {
            get
            {
                if (_bandMesh != null) return _bandMesh;
                const int seg = 64;
                var v = new Vector3[(seg + 1) * 2];
                var col = new Color[v.Length];
                var uv = new Vector2[v.Length];
                // Each segment uses 12 indices: two triangles for the quad and the same two with
                // reversed winding, so the band is visible from both sides.
                var ei = new int[seg * 12];
                // There are seg+1 columns, with the last repeating the first angle, so the final
                // segment closes the loop without wrapping indices.
                for (int i = 0; i <= seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v[i * 2] = dir;
                    // Top vertices sit one unit up and 2% further out, giving the slight flare,
                    // and vertex alpha falls from 1 at the base to 0 at the top.
                    v[i * 2 + 1] = dir * 1.02f + Vector3.up;
                    col[i * 2] = new Color(1, 1, 1, 1);
                    col[i * 2 + 1] = new Color(1, 1, 1, 0);
                    // Every UV is the texture centre, so the whole band samples a single point of
                    // the material's texture.
                    uv[i * 2] = new Vector2(.5f, .5f);
                    uv[i * 2 + 1] = new Vector2(.5f, .5f);
                }
                int e = 0;
                for (int i = 0; i < seg; i++)
                {
                    int a = i * 2, b = a + 1, c = a + 2, d0 = a + 3;
                    // The first six indices are the front-facing pair of triangles and the next
                    // six are the same quad with the winding reversed.
                    ei[e++] = a; ei[e++] = b; ei[e++] = c; ei[e++] = c; ei[e++] = b; ei[e++] = d0;
                    ei[e++] = a; ei[e++] = c; ei[e++] = b; ei[e++] = c; ei[e++] = d0; ei[e++] = b;
                }
                _bandMesh = new Mesh
                {
                    name = "ShockwaveBand",
                    vertices = v, colors = col, uv = uv, triangles = ei,
                };
                _bandMesh.RecalculateBounds();
                return _bandMesh;
            }
        }
    }
}
