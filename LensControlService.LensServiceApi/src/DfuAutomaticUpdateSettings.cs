using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The room's maintenance window for automatic firmware updates. A client sends it to change them;
/// the service answers with the settings in effect.
/// </summary>
public record DfuAutomaticUpdateSettings : LensClientApiMessage
{
  public string StartTime { get; init; } = string.Empty;
  public string EndTime { get; init; } = string.Empty;
  public string CheckInterval { get; init; } = string.Empty;
  public bool DisableMTRUpdate { get; init; }
}
