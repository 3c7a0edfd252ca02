/*
 * Exposes a virtual provider setting built on the device's "Custom Button" enum. When "Microsoft
 * Teams" is one of that enum's possible values, reads and list updates produce the virtual setting
 * from the base class's CreateVirtualSettingForProvidersOnly; otherwise reads fall back to the
 * base implementation. Writes are sent to "Custom Button" instead, with "Other Providers" replaced
 * by a fallback value that is worked out on the first write and then cached in a field for the
 * life of the instance.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles individual provider detection
/// </summary>
internal class CustomButtonProviderSettingConfig : CustomButtonSettingsConfigBase
{

    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Fallback button value used for "Other Providers". It stays null until the first SetAsync
    /// resolves it, and later writes reuse it without reading the device again.
    /// </summary>
    private string? defaultValueForOtherProvider;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public CustomButtonProviderSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) => this.deviceOperations = deviceOperations;

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device )
    {
        var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
        // The virtual provider view is built only when the button offers "Microsoft Teams"; any
        // other device takes the base class path.
        if(customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
        {
            return CreateVirtualSettingForProvidersOnly(customButtonSetting);
        }
        return await base.GetAsync(deviceId, device);
    }

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        Setting? customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");

        // The lookup works on the list as already gathered, so "Custom Button" has to be in
        // existingSettings before this runs for the virtual setting to be added.
        if(customButtonSetting != null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
        {
            existingSettings.Add(CreateVirtualSettingForProvidersOnly(customButtonSetting));
        }
    }

    /// <inheritdoc />
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        if (defaultValueForOtherProvider == null)
        {
            var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
            // A default of Teams or a blank default can't stand for "other providers", so a
            // different value is chosen. Example: possible {"Microsoft Teams","Hold/Resume
            // Call","Mute"} gives "Hold/Resume Call"; possible {"Microsoft Teams","Mute"} gives
            // "Mute"; if no value other than Teams exists, the result is null.
            if (customButtonSetting.Meta.DefaultEnumValue == "Microsoft Teams" || string.IsNullOrWhiteSpace(customButtonSetting.Meta.DefaultEnumValue))
            {
                defaultValueForOtherProvider = customButtonSetting.Meta.PossibleValues.Contains("Hold/Resume Call") ? "Hold/Resume Call" : customButtonSetting.Meta.PossibleValues.FirstOrDefault(x => x != "Microsoft Teams");
            }
            else
            {
                // Any other device default, such as "Mute", is used as it is.
                defaultValueForOtherProvider = customButtonSetting.Meta.DefaultEnumValue;
            }
        }
        // The record copy keeps every other request field, changes the target to "Custom Button",
        // swaps "Other Providers" for the cached fallback and passes any other value, for example
        // "Microsoft Teams", through unchanged.
        var requestForCustomButton = data with
        {
            SettingName = "Custom Button",
            SettingValue = data.SettingValue?.ToString() == "Other Providers" ? defaultValueForOtherProvider : data.SettingValue
        };
        // The write is awaited, so an exception from SetSettingAsync reaches the caller and true
        // is not returned.
        await deviceOperations.SetSettingAsync(requestForCustomButton, cancellationToken);
        
        // When the setting is completed successfully from OPAL, The OPAL will try to set
        // corresponding device setting using device setting endpoint.
        // So telling OPAL not to set the settings manually.
        return true;
    }
}
