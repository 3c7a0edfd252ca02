using System.Text.Json.Serialization;
using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.JalreLix.Dll.DataModel;

// Example Setting Change Notification
//{ "flags": "", "device_handle": 54, "device_id": "clockwork_lens_device_6bbc437b6e5e53ac05776f6acd6edb1e87b31d2c050d28f2ec10f1edbbc20511", "handled_by": "", "event": "internal_setting_change", 
// "notification": { "setting": { "inserted": false, "ioType": "RW", "IoName": "device_distance", "Name": "device_distance", "Value": "0.7413", "meta": { "data_type": "float", "meta_type": "distance", "display_name": "VI_LABEL_COMMON_DISTANCE", "increment": 0.05, "max": 65.535, "min": 0 } }, "type": "FILTER" } }
internal record BusSettingChangeNotification
{
    /// <summary>
    /// Without JsonPropertyName this binds to "flags" only when the serializer options match names
    /// case-insensitively; the same holds for Event and Notification.
    /// </summary>
    public string Flags { get; init; } = string.Empty;

    [JsonPropertyName("device_handle")]
    public int DeviceHandle { get; init; } = 0;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("handled_by")]
    public string HandledBy { get; init; } = string.Empty;

    /// <summary>
    /// "internal_setting_change" in the sample above, for notifications that carry a setting.
    /// </summary>
    public string Event { get; init; } = string.Empty;

    public Notification Notification { get; init; } = new();
}

/// <summary>
/// Payload of a setting change: one setting with its current value and metadata.
/// </summary>
internal record Notification
{
    // If the setting is a "compound" type, then the child names of the setting link to the same Setting in this list
    //{ "flags": "", "device_handle": 40, "device_id": "clockwork_lens_device_6bbc437b6e5e53ac05776f6acd6edb1e87b31d2c050d28f2ec10f1edbbc20511", "handled_by": "", "event": "internal_setting_change", "notification": { "setting": { "inserted": false, "ioType": "RW", "IoName": "device_distance", "Name": "device_distance", "Value": "{\"distance\": \"0.4343\", \"units\": \"meters\"}", "meta": { "data_type": "compound", "meta_type": "choice", "compound": [  { "data_type": "float", "increment": 0.0254, "max": 65.535, "meta_type": "distance", "min": 0, "name": "distance", "step": 65.535 }, { "data_type": "string", "enum": [ "millimeters", "centimeters", "meters" ], "meta_type": "enum", "name": "units" } ] } }, "type": "FILTER" } }
    public Setting Setting { get; init; } = new();
    /// <summary>
    /// "FILTER" in the samples; the value is kept as text and is not checked here.
    /// </summary>
    public string Type { get; init; } = string.Empty;
}
