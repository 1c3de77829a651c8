using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Progression;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Stats
{
    /// <summary>
    /// The persistent half of stats: it owns ONE service across every run of the
    /// process, so it is not disturbed by a scene reload. This module does NOT
    /// reference a scene: it reads the persistent <see cref="ProgressionService"/>
    /// and publishes a single instance.
    /// </summary>
    [GameModule(Order = -150)]
    public sealed class StatsModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            var progression = ProgressionService.Current;
            // Without progression nothing is published, and StatsWorldModule then adds no tracker.
            if (progression == null) return;

            // DEV/verification only: seed a believable history into a
            // SCRATCH profile before the service is built, so the stats view has
            // real data to show. Gated to an explicit -profilePath so it can never
            // touch a real profile; see StatsDevSeeder.Seed.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-hp-seed-stats") >= 0)
                StatsDevSeeder.Seed(progression);

            // ONE service. It outlives any scene and owns no Unity objects, so a
            // Restart or a scene swap does not replace it.
            StatsService.Current = new StatsService(progression);
        }
    }

    /// <summary>
    /// Per-game, scene-scoped listener: it subscribes to event facts and feeds
    /// them to the service; the service holds no scene references.
    /// </summary>
    [GameModule(Order = 190)]
    public sealed class StatsWorldModule : IGameModule
    {
        public void Install(GameContext context)
        {
            var svc = StatsService.Current;
            var modes = ModeManager.Current;
            // Both the stats service and a mode manager are required. Without either, no tracker
            // is created and this game records nothing.
            if (svc == null || modes == null) return;
            var go = context.CreateSystemObject("StatsTracker");
            go.AddComponent<StatsTracker>().Configure(svc, context, modes);
        }
    }
}
