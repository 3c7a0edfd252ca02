/*
 * Retry count and delay, in minutes, for failed image downloads.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class ImageDownloaderOptions
{
    public int MaxRetryDownloadImageCount { get; set; }

    public double RetryDownloadImageDelayInMinutes { get; set; }
}
