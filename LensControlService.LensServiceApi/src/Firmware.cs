using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A firmware version available for a device, with its release notes and archive.
/// </summary>
public record Firmware
{
  [JsonConstructor]
  public Firmware()
  {
  }

  public Firmware(FirmwareInfo firmwareInfo)
  {
    Id = firmwareInfo.Id;
    Version = firmwareInfo.Version;
    ReleaseNotes = firmwareInfo.ReleaseNotes;
    Url = firmwareInfo.Url;
  }

  public string Id { get; init; } = string.Empty;
  public string Version { get; init; } = string.Empty;
  public string ReleaseNotes { get; init; } = string.Empty;
  public string Url { get; init; } = string.Empty;
}
