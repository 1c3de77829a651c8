using HeadPoper.Core.Arena;
using UnityEngine;

namespace HeadPoper.Bosses
{
    public enum ProjectileLook { Glob, Debris }

    /// <summary>
    /// Footprint shapes available for telegraphing where a projectile will land.
    /// </summary>
    public enum TelegraphShape { Circle, Lane, Wedge, Ring, Splat }
}
