using System;
using System.Text.Json.Serialization;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;
using LensControlService.Utilities.Json;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// This API call slews a device setting
/// </summary>
public record SlewDeviceSetting : LensClientApiMessage
{
  /// <summary>
  /// Gets the device id
  /// </summary>
  public string DeviceId { get; init; } = String.Empty;

  /// <summary>
  /// Gets the name of the setting to slew
  /// </summary>
  public string SettingName { get; init; } = String.Empty;

  /// <summary>
  /// Gets a value indicating whether or not the slewing is active
  /// If true, the service will start slewing
  /// If false, the service will stop slewing
  /// </summary>
  public bool Active { get; init; }

  /// <summary>
  /// Gets a value of the present value. The value MUST be scaled to fit the device specific accuracy considerations
  /// </summary>
  public long Value { get; init; }

  /// <summary>
  /// Gets an optional rate of the slew. Default is as fast as possible. The rate MUST be scaled to fit the device specific accuracy considerations
  /// </summary>
  public long Rate { get; init; }
}
