/*
 * Lists the boss ability kinds with fixed integer values. The event struct describes one step of
 * an ability: which boss and ability, the target, positions, a seed, the phase and the time.
 */
using UnityEngine;

namespace HeadPoper.Bosses
{
    public enum BossAbilityKind
    {
        Melee = 0,
        ArcThrow = 1,
        Cloud = 2,
        Shockwave = 3,
        Scream = 4,
        Leap = 5,
        Charge = 6,
        SelfBlast = 7,
    }

    public struct BossAbilityEvent
    {
        public int BossId;
        public int AbilityIndex;
        public string AbilityId;
        public int Step;
        public int TargetId;
        public Vector3 Origin;
        public Vector3 Point;
        public Vector3 Facing;
        public int Seed;
        public byte Phase;
        public float Time;
    }
}
