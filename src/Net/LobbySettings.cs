/*
 * Plain mutable lobby match settings; ArenaId starts null, while the other fields have defaults.
 */
using System.Net.Sockets;

namespace HeadPoper.Net
{
    public sealed class LobbySettings
    {
        public string ArenaId;
        public string ModeId = "mp_ffa";
        public int MaxPlayers = 8;
        public int ScoreLimit = 25;
        /// <summary>
        /// 600 seconds is ten minutes.
        /// </summary>
        public int TimeLimitSeconds = 600;
    }
}
