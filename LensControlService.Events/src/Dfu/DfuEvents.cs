using LensControlService.Utilities;

namespace LensControlService.Events;

// The bus events of firmware updates (DFU execution, DFU availability) and of the cloud
// policies and application settings that steer them.

/// <summary> Asks to cancel a scheduled or running firmware update. </summary>
public record DfuCancellationRequested : IEvent
{
    public Guid DfuRequestId { get; init; }
}

/// <summary>
/// Asks to change the room's maintenance window for automatic updates; also the form in which the
/// window is stored. Times are hh:mm:ss, CheckInterval is in seconds.
/// </summary>
public class DfuAutomaticUpdateSettingsChangeRequested : IEvent
{
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
    public string CheckInterval { get; set; } = string.Empty;
    public bool DisableMTRUpdate { get; set; }
}

/// <summary> The maintenance window in effect after a change request. </summary>
public record DfuAutomaticUpdateSettingsChanged : IEvent
{
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public string CheckInterval { get; init; } = string.Empty;
    public bool DisableMTRUpdate { get; init; }
}

/// <summary> Asks to drop the deferred firmware updates of a device and disable them. </summary>
public record RemoveAllDfuScheduleRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary>
/// The cloud's update policy for a device or an application: how often its update may be
/// postponed (-1 without limit, 0 none, so the update is silent) and the version to install
/// (UseLatest for the newest release).
/// </summary>
public record PoliciesUpdatePostponeChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public string ApplicationDeviceId { get; init; } = string.Empty;
    public int AllowUpdatePostponeTimes { get; init; }
    public string Version { get; init; } = string.Empty;
    public string ArchiveUrl { get; init; } = string.Empty;
    public string ReleaseNotesUrl { get; init; } = string.Empty;
    public bool? UseLatest { get; init; }
    public bool IgnorePolicyDfuAndUseReleaseChannel { get; init; }
}

/// <summary> A postponable firmware update policy arrived for a device. </summary>
public record PostponableFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public int AllowUpdatePostponeTimes { get; init; }
}

/// <summary> A device's update policy settings, as reported to the cloud. </summary>
public record DeviceSoftwareSettingsUpdated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string AllowUpdatePostponeTimes { get; init; } = string.Empty;
}

/// <summary> The application's settings, as reported to the cloud; unset values are null. </summary>
public record ApplicationSettingsUpdated : IEvent
{
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public string CheckInterval { get; init; } = string.Empty;
    public bool? DisableSoftwareUpdate { get; init; }
    public int? PostponeUpdateTimes { get; init; }
    public bool? TelemetryReportsEnabled { get; init; }
    public string? TelemetryReportsServer { get; init; }
    public bool? ReportAcousticEvents { get; init; }
}

/// <summary> An application registered with the cloud under its application id. </summary>
public record ApplicationDeviceRegistered : IEvent
{
    public string ApplicationId { get; init; } = string.Empty;
    public string Component { get; init; } = string.Empty;
}

/// <summary> The Lens Desktop application's update started (in progress) or ended. </summary>
public record LensDesktopUpdateStatusEvent : IEvent
{
    public bool UpdateInProgress { get; init; }
    public string Version { get; init; } = string.Empty;
    public bool Success { get; init; }
}

/// <summary> Whether a device's battery is charged enough for a firmware update. </summary>
public record DfuBatterySufficiencyChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool Sufficient { get; init; }
}

/// <summary>
/// The firmware a device should be updated to: its archive and the stepped versions on the way.
/// IsExplicitTarget is "true" for a version the policy names.
/// </summary>
public record FirmwareUpdateRequestChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string ArchiveUrl { get; init; } = string.Empty;
    public string IsExplicitTarget { get; init; } = string.Empty;
    public List<string> SteppedVersionsList { get; init; } = [];
}

/// <summary> A step of a stepped upgrade succeeded; the next step may follow. </summary>
public record DfuStepSucceeded : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string CurrentVersion { get; init; } = string.Empty;
    public string TargetVersion { get; init; } = string.Empty;
    public bool IsExplicitVersion { get; init; }
    public DeviceData DeviceData { get; init; } = new();
}

/// <summary> A device's stepped upgrade ended. </summary>
public record SteppedUpgradesTerminated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Asks whether a newer firmware is available for a device and the device is ready. </summary>
public record GetAvailableNewerDFURequest : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> The user postpones a device's firmware update. </summary>
public record PostponeDFURequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}
