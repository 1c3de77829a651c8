/*
 * Lists the five shapes a boss telegraph can take.
 */
using HeadPoper.Core.Arena;
using UnityEngine;

namespace HeadPoper.Bosses
{
    public enum TelegraphShape { Circle, Lane, Wedge, Ring, Splat }
}
