using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// The progress of a firmware update request for a device.
/// </summary>
public record DfuStatusChanged : IEvent
{
    public Guid DfuRequestId { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public DfuStatus ScheduleStatus { get; init; }
    public DownloadStatus DfuFileDownloadStatus { get; init; }
    public DfuFailedToStartEvents? FailedToStartStatus { get; init; }
    public string FirmwareVersion { get; init; } = string.Empty;
    public string LensProductId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public List<string> SteppedVersionsList { get; init; } = [];
    /// <summary> While InProgress, the percentage of the firmware flashed. </summary>
    public int Progress { get; init; }
}

/// <summary>
/// The steps and outcomes of a firmware update. The devices part prepares a device on Preparing
/// and releases it on the outcomes.
/// </summary>
public enum DfuStatus
{
    Unknown,
    NotScheduled,
    Scheduled,
    Preparing,
    Executing,
    InProgress,
    FirmwareDownload,
    WaitingForReconnection,
    Executed,
    Success,
    Successful,
    DeviceIsAlreadyUpdated,
    UpdateCompleted,
    Done,
    Failed,
    FailedToStart,
    Unsuccessful,
    Error,
    Stopped,
    Declined,
    Canceled,
    StuckInDfu,
}

public enum DownloadStatus
{
    NotDownloaded,
    Downloading,
    Downloaded,
    Failed,
}

/// <summary> Why a firmware update did not start. </summary>
public enum DfuFailedToStartEvents
{
    DeviceNotFound,
    DeviceAlreadyScheduled,
    DeviceExcludedFromImplicitPolicy,
    PrepareForDfuFailed,
    BatteryLow,
    DeviceBatteryLowRatio,
    RequestedVersionIsAlreadyInstalled,
}

/// <summary> The device could not be put into firmware-update mode. </summary>
public record PreparingForDfuFailed : IEvent
{
    public Guid DfuRequestId { get; init; }
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> A device stays in firmware-update mode with no update running. </summary>
public record DeviceStuckInDfu : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary>
/// Asks to schedule a firmware update of a device; for a language change, LanguageId holds the
/// language's locale id.
/// </summary>
public record ScheduleDfuRequested : IEvent
{
    public Guid Id { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public DfuExecutionType DfuType { get; init; }
    public string FirmwareVersion { get; init; } = string.Empty;
    public string FirmwareUrl { get; set; } = string.Empty;
    public string LanguageId { get; init; } = string.Empty;
    public bool IsTimeToExecuteDfu { get; init; }
    public bool PolicyRequested { get; init; }
    public bool SilentUpdate { get; init; }
    public bool RecheckEveryDay { get; init; }
    public List<string> SteppedVersionsList { get; init; } = [];
}

public enum DfuExecutionType
{
    Latest,
    Explicit,
    DfuFile,
    FirmwareDownload,
    RecoveryDfu,
    OtapDownload,
}

/// <summary>
/// Whether a firmware update is available for a device, and the warnings that block or qualify it.
/// </summary>
public record DeviceDFUStatusResponse : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string ReleaseNoteUrl { get; init; } = string.Empty;
    public IImmutableList<DFUWarning> Statuses { get; init; } = ImmutableList<DFUWarning>.Empty;
}

/// <summary> Asks a display that updates its own firmware whether an update is available. </summary>
public record DisplayFirmwareUpdateCheckRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Asks a display that updates its own firmware to install the available update. </summary>
public record DisplayFirmwareUpdateExecutionRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> A display reports a firmware update it can install itself. </summary>
public record DisplayManagerFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
}

/// <summary> The progress of a firmware update that a display runs itself. </summary>
public record DisplayManagerFirmwareUpdateStatus : IEvent
{
    public Guid Id { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public DeviceDFUState State { get; init; }
    public bool Success { get; init; }
    public string FirmwareVersion { get; init; } = string.Empty;
}
