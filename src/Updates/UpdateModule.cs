/*
 * Creates the release update service when the app installs this persistent module.
 */
using HeadPoper.Core;

namespace HeadPoper.Updates
{
    /// <summary>Installs the release update service.</summary>
    [GameModule(Order = 850)]
    public sealed class UpdateModule : IPersistentModule
    {
        /// <summary>
        /// Create also initializes the service, which may disable it before any check runs.
        /// </summary>
        public void Install(AppServices app) => UpdateService.Create(app);
    }
}
