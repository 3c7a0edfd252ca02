/*
 * Reads the incoming-call setting, with its enabled state tied to "Manage All" through
 * SubSettingHelper, and hides it whenever "Calls" reports ValueBool false. GetAsync reads "Calls"
 * from the device. UpdateSettingList applies the same rule to a list it is given, but only when
 * that list carries current values.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the IncomingCallSettingConfig class
/// </summary>
internal class IncomingCallSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public IncomingCallSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        => this.deviceOperations = deviceOperations;

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var setting = await SubSettingHelper.SetEnabledAndReturnSettingAsync("Manage All", SettingName, async (name) =>
        {
            return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name);
        });

        // If the helper returns nothing, null is returned without reading "Calls".
        if (setting != default)
        {
            var callsSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Calls");
            // The "is false" test leaves visibility untouched when ValueBool is null, so only an
            // explicit false hides the setting.
            if (callsSetting != default && callsSetting.ValueBool is false)
            {
                setting.Meta.Visible = false;
            }
        }

        return setting;
    }

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Lists without current values are left as they are.
        if (includesCurrentValues)
        {
            var callsSetting = existingSettings.FirstOrDefault(s => s.Name == "Calls");
            if (callsSetting != default && callsSetting.ValueBool is false)
            {
                var settingToBeUpdated = existingSettings.FirstOrDefault(s => s.Name == SettingName);
                if (settingToBeUpdated != default)
                {
                    // Visibility is changed on the setting object already in the list; nothing is
                    // added or removed.
                    settingToBeUpdated.Meta.Visible = false;
                }
            }
        }
    }
}
