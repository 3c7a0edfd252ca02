using System;
using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Represents a DFU status for Firmware, Storage and Administration
/// </summary>
public record DeviceDFUStatus : LensClientApiMessage
{
  /// <summary>
  /// Gets the device id for which to retrieve available firmware
  /// </summary>
  public string DeviceId { get; init; } = String.Empty;

  /// <summary>
  /// Gets the newest version
  /// </summary>
  public string Version { get; init; } = string.Empty;

  /// <summary>
  /// Gets the System-, Storage- and Administrative statuses
  /// </summary>
  public IImmutableList<DFUWarning> Statuses { get; init; } = default!;

  /// <summary>
  /// Gets the release note URL
  /// </summary>
  public string ReleaseNoteUrl  { get; init; } = string.Empty;
}
