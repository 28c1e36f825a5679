// Stand-in for the Android API calls of the bridge's "get-network-info" (Application.Context,
// ConnectivityManager, NetworkCapabilities). It reads this machine's interfaces: the active
// network is an up, non-loopback interface with a gateway; its transport is VPN for tun/wg/ppp,
// Wi-Fi for wireless and cellular for wwan/rmnet interfaces.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Android.App
{
    public static class Application
    {
        public static Android.Content.Context Context { get; } = new Android.Content.Context();
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string ConnectivityService = "connectivity";

        /// <summary>
        /// Only the connectivity name gives a service here and every other name gives null, while
        /// Android returns its other system services by their names.
        /// </summary>
        public object? GetSystemService(string name) =>
            name == ConnectivityService ? new Android.Net.ConnectivityManager() : null;
    }
}

namespace Android.Net
{
    public enum TransportType
    {
        Cellular = 0,
        Wifi = 1,
        Vpn = 4
    }

    public sealed class Network
    {
        internal Network(NetworkInterface nic) => Interface = nic;

        internal NetworkInterface Interface { get; }

        public override string ToString() => Interface.Name;
    }

    public sealed class ConnectivityManager
    {
        public Network? ActiveNetwork
        {
            get
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.GetIPProperties().GatewayAddresses.Count > 0);
                return nic == null ? null : new Network(nic);
            }
        }

        /// <summary>
        /// Always gives capabilities here, while Android returns null for a network it does not
        /// know.
        /// </summary>
        public NetworkCapabilities? GetNetworkCapabilities(Network network) => new NetworkCapabilities(network.Interface);
    }

    public sealed class NetworkCapabilities
    {
        private readonly NetworkInterface _nic;

        internal NetworkCapabilities(NetworkInterface nic) => _nic = nic;

        public bool HasTransport(TransportType transport)
        {
            var name = _nic.Name.ToLowerInvariant();
            return transport switch
            {
                TransportType.Vpn => name.StartsWith("tun") || name.StartsWith("wg") || name.StartsWith("ppp") ||
                                     _nic.NetworkInterfaceType == NetworkInterfaceType.Ppp,
                TransportType.Wifi => name.StartsWith("wl") || _nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                TransportType.Cellular => name.StartsWith("wwan") || name.StartsWith("rmnet"),
                _ => false
            };
        }
    }
}
