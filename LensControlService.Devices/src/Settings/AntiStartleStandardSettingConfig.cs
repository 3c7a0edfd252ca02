using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the standard "Anti Startle" setting with smart filtering:
/// - Hides this setting when the new "Anti-Startle" is also present (showing only one)
/// - Synthesizes the combined setting when standard changes
/// </summary>
internal class AntiStartleStandardSettingConfig : AntiStartleSettingsConfigBase
{
    /// <summary>
    /// Mirror of the enhanced config; the combined setting replaces both when both exist.
    /// </summary>
    private readonly IDeviceOperations deviceOperations;

    public AntiStartleStandardSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName) => this.deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        Setting? standardSetting = await this.deviceOperations.GetSettingAsync(
                            deviceId,
                            SettingName,
                            CancellationToken.None);

        // Errors while probing for "Anti-Startle" are swallowed, keeping the standard setting
        // visible.
        try
        {
            // If both are available only return one so that the device doesnt get updated twice for the same setting.
            var enhancedAntiStarle = await this.deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);

            if (standardSetting != null && enhancedAntiStarle != null)
            {
                // Both settings exist, so neither is returned individually; the combined setting
                // represents them.
                return null;
            }
        }
        catch { }

        return standardSetting;
    }

    public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            // Synchronous wait on the device read; this runs inside the change callback and blocks
            // it.
            var isEnhancedPresent = this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti-Startle", CancellationToken.None).GetAwaiter().GetResult();
            // Argument order matters: standard first, enhanced second, matching the base helper.
            var combinedSetting = CreateCombinedAntiStartleSetting(changedSetting, isEnhancedPresent);

            if (combinedSetting != null)
            {
                return combinedSetting;
            }
        }
        catch { }

        // Used when the enhanced setting is absent or the read fails.
        return base.OnSettingChanged(changedSetting, device);
    }
}
