namespace LensControlService.Utilities.Web;

/// <summary>
/// Downloads a URL over HTTP into a directory, under the last segment of the URL's path, and
/// reports the outcome through its events: Started with the length (-1 when unknown),
/// ProgressChanged with the bytes so far, Succeeded with the file's path, Failed with the reason,
/// Canceled. A failure or cancellation also throws, and leaves no partial file behind.
/// </summary>
public class WebFileDownloader : Interfaces.IWebFileDownloader
{
    private static readonly HttpClient Client = new();

    public event Action<long>? ProgressChanged;
    public event Action<long>? Started;
    public event Action<string>? Succeeded;
    public event Action<string>? Failed;
    public event Action? Canceled;

    public async Task DownloadAsync(string url, string directory, CancellationToken cancellation)
    {
        var path = Path.Combine(directory, Path.GetFileName(new Uri(url).LocalPath));
        try
        {
            Directory.CreateDirectory(directory);
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            Started?.Invoke(response.Content.Headers.ContentLength ?? -1);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellation))
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    ProgressChanged?.Invoke(total += read);
                }
            }

            Succeeded?.Invoke(path);
        }
        catch (Exception exception)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            if (exception is OperationCanceledException)
            {
                Canceled?.Invoke();
            }
            else
            {
                Failed?.Invoke(exception.Message);
            }

            throw;
        }
    }
}
