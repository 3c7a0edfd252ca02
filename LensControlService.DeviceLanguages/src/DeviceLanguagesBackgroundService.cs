/*
 * Keeps the selectable device languages in step with attached devices. Event handlers decide, per
 * lens product and firmware version, whether a cached result can be published or a download must
 * be queued. Queued items go onto a blocking queue that a single consumer loop, started in
 * InitializeAsync, drains one at a time. Each download asks the GraphQL service for the firmware's
 * language ids, stores the result in the languages provider and publishes it as the possible
 * values of the "Language Selection" setting. A concurrent key set keeps the same product/firmware
 * pair from being queued twice, and failed downloads are re-queued after an exponential delay.
 */
using System.Collections.Concurrent;

using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLanguages.Helpers;
using LensControlService.Events;
using LensControlService.Events.Events;
using LensControlService.Events.Events.DeviceLanguages;
using LensControlService.Utilities.Device;

namespace LensControlService.DeviceLanguages;

public sealed class DeviceLanguagesBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Work queue between the event handlers, which produce items, and the one consumer loop.
    /// Dispose completes and disposes it, after which SafeAddToQueue drops new items.
    /// </summary>
    private readonly BlockingCollection<DeviceLanguageDownloadState> languageDownloads = new();

    private readonly IGraphQlQuery graphQlQuery;

    private readonly ILanguagesProvider languagesProvider;

    private bool isDisposed;

    /// <summary>
    /// A failed download is retried while its RetryCount is below this value, so a pair gets at
    /// most three attempts: the first one plus two retries.
    /// </summary>
    private readonly int maxRetryDownloadLanguageCount = 2;
    /// <summary>
    /// Base of the retry back-off: the n-th retry waits this many minutes times 2^(n-1), plus
    /// jitter.
    /// </summary>
    private readonly double retryDownloadLanguageDelayInMinutes = 1;
    /// <summary>
    /// Holds keys built by GetDownloadKey for pairs that are queued or being processed; the byte
    /// value is unused, so the dictionary acts as a concurrent set. QueueLanguageDownload adds a
    /// key, and it is removed when processing ends or when the item can't be queued.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> inFlightLensProductIds = new(StringComparer.Ordinal);

    public DeviceLanguagesBackgroundService(
        ILogger<DeviceLanguagesBackgroundService> logger,
        IBus eventBus,
        IGraphQlQuery graphQlQuery,
        ILanguagesProvider languagesProvider,
        TimeSpan? taskCompletionTimeout = null)
        : base(logger, nameof(DeviceLanguagesBackgroundService), eventBus, taskCompletionTimeout)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
        this.languagesProvider = languagesProvider;

        RegisterEventHandlers();
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Runs the blocking consumer loop on the thread pool and hands its task to tasksTracker,
        // so initialization returns at once instead of waiting on the queue.
        tasksTracker.Add(
            Task.Run(() =>
                DownloadDeviceLanguagesAsync(gracefulShutdownToken)));

        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        // The guard keeps a second Dispose call away from the already disposed queue; base.Dispose
        // still runs every time.
        if (isDisposed == false)
        {
            isDisposed = true;

            if (disposing)
            {
                // CompleteAdding lets GetConsumingEnumerable in the consumer loop finish once the
                // queue is empty, and makes later SafeAddToQueue calls return early or hit
                // InvalidOperationException.
                languageDownloads.CompleteAdding();
                languageDownloads.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    private void RegisterEventHandlers()
    {
        // Overload resolution sends LoadLanguages to the LoadLanguages overload of
        // HandleLanguagesRequested and LanguagesReadRequested to the other overload.
        subscription.RegisterBlocking<LoadLanguages>(HandleLanguagesRequested);
        subscription.RegisterBlocking<LanguagesReadRequested>(HandleLanguagesRequested);
        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        // Devices present at start are enumerated, not attached; their choices may have been
        // looked up before the device was ready to take them.
        subscription.RegisterBlocking<DevicesEnumerated>(enumerated =>
            enumerated.DevicesProperties.Where(device => device.Attached).ToList().ForEach(device => HandleDeviceAttached(new DeviceAttached { Properties = device })));
    }

    /// <summary>
    /// If the provider already holds this product's languages for the same firmware, they are
    /// republished as the setting's possible values. Otherwise the handler publishes
    /// DeviceSettingValueRequested for "Language Selection" and does not start a download itself.
    /// </summary>
    private void HandleDeviceAttached(DeviceAttached attached)
    {
        var lensProductId = attached.Properties.LensProductId;
        var fv = attached.Properties.FirmwareVersion;
        var cachedDownload = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(
            lensProductId,
            fv);

        // If we don't need to download languages for the attached device,
        // publish existing download state if cached
        if (!languagesProvider.ShouldDownloadDeviceLanguages(lensProductId, fv))
        {
            logger.LogDebug(
                "[{DeviceId}] Device languages download not required for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
                attached.Properties.DeviceId,
                lensProductId,
                fv);

            // This is checked because the entry is read in a separate call from
            // ShouldDownloadDeviceLanguages and could change in between.
            if (cachedDownload is not null)
            {
                subscription.Publish(
                    new DeviceSettingPossibleValuesUpdateRequested
                    {
                        DeviceId = attached.Properties.DeviceId,
                        PossibleValues = [.. GetLanguageSelectionOptions(cachedDownload)],
                        SettingName = "Language Selection"
                    });
            }
        }
        else
        {
            subscription.Publish(
                new DeviceSettingValueRequested
                {
                    DeviceId = attached.Properties.DeviceId,
                    SettingName = "Language Selection"
                });
        }
    }

    /// <summary>
    /// If the cache has no entry for this product and firmware, a download is queued. If an entry
    /// exists, only its failure status is reported, because SendError publishes nothing for
    /// Success.
    /// </summary>
    private void HandleLanguagesRequested(LanguagesReadRequested requested)
    {
        if (requested is null)
        {
            return;
        }

        var cachedDownload = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(
            requested.LensProductId,
            requested.FirmwareVersion);

        if (cachedDownload is null)
        {
            QueueLanguageDownload(
                new LoadLanguages
                {
                    LensProductId = requested.LensProductId,
                    FirmwareVersion = requested.FirmwareVersion,
                    DeviceId = requested.DeviceId,
                    PrimaryConnectionBusDeviceId = requested.PrimaryConnectionBusDeviceId,
                    IsLanguageChangeForbidden = requested.IsLanguageChangeForbidden,
                    CurrentValue = requested.CurrentValue
                });
        }
        else
        {
            languagesProvider.SendError(cachedDownload);
        }
    }

    private void HandleLanguagesRequested(LoadLanguages languages)
    {
        // If the firmware version isn't in-flight and there is cached data, publish it
        if (!QueueLanguageDownload(languages))
        {
            PublishExistingLanguagesIfAvailable(languages);
        }
    }

    /// <summary>
    /// Publishes the cached possible values unless a download for the pair is still queued or
    /// running; in that case the download's own publish in ProcessLanguageDownload reports the
    /// result.
    /// </summary>
    private void PublishExistingLanguagesIfAvailable(LoadLanguages languages)
    {
        // If there's an in-flight retry for this firmware version, defer publish
        if (inFlightLensProductIds.ContainsKey(GetDownloadKey(languages.LensProductId, languages.FirmwareVersion)))
        {
            return;
        }

        var cachedDownload = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(
            languages.LensProductId,
            languages.FirmwareVersion);

        if (cachedDownload is not null)
        {
            PublishDeviceSettingUpdate(cachedDownload);
        }
    }

    /// <summary>
    /// Joins product id and firmware with '/', so product "A1" with firmware "2.0" gives "A1/2.0".
    /// The provider's cache, by contrast, is keyed by product id only.
    /// </summary>
    private static string GetDownloadKey(string lensProductId, string firmwareVersion)
        => $"{lensProductId}/{firmwareVersion}";

    /// <summary>
    /// Because there is one consumer, downloads run one after another in queue order. The loop ends
    /// when the token fires, or when Dispose completes the queue and the queue is drained. Any
    /// other exception is logged and also ends the loop.
    /// </summary>
    private async Task DownloadDeviceLanguagesAsync(CancellationToken cancellationToken)
    {
        try
        {
            foreach (var download in languageDownloads.GetConsumingEnumerable(cancellationToken))
            {
                // Skips an item that was taken just as cancellation was requested.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                await ProcessLanguageDownload(download, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the service's graceful shutdown token is triggered: GetConsumingEnumerable
            // throws OperationCanceledException out of MoveNext when the token fires, which propagates
            // here and ends the consumer loop.
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unhandled exception in language download consumer loop.");
        }
    }

    /// <summary>
    /// On success and on failure alike, the result is stored in the provider under the product id,
    /// where a later LanguagesReadRequested finds it; only the success path publishes possible
    /// values. The finally block frees the in-flight key on every path, so later requests can queue
    /// the pair again.
    /// </summary>
    private async Task ProcessLanguageDownload(
        DeviceLanguageDownloadState download,
        CancellationToken cancellationToken)
    {
        try
        {
            var currentLanguages = await GetDeviceLanguageToDownloadAsync(download);
            // Reached only when the cloud returned no ids. The code then falls back to the current
            // value alone, so CurrentValue X gives LanguageIds [X], and Status stays
            // FirmwareInfoDoesNotContainPossibleLanguageIds.
            if (!HasLanguageIds(currentLanguages))
            {
                currentLanguages = currentLanguages with
                {
                    LanguageIds = [currentLanguages.CurrentValue]
                };
            }

            languagesProvider.UpdateDeviceLanguageDownloads(
                currentLanguages.DeviceDetails.LensProductId,
                currentLanguages);

            LogLanguageDownload(currentLanguages);
            PublishDeviceSettingUpdate(currentLanguages);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is recorded as TaskCancelled and is not retried; any other exception
            // goes to HandleDownloadFailure, which may schedule a retry.
            HandleDownloadCancellation(download, ex);
        }
        catch (Exception ex)
        {
            HandleDownloadFailure(download, ex);
        }
        finally
        {
            inFlightLensProductIds.TryRemove(GetDownloadKey(
                download.DeviceDetails.LensProductId,
                download.DeviceDetails.FirmwareVersion),
                out _);
        }
    }

    /// <summary>
    /// Returns the item unchanged if it already has language ids. Otherwise it queries the cloud
    /// and sets either Success with the ids, or FirmwareInfoDoesNotContainPossibleLanguageIds with
    /// no ids when the cloud returns none.
    /// </summary>
    private async Task<DeviceLanguageDownloadState> GetDeviceLanguageToDownloadAsync(
        DeviceLanguageDownloadState state)
    {
        if (!HasLanguageIds(state))
        {
            var languageIdsAfterApiCall = await GetLanguageIdFromCloudAsync(state);

            if (languageIdsAfterApiCall is null || !languageIdsAfterApiCall.Any())
            {
                LogNoLanguageIdsFound(state);
                return state with
                {
                    Status = DownloadableLanguagesTaskStatus
                        .FirmwareInfoDoesNotContainPossibleLanguageIds
                };
            }

            return state with
            {
                LanguageIds = languageIdsAfterApiCall,
                Status = DownloadableLanguagesTaskStatus.Success
            };
        }

        return state;
    }

    /// <summary>
    /// Follows the first software-release edge of the response down to its rule components; a null
    /// at any step, or an empty list, yields no ids. Query exceptions propagate to
    /// ProcessLanguageDownload. The request is cancelled by the service's shutdown token, not by
    /// the consumer's token parameter.
    /// </summary>
    private async Task<IEnumerable<LanguageCode>> GetLanguageIdFromCloudAsync(
        DeviceLanguageDownloadState state)
    {
        var response = await graphQlQuery.GetMetadataRulesJsonDocumentForFirmwareVersionAsync(
            state.DeviceDetails.LensProductId,
            state.DeviceDetails.FirmwareVersion,
            gracefulShutdownToken);

        var componentsList = response
            ?.HardwareProduct
            ?.SoftwareReleases
            ?.Edges
            ?.FirstOrDefault()?.Node
            ?.ProductBuild?.Rules?.Document?.Components;

        if (componentsList is null || componentsList.Count == 0)
        {
            return [];
        }

        var cloudLanguageIds = new List<LanguageCode>();
        // Drops components whose LanguageId is None and removes duplicates, so [X, None, X, Y]
        // gives [X, Y].
        cloudLanguageIds.AddRange(
            componentsList
                .Select(c => c.LanguageId)
                .Where(id => id != LanguageCode.None)
                .Distinct());

        return [.. cloudLanguageIds];
    }

    /// <summary>
    /// Re-queues a failed item with RetryCount raised by one after a back-off; the wait runs on
    /// tasksTracker, so the consumer loop is not held up.
    /// </summary>
    private void TrySchedulingForRetry(DeviceLanguageDownloadState download)
    {
        if (download.RetryCount >= maxRetryDownloadLanguageCount)
        {
            logger.LogWarning(
                "[{DeviceId}] Max retry count reached for device language download for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
                download.DeviceDetails.DeviceId,
                download.DeviceDetails.LensProductId,
                download.DeviceDetails.FirmwareVersion);
            return;
        }

        var retryDownload = download with { RetryCount = download.RetryCount + 1 };
        tasksTracker.Run(async () =>
        {
            // The delay doubles per retry: RetryCount 0 waits 1 minute and RetryCount 1 waits 2
            // minutes, each plus 250–749 ms of jitter. RetryCount 2 stops at the check above.
            var retryDelayInMinutes = retryDownloadLanguageDelayInMinutes * Math.Pow(2, download.RetryCount);
            var jitterMilliseconds = Random.Shared.Next(250, 750);
            var retryDelay = TimeSpan.FromMinutes(retryDelayInMinutes) +
                             TimeSpan.FromMilliseconds(jitterMilliseconds);

            try
            {
                await Task.Delay(retryDelay, gracefulShutdownToken);
                // The retried item goes straight to the queue without adding its in-flight key
                // again; ProcessLanguageDownload removed that key when the failed attempt ended.
                SafeAddToQueue(retryDownload);
            }
            catch (OperationCanceledException)
            {
                // Service shutting down - drop the retry rather than racing CompleteAdding.
            }
        });
    }

    /// <summary>
    /// Returns true only after a new item was handed to SafeAddToQueue, even if that call then
    /// dropped it during shutdown. False means nothing was queued: the firmware version is missing,
    /// no download is needed, or the pair is already in flight. Callers use false to decide whether
    /// to publish cached values instead.
    /// </summary>
    private bool QueueLanguageDownload(LoadLanguages downloadLanguages)
    {
        if (string.IsNullOrEmpty(downloadLanguages.FirmwareVersion))
        {
            logger.LogDebug(
                "[{DeviceId}] Firmware version is null for LensProductId {LensProductId}, cannot download languages.",
                downloadLanguages.DeviceId,
                downloadLanguages.LensProductId);

            return false;
        }

        var shouldDownload = languagesProvider.ShouldDownloadDeviceLanguages(
            downloadLanguages.LensProductId,
            downloadLanguages.FirmwareVersion);

        var cachedDownload = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(
            downloadLanguages.LensProductId,
            downloadLanguages.FirmwareVersion);

        // A download is also forced when the provider has no entry for this pair and the device
        // reports a current language.
        if (!shouldDownload && cachedDownload is null && downloadLanguages.CurrentValue != LanguageCode.None)
        {
            shouldDownload = true;
        }

        if (!shouldDownload)
        {
            return false;
        }

        // De-duplicate: another caller may already be processing this product/firmware version.
        if (!inFlightLensProductIds.TryAdd(
            GetDownloadKey(downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion),
            0))
        {
            logger.LogDebug(
                "[{DeviceId}] Download already in-flight for LensProductId {LensProductId}",
                downloadLanguages.DeviceId,
                downloadLanguages.LensProductId);

            return false;
        }

        try
        {
            // RetryCount, LanguageIds and Status keep their defaults here; the consumer fills in
            // ids and status.
            var download = new DeviceLanguageDownloadState
            {
                CurrentValue = downloadLanguages.CurrentValue,
                DeviceDetails = new DeviceDetails
                {
                    LensProductId = downloadLanguages.LensProductId,
                    FirmwareVersion = downloadLanguages.FirmwareVersion,
                    DeviceId = downloadLanguages.DeviceId,
                    PrimaryConnectionBusDeviceId = downloadLanguages.PrimaryConnectionBusDeviceId,
                    IsLanguageChangeForbidden = downloadLanguages.IsLanguageChangeForbidden
                }
            };

            SafeAddToQueue(download);
            logger.LogDebug(
                "[{DeviceId}] Queued device languages for LensProductId {LensProductId} and Firmware Version {FirmwareVersion}",
                downloadLanguages.DeviceId,
                downloadLanguages.LensProductId,
                downloadLanguages.FirmwareVersion);

            return true;
        }
        catch (Exception ex)
        {
            // If adding to the queue fails, remove the in-flight key to allow future attempts
            inFlightLensProductIds.TryRemove(
                GetDownloadKey(downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion), out _);
            logger.LogError(ex, "[{DeviceId}] Failed to queue device languages for LensProductId {LensProductId} and Firmware Version {FirmwareVersion}",
                downloadLanguages.DeviceId,
                downloadLanguages.LensProductId,
                downloadLanguages.FirmwareVersion);
            return false;
        }
    }

    // Tries to place a download on the shared queue without crashing the caller if the queue has already
    // been completed (graceful shutdown) or the cancellation token fires.
    private void SafeAddToQueue(DeviceLanguageDownloadState download)
    {
        // After CompleteAdding the item is dropped without throwing.
        if (languageDownloads.IsAddingCompleted)
        {
            return;
        }

        try
        {
            // Add checks gracefulShutdownToken and throws OperationCanceledException once it has
            // fired.
            languageDownloads.Add(download, gracefulShutdownToken);
        }
        catch (OperationCanceledException)
        {
            // Service is shutting down - drop the download so we don't keep the key in-flight forever.
            inFlightLensProductIds.TryRemove(GetDownloadKey(
                download.DeviceDetails.LensProductId,
                download.DeviceDetails.FirmwareVersion),
                out _);
        }
        catch (InvalidOperationException)
        {
            // Queue was completed between the IsAddingCompleted check and the Add call.
            inFlightLensProductIds.TryRemove(GetDownloadKey(
                download.DeviceDetails.LensProductId,
                download.DeviceDetails.FirmwareVersion),
                out _);
        }
    }

    /// <summary>
    /// Publishes the selectable language names for the item's device; the list is built twice, once
    /// for the log and once for the event.
    /// </summary>
    private void PublishDeviceSettingUpdate(DeviceLanguageDownloadState currentLanguages)
    {
        logger.LogDebug(
            "[{DeviceId}] Publishing available languages for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}, Possible Languages: {PossibleLanguages}",
            currentLanguages.DeviceDetails.DeviceId,
            currentLanguages.DeviceDetails.LensProductId,
            currentLanguages.DeviceDetails.FirmwareVersion,
            string.Join(", ", GetLanguageSelectionOptions(currentLanguages)));

        subscription.Publish(
            new DeviceSettingPossibleValuesUpdateRequested
            {
                DeviceId = currentLanguages.DeviceDetails.DeviceId,
                SettingName = "Language Selection",
                PossibleValues = [.. GetLanguageSelectionOptions(currentLanguages)]
            });
    }

    /// <summary>
    /// True for any non-empty list, even one holding only None, which GetLanguageSelectionOptions
    /// then filters down to nothing.
    /// </summary>
    private static bool HasLanguageIds(DeviceLanguageDownloadState state)
        => state.LanguageIds is not null && state.LanguageIds.Any();

    /// <summary>
    /// Returns the names of all ids except None. With no ids it returns the current value's name
    /// alone, or an empty list if that is None. For example, ids [X, None] give [name of X], and no
    /// ids with CurrentValue None give [].
    /// </summary>
    private static List<string> GetLanguageSelectionOptions(DeviceLanguageDownloadState downloadState) =>
        HasLanguageIds(downloadState)
            ? [.. downloadState.LanguageIds!
                .Where(id => id != LanguageCode.None)
                .Select(id => id.ToLanguageString())]
            : downloadState.CurrentValue == LanguageCode.None ? [] : [downloadState.CurrentValue.ToLanguageString()];

    private void LogLanguageDownload(DeviceLanguageDownloadState download)
    {
        var languageIdsLog = HasLanguageIds(download) ? string.Join(", ", download.LanguageIds!) : "<none>";
        logger.LogDebug(
            "[{DeviceId}] Downloading languages for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}, Language IDs: {LanguageIds}",
            download.DeviceDetails.DeviceId,
            download.DeviceDetails.LensProductId,
            download.DeviceDetails.FirmwareVersion,
            languageIdsLog);
    }

    private void LogNoLanguageIdsFound(DeviceLanguageDownloadState state)
    {
        logger.LogWarning(
            "[{DeviceId}] No language IDs found for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
            state.DeviceDetails.DeviceId,
            state.DeviceDetails.LensProductId,
            state.DeviceDetails.FirmwareVersion);
    }

    /// <summary>
    /// Stores the item as TaskCancelled, so a later LanguagesReadRequested for the same firmware
    /// makes SendError publish the timeout error; no retry is scheduled.
    /// </summary>
    private void HandleDownloadCancellation(DeviceLanguageDownloadState download, OperationCanceledException ex)
    {
        languagesProvider.UpdateDeviceLanguageDownloads(
            download.DeviceDetails.LensProductId,
            download with { Status = DownloadableLanguagesTaskStatus.TaskCancelled });

        logger.LogDebug(
            ex,
            "[{DeviceId}] Download operation was cancelled for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
            download.DeviceDetails.DeviceId,
            download.DeviceDetails.LensProductId,
            download.DeviceDetails.FirmwareVersion);
    }

    /// <summary>
    /// Stores the item as ExceptionThrownDuringGraphQlRequest, which SendError reports as an
    /// exception error, then passes it to TrySchedulingForRetry.
    /// </summary>
    private void HandleDownloadFailure(DeviceLanguageDownloadState download, Exception ex)
    {
        languagesProvider.UpdateDeviceLanguageDownloads(
            download.DeviceDetails.LensProductId,
            download with
            {
                Status = DownloadableLanguagesTaskStatus.ExceptionThrownDuringGraphQlRequest
            });

        logger.LogError(
            ex,
            "[{DeviceId}] Failed to download languages for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
            download.DeviceDetails.DeviceId,
            download.DeviceDetails.LensProductId,
            download.DeviceDetails.FirmwareVersion);

        TrySchedulingForRetry(download);
    }
}
