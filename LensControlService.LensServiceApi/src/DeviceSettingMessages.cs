using System.Collections.Generic;
using LensControlService.Events;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// All settings of a device with their values. A client sends it with only the device id to ask
/// for them.
/// </summary>
public record DeviceSettings : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
  public List<Setting> Settings { get; init; } = [];
}

/// <summary>
/// One setting of a device with its value. A client sends it with only the device id and the
/// setting's name to ask for it.
/// </summary>
public record DeviceSetting : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
  public Setting Setting { get; init; } = new();
}

/// <summary>
/// The settings of a device with their metadata: type, range, choices, visibility.
/// </summary>
public record DeviceSettingsMetadata : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
  public List<Setting> Settings { get; init; } = [];
}

/// <summary>
/// A request failed in the service.
/// </summary>
public record ErrorOccurred : LensClientApiMessage
{
  public ErrorSource Source { get; init; }
  public ErrorCode Code { get; init; }
  public string Message { get; init; } = string.Empty;
}
