using UnityEngine;
using HeadPoper.Core;
using HeadPoper.Core.Navigation;
using HeadPoper.Targets.Husks;

namespace HeadPoper.Modes.Waves
{
    /// <summary>
    /// Wires the waves mode into the game: the ModeManager, the arena-wide
    /// NavMesh, a husk factory sharing the context's materials, and the spawner itself.
    /// <para>
    /// <see cref="WavesMode"/> holds no references into the scene, and the husk
    /// systems sit here rather than on <see cref="Core.GameContext"/> — wide-context
    /// changes touch every module. This module holds the references.
    /// </para>
    /// </summary>
    [GameModule(Order = 150)]
    public sealed class WavesModule : IGameModule, IPersistentModule
    {
        // Registered once for the app rather than per scene, so reloading the
        // arena scene does not register a second copy of the mode.
        public void Install(AppServices app) =>
            ModeCatalog.Register(WavesMode.Info);

        /// <summary>
        /// Any missing piece logs and leaves the mode out of the manager entirely.
        /// </summary>
        public void Install(GameContext context)
        {
            var manager = ModeManager.Current;
            if (manager == null || context.Player == null || context.Player.Health == null)
            {
                Debug.LogError("[HeadPoper] Waves mode needs the ModeManager and a player with PlayerHealth; not installed.");
                return;
            }

            // One settings instance feeds both the spawner (spawn, chase) and the mode.
            var settings = new WaveSettings();
            // The same NavigationSettings configure the mesh and give the factory its agent type,
            // so husk agents match the baked mesh.
            var navSettings = new NavigationSettings();

            var systems = context.CreateSystemObject("Waves");

            var mesh = systems.AddComponent<ArenaNavMesh>();
            mesh.Configure(navSettings);

            // Husks live under their own root in the world.
            var huskRoot = new GameObject("Husks").transform;
            // False keeps the local transform, so the root sits at the world root's origin.
            huskRoot.SetParent(context.WorldRoot, false);
            var factory = new HuskFactory(context.Materials, context.BotFactory.Context, navSettings.agentTypeId);
            var audioDirector = systems.AddComponent<Audio.EnemyAudioDirector>();
            audioDirector.Configure(Audio.EnemyAudio.Settings);
            factory.AudioDirector = audioDirector;

            var husks = systems.AddComponent<HuskSpawner>();
            husks.Configure(factory, settings.spawn, settings.chase, mesh, context.Arena,
                context.Player.transform, context.Player.AimPivot, context.Player.Health, huskRoot);

            // context.Spawner is the bot spawner the mode parks during a run.
            var mode = new WavesMode(settings, husks, context.Spawner, context.Player.Health);
            // Pickups are assigned before the mode is handed to the manager.
            InstallPickups(context, systems, mesh, husks, mode);
            manager.AddMode(mode);
        }

        /// <summary>
        /// Push-over loot drops — only when the player has an interactor provider
        /// and an inventory.
        /// </summary>
        private static void InstallPickups(GameContext context, GameObject systems, ArenaNavMesh mesh,
            HuskSpawner husks, WavesMode mode)
        {
            var provider = context.Player.Interactor != null ? context.Player.Interactor.Provider : null;
            var inventory = context.Player.Inventory;
            // Without both, the mode runs with Pickups null.
            if (provider == null || inventory == null) return;

            var pickups = systems.AddComponent<WavePickups>();
            // Drops share the husk spawner's random generator.
            pickups.Configure(new WavePickupSettings(), provider, inventory, mesh, context.Arena, husks.Random);
            mode.Pickups = pickups;
        }
    }
}
