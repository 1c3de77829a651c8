/*
 * When the command line holds -hp-boss-selftest followed by a value, creates a BossSelfTest system
 * object and starts it with that value; only the first match is used.
 */
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Bosses
{
    [GameModule(Order = 995)]
    public sealed class BossSelfTestModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], "-hp-boss-selftest", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                app.CreateSystemObject("BossSelfTest").AddComponent<BossSelfTest>().Begin(args[i + 1]);
                return;
            }
        }
    }
}
