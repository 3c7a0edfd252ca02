/*
 * Network queries: active physical interfaces, choosing an IPv4 or IPv6 unicast address from a
 * collection, describing how that address was assigned, and asynchronous host-name resolution that
 * can be canceled.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities.Networking
{
    public interface INetwork
    {
        IEnumerable<NetworkInterface> GetActivePhysicalInterfaces();
        UnicastIPAddressInformation GetIpV4Address(UnicastIPAddressInformationCollection addresses);
        string GetIpV4AddressSource(UnicastIPAddressInformation address);
        UnicastIPAddressInformation GetIpV6Address(UnicastIPAddressInformationCollection addresses);
        string GetIpV6AddressSource(UnicastIPAddressInformation address);
        Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken);
    }
}
