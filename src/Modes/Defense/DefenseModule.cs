/*
 * Registers the defense mode in the mode catalog at startup, then for each game context adds a
 * DefenseMode that shares the husks of a WavesMode already held by the mode manager. Setup stops
 * without error when there is no manager, no player, no player health or no WavesMode, so the mode
 * is then not added.
 */
using HeadPoper.Core;
using HeadPoper.Modes.Waves;

namespace HeadPoper.Modes.Defense
{
    [GameModule(Order = 160)]
    public sealed class DefenseModule : IGameModule, IPersistentModule
    {
        public void Install(AppServices app) => ModeCatalog.Register(DefenseMode.Info);

        public void Install(GameContext context)
        {
            var manager = ModeManager.Current;
            if (manager == null || context.Player == null || context.Player.Health == null) return;

            WavesMode waves = null;
            // When the manager holds more than one WavesMode, the last one found is used.
            for (int i = 0; i < manager.ModeCount; i++)
                if (manager.GetMode(i) is WavesMode found) waves = found;
            if (waves == null) return;

            var defense = new DefenseMode(context, waves.Husks);
            var go = context.CreateSystemObject("Defense");
            DefenseWorld.Materials = context.Materials;
            defense.Builder = go.AddComponent<DefenseBuilder>();
            defense.Builder.Configure(defense, manager, context.Player);
            manager.AddMode(defense);
        }
    }
}
