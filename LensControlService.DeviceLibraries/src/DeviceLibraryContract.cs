using LensControlService.PolyDeviceApi;
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// The lifetime of a device library, its log settings and its call-control requests.
/// </summary>
public interface IDeviceLibrary : IDisposable
{
    /// <summary> A call-control notification: its kind and its JSON payload. </summary>
    event Action<BusCallControlCommands, string>? CallControlEventReceived;

    /// <summary> Starts the library and enumerates the devices. </summary>
    void Initialize();

    Task<string> GetVersionAsync(CancellationToken cancellationToken);

    /// <summary> Raises the library's notifications as events until cancelled. </summary>
    Task ProcessNotificationsAsync(CancellationToken cancellationToken);

    Log GetLoggingConfiguration();

    void SetLoggingConfiguration(string logFilePath, int logLevel);

    Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken);

    Task SendAERSEventSettingAsync(BusAERSEventSetting busAERSEventSetting, CancellationToken cancellationToken);
}

/// <summary>
/// The devices present at start and those that arrive or leave later.
/// </summary>
public interface IDeviceEnumeration
{
    event Action<IEnumerable<DeviceNotificationData>>? Enumerated;
    event Func<DeviceNotificationData, bool>? Attached;
    event Func<DeviceNotificationData, bool>? Detached;
}

/// <summary>
/// Changes the devices report on their own.
/// </summary>
public interface IDeviceEvents
{
    event Action<DeviceNotificationData>? Updated;
    event Action<SettingChangeEventData>? SettingChanged;
    event Action<JalreLix.Dll.Notifications.DeviceSystemEventNotification>? SystemEvent;
    event Action<JalreLix.Dll.Notifications.BusFirmwareUpdateNotification>? DeviceManagedDFUStatusChanged;
}

/// <summary>
/// Requests to one device, addressed by the library's path of the device.
/// </summary>
public interface IDeviceOperations
{
    /// <summary> The setting, or null when the device does not support it. </summary>
    Task<Setting?> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken = default);

    Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);

    Task SetSettingAsync(DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken);

    Task<string> GetPropertyAsync(string path, DeviceProperty property, CancellationToken cancellationToken = default);

    Task<string?> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken);

    Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken);

    void Reboot(string path);

    void Reset(string path);

    void PrepareForDfu(string path);

    void ReleaseFromDfu(string path);

    Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken);
}

/// <summary>
/// Reads the settings of a device from the device itself, for the settings metadata cache.
/// </summary>
public interface IDeviceSettingsMetadataProvider
{
    Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken);
}
