using System;
using LensControlService.Events;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages.Dfu;

/// <summary>
/// The progress of a firmware update of a device.
/// </summary>
public record DfuExecutionStatus : LensClientApiMessage
{
  public Guid DfuRequestId { get; init; }
  public string DeviceId { get; init; } = string.Empty;
  public DfuStatus Status { get; init; }
  public DfuFailedToStartEvents? FailedToStartStatus { get; init; }
  public string FirmwareVersion { get; init; } = string.Empty;
  public DownloadStatus DfuFileDownloadStatus { get; init; }
  /// <summary> While InProgress, the percentage of the firmware flashed. </summary>
  public int Progress { get; init; }
}
