using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Modes.Challenges;
using HeadPoper.Progression;
using HeadPoper.Stats;
using HeadPoper.UI;
using UnityEngine;

namespace HeadPoper.Achievements
{
    [GameModule(Order = 910)]
    public sealed class AchievementsModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            var progression = ProgressionService.Current;
            // Without progression no service is created, and Current is not touched.
            if (progression == null) return;
            // Seeding runs before the retro pass below, so seeded challenge stats are backfilled
            // on the same launch.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-hp-seed-stats") >= 0)
            {
                var challengeIds = new List<string>();
                foreach (var challenge in ChallengeCatalog.All) challengeIds.Add(challenge.id);
                StatsDevSeeder.SeedChallenges(progression, challengeIds);
            }
            // Definitions must be registered before EvaluateRetroactive reads the catalog.
            AchievementContent.RegisterDefaults();
            var svc = new AchievementService(progression, StatsService.Current);
            AchievementService.Current = svc;
            // The host owns the service's lifetime; destroying it removes the subscriptions.
            app.CreateSystemObject("Achievements").AddComponent<AchievementServiceHost>().Service = svc;
            var view = AchievementToastView.Create(app.UiRoot, svc);
            // Backfill stats that predate the achievements system into missing trophies.
            // Idempotent — only adds a completion that was never recorded.
            if (svc.EvaluateRetroactive() > 0) view.ShowRetroSummary(svc.RetroAwarded);
            // Earn only marks the profile dirty; this call persists any retro grants.
            progression.SaveIfDirty();
        }
    }

    /// <summary>
    /// Owns the service's event subscriptions. Disposing them when the host is destroyed keeps
    /// two engines from staying subscribed to the same stats events.
    /// </summary>
    public sealed class AchievementServiceHost : MonoBehaviour
    {
        public AchievementService Service;
        void OnDestroy()
        {
            Service?.Dispose();
            if (AchievementService.Current == Service) AchievementService.Current = null;
        }
    }
}
