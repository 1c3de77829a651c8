using UnityEngine;

namespace HeadPoper.UI
{
    using HeadPoper.Core;

    /// <summary>
    /// When launched with <c>-hp-capture &lt;folder&gt;</c> (flag matched case-insensitively), hands the
    /// folder to a capture driver. It does nothing unless that flag is present.
    /// </summary>
    // Ordered after the production modules so each capture sees a fully-built page to screenshot over.
    [GameModule(Order = 990)]
    public sealed class UiCaptureModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists; a flag given as the last
            // argument, with no folder after it, is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], "-hp-capture", System.StringComparison.OrdinalIgnoreCase))
                {
                    app.CreateSystemObject("UiCapture").AddComponent<UiCaptureDriver>().Begin(app, args[i + 1]);
                    // Only the first matching flag starts a capture.
                    return;
                }
        }
    }
}
