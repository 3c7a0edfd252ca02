/*
 * Holds the latest language download result for each lens product and turns failed results into
 * error events. Results sit in a concurrent dictionary keyed by product id alone, and each one
 * remembers the firmware version it was made for, so a result for another firmware replaces the
 * old one. Lookups by product and firmware return an entry only when the firmware matches, and
 * ShouldDownloadDeviceLanguages asks for a download whenever it doesn't. The bus subscription is
 * created in the constructor and is used in this class only to publish errors.
 */
using System.Collections.Concurrent;

using LensControlService.Events;
using LensControlService.Events.Events;
using LensControlService.Utilities;

namespace LensControlService.DeviceLanguages.Helpers;

public sealed class LanguagesProvider : ILanguagesProvider, IDisposable
{
    private bool isDisposed;

    /// <summary>
    /// Holds one entry per lens product id; the firmware version is stored inside the state's
    /// DeviceDetails.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceLanguageDownloadState> deviceLanguageDownloads;
    private readonly IBus eventBus;
    private readonly ISubscription subscription;

    public LanguagesProvider(IBus eventBus)
    {
        deviceLanguageDownloads = new ConcurrentDictionary<string, DeviceLanguageDownloadState>();
        this.eventBus = eventBus;
        subscription = eventBus.Subscribe(nameof(LanguagesProvider));
    }

    /// <summary>
    /// Releases only the subscription; later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            subscription.Dispose();
        }

        isDisposed = true;
    }

    /// <summary>
    /// For a product with no entry, returns a fresh TaskNotStartedYet state built from the given
    /// details without storing it. An existing entry is returned whatever its firmware version.
    /// </summary>
    public DeviceLanguageDownloadState GetDeviceLanguageDownloads(DeviceDetails deviceData)
    {
        if (!deviceLanguageDownloads.TryGetValue(deviceData.LensProductId, out var deviceLanguageDownloadState))
        {
            return CreateDefaultDownloadState(deviceData);
        }

        return deviceLanguageDownloadState;
    }

    /// <summary>
    /// Adds or overwrites without any check, so the last writer wins.
    /// </summary>
    public void UpdateDeviceLanguageDownloads(string lensProductId, DeviceLanguageDownloadState deviceLanguageDownloadState)
        => deviceLanguageDownloads.AddOrUpdate(lensProductId, deviceLanguageDownloadState, (_, _) => deviceLanguageDownloadState);

    public bool ShouldDownloadDeviceLanguages(string lensProductId, string firmwareVersion)
    {
        if (!deviceLanguageDownloads.TryGetValue(lensProductId, out var cachedDownload))
        {
            return true;
        }

        // The comparison is ordinal, so a cached "1.2" and a reported "1.2.0" count as different
        // and call for a download.
        return cachedDownload.DeviceDetails.FirmwareVersion != firmwareVersion;
    }

    /// <summary>
    /// Publishes nothing for Success; every other status is mapped to an ErrorOccurred event by
    /// CreateErrorEvent.
    /// </summary>
    public void SendError(DeviceLanguageDownloadState state)
    {
        if (state.Status == DownloadableLanguagesTaskStatus.Success)
        {
            return;
        }

        subscription.Publish(CreateErrorEvent(state));
    }

    public DeviceLanguageDownloadState? GetDeviceLanguageDownloadsByLensProductId(
        string lensProductId,
        string firmwareVersion)
    {
        // TryGetValue leaves cachedDownload null when the product has no entry.
        deviceLanguageDownloads.TryGetValue(lensProductId, out var cachedDownload);

        if (cachedDownload is not null && cachedDownload.DeviceDetails.FirmwareVersion == firmwareVersion)
        {
            return cachedDownload;
        }

        return null;
    }

    /// <summary>
    /// Removing the entry makes the next ShouldDownloadDeviceLanguages call for this product return
    /// true.
    /// </summary>
    public void ClearCacheForDevice(string lensProductId)
    {
        deviceLanguageDownloads.TryRemove(lensProductId, out _);
    }

    private static DeviceLanguageDownloadState CreateDefaultDownloadState(DeviceDetails deviceData)
        => new()
        {
            DeviceDetails = deviceData,
            Status = DownloadableLanguagesTaskStatus.TaskNotStartedYet
        };

    /// <summary>
    /// Maps each failure status to an error code and message; any status not listed falls to the
    /// default arm with General_Unknown.
    /// </summary>
    private static ErrorOccurred CreateErrorEvent(DeviceLanguageDownloadState state)
        => state.Status switch
        {
            DownloadableLanguagesTaskStatus.FirmwareNotFoundInGraphQL => CreateError(
                ErrorCode.Languages_LanguagesList_NotFound,
                "Not Found - Could not get data about current firmware supported languages from the server.",
                state),

            DownloadableLanguagesTaskStatus.FirmwareInfoDoesNotContainPossibleLanguageIds => CreateError(
                ErrorCode.Languages_LanguagesList_NotFound,
                "Empty - Firmware info does not contain possible language ids.",
                state),

            DownloadableLanguagesTaskStatus.ExceptionThrownDuringGraphQlRequest => CreateError(
                ErrorCode.Languages_LanguagesList_Exception,
                "Exception - GraphQl request interrupted due to thrown exception.",
                state),

            DownloadableLanguagesTaskStatus.TaskCancelled => CreateError(
                ErrorCode.Languages_LanguagesList_TimedOut,
                "Timeout - could not get firmware language data from the server.",
                state),

            DownloadableLanguagesTaskStatus.ExceptionThrownDuringReadOfTaskResult => CreateError(
                ErrorCode.General_Unknown,
                "Encountered unexpected errors. Exception was thrown while reading possible languages task result.",
                state),

            DownloadableLanguagesTaskStatus.TaskNotStartedYet => CreateError(
                ErrorCode.General_Unknown,
                "Task for getting language list not started yet. Probably firmware version was not yet reported by the device.",
                state),

            _ => CreateError(
                ErrorCode.General_Unknown,
                "Unhandled PossibleLanguagesTaskStatus.",
                state)
        };

    /// <summary>
    /// Appends firmware and product id to the message, giving for example "... (fv: 1.2 |
    /// lensProductId: A1)"; every error is attributed to CloudConnectivity.
    /// </summary>
    private static ErrorOccurred CreateError(ErrorCode code, string message, DeviceLanguageDownloadState state)
        => new()
        {
            Source = ErrorSource.CloudConnectivity,
            Code = code,
            Message = $"{message} (fv: {state.DeviceDetails.FirmwareVersion} | lensProductId: {state.DeviceDetails.LensProductId})",
        };
}
