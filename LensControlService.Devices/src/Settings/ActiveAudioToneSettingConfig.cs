/*
 * Reads this setting through a shared helper keyed on the "Manage All" setting and then hides it
 * when the device's "Calls" setting is false. The hiding happens in two places: on a single read
 * in GetAsync, and on a settings list that carries current values in UpdateSettingList.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class ActiveAudioToneSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public ActiveAudioToneSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The lambda looks up each named setting on the device's primary bus connection, so the
        // helper can query both "Manage All" and this setting by name.
        Setting? setting = await SubSettingHelper.SetEnabledAndReturnSettingAsync("Manage All",
            SettingName, name => deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name));

        if (setting != null)
        {
            Setting? callsSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Calls");
            if (callsSetting != null)
            {
                if (callsSetting.ValueBool == false)
                {
                    setting.Meta.Visible = false;
                }
            }
        }

        // If the helper returns null, null still reaches the caller; the ! does not stop that.
        return setting!;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Don't do anything for GETALL
        if (includesCurrentValues)
        {
            Setting? callsSetting = existingSettings.FirstOrDefault(s => s.Name == "Calls");
            if (callsSetting != null)
            {
                if (callsSetting.ValueBool == false)
                {
                    // Hiding edits the Meta of the setting object already in the list, so nothing
                    // is added or removed.
                    Setting? visibilitySetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
                    if (visibilitySetting != null)
                    {
                        visibilitySetting.Meta.Visible = false;
                    }
                }
            }
        }
    }
}
