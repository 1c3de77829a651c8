/*
 * Plain data for hosting. HostOptions holds the settings for a host attempt, defaulting to eight
 * players and the LAN transport's default port. HostResult carries either a join code or an error,
 * built through Ok or Fail.
 */
namespace HeadPoper.Net
{
    /// <summary>Settings for hosting a session.</summary>
    public sealed class HostOptions
    {
        public string HostName;
        public string GameVersion;
        public string ModeId;
        public string ArenaId;
        public int MaxPlayers = 8;
        public ushort Port = LanTransportProvider.DefaultPort;
    }

    /// <summary>Outcome of an attempt to host.</summary>
    public sealed class HostResult
    {
        public bool Success;
        public string JoinCode;
        public string Error;

        public static HostResult Ok(string joinCode) => new HostResult { Success = true, JoinCode = joinCode };
        public static HostResult Fail(string error) => new HostResult { Success = false, Error = error };
    }
}
