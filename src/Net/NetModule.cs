/*
 * Unless the relay connectivity test was requested, parses command-line options and creates the
 * network session with their simulated lag, jitter and loss settings.
 */
using HeadPoper.Core;
using HeadPoper.Net.Testing;

namespace HeadPoper.Net {
    [GameModule(Order = 880)]
    public sealed class NetModule : IPersistentModule {
        public void Install(AppServices app) {
            // The connectivity test runs on its own, without a session.
            if (RelayConnectivityTest.Requested) {
                return;
            }
            NetCli.Parse();
            var session = NetSession.Create(app);
            session.SimLagMs = NetCli.LagMs;
            session.SimJitterMs = NetCli.JitterMs;
            session.SimLossPercent = NetCli.LossPercent;
        }
    }
}
