using System.Collections.Generic;

namespace HeadPoper.Core.Flow
{
    /// <summary>
    /// The single contract for starting a game.
    ///
    /// Every entry point builds one of these and hands it to
    /// <see cref="GameFlow"/>, so there is exactly one code path into gameplay.
    /// <see cref="ModeId"/> and <see cref="ArenaId"/> are ids rather than
    /// references on purpose: requests can come from a menu screen before the
    /// target content exists.
    /// </summary>
    public sealed class SessionRequest
    {
        /// <summary>
        /// Immutable. The With* methods return copies, and loadout and payload default to null.
        /// </summary>
        public SessionRequest(string modeId, string arenaId,
            IReadOnlyList<string> loadout = null, object payload = null)
        {
            ModeId = modeId;
            ArenaId = arenaId;
            Loadout = loadout;
            Payload = payload;
        }

        /// <summary>Game mode id. Null means the arena's default.</summary>
        public string ModeId { get; }

        public string ArenaId { get; }

        /// <summary>Optional loadout ids.</summary>
        public IReadOnlyList<string> Loadout { get; }

        /// <summary>Opaque per-request data; not carried over by <see cref="WithMode"/>.</summary>
        public object Payload { get; }

        public SessionRequest WithMode(string modeId)
        {
            // Payload is reset to null; the arena and loadout are kept.
            return new SessionRequest(modeId, ArenaId, Loadout, null);
        }

        public SessionRequest WithArena(string arenaId)
        {
            // Unlike WithMode, this keeps the payload.
            return new SessionRequest(ModeId, arenaId, Loadout, Payload);
        }

        public override string ToString()
        {
            // Same mode@arena form that ParseStartArgument reads. A null mode prints as "@arena".
            return $"{ModeId}@{ArenaId}";
        }
    }
}
