namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// Sends requests through one shared System.Net.Http.HttpClient.
/// </summary>
public class HttpClientWrapper : Interfaces.IHttpClient
{
    private static readonly HttpClient Client = new();

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) => Client.SendAsync(request, cancellation);
}
