using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the Enhanced Anti Startle setting with smart filtering:
/// - Hides this setting when the legacy "Anti Startle" is also present (showing only one)
/// - Synthesizes the combined setting when Enhanced changes
/// </summary>
internal class AntiStartleEnhancedSettingConfig : AntiStartleSettingsConfigBase
{
    /// <summary>
    /// Hides the enhanced setting when the standard one also exists, and reports the combined
    /// setting when enhanced changes.
    /// </summary>
    private readonly IDeviceOperations deviceOperations;

    public AntiStartleEnhancedSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName) => this.deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var enhancedSetting = await this.deviceOperations.GetSettingAsync(
            deviceId,
            SettingName,
            CancellationToken.None);

        // A failed lookup of the standard setting is ignored, so the enhanced setting is then
        // returned on its own.
        try
        {
            var standardAntiStarle = await this.deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);

            if (standardAntiStarle != null && enhancedSetting != null)
            {
                // When both exist, the standard config owns the reported value, so the device is
                // not updated twice.
                return null; // Only return one of the settings to the device.
            }
        }
        catch { }

        return enhancedSetting;
    }

    public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            // Blocks synchronously on the async read because OnSettingChanged is not async.
            var isStandardPresent = this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti Startle", CancellationToken.None).GetAwaiter().GetResult();
            var combinedSetting = CreateCombinedAntiStartleSetting(isStandardPresent, changedSetting);

            if (combinedSetting != null)
            {
                return combinedSetting;
            }
        }
        catch { }

        // Falls back to the plain changed setting if the combined one cannot be built or the read
        // fails.
        return base.OnSettingChanged(changedSetting, device);
    }
}
