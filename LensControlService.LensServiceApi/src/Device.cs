using System.Collections.Generic;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A device as the clients see it.
/// </summary>
public record Device
{
  public string DeviceId { get; init; } = string.Empty;

  /// <summary>
  /// The device library's path of the device's primary connection.
  /// </summary>
  public string Path { get; init; } = string.Empty;

  public DeviceState State { get; init; }
  public bool Attached { get; init; }
  public string ProductName { get; init; } = string.Empty;
  public string SystemName { get; init; } = string.Empty;
  public string? BluetoothAddress { get; init; }
  public string? SerialNumber { get; init; }

  /// <summary>
  /// Vendor and product ids as hex strings.
  /// </summary>
  public string Vid { get; init; } = string.Empty;
  public string Pid { get; init; } = string.Empty;

  public IEnumerable<ConnectionDetails> ConnectionDetails { get; init; } = [];
}

/// <summary>
/// Online: the device is active and can be used.
/// </summary>
public enum DeviceState
{
  Offline,
  Online,
}
