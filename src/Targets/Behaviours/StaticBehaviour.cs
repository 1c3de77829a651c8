namespace HeadPoper.Targets.Behaviours
{
    /// <summary>
    /// <see cref="IBotBehaviour"/> for a bot that stands where its spawn point put it and faces the player
    /// once when it begins.
    /// </summary>
    public sealed class StaticBehaviour : IBotBehaviour
    {
        /// <summary>
        /// The bot turns only here, since Tick and End do nothing, so it keeps this facing even as
        /// the player moves.
        /// </summary>
        public void Begin(Bot bot)
        {
            if (bot.Context?.Player != null)
            {
                bot.FacePosition(bot.Context.Player.position);
            }
        }

        public void Tick(float deltaTime)
        {
        }

        public void End()
        {
        }
    }
}
