/*
 * Enumerates how a hit on a boss is classified, along with the kinds of boss parts, death styles
 * and visual effects.
 */
using UnityEngine;

namespace HeadPoper.Bosses
{
    public enum BossHitKind
    {
        Body,
        Head,
        HeadExposed,
        WeakSpot,
        Armored,
        Immune,
    }

    public enum BossPartKind { WeakSpot, Armor, Held }

    public enum BossDeathKind { Explode, PlagueBurst }

    public enum BossFxKind
    {
        Dust,
        Chunks,
        Poison,
        Sparks,
        Fire,
        Flash,
        Embers,
        Smoke,
    }
}
