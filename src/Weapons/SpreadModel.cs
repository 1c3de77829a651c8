using UnityEngine;

namespace HeadPoper.Weapons
{
    /// <summary>
    /// Pure spread formula shared by the hitscan weapon and its crosshair indicator.
    /// total = firstShot + bloom(decaying after each shot) + moveError*move + hip(1-ads for ADS weapons) + air,
    /// then scaled toward <see cref="WeaponDefinition.adsSpreadMultiplier"/> for ADS weapons, plus the
    /// unscoped penalty for scoped weapons; sprinting pushes it toward the worst case.
    /// </summary>
    public sealed class SpreadModel
    {
        private WeaponDefinition _def;
        private float _bloomAfterLastShot;     // bloom level right after the last shot (decays linearly)
        private float _lastShotTime = float.NegativeInfinity;

        public SpreadModel(WeaponDefinition definition = null)
        {
            _def = definition;
        }

        public WeaponDefinition Definition => _def;

        public void SetDefinition(WeaponDefinition definition)
        {
            _def = definition;
            Reset();
        }

        /// <summary>Current bloom contribution (degrees) at <paramref name="now"/>.</summary>
        public float Bloom(float now, float adsBlend = 0f)
        {
            if (_def == null) return 0f;
            float recovery = _def.RecoveryTimeAt(adsBlend);
            // Zero or negative recovery means no bloom, and bloom recorded in TakeShot never
            // shows.
            if (recovery <= 0f) return 0f; // no accumulation
            float t = (now - _lastShotTime) / recovery;
            // Linear decay. Example: 2° bloom, 0.5 s recovery, 0.25 s later gives 1°.
            return t >= 1f ? 0f : _bloomAfterLastShot * (1f - t);
        }

        public float TimeSinceLastShot(float now) => now - _lastShotTime;

        /// <summary>Current total spread in degrees, read-only (for the crosshair indicator).</summary>
        public float Evaluate(float now, in SpreadContext context)
        {
            if (_def == null) return 0f;

            float blend = Mathf.Clamp01(context.AdsBlend);

            // First-shot and movement terms plus round-to-round bloom (decaying in real time).
            float total = _def.firstShotSpread + Bloom(now, blend) + _def.moveInaccuracy * Mathf.Clamp01(context.MoveFraction);
            total += _def.hipSpread * (_def.HasAds ? 1f - blend : 1f);

            if (context.Airborne) total += _def.airInaccuracy;
            // Scales every term above, including the airborne penalty. The unscoped penalty below
            // is not scaled.
            if (_def.HasAds) total *= Mathf.Lerp(1f, _def.adsSpreadMultiplier, blend);
            if (_def.IsScoped) total += _def.unscopedSpread * (1f - blend);
            if (context.Sprint > 0f)
            {
                float sprinting = _def.firstShotSpread + _def.hipSpread + _def.maxSpread
                    + _def.moveInaccuracy + _def.unscopedSpread;
                // Sprinting can only raise spread. Max keeps the lerp target at or above the
                // current total.
                total = Mathf.Lerp(total, Mathf.Max(total, sprinting), Mathf.Clamp01(context.Sprint));
            }
            return Mathf.Max(0f, total);
        }

        /// <summary>
        /// Evaluate + record a shot: bloom is added after the spread is evaluated, so each shot uses
        /// the spread from before it. Returns the spread used for this shot.
        /// </summary>
        public float TakeShot(float now, in SpreadContext context)
        {
            float spray = Evaluate(now, in context);
            if (_def != null)
            {
                float blend = Mathf.Clamp01(context.AdsBlend);
                float added = _def.AdsFactor(_def.spreadPerShot, _def.adsBloomMultiplier, blend);
                // The new bloom builds on the decayed current value, not the value stored at the
                // last shot, and is capped at maxSpread.
                _bloomAfterLastShot = Mathf.Min(_def.maxSpread, Bloom(now, blend) + added);
            }
            _lastShotTime = now;
            return spray;
        }

        public void Reset()
        {
            _bloomAfterLastShot = 0f;
            _lastShotTime = float.NegativeInfinity;
        }

        /// <summary>
        /// Single-pellet deviation: deterministic per (seed, index) so a shot's pellet cone can be
        /// reproduced from its seed. Pellets are uniform over the disc of
        /// <paramref name="spreadDegrees"/> radius around <paramref name="center"/> (already normalized).
        /// </summary>
        public static Vector3 PelletDirection(Vector3 center, int seed, int index, float spreadDegrees)
        {
            if (spreadDegrees <= 0f) return center;
            uint h = Hash((uint)seed, (uint)index);
            float u = (h & 0xFFFFu) / 65535f;
            float v = ((h >> 16) & 0xFFFFu) / 65535f;
            // sqrt(u) spreads pellets evenly by area. Without it they would cluster at the center.
            // The radius is in tan units at unit distance.
            float r = Mathf.Sqrt(u) * Mathf.Tan(spreadDegrees * Mathf.Deg2Rad);
            float phi = v * Mathf.PI * 2f;
            // Swap the helper near straight up or down, where a cross product with up would
            // vanish.
            Vector3 helper = Mathf.Abs(center.y) > 0.99f ? Vector3.forward : Vector3.up;
            Vector3 right = Vector3.Cross(helper, center).normalized;
            Vector3 up = Vector3.Cross(center, right);
            return (center + right * (r * Mathf.Cos(phi)) + up * (r * Mathf.Sin(phi))).normalized;
        }

        private static uint Hash(uint seed, uint index)
        {
            // The constants fix every pellet pattern for a given seed; changing them changes all
            // replays.
            uint h = seed * 0x9E3779B1u ^ (index + 0x7F4A7C15u) * 0x85EBCA77u;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            h *= 0x297A2D39u;
            h ^= h >> 15;
            return h;
        }

        /// <summary>Radius (tan units) of a shot's reachable pellet area at a 1 m crosshair plane:
        /// the cone plus the outermost pellet's own reach around it (degrees).</summary>
        public static float ConeRadiusTan(float spreadDegrees, float pelletSpreadDegrees = 0f)
        {
            // Clamped to 80° so tan stays finite.
            float cone = Mathf.Tan(Mathf.Clamp(spreadDegrees, 0f, 80f) * Mathf.Deg2Rad);
            if (pelletSpreadDegrees <= 0f) return cone;
            // sqrt(1+cone²) is the distance from the eye to the cone's edge on the 1 m plane. The
            // pellet angle is applied there. Example: cone 0 gives just tan(pelletSpread).
            return cone + Mathf.Sqrt(1f + cone * cone) * Mathf.Tan(Mathf.Clamp(pelletSpreadDegrees, 0f, 80f) * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Build a ray direction from forward + local right/up offset by the spread cone,
        /// uniform over the disc.
        /// </summary>
        public static Vector3 ApplySpread(Vector3 forward, Vector3 right, Vector3 up, float spreadDegrees)
        {
            if (spreadDegrees <= 0f) return forward;
            // Uses the global Random, not the shot seed, so the center can't be rebuilt from the
            // seed.
            Vector2 p = Random.insideUnitCircle * Mathf.Tan(spreadDegrees * Mathf.Deg2Rad);
            return (forward + right * p.x + up * p.y).normalized;
        }
    }
}
