/*
 * Supplies a setting that is hidden when the device's "Calls" switch reads false. GetAsync gets it
 * through SubSettingHelper under the "Manage All" parent and then reads "Calls" from the device in
 * a second call. UpdateSettingList applies the same rule to a list that is already built, finding
 * both entries by name instead of reading the device, and does this only when the list includes
 * current values.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class AnsweringCallSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AnsweringCallSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName) => this.deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Both reads use device.PrimaryConnectionBusDeviceId, not the deviceId argument. A null
        // result skips the Calls read and is returned as it is.
        Setting? setting = await Device.SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Manage All",
            SettingName,
            async (name) => await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None));

        // Answer/Ignore setting should be hidden if Calls is disabled
        if (setting != null)
        {
            Setting? callsSetting = await deviceOperations.GetSettingAsync(
                device.PrimaryConnectionBusDeviceId,
                "Calls",
                CancellationToken.None);

            // Only an explicit false hides the setting. A missing Calls setting or any other value
            // leaves visibility as the helper returned it. The setting must carry Meta for the
            // null-forgiving access.
            if (callsSetting != null && callsSetting.ValueBool == false)
            {
                setting.Meta!.Visible = false;
            }
        }

        return setting;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (includesCurrentValues)
        {
            // Answer/Ignore setting should be hidden if Calls is disabled
            Setting? callsSetting = existingSettings.FirstOrDefault(s => s.Name == "Calls");

            if (callsSetting != null && callsSetting.ValueBool == false)
            {
                Setting? answeringCallSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);

                if (answeringCallSetting != null)
                {
                    answeringCallSetting.Meta!.Visible = false;
                }
            }
        }
    }
}
