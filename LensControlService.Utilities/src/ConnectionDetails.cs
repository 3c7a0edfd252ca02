namespace LensControlService.Utilities;

/// <summary>
/// One connection of a device and the library component that handles it.
/// </summary>
public class ConnectionDetails
{
    public DeviceConnection Type { get; init; }
    public string HandledBy { get; init; } = string.Empty;
}
