using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the Setting config base class for renaming the settings based on dependent setting presence. 
/// E.g: Rename Factory Reset setting to Restore Defaults if Security Code is not configured.
/// </summary>
internal class DependentCameraBasicSettingConfigBase : DependentCameraSettingConfigBase
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    /// <param name="deviceOperations">The device operations service</param>
    public DependentCameraBasicSettingConfigBase(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations) => SettingName = settingName;

    /// <summary>
    /// Renames only for cameras that list the original setting; otherwise the list is left
    /// untouched.
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (!existingSettings.Exists(x => x.Name == OriginalCameraSettingName))
        {
            return;
        }

        if (device.DeviceType != DeviceType.Camera)
        {
            return;
        }

        // Presence of the dependent setting selects the renamed name; absence selects the default
        // name.
        if (existingSettings.Exists(x => x.Name == DependentSettingName))
        {
            ReplaceMetadataSetting(existingSettings, RenamedSettingName);
            return;
        }

        ReplaceMetadataSetting(existingSettings, DefaultCameraSettingName);
    }

    /// <summary>
    /// Replaces every entry of the original name with one new entry carrying the first one's value
    /// but no metadata.
    /// </summary>
    private void ReplaceMetadataSetting(List<Setting> existingSettings, string newSettingName)
    {
        Setting? originalSetting = existingSettings.FirstOrDefault(x => x.Name == OriginalCameraSettingName);

        var newSetting = new Setting()
        {
            Name = newSettingName,
            Value = originalSetting?.Value,
        };

        // Removal runs after reading the value so the value survives into the new entry.
        existingSettings.RemoveAll(x => x.Name == OriginalCameraSettingName);

        existingSettings.Add(newSetting);
    }
}
