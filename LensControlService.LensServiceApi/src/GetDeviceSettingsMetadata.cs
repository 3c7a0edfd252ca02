using System;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// This API call gets the settings metadata of a device
/// </summary>
public record GetDeviceSettingsMetadata : LensClientApiMessage
{
  /// <summary>
  /// Gets the device id
  /// </summary>
  public string DeviceId { get; init; } = String.Empty;
}
