/*
 * Watches the Calls switch and shows or hides "Incoming Call", "Answering Call", "Active Audio
 * Tone" and "Answer/Ignore" via ChangeChildSettingsVisibility when its parsed boolean differs from
 * the cached state. GetAsync goes through SubSettingHelper under the "Manage All" parent, reading
 * from the primary connection bus id. It does not pass the result through OnSettingChanged, so
 * reads leave the cache untouched.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class CallsSettingConfig(string settingName, IDeviceOperations deviceOperations) : SettingConfigBase(settingName)
{
    private readonly IDeviceOperations deviceOperations = deviceOperations;
    private bool? state = null;

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // As with Bluetooth Enabled, the first value always passes, and an unparseable Value is
        // handled as false.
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
                    "Incoming Call",
                    "Answering Call",
                    "Active Audio Tone",
                    "Answer/Ignore"
            });
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        => await SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Manage All",
            this.SettingName,
            async (name) => await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None));
}
