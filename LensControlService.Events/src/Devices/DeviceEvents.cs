using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// The properties of all known devices, attached and historical, after enumeration or a change of
/// the list.
/// </summary>
public record DevicesEnumerated : IEvent
{
    public IImmutableList<DeviceData> DevicesProperties { get; set; } = ImmutableList<DeviceData>.Empty;
}

/// <summary>
/// The cloud product catalog filled in a device's details; DidMatchFirmwareVersionToCloud tells
/// whether its firmware version was found among the cloud's releases.
/// </summary>
public record DeviceUpdatedFromProductCatalog : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public bool DidMatchFirmwareVersionToCloud { get; init; }
    public DeviceData DeviceData { get; init; } = new();
}

/// <summary>
/// The devices connected behind a device (for example over its network or audio links) changed.
/// </summary>
public record DeviceAttachedPeripheralsChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Mac { get; init; } = string.Empty;
    public List<DeviceAttachedPeripheral> NewDevices { get; init; } = [];
}

/// <summary>
/// A device connected behind another one, as the device library reports it in a device status
/// change; Connection is e.g. "IP LLN" or "A2B", Status e.g. "connected".
/// </summary>
public record DeviceAttachedPeripheral
{
    public string Connection { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string DeviceType { get; init; } = string.Empty;
    public PeripheralDeviceInfo DeviceInfo { get; init; } = new();
}

public record PeripheralDeviceInfo
{
    public string MacAddress { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string SoftwareVersion { get; init; } = string.Empty;
    public List<PeripheralConnectedDevice> ConnectedDevices { get; init; } = [];
}

public record PeripheralConnectedDevice
{
    public string SerialNumber { get; init; } = string.Empty;
    public string DeviceType { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string SoftwareVersion { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
}

/// <summary> The room's device service must be restarted to recover a device. </summary>
public record MtrServiceRestartRequested : IEvent;

/// <summary> The outcome of a device password change. </summary>
public record DevicePasswordChangedReceived : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}

/// <summary> Asks to reset a device to its defaults. </summary>
public record DeviceResetRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary> Whether the user is in a call, from any source. </summary>
public record InCallUpdated : IEvent
{
    public bool IsInCall { get; init; }
}

/// <summary>
/// The reasons for which a device's settings are disabled now.
/// </summary>
public record DeviceStatusUpdate : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public HashSet<SettingStatus> Statuses { get; init; } = [];
}

/// <summary>
/// Reasons for which settings are disabled: a call in progress, or a firmware-update warning that
/// blocks changes.
/// </summary>
public enum SettingStatus
{
    IN_CALL_SETTING_BLOCKED,
    DFU_BATTERY_LOW,
    DFU_CALL_IN_PROGRESS,
    DFU_DEVICE_INCORRECT_STATE,
    DFU_SINGLE_EARBUD,
    DFU_MULTIPLE_DEVICES,
    DFU_USB_CABLE_REQUIRED,
}

/// <summary> An error to report to the clients. </summary>
public record ErrorOccurred : IEvent
{
    public ErrorSource Source { get; init; }
    public ErrorCode Code { get; init; }
    public string Message { get; init; } = string.Empty;
}

public enum ErrorSource
{
    DeviceSettings,
    DeviceLibraryIntegrationInterface,
    CloudConnectivity,
}

public enum ErrorCode
{
    General_Unknown,
    DeviceAlreadyInDfu,
    DeviceSettingsReadingFailed,
    Languages_LanguagesList_NotFound,
    Languages_LanguagesList_Exception,
    Languages_LanguagesList_TimedOut,
}
