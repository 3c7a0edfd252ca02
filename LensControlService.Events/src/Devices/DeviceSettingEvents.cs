using System.Collections.Immutable;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Events
{
    /// <summary> All settings of a device with their current values. </summary>
    public record DeviceSettingsRead : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string LensDeviceId { get; init; } = string.Empty;
        public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
    }

    /// <summary> Asks for the current value of one setting of a device. </summary>
    public record DeviceSettingValueRequested : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
    }

    /// <summary> The current value of one setting, read on request or changed on the device. </summary>
    public record DeviceSettingValueRead : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public Setting Setting { get; init; } = new();
    }

    /// <summary>
    /// Asks to change a setting to a value, to compound values, or to its automatic mode.
    /// </summary>
    public record DeviceSettingUpdateRequested : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
        public object? SettingValue { get; init; }
        public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; init; }
        public bool AutoMode { get; init; }
    }
}

namespace LensControlService.Events.Events
{
    /// <summary> Replaces the choices of a device's enum setting. </summary>
    public record DeviceSettingPossibleValuesUpdateRequested : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
        public List<string> PossibleValues { get; init; } = [];
    }
}

namespace LensControlService.Events.Devices.Settings
{
    /// <summary> Asks for all settings of a device with their values. </summary>
    public record DeviceSettingsRequested : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
    }

    /// <summary> The settings of a device without values: names, types, choices and ranges. </summary>
    public record DeviceSettingsMetadataRead : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public IImmutableList<Setting> SettingsMetadata { get; init; } = ImmutableList<Setting>.Empty;
    }

    /// <summary> The outcome of a setting change; ErrorDesc says why it failed. </summary>
    public record DeviceSettingUpdated : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
        public bool Status { get; init; }
        public string ErrorDesc { get; init; } = string.Empty;
    }
}
