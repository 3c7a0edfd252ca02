using System.Text.Json.Serialization;
using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.JalreLix.Dll.DataModel;

// Example Callback Data
// {"flags":"","device_handle":54,"device_id":"clockwork_lens_device_6bbc437b6e5e53ac05776f6acd6edb1e87b31d2c050d28f2ec10f1edbbc20511","handled_by":"","event":"remove","data":{}}
internal record BusDeviceNotification
{
    /// <summary>
    /// Present in callbacks as an empty string; no values are read here.
    /// </summary>
    [JsonPropertyName("flags")]
    public string Flags { get; init; } = string.Empty;

    /// <summary>
    /// Session ID
    /// </summary>
    [JsonPropertyName("device_handle")]
    public int DeviceHandle { get; init; } = 0;

    /// <summary>
    /// Devices ID
    /// </summary>
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Parent Device ID
    /// </summary>
    [JsonPropertyName("parentDevice_id")]
    public string ParentDeviceId { get; init; } = string.Empty;

    [JsonPropertyName("handled_by")]
    public string HandledBy { get; init; } = string.Empty;

    /// <summary>
    /// Is the device removed or inserted?
    /// </summary>
    [JsonPropertyName("event")]
    public string Event { get; init; } = string.Empty;

    /// <summary>
    /// Data associated with the Device
    /// </summary>
    [JsonPropertyName("data")]
    public BusDeviceData Data { get; init; } = new();
}
