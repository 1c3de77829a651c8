/*
 * Builds the profile store and progression service when the app installs, publishes the service as
 * Current, imports legacy best scores, then hands the service to a runner on a system object.
 */
using UnityEngine;
using HeadPoper.Core;

namespace HeadPoper.Progression {
    /// <summary>
    /// Installs the progression service and its runner for the whole app.
    /// </summary>
    [GameModule(Order = -200)]
    public sealed class ProgressionModule : IPersistentModule {
        public void Install(AppServices app) {
            ProfileStore store = ProfileStore.CreateDefault();
            ProgressionService service = new ProgressionService(
                new ProgressionSettings(), store, app.Arenas);

            ProgressionService.Current = service;
            // The profile's migratedPlayerPrefs flag makes this import run once.
            service.MigrateLegacyBestScores();

            app.CreateSystemObject("Progression").AddComponent<ProgressionRunner>()
                .Configure(service);
        }
    }
}
