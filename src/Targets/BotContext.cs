using HeadPoper.Core.Arena;
using UnityEngine;

namespace HeadPoper.Targets
{
    /// <summary>
    /// Shared environment handed to a bot at spawn. Bundling it keeps <see cref="BotFactory"/>'s
    /// own signature stable as new systems are added -
    /// expose another property here rather than threading another parameter through every call site.
    /// </summary>
    public sealed class BotContext
    {
        /// <summary>
        /// Both references are fixed at construction.
        /// </summary>
        public BotContext(Transform player, ArenaInfo arena)
        {
            Player = player;
            Arena  = arena;
        }

        public Transform Player { get; }
        public ArenaInfo Arena { get; }
    }
}
