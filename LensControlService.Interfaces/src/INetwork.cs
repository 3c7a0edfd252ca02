/*
 * Declares network queries: listing active physical interfaces, picking an IPv4 or IPv6 address
 * from an interface's unicast addresses and naming that address's source, and resolving a host
 * name asynchronously.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

public interface INetwork
{
    IEnumerable<NetworkInterface> GetActivePhysicalInterfaces();

    /// <summary>
    /// Takes a whole unicast address collection and returns a single address object; the IPv6
    /// variant has the same shape.
    /// </summary>
    UnicastIPAddressInformation GetIpV4Address(UnicastIPAddressInformationCollection addresses);

    string GetIpV4AddressSource(UnicastIPAddressInformation address);

    UnicastIPAddressInformation GetIpV6Address(UnicastIPAddressInformationCollection addresses);

    string GetIpV6AddressSource(UnicastIPAddressInformation address);

    Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken);
}
