using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Records why a hit did or did not land, stamped with host time.
    /// </summary>
    public static class NetLog
    {
        /// <summary>Prints one hit-judgement line.</summary>
        public static void Test(string line)
        {
            // Stamped with host time to three decimals, so lines from the host and from clients
            // can be lined up.
            Debug.Log("[MPTEST] t=" + NetClock.HostNow.ToString("0.000") + " " + line);
        }
    }
}
