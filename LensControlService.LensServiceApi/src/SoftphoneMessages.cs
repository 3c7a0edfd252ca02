using System.Collections.Generic;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The softphone plugins a call-control client offers.
/// </summary>
public record RegisterSoftphones : LensClientApiMessage
{
  public List<RegisterSoftphonesEntry> Softphones { get; init; } = [];
}

public record RegisterSoftphonesEntry
{
  public string Id { get; init; } = string.Empty;
  public string DisplayName { get; init; } = string.Empty;
}

/// <summary>
/// The softphones known to the service, each with whether the user enabled it.
/// </summary>
public record SoftphonesRegistered : LensClientApiMessage
{
  public List<SoftphonesRegisteredEntry> Softphones { get; init; } = [];
}

public record SoftphonesRegisteredEntry
{
  public string Id { get; init; } = string.Empty;
  public bool Enabled { get; init; }
}

/// <summary>
/// Enables or disables a softphone plugin.
/// </summary>
public record SoftphoneControl : LensClientApiMessage
{
  public string Id { get; init; } = string.Empty;
  public bool Enabled { get; init; }
}

/// <summary>
/// Whether a softphone plugin is enabled and connected to its softphone.
/// </summary>
public record SoftphoneStatus : LensClientApiMessage
{
  public string Id { get; init; } = string.Empty;
  public bool Enabled { get; init; }
  public bool Connected { get; init; }
}

/// <summary>
/// The softphones the call-control clients offer, for the other clients.
/// </summary>
public record SoftphonesList : LensClientApiMessage
{
  public List<SoftphonesRegisteredEntry> Softphones { get; init; } = [];
}
