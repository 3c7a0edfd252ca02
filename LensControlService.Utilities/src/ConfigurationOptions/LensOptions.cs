/*
 * Tuning values for cloud connectivity: retry, backoff and timeout settings for GraphQL and IoT
 * connections, the catalog cache lifetime and a few timeouts. Defaults apply when configuration
 * leaves a key out.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class LensOptions
{
    public string ProductCatalogPath { get; set; } = string.Empty;

    public bool DisableCloudConnectivity { get; set; }

    /// <summary>
    /// By default, GraphQL retries start at 2 seconds with exponent 2, cap at 600 seconds and add
    /// up to 2000 ms of jitter. Login retries have a 168-hour window and other retries a 1-hour
    /// window.
    /// </summary>
    public double GraphQlRetryIntervalInSeconds { get; set; } = 2;

    public int GraphQlTimeoutInSeconds { get; set; } = 15;

    public double GraphQlMaxBackoffSeconds { get; set; } = 600;

    public double GraphQlLoginRetryWindowInHours { get; set; } = 168;

    public double GraphQlGeneralRetryWindowInHours { get; set; } = 1;

    public double GraphQlBackoffExponent { get; set; } = 2;

    public int GraphQlRetryJitterMaxMilliseconds { get; set; } = 2000;

    public double ProductCatalogDataCacheLifetimeInDays { get; set; }

    public int IotMaxDisconnectRetryCount { get; set; } = -1;

    public int IotBaseRetryDelaySeconds { get; set; } = 2;

    public double IotBackoffExponent { get; set; } = 2;

    public int IotMaxRetryDelaySeconds { get; set; } = 600;

    public int IotRetryJitterMaxMilliseconds { get; set; } = 1000;

    public double IotRetryWindowInHours { get; set; } = 1;

    public double LensMessagingLoopIntervalInSeconds { get; set; }

    public int ManualLoginResetCloudRecoveryTimeoutMinutes { get; set; } = 5;
    public double RemoteLogDownloadTimeoutSeconds { get; set; } = 180;
}
