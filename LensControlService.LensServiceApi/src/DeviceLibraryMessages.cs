using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The version of the device library the service loaded.
/// </summary>
public record DeviceLibraryVersion : LensClientApiMessage
{
  public string Version { get; init; } = string.Empty;
}

/// <summary>
/// Where and how much the device library logs. A client sends it without a path to ask for it, and
/// with one to change it.
/// </summary>
public record DeviceLibraryLogConfiguration : LensClientApiMessage
{
  public string Path { get; init; } = string.Empty;
  public int LogLevel { get; init; }
}
