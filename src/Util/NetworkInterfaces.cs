/*
 * Finds the host's default network interface and reads its first IPv4 unicast address and its
 * first IPv4 gateway. GetDefaultInterface uses the gateway lookup as its test, so an interface
 * counts only if it has an IPv4 gateway.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TuyaSmart.Util
{
    public static class NetworkInterfaces
    {
        /// <summary>The interface that is up and has an IPv4 gateway, or null.</summary>
        public static NetworkInterface GetDefaultInterface()
        {
            // Takes the first match in the order the system lists interfaces, and null if none
            // matches.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(networkInterface =>
                networkInterface.OperationalStatus == OperationalStatus.Up &&
                networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                GetDefaultIPV4Gateway(networkInterface) != null);
        }

        public static IPAddress GetDefaultIPV4Address(NetworkInterface networkInterface)
        {
            // A null interface gives null through ?. here, and so does an interface with no IPv4
            // address.
            return networkInterface?.GetIPProperties().UnicastAddresses
                .Select(unicast => unicast.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
        }

        public static IPAddress GetDefaultIPV4Gateway(NetworkInterface networkInterface)
        {
            return networkInterface?.GetIPProperties().GatewayAddresses
                .Select(gateway => gateway.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
