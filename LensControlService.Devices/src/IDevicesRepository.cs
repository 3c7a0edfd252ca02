using System.Collections.Immutable;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.Devices;

/// <summary>
/// The attached devices, built from the device library's notifications, and the historical ones.
/// </summary>
public interface IDevicesRepository : IDisposable
{
    event Action<IEnumerable<IAttachedDevice>>? DevicesEnumerated;
    event Action<IAttachedDevice>? DeviceAttached;
    event Action<IAttachedDevice>? DeviceUpdated;
    event Action<IAttachedDevice>? DeviceDetached;
    event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDfuStatusChanged;
    event Action<IDevice>? HistoricalDeviceRemoved;
    event Action<IAttachedDevice, Setting>? DeviceSettingChanged;

    /// <summary> Throws ArgumentException when no active device has the id. </summary>
    IAttachedDevice GetAttachedDevice(string deviceId);
    IEnumerable<IDevice> GetHistoricalDevices();
    IEnumerable<IAttachedDevice> GetAttachedDevices();
    Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken);
    void FinalizeDetachDevice(IAttachedDevice device);
    void RemoveHistoricalDevices();
    bool RemoveHistoricalDevice(string deviceId);
}

/// <summary>
/// Stores the device list, so that devices seen before are remembered across restarts.
/// </summary>
public interface IDevicesDatabase
{
    Task<IList<DeviceData>?> LoadHistoricalDevicesAsync(CancellationToken cancellationToken);
    Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> devices, CancellationToken cancellationToken);

    /// <summary> Saves the list after the device with deviceId changed. </summary>
    Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> devices, string deviceId, CancellationToken cancellationToken);
}

/// <summary>
/// The setting rules of one device in front of the device library.
/// </summary>
internal interface ISettingsProvider : IDisposable
{
    event Action<Setting> SettingChanged;
    Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);
    Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);
    Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken);
    Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken);
    Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken);
    void OnSettingChanged(Setting changedSetting);
    Task UpdatePossibleValuesAsync(string deviceId, string settingName, List<string> possibleValues, CancellationToken cancellationToken);
    Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);
}

/// <summary>
/// The cloud catalog's data of a product: its name, links, images and support state.
/// </summary>
public interface IHardwareProductDataProvider
{
    Task<HardwareProductData?> GetDataAsync(string lensProductId, CancellationToken cancellationToken);
}

public class HardwareProductData
{
    public string ProductName { get; set; } = string.Empty;
    public string? QuickStartUrl { get; set; }
    public string? UserGuideUrl { get; set; }
    public CloudConnectivity.GraphQl.DataModel.ProductImages ProductImages { get; set; } = new();
    public CloudConnectivity.GraphQl.DataModel.HardwareModel HardwareModel { get; set; } = new();
    public CloudConnectivity.GraphQl.DataModel.SupportData SupportData { get; set; } = new();
}
