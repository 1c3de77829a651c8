/*
 * Keeps a ground hazard alive for a set duration. It snaps to the ground, lays a splat decal and
 * attaches a looping particle emitter, then damages targets inside a vertical cylinder every half
 * second. Spawn builds and configures it under the world's hazard root. Stop may be called early
 * from outside and runs on its own when the duration ends; it fades the decal, turns off emission,
 * ends damage and destroys the object after 2.8 s, and OnDestroy removes the decal.
 */
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Persistent ground hazard left by a poison attack: a puddle or a cloud.
    /// Ticks damage on a 0.5s cadence while something stands in it.
    /// Authority only.
    /// </summary>
    public sealed class HazardZone : MonoBehaviour
    {
        public const float TickSeconds = .5f;

        private Vector3 _center;
        private float _radius, _height, _dps;
        private float _endsAt, _nextTick;
        private TelegraphDecal _decal;
        private ParticleSystem _particles;
        /// <summary>
        /// Set once by Stop; it blocks further damage ticks and repeated Stop calls.
        /// </summary>
        private bool _ending;

        public Vector3 Center => _center;
        public float Radius => _radius;
        public bool Active => !_ending;

        public static HazardZone Spawn(BossWorld world, Vector3 center, float radius,
            float duration, float dps, float height, Color color, bool cloud, int seed)
        {
            var go = new GameObject(cloud ? "PoisonCloud" : "PoisonPuddle");
            go.transform.SetParent(world.HazardRoot, false);
            center = BossWorld.OnGround(center);
            go.transform.position = center;

            var hz = go.AddComponent<HazardZone>();
            hz._center = center;
            hz._radius = radius;
            hz._height = height;
            hz._dps = dps;
            hz._endsAt = Time.time + duration;
            // The first tick comes a quarter second after spawn, half the usual interval, and
            // later ticks follow every 0.5 s.
            hz._nextTick = Time.time + TickSeconds * .5f;

            var dc = color;
            dc.a = cloud ? .5f : .8f;
            // The low ten bits of the seed become a value from 0 to 1 for the splat, so seeds that
            // differ only above bit 9 give the same value. Example: seed 2047 gives 1023/1023 = 1.
            hz._decal = world.Telegraphs.Splat(center, radius, dc, (seed & 1023) / 1023f);

            // Both shapes come off the shared soft dot material: the cloud forms
            // from broad discs, the puddle from small rising bubbles.
            var body = Color.Lerp(color, Color.white, .15f);
            body.a = cloud ? .55f : .5f;
            // Emission rate grows with area for the cloud and with radius for the puddle. Example:
            // radius 2 gives 12.8 particles per second for a cloud and 12 for a puddle.
            hz._particles = cloud
                ? world.CreateLooping("Cloud", go.transform, body, radius * .9f,
                    rate: radius * radius * 3.2f, new Vector2(1.6f, 2.6f),
                    new Vector2(.9f, 1.8f), rise: .08f)
                : world.CreateLooping("Bubbles", go.transform, body, radius * .8f,
                    rate: radius * 6f, new Vector2(.5f, .9f),
                    new Vector2(.12f, .3f), rise: .3f);
            hz._particles.transform.localPosition = Vector3.up * (cloud ? .4f : .05f);

            return hz;
        }

        public void Stop()
        {
            if (_ending) return;
            _ending = true;
            if (_decal != null) _decal.End(.8f);
            if (_particles != null)
            {
                // Let live particles drift out.
                var em = _particles.emission;
                em.enabled = false;
            }
            // The 2.8 s delay gives the decal fade and the remaining particles time before the
            // object and its children are destroyed.
            Destroy(gameObject, 2.8f);
        }

        private void Update()
        {
            if (_ending) return;
            float now = Time.time;
            // Expiry is checked on every instance, so each one ends its own visuals; only damage
            // is limited to the authority.
            if (now >= _endsAt) { Stop(); return; }
            if (now < _nextTick) return;
            _nextTick = now + TickSeconds;
            // Other instances keep the tick schedule but return before touching any target.
            if (!BossEvents.IsAuthority) return;

            var all = BossTargets.All;
            for (int i = 0; i < all.Count; i++)
            {
                var t = all[i];
                if (!t.IsAlive) continue;
                var f = t.Feet;
                float h = f.y - _center.y;
                // Feet must lie between 0.8 below the centre and _height above it, then within the
                // radius horizontally, compared squared to avoid a square root. Example: dps 10
                // deals 5 per tick to each target inside.
                if (h < -.8f || h > _height) continue;
                float dx = f.x - _center.x, dz = f.z - _center.z;
                if (dx * dx + dz * dz > _radius * _radius) continue;
                // Each tick deals its share of the DPS.
                t.ApplyHazardDamage(_dps * TickSeconds, _center);
            }
        }

        private void OnDestroy()
        {
            // The decal is destroyed outright here, even if the fade started by Stop is still
            // running.
            if (_decal != null) Destroy(_decal.gameObject);
        }
    }
}
