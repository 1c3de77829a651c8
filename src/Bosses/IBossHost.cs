/*
 * Declares two contracts around bosses. IBossHost takes requests that name a boss: summon, shake
 * and stagger. IBossTarget exposes a target's id, position, motion and grounding, along with
 * damage and knockback hooks.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace HeadPoper.Bosses
{
    public interface IBossHost
    {
        void Summon(Boss boss, int count);

        void Shake(float amount, Vector3 position);

        void Staggered(Boss boss, string label);
    }

    public interface IBossTarget
    {
        int Id { get; }
        bool IsAlive { get; }
        Vector3 Feet { get; }
        Vector3 Eye { get; }
        Vector3 Velocity { get; }
        bool Grounded { get; }
        bool ApplyHazardDamage(float amount, Vector3 from);
        void Knockback(Vector3 velocityChange);
    }
}
