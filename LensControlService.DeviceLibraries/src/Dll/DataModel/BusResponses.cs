using System.Text.Json.Serialization;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.JalreLix.Dll.DataModel;

/// <summary> The outcome of a request; ErrorMessage says why it failed. </summary>
internal class BusResponse
{
    public bool Successful { get; init; }
    public string? ErrorMessage { get; init; }
}

internal class BusGetVersionsResponse : BusResponse
{
    public List<BusLibraryVersion> Reply { get; init; } = [];
}

internal class BusLibraryVersion
{
    public string LibraryVersion { get; init; } = string.Empty;
}

internal class BusListSettingsResponse : BusResponse
{
    public BusListSettingsReply Reply { get; init; } = new();
}

internal class BusListSettingsReply
{
    public List<Setting> Settings { get; init; } = [];
}

internal class BusListGenericSettingsResponse : BusResponse
{
    public BusListGenericSettingsReply Reply { get; init; } = new();
}

internal class BusListGenericSettingsReply
{
    public List<GenericSetting> GenericSettings { get; init; } = [];
}

/// <summary> A device property, such as "product_id" or "Serial Number", and its value. </summary>
public class GenericSetting
{
    public string Name { get; init; } = string.Empty;
    public object? Value { get; init; }
}

internal class BusGetSettingResponse : BusResponse
{
    public Setting? Reply { get; init; }
}

/// <summary> What every notification carries: the device's path and the kind of event. </summary>
internal class BusNotification
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    public string Event { get; init; } = string.Empty;
}

/// <summary> The devices jalrelix_get_devices lists. </summary>
internal class BusDeviceList
{
    public List<BusDeviceNotification> List { get; init; } = [];
}

/// <summary>
/// The data of a device in the device list and in attach, update and detach notifications. Ids
/// are hex strings, "0x" optional.
/// </summary>
internal record BusDeviceData
{
    public string? DeviceName { get; init; }
    public string? DeviceVendorId { get; init; }
    public string? DeviceProductId { get; init; }
    public BusAdditionalHeadsetState AdditionalHeadsetState { get; init; } = new();
    public DeviceState DeviceState { get; init; }
    public BusMultiComponentState? MultiComponentState { get; init; }
    public DeviceConnection Enumerator { get; init; }
    public DeviceDfuProtocol DfuProtocol { get; init; }
    public string? DeviceLib { get; init; }
    public string? Interface { get; init; }
    public string? SerialNumber { get; init; }
    public string? DeviceAddress { get; init; }
    public DeviceType DeviceType { get; init; }
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public bool HasChargeCase { get; init; }
    public DeviceEncryption DeviceEncryption { get; init; }
    public string? RecoveryArchivePath { get; init; }
}

internal record BusAdditionalHeadsetState
{
    public string? HeadsetPid { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
}

internal record BusMultiComponentState
{
    public DeviceState LeftEarbud { get; init; }
    public DeviceState RightEarbud { get; init; }
}
