using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the Combined Anti Startle setting.
/// Reads both the standard and Enhanced Anti Startle settings and combines them
/// into a single setting with values: Off, On, Enhanced.
/// </summary>
internal class AntiStartleCombinedSettingConfig(string settingName, IDeviceOperations deviceOperations)
    : AntiStartleSettingsConfigBase(settingName)
{
    /// <summary>
    /// Combines "Anti Startle" (standard) and "Anti-Startle" (enhanced) into one Off/On/Enhanced
    /// setting.
    /// </summary>
    private readonly IDeviceOperations deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Read both underlying settings from the device.
        Setting? standardSetting = await this.deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);
        // The two names differ only by a hyphen; both are read separately and may each be null.
        Setting? enhancedSetting = await this.deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);
        return CreateCombinedAntiStartleSetting(standardSetting, enhancedSetting);
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // During initial build, the device's settings list contains both the
        // underlying "Anti Startle" and "Anti-Startle" settings. We need to
        // replace them with a single combined setting.
        Setting? standardSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti Startle");
        // SingleOrDefault throws if the list holds a name twice, so duplicates abort the merge.
        Setting? enhancedSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti-Startle");

        Setting? combinedSetting = CreateCombinedAntiStartleSetting(standardSetting, enhancedSetting);

        // When we have a combined setting and both the underlying settings exist
        if (combinedSetting != null && standardSetting != null && enhancedSetting != null)
        {
            // The combined setting is added before the originals are removed; if either original
            // is missing, the list is left unchanged.
            existingSettings.Add(combinedSetting);
            existingSettings.Remove(standardSetting);
            existingSettings.Remove(enhancedSetting);
        }
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        var combinedValue = data.SettingValue?.ToString();

        // Unknown, null or empty values return false and write nothing to the device.
        if (!string.IsNullOrEmpty(combinedValue) && AntiStartleCombinedToRealSettingMap.TryGetValue(combinedValue, out (bool StandardValue, bool EnhancedValue) realSettingsValues))
        {
            // The two writes are not atomic; if the second throws, the standard value is already
            // changed.
            await this.deviceOperations.SetSettingAsync(
            data with { SettingName = "Anti Startle", SettingValue = realSettingsValues.StandardValue },
            cancellationToken);

            await this.deviceOperations.SetSettingAsync(
                data with { SettingName = "Anti-Startle", SettingValue = realSettingsValues.EnhancedValue },
                cancellationToken);

            // true only means both writes were issued; their results are not checked.
            return true;
        }

        return false;
    }
}
