using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

namespace LensControlService.Devices.Device;

/// <summary>
/// A device the service knows: attached now or remembered from earlier.
/// </summary>
public interface IDevice
{
    string DeviceId { get; }

    DeviceData Properties { get; }
}

/// <summary>
/// An attached device: its identity and state, its settings through the setting rules, and its
/// control and firmware-update requests. Raises its own attach, update and detach changes.
/// </summary>
public interface IAttachedDevice : IDevice, IDisposable
{
    event Action<IAttachedDevice>? Updated;
    event Action<IAttachedDevice>? Activated;
    event Action<IAttachedDevice>? Detached;
    event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDFUStatusChanged;
    event Action<IAttachedDevice, Setting>? SettingChanged;

    string IntermittentDeviceId { get; }
    string ProductName { get; }
    string SerialNumber { get; }
    string PrimaryConnectionBusDeviceId { get; }
    string LensDeviceId { get; }
    string LensProductId { get; }
    string FirmwareVersion { get; }
    DeviceType DeviceType { get; }
    DeviceState State { get; }
    bool Active { get; }
    bool WasActiveBeforeDetach { get; }
    bool DetachWasBlocked { get; }
    bool SupportsBulkSettingsReading { get; }
    bool IsLanguageChangeForbidden { get; }
    EarCushionType? EarCushionType { get; set; }

    Task<Setting> GetSettingAsync(string name, CancellationToken cancellationToken);
    Task<List<Setting>> GetSettingsAsync(CancellationToken cancellationToken);
    Task<List<Setting>> GetSettingsMetadataAsync(CancellationToken cancellationToken);
    Task SetSettingAsync(string name, object value, IEnumerable<BusListSettingsValueCompound>? valuesCompound, bool autoMode, CancellationToken cancellationToken);
    Task<string?> CheckFirmwareUpdateAsync(CancellationToken cancellationToken);
    Task<bool> RequestFirmwareUpdateAsync(CancellationToken cancellationToken);
    void Reboot();
    void Reset();
    void PrepareBeforeDfu();
    void PrepareForDfu();
    void ReleaseFromDfu();
    void StuckInDfu();
    void StuckInDfuRecoveredToDfu();
    IDevice Historicize();
    Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken);
    Task ModifySettingPossibleValuesAsync(string settingName, List<string> possibleValues, CancellationToken cancellationToken);
    Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);
}

/// <summary>
/// A device seen before and not attached now, with the properties it had when last seen.
/// </summary>
internal sealed class HistoricalDevice : IDevice
{
    /// <summary>
    /// With includeAllDevices (clients that list detached devices too) the last reported state is
    /// kept; otherwise the device is recorded as Detached.
    /// </summary>
    public HistoricalDevice(DeviceData properties, bool includeAllDevices)
    {
        properties.Attached = false;
        properties.PrimaryConnectionBusDeviceId = string.Empty;
        properties.UsbConnectionBusDeviceId = string.Empty;
        if (!includeAllDevices)
        {
            properties.State = DeviceState.Detached;
        }

        Properties = properties;
    }

    public string DeviceId => Properties.DeviceId;

    public DeviceData Properties { get; }
}

/// <summary> Whether a firmware update of the device is running. </summary>
public enum DfuRunningState
{
    Detached,
    Running,
}

/// <summary> The link status of one earbud to its peer. </summary>
internal class EarbudPeerConnectionStatus
{
    public bool IsPrimaryDevice { get; init; }
    public string Status { get; init; } = string.Empty;
    public EarbudSide EarbudSide { get; init; }
}

/// <summary>
/// One link of a device to the host, as the library reported it: its path, product id, kind
/// ("USB", "Bluetooth", "IP", "auth") and the library component handling it.
/// </summary>
internal class Connection
{
    public Connection(DeviceNotificationData data)
    {
        BusDeviceId = data.BusDeviceId;
        Pid = data.Pid;
        Type = data.Connection;
        HandledBy = data.HandledBy;
        Address = data.Address;
    }

    public string BusDeviceId { get; }
    public int Pid { get; }
    public DeviceConnection Type { get; }
    public string HandledBy { get; }
    public string Address { get; }

    public override string ToString() => $"{BusDeviceId} ({Type}, pid {Pid.ToHexString()}{(string.IsNullOrEmpty(HandledBy) ? string.Empty : ", " + HandledBy)})";
}

/// <summary> Which certificate a certificate setting installs or deletes. </summary>
internal enum CertType
{
    Client,
    WifiClient,
    ProvisioningCa,
    WifiCa,
}
