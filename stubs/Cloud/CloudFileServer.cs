// Part of the cloud catalog stand-in (stubs/Cloud): the cloud's download servers, which can't be
// reached here, are stood in for by an HTTP server on this machine's loopback that serves the
// release files (firmware images, installers) from a local folder: cloud-files beside the service,
// or the folder named by CloudCatalog:FilesFolder.
using System.Net;
using System.Net.Sockets;

namespace LensControlService.CloudStandIn;

/// <summary> Serves the files of its folder at http://localhost:{port}/{name}, from the first URL asked for. </summary>
public sealed class CloudFileServer : IDisposable
{
    public const string FilesFolderSetting = "CloudCatalog:FilesFolder";

    private readonly string folder;
    private readonly ILogger<CloudFileServer> logger;
    private readonly Lazy<int> port;
    private readonly HttpListener listener = new();

    public CloudFileServer(IConfiguration configuration, ILogger<CloudFileServer> logger)
    {
        this.logger = logger;
        folder = Path.Combine(AppContext.BaseDirectory, configuration[FilesFolderSetting] ?? "cloud-files");
        port = new Lazy<int>(Start);
    }

    /// <summary> The URL of a file of the folder; empty for no file. </summary>
    public string UrlOf(string file) => string.IsNullOrEmpty(file) ? string.Empty : $"http://localhost:{port.Value}/{Uri.EscapeDataString(file)}";

    public void Dispose()
    {
        if (listener.IsListening)
        {
            listener.Close();
        }
    }

    private int Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://localhost:{free}/");
        listener.Start();
        logger.LogInformation("Serving the cloud's release files of {Folder} at http://localhost:{Port}/", folder, free);
        _ = Task.Run(ServeAsync);
        return free;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            using var response = context.Response;
            var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath)));
            if (!File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                continue;
            }

            var content = await File.ReadAllBytesAsync(path);
            response.ContentLength64 = content.Length;
            try
            {
                await response.OutputStream.WriteAsync(content);
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException)
            {
                logger.LogDebug(exception, "Serving {Path} was interrupted", path);
            }
        }
    }
}
