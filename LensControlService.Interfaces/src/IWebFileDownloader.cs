/*
 * Declares a file download into a directory, with events for start, progress, success, failure and
 * cancellation, and a factory that creates downloaders.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

public interface IWebFileDownloader
{
    public event Action<long> ProgressChanged;
    public event Action<long> Started;
    public event Action<string> Succeeded;
    public event Action<string> Failed;
    public event Action Canceled;
 
    /// <summary>
    /// The token passed here is what cancels the download.
    /// </summary>
    public Task DownloadAsync(
        string url, string directory, CancellationToken cancellation);
}

public interface IWebFileDownloaderFactory
{
    public IWebFileDownloader Create();
}
