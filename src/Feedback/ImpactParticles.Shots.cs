using HeadPoper.Core;
using HeadPoper.Weapons;

namespace HeadPoper.Feedback
{
    public sealed partial class ImpactParticles
    {
        /// <summary>
        /// Dust and sparks at each pellet's world impact, along the surface normal. Hitbox hits
        /// get none: their bursts come from the hit events.
        /// </summary>
        private void OnShotFired(ShotInfo shot)
        {
            if (!IsReady || _weapon == null)
            {
                return;
            }

            for (int i = 0; i < _weapon.LastImpactCount; i++)
            {
                HitscanWeapon.PelletImpact impact = _weapon.GetImpact(i);
                if (!impact.DidHit || impact.Hitbox != null)
                {
                    continue;
                }

                Burst(_dust, impact.Point, impact.Normal, _settings.dustCount);
                Burst(_sparks, impact.Point, impact.Normal, _settings.sparkCount);
            }
        }
    }
}
