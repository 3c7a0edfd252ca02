using LensControlService.PolyDeviceApi;

namespace LensControlService.DeviceLibraries.JalreLix.Settings;

/// <summary>
/// Keeps the settings metadata of each device, read once per device until it is cleared; setting
/// values are always read from the device.
/// </summary>
public interface ISettingsMetadataCache : IDisposable
{
    Task<List<Setting>> GetSettingsMetadataByDeviceIdAsync(string deviceId, bool includeValues, IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken);

    Task<bool> ContainsSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);

    void ClearCache(string deviceId);
}
