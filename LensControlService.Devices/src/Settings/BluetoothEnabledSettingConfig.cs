/*
 * Watches the Bluetooth Enabled switch and shows or hides "Bluetooth Autopair Enable" and
 * "Bluetooth BLE Enable" through ChangeChildSettingsVisibility when its parsed boolean differs
 * from the cached state. GetAsync reads the setting from the primary connection bus id and routes
 * it through OnSettingChanged, so reads and change events share one cache.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Implements the "Bluetooth Enabled" <see cref="Setting"/> configuration.
/// </summary>
// suppress missing IDisposable as this Setting class has no disposable resources.
#pragma warning disable S3881
internal class BluetoothEnabledSettingConfig(string settingName, IDeviceOperations deviceOperations) : SettingConfigBase(settingName)
#pragma warning restore S3881
{
    private readonly IDeviceOperations deviceOperations = deviceOperations;
    private bool? state = null;

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // The cache starts null, so the first value always updates the children. A null or
        // unparseable Value fails TryParse and leaves settingValue false, so it is processed and
        // cached as false.
        if (bool.TryParse(changedSetting.Value?.ToString(), out bool settingValue) && settingValue == this.state)
        {
            // don't process setting if it has not changed.
            return changedSetting;
        }

        this.state = settingValue;
        return ChangeChildSettingsVisibility(
            changedSetting,
            device,
            new List<string>()
            {
                    "Bluetooth Autopair Enable",
                    "Bluetooth BLE Enable"
            });
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        Setting? setting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, this.SettingName, CancellationToken.None);
        return this.OnSettingChanged(setting, device);
    }
}
