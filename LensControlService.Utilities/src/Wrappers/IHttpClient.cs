/*
 * Minimal HTTP client interface for sending requests and fetching a response stream, each with
 * cancellation.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities.Wrappers
{
    public interface IHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation);
        Task<Stream> GetStreamAsync(string uri, CancellationToken cancellation);
    }
}
