using LensControlService.Events;
using LensControlService.Interfaces.MessagingAbstractions.ServiceToService;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

// The client requests of firmware and software updates, named after the bus events they are
// published as (ScheduleDfuRequested, PostponeDFURequested, ...), and the software update's status.

/// <summary>
/// Schedule a firmware update of a device now: to the newest firmware (Latest), to a version
/// (Explicit), from an archive URL, or a language change (LanguageId, a Windows locale id). Its
/// progress is reported as DfuExecutionStatus.
/// </summary>
public record ScheduleDfu : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
  public DfuExecutionType DfuType { get; init; }
  public string FirmwareVersion { get; init; } = string.Empty;
  public string FirmwareUrl { get; init; } = string.Empty;
  public string LanguageId { get; init; } = string.Empty;
}

/// <summary> Ask whether a newer firmware is available for a device; answered with DeviceDFUStatus. </summary>
public record GetAvailableNewerDFU : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Postpone a device's firmware update; past the allowed postpones it is forced. </summary>
public record PostponeDFU : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Install a version of a software component. </summary>
public record SoftwareUpdateExecution : LensClientApiMessage
{
  public string Component { get; init; } = string.Empty;
  public string TargetVersion { get; init; } = string.Empty;
}

/// <summary> Postpone a software component's update. </summary>
public record PostponeSoftwareUpdate : LensClientApiMessage
{
  public string Component { get; init; } = string.Empty;
}

/// <summary> A software update is in progress, succeeded or failed. </summary>
public record SoftwareUpdateExecutionStatus : LensClientApiMessage
{
  public string Component { get; init; } = string.Empty;
  public string Version { get; init; } = string.Empty;
  public SoftwareUpdateStatus Status { get; init; }
}
