/*
 * Configures a Unity Transport for direct LAN play. Hosting listens on the wildcard address and
 * reports this machine's first usable IPv4 as the join address. Joining parses the typed text,
 * resolves computer names over DNS and rejects anything that is not IPv4. Both paths write into
 * the one transport that Ensure creates lazily.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace HeadPoper.Net
{
    public sealed class LanTransportProvider : INetTransportProvider
    {
        public const string ProviderName = "LAN";
        public const ushort DefaultPort = 7777;

        /// <summary>
        /// Created on first use by Ensure and then reused, so host and join settings always land on
        /// the same instance.
        /// </summary>
        private UnityTransport _transport;

        public string Name => ProviderName;
        /// <summary>
        /// Reading this property creates the transport object if it does not exist yet.
        /// </summary>
        public NetworkTransport Transport => Ensure();

        public ushort HostPort { get; private set; } = DefaultPort;

        public Task<HostResult> HostAsync(HostOptions options)
        {
            var t = Ensure();
            // A null options object or a port of 0 falls back to 7777.
            HostPort = options != null && options.Port > 0 ? options.Port : DefaultPort;
            // SERVER listens on the wildcard; the address the players type is that of THIS machine.
            t.SetConnectionData("0.0.0.0", HostPort, serverListenAddress: "0.0.0.0");
            return Task.FromResult(HostResult.Ok(LocalAddress() + ":" + HostPort));
        }

        /// <summary>Accepts a bare IPv4, an `ip:port`, or a plain Windows PC name,
        /// which is resolved over DNS on the LAN.</summary>
        public async Task JoinAsync(string codeOrAddress)
        {
            if (!TryParse(codeOrAddress, out var host, out var port))
            {
                throw new ArgumentException("Enter an address like 192.168.1.20 or 192.168.1.20:7777.");
            }

            var address = host;
            if (!IPAddress.TryParse(host, out var literal))
            {
                IPAddress[] resolved;
                // Any DNS failure is rethrown as ArgumentException, so callers see one exception
                // type for every bad entry.
                try { resolved = await Dns.GetHostAddressesAsync(host); }
                catch (Exception) { throw new ArgumentException($"Could not find a computer called '{host}'."); }

                address = null;
                // The first IPv4 address in the resolver's order wins; IPv6 results are skipped.
                foreach (var a in resolved)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork) { address = a.ToString(); break; }
                }
                if (address == null) { throw new ArgumentException($"'{host}' has no IPv4 address."); }
            }
            else if (literal.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Only IPv4 addresses are supported.");
            }

            Ensure().SetConnectionData(address, port, null);
        }

        public static bool TryParse(string text, out string host, out ushort port)
        {
            host = null; port = DefaultPort;
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            text = text.Trim();
            var colon = text.LastIndexOf(':');
            if (colon > 0 && text.IndexOf(':') == colon)
            {
                // A non-numeric port, one above 65535, or 0 fails the parse.
                if (!ushort.TryParse(text.Substring(colon + 1), out port) || port == 0) { return false; }
                text = text.Substring(0, colon);
            }
            host = text;
            return host.Length > 0;
        }

        public static string LocalAddress()
        {
            try
            {
                // Returns the first IPv4 of the first interface that is up and not loopback, in
                // the order the system lists them.
                foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (net.OperationalStatus != OperationalStatus.Up) { continue; }
                    if (net.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }
                    foreach (var u in net.GetIPProperties().UnicastAddresses)
                    {
                        if (u.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(u.Address))
                        {
                            return u.Address.ToString();
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[HeadPoper] LAN address lookup failed: " + e.Message); }
            // Reached when no interface qualifies or the lookup threw.
            return "127.0.0.1";
        }

        private UnityTransport Ensure()
        {
            if (_transport != null) { return _transport; }

            var go = new GameObject("LanTransport");
            // Placed under the shared root when one is set; otherwise the object is kept across
            // scene loads on its own.
            if (NetTransports.Root != null) { go.transform.SetParent(NetTransports.Root, false); }
            else { UnityEngine.Object.DontDestroyOnLoad(go); }

            _transport = go.AddComponent<UnityTransport>();
            _transport.ConnectTimeoutMS = 1000;
            _transport.MaxConnectAttempts = 8;      // 8s of LAN patience before giving up
            // A peer is dropped after 8 seconds without traffic, and a heartbeat goes out after
            // half a second of silence.
            _transport.DisconnectTimeoutMS = 8000;
            _transport.HeartbeatTimeoutMS = 500;
            return _transport;
        }
    }
}
