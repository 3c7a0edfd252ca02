using LensControlService.Utilities.Device;

namespace LensControlService.Events.Events.DeviceLanguages;

/// <summary>
/// Asks for the languages a device can download for its firmware.
/// </summary>
public record LanguagesReadRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public string LensProductId { get; init; } = string.Empty;
    public string PrimaryConnectionBusDeviceId { get; init; } = string.Empty;
    public bool IsLanguageChangeForbidden { get; init; }
    public LanguageCode CurrentValue { get; init; }
}

/// <summary>
/// Asks to load the languages again after the device's firmware changed.
/// </summary>
public record LoadLanguages : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public string LensProductId { get; init; } = string.Empty;
    public string PrimaryConnectionBusDeviceId { get; init; } = string.Empty;
    public bool IsLanguageChangeForbidden { get; init; }
    public LanguageCode CurrentValue { get; init; }
}
