using System.Collections.Generic;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks for the list of devices.
/// </summary>
public record GetDeviceList : LensClientApiMessage;

/// <summary>
/// The devices the service knows.
/// </summary>
public record DeviceList : LensClientApiMessage
{
  public List<Device> Devices { get; init; } = [];
}

public record DeviceAttached : LensClientApiMessage
{
  public Device Device { get; init; } = new();
}

public record DeviceUpdated : LensClientApiMessage
{
  public Device Device { get; init; } = new();
}

public record DeviceDetached : LensClientApiMessage
{
  public string DeviceId { get; init; } = string.Empty;
}
