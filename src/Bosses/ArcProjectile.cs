/*
 * Moves a spawned object along a ballistic arc from a start point to a landing point over a fixed
 * flight time, then applies area damage there and plays landing effects. Launch builds the host
 * object under the world's hazard root, reparents the optional visual, stores every flight and hit
 * setting and derives a seeded random spin. Each frame, Update turns elapsed time into a progress
 * value from 0 to 1, places the object with Evaluate and emits a throttled trail burst. When
 * progress reaches 1, Land ends the marker, calls BossWorld.Blast, plays the look's effects and
 * sound, invokes the landing callback and destroys the object.
 */
using System;
using HeadPoper.Audio;
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Selects the trail effect, the landing effect and the spin speed: Glob uses poison particles
    /// tinted by the projectile colour, while Debris uses fixed dust colours, a light flash and a
    /// faster spin.
    /// </summary>
    public enum ProjectileLook
    {
        Glob,
        Debris,
    }

    /// <summary>
    /// Ballistic arc from a boss toward a telegraphed point. Flies a parabola
    /// onto the marker, then blasts the landing area and plays impact effects.
    /// </summary>
    public sealed class ArcProjectile : MonoBehaviour
    {
        private BossWorld _world;
        private Vector3 _start, _end;
        private float _flight, _apex, _born;
        private float _radius, _damage, _knockback;
        private ProjectileLook _look;
        private Color _color;
        private TelegraphDecal _marker;
        private Action<Vector3> _onLand;
        private Vector3 _spin;
        private float _nextTrail;

        public static ArcProjectile Launch(BossWorld world, GameObject visual,
            Vector3 start, Vector3 end, float flight, float apex,
            float radius, float damage, float knockback,
            ProjectileLook look, Color color, TelegraphDecal marker,
            Action<Vector3> onLand, int seed)
        {
            var go = new GameObject("Projectile_" + look);
            go.transform.SetParent(world.HazardRoot, false);
            go.transform.position = start;
            if (visual != null)
            {
                // World position is kept while reparenting, then the visual is snapped to the host
                // origin so it follows the arc exactly.
                visual.transform.SetParent(go.transform, true);
                visual.transform.localPosition = Vector3.zero;
            }
            var p = go.AddComponent<ArcProjectile>();
            p._world = world;
            p._start = start;
            p._end = end;
            // Flight time is clamped to at least 0.2 s, so the progress division in Update never
            // divides by zero or by a negative value.
            p._flight = Mathf.Max(.2f, flight);
            p._apex = apex;
            p._born = Time.time;
            p._radius = radius;
            p._damage = damage;
            p._knockback = knockback;
            p._look = look;
            p._color = color;
            p._marker = marker;
            p._onLand = onLand;

            // The seed makes the spin reproducible: each axis gets a value in [-0.5, 0.5) scaled
            // by 500 degrees per second for Debris or 180 for Glob, so a Debris axis turns at most
            // 250 degrees per second.
            var rng = new System.Random(seed);
            p._spin = new Vector3((float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f,
                (float)rng.NextDouble() - .5f) * (look == ProjectileLook.Debris ? 500f : 180f);
            return p;
        }

        /// <summary>Straight chord for xz; vertical parabola through both fixed
        /// endpoints with crest above max(start,end) by <paramref name="apex"/>.
        /// At t=0 and t=1 the arc is exactly the aim/land points.</summary>
        public static Vector3 Evaluate(Vector3 start, Vector3 end, float apex, float t)
        {
            var pos = Vector3.Lerp(start, end, t);
            float peak = Mathf.Max(start.y, end.y) + apex;
            float chordY = Mathf.Lerp(start.y, end.y, t);
            // offset is the crest height above the chord midpoint, and 4·offset·t·(1−t) is zero at
            // both ends and equals offset at t=0.5. Example: start.y 0, end.y 2 and apex 3 give
            // peak 5 and offset 4, so at t=0.5 y = 1 + 4 = 5.
            float offset = peak - (start.y + end.y) * .5f;
            pos.y = chordY + 4f * offset * t * (1f - t);
            return pos;
        }

        private void Update()
        {
            // Progress runs from 0 at launch to 1 after _flight seconds; a frame that overshoots 1
            // goes straight to Land instead of extrapolating past the landing point.
            float u = (Time.time - _born) / _flight;
            if (u >= 1f) { Land(); return; }

            transform.position = Evaluate(_start, _end, _apex, u);
            transform.Rotate(_spin * Time.deltaTime, Space.Self);

            // _nextTrail starts at 0, so the first frame always emits; after that, trail bursts
            // are limited to one per 0.04 s whatever the frame rate.
            if (Time.time >= _nextTrail)
            {
                _nextTrail = Time.time + .04f;
                if (_look == ProjectileLook.Glob)
                    _world.Burst(BossFxKind.Poison, transform.position, Vector3.up,
                        2, new Color(_color.r, _color.g, _color.b, .6f), 30f, .15f);
                else
                    _world.Burst(BossFxKind.Dust, transform.position, Vector3.up,
                        1, new Color(.5f, .46f, .42f, .5f), 30f, .2f);
            }
        }

        private void Land()
        {
            // Landing uses the stored end point rather than the current transform, so damage and
            // effects sit exactly on the target even if the last frame stopped short of it.
            var p = _end;
            if (_marker != null) _marker.End(.1f);
            // Upward lift is added only when there is knockback, and targets count if their feet
            // are up to 2.2 above the impact point.
            BossWorld.Blast(p, _radius, _damage, _knockback,
                maxHeight: 2.2f, upward: _knockback > 0 ? 2.5f : 0f);
            if (_look == ProjectileLook.Glob)
            {
                _world.GroundBurst(BossFxKind.Poison, p, _radius * .6f, 26,
                    new Color(_color.r, _color.g, _color.b, .85f));
                _world.Burst(BossFxKind.Chunks, p + Vector3.up * .2f, Vector3.up,
                    14, Color.Lerp(_color, Color.black, .3f), 55f, .3f);
                // The integer passed with the cue is the current time times seven, truncated, so
                // its value changes from one impact to the next.
                BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.GlobSplat, (int)(Time.time * 7f)),
                    p, .9f, .85f);
            }
            else
            {
                _world.GroundBurst(BossFxKind.Dust, p, _radius * .7f, 40,
                    new Color(.55f, .5f, .45f, .75f));
                _world.Burst(BossFxKind.Chunks, p + Vector3.up * .3f, Vector3.up,
                    28, new Color(.42f, .36f, .3f, 1f), 65f, .5f);
                _world.Flash(p + Vector3.up, new Color(1f, .7f, .4f), 3f, 7f, .25f);
                BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.DebrisCrash, (int)(Time.time * 7f)),
                    p, 1f, .85f);
            }
            // The callback receives the landing point and runs while this object still exists,
            // before Destroy is requested.
            _onLand?.Invoke(p);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Also ends the marker when the projectile is destroyed without landing, for example
            // together with its hazard root.
            if (_marker != null) _marker.End(.1f);
        }
    }
}
