using System.Text.Json;
using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.JalreLix.Dll.Notifications;

/// <summary>
/// A call-control notification; Notification is its payload as JSON text.
/// </summary>
internal class BusCallControlNotification
{
    public BusCallControlCommands Method { get; init; }
    public string Notification { get; init; } = string.Empty;
}

/// <summary>
/// A system event of a device, such as a change of the devices connected behind it
/// (type "device_status_change").
/// </summary>
public class DeviceSystemEventNotification
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    public DeviceSystemEvent? Notification { get; init; }
}

public class DeviceSystemEvent
{
    public string Type { get; init; } = string.Empty;
    public DeviceSystemEventBody? Event { get; init; }
}

public class DeviceSystemEventBody
{
    public JsonDocument? EventData { get; init; }
}

/// <summary>
/// The progress of a firmware update that a device runs itself.
/// </summary>
public class BusFirmwareUpdateNotification
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    public BusFirmwareUpdateState? Notification { get; init; }
}

public class BusFirmwareUpdateState
{
    public DeviceDFUState State { get; init; }
    public BusFirmwareUpdateInfo? FirmwareUpdateInfo { get; init; }
}

public class BusFirmwareUpdateInfo
{
    public string Version { get; init; } = string.Empty;
    public bool Success { get; init; }
}
