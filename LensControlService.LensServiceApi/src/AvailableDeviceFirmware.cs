using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// AvailableDeviceFirmware API call, to request available firmware for a device
/// </summary>
public record AvailableDeviceFirmware() : LensClientApiMessage
{
  /// <summary>
  /// Gets the device id for which to retrieve available firmware
  /// </summary>
  public string DeviceId { get; init; } = String.Empty;

  /// <summary>
  /// Gets the list of retrieved firmware (newest first)
  /// </summary>
  public List<Firmware> FirmwareList { get; init; } = new List<Firmware>();

  /// <summary>
  /// Gets or sets the most recent version of firmware available
  /// </summary>
  public string NewestFirmwareVersion { get; set; } = string.Empty;
};

/// <summary>
/// Represents an available software update for a component
/// </summary>
public record AvailableSoftwareUpdate() : LensClientApiMessage
{
  /// <summary>
  /// Gets available version of the component
  /// </summary>
  public string AvailableVersion { get; init; } = default!;

  /// <summary>
  /// Gets the installed version of the component
  /// </summary>
  public string CurrentVersion { get; init; } = string.Empty;

  /// <summary>
  /// Gets available component
  /// </summary>
  public string Component { get; init; } = string.Empty;

  /// <summary>
  /// Gets statuses of performing the upgrade to this version of the component back to the current one
  /// </summary>
  public ImmutableList<DFUWarning> Statuses { get; init; } = default!;
};
