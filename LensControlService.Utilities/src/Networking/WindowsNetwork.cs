/*
 * Implements the network lookups for Windows: it lists interfaces that are up and not loopback,
 * tunnel or described as virtual, resolves names through DNS, and picks addresses only when they
 * were assigned by DHCP or set manually. The source methods report that origin as the enum name.
 */
using LensControlService.Interfaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LensControlService.Utilities.Networking
{
    public class WindowsNetwork : INetwork
    {
        /// <summary>
        /// The description check lowercases first, so "Virtual" and "VIRTUAL" are excluded as well.
        /// </summary>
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
            // Addresses with any other prefix origin, such as well-known, router advertisement or
            // other, are skipped; the first DHCP or manual IPv4 address wins, or null if none.
            return addresses.FirstOrDefault(a => (a.PrefixOrigin == PrefixOrigin.Dhcp
                                                  || a.PrefixOrigin == PrefixOrigin.Manual)
                                                 && a.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        public string GetIpV4AddressSource(UnicastIPAddressInformation address)
        {
            // Yields the enum name, "Dhcp" or "Manual" for addresses chosen by the getters above.
            return address.PrefixOrigin.ToString();
        }

        public UnicastIPAddressInformation? GetIpV6Address(UnicastIPAddressInformationCollection addresses)
        {
            return addresses.FirstOrDefault(a => (a.PrefixOrigin == PrefixOrigin.Dhcp
                                                  || a.PrefixOrigin == PrefixOrigin.Manual)
                                                 && a.Address.AddressFamily == AddressFamily.InterNetworkV6);
        }

        public string GetIpV6AddressSource(UnicastIPAddressInformation address)
        {
            return address.PrefixOrigin.ToString();
        }
    }
}
