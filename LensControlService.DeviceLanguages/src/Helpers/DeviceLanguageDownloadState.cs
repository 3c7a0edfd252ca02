using LensControlService.Utilities.Device;

namespace LensControlService.DeviceLanguages.Helpers;

/// <summary>
/// The languages looked up for one product and firmware version, with how the lookup went.
/// </summary>
public record DeviceLanguageDownloadState
{
    public DeviceDetails DeviceDetails { get; init; } = new();
    public LanguageCode CurrentValue { get; init; }
    public IEnumerable<LanguageCode>? LanguageIds { get; init; }
    public DownloadableLanguagesTaskStatus Status { get; init; }
    public int RetryCount { get; init; }
}

/// <summary> The device a language lookup was made for. </summary>
public record DeviceDetails
{
    public string LensProductId { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string PrimaryConnectionBusDeviceId { get; init; } = string.Empty;
    public bool IsLanguageChangeForbidden { get; init; }
}

public enum DownloadableLanguagesTaskStatus
{
    Success,
    TaskNotStartedYet,
    TaskCancelled,
    FirmwareNotFoundInGraphQL,
    FirmwareInfoDoesNotContainPossibleLanguageIds,
    ExceptionThrownDuringGraphQlRequest,
    ExceptionThrownDuringReadOfTaskResult,
}

/// <summary> The cache of language lookups, by Lens product id. </summary>
public interface ILanguagesProvider
{
    DeviceLanguageDownloadState GetDeviceLanguageDownloads(DeviceDetails deviceData);
    void UpdateDeviceLanguageDownloads(string lensProductId, DeviceLanguageDownloadState deviceLanguageDownloadState);
    bool ShouldDownloadDeviceLanguages(string lensProductId, string firmwareVersion);
    void SendError(DeviceLanguageDownloadState state);
    DeviceLanguageDownloadState? GetDeviceLanguageDownloadsByLensProductId(string lensProductId, string firmwareVersion);
    void ClearCacheForDevice(string lensProductId);
}
