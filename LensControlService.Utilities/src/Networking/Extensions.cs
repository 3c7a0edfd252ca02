/*
 * Returns the port a TCP listener is bound to, or 0 without an IP endpoint.
 */
using System.Net;
using System.Net.Sockets;

namespace LensControlService.Utilities.Networking
{
    public static class Extensions
    {
        public static int GetPort(this TcpListener listener)
        {
            return (listener.LocalEndpoint as IPEndPoint)?.Port ?? 0;
        }
    }
}
