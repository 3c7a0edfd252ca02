/*
 * Downloads a URL into a directory asynchronously. It reports start, progress, success, failure
 * and cancellation through events. A factory hands out instances.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities.Web
{
    public interface IWebFileDownloader
    {
        event Action<long> ProgressChanged;
        event Action<long> Started;
        event Action<string> Succeeded;
        event Action<string> Failed;
        event Action Canceled;

        Task DownloadAsync(string url, string directory, CancellationToken cancellation);
    }

    public interface IWebFileDownloaderFactory
    {
        IWebFileDownloader Create();
    }
}
