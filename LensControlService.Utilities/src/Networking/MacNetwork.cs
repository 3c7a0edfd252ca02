/*
 * Implements the network lookups for the Mac host: it lists interfaces that are up and not
 * loopback, tunnel or described as virtual, resolves host names through DNS, and picks the first
 * IPv4 or IPv6 address from a collection with no filter on how the address was assigned. The
 * address-source methods return null, so callers get no origin for any address.
 */
using LensControlService.Interfaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LensControlService.Utilities.Networking
{
    public class MacNetwork : INetwork
    {
        public IEnumerable<NetworkInterface> GetActivePhysicalInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up
                            && i.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && !i.Description.ToLower().Contains("virtual"));
        }

        public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken)
        {
            return Dns.GetHostAddressesAsync(hostNameOrAddress, cancellationToken);
        }

        public UnicastIPAddressInformation? GetIpV4Address(UnicastIPAddressInformationCollection addresses)
        {
            return addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Returns null for every address, unlike WindowsNetwork, which reports the prefix origin.
        /// </summary>
        public string? GetIpV4AddressSource(UnicastIPAddressInformation address)
        {
            return null;
        }

        public UnicastIPAddressInformation? GetIpV6Address(UnicastIPAddressInformationCollection addresses)
        {
            return addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
        }

        public string? GetIpV6AddressSource(UnicastIPAddressInformation address)
        {
            return null;
        }
    }
}
