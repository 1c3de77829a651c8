/*
 * Enumerates arena kit slots, prop kinds and prop collision modes.
 */
using UnityEngine;

namespace HeadPoper.Core.Arena
{
    public enum KitSlot
    {
        Floor, FloorBorder, Wall, Trim, Cover, Platform, Accent, Metal, Lamp, Sign, Foliage, Dark,
        Prop0, Prop1, Prop2, Prop3,

        /// <summary>
        /// Count equals 16, the number of members before it: twelve surfaces plus Prop0 to Prop3.
        /// </summary>
        Count,
    }

    public enum PropKind
    {
        Crate, CrateStack, Barrel, Pillar, LightPost, Railing, Sign, Planter, Vent, Banner,
    }

    public enum PropCollision { Auto, None, Solid, Blocker }
}
