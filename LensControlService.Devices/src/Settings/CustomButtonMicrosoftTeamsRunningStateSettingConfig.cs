using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles individual provider detection
/// </summary>
internal class CustomButtonMicrosoftTeamsRunningStateSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public CustomButtonMicrosoftTeamsRunningStateSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) => this.deviceOperations = deviceOperations;

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The device is asked for the full "Custom Button" setting; this virtual setting only
        // exists when that setting offers "Microsoft Teams".
        Setting? customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
        // A single possible value means the button is locked to Teams, reported as running;
        // several values report false.
        if (customButtonSetting != null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
        {
            // We can't determine the anything reliabl current value here with the wired teams switch. 
            // We can only return the meta data of the setting so that OPAL Control knows whether this is supported or not.
            return new Setting()
            {
                Name = SettingName,
                Value = customButtonSetting.Meta.PossibleValues.Count == 1,
                ValueBool = customButtonSetting.Meta.PossibleValues.Count == 1
            };
        }
        // Null tells the caller the device has no Teams option, so the virtual setting is not
        // supported.
        return null;
    }

    /// <summary>
    /// Adds the virtual setting only once "Custom Button" is already in the list, so this handler
    /// must run after that setting is listed.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Add a setting to the setting list if the Custom Button contains the Microsoft Teams Value.
        // This informs the OPAL Control that this virtual setting is available for the device.
        Setting? customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
        if (customButtonSetting != null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
        {
            // We can't determine the anything reliabl current value here with the wired teams switch. 
            // We can only return the meta data of the setting so that OPAL Control knows whether this is supported or not.
            if (includesCurrentValues)
            {
                // With current values, the same single-option rule as GetAsync decides the value.
                existingSettings.Add(new Setting()
                {
                    Name = SettingName,
                    Value = customButtonSetting.Meta.PossibleValues.Count == 1,
                    ValueBool = customButtonSetting.Meta.PossibleValues.Count == 1
                });
            }
            else
            {
                // Without current values, only the name is listed to announce support.
                existingSettings.Add(new Setting()
                {
                    Name = SettingName
                });
            }
        }

    }

}
