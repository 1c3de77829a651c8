/*
 * Declares target-side types: hit zones, spawn kinds, and the authority callback for a local hit
 * with its damage source. It also declares the Begin/Tick/End bot behaviour lifecycle, the
 * IHuskTargets interface for choosing, locating and striking targets by int id, and the husk
 * kinds.
 */
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Targets
{
    public enum HitZone { Body, Head }

    public interface ITargetAuthority
    {
        void OnLocalHit(Target target, Hitbox hitbox, Vector3 point, Vector3 normal, Vector3 direction, float damage, in DamageSource source);
    }

    public enum SpawnKind { Open, Peek }
}
namespace HeadPoper.Targets.Behaviours
{
    public interface IBotBehaviour
    {
        void Begin(Bot bot);
        void Tick(float deltaTime);
        void End();
    }

    public interface IHuskTargets
    {
        int Choose(Vector3 from, int current, bool excludeCurrent = false);
        int Nearest(Vector3 from, out float flatDistance);
        bool TryGet(int id, out Vector3 feet);
        bool Strike(int id, float damage, Vector3 from);
        float NearestPlayerDistance(Vector3 point);
    }
}
namespace HeadPoper.Targets.Husks
{
    public enum HuskKind { Walker, Runner, Brute }
}
