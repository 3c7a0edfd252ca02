using System.Collections.Generic;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

// The server keeps the last of each of these for the clients. Nothing in the service produces the
// first four yet, so they carry no fields.

public record SystemInformation : LensClientApiMessage;

public record NetworkInformation : LensClientApiMessage;

public record MtrOnboardingStatus : LensClientApiMessage;

public record SilentUpdateMode : LensClientApiMessage;

/// <summary>
/// One Teams Rooms setting with its value.
/// </summary>
public record MtrSetting : LensClientApiMessage
{
  public Setting Setting { get; init; } = new();
}

/// <summary>
/// All Teams Rooms settings with their values.
/// </summary>
public record MtrSettingsList : LensClientApiMessage
{
  public List<Setting> Settings { get; init; } = [];
}
