using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.JalreLix.Dll.DataModel;

// Requests to the library, serialized with DefaultJsonOptions.SerializeForDeviceBus. Derived
// requests declare their own Params, because the serializer writes a property's declared type.

/// <summary>
/// A request: Method is LIST, GET, SET or POST on ResourceId; DeviceId is the device's path, empty
/// for requests to the library itself.
/// </summary>
internal class BusRequest
{
    public string Method { get; init; } = string.Empty;
    public int RequestId { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public BusRequestParams? Params { get; init; }
}

internal class BusRequestParams
{
    public bool GetValues { get; init; }
}

internal class BusGetSettingRequest : BusRequest
{
    public new BusGetSettingParams? Params { get; init; }
}

internal class BusGetSettingParams
{
    public string Name { get; init; } = string.Empty;
}

internal class BusSetSettingRequest : BusRequest
{
    public new BusSetSettingParams? Params { get; init; }
}

internal class BusSetSettingParams
{
    public string Name { get; init; } = string.Empty;
    public bool AutoMode { get; init; }
    public object? Value { get; init; }
    public IEnumerable<BusListSettingsValueCompound>? ValueCompound { get; init; }
}

internal class BusCallControlSetPrimaryDevice : BusRequest
{
    public BusSetPrimaryDevice Payload { get; init; } = new();
}

internal class BusSetPrimaryDevice
{
    public string DeviceId { get; init; } = string.Empty;
}

internal class BusCallControlAERSEventSetting : BusRequest
{
    public BusAERSEventSetting AERSSetting { get; init; } = new();
}
