/*
 * Reads hours-on-phone-per-day only when "Noise Exposure" is "No Limiting", and then returns it
 * disabled and hidden. Any other Noise Exposure value, or a missing one, gives null. If any step
 * throws, it falls back to a plain device read of the setting.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the HoursOnPhonePerDaySettingConfig class
/// </summary>
internal class HoursOnPhonePerDaySettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public HoursOnPhonePerDaySettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) 
        => this.deviceOperations = deviceOperations;
    
    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        try
        {
            var noiseExposureSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Noise Exposure");

            // Example: ValueEnum "No Limiting" continues; a null setting or ValueEnum gives null;
            // any other value also gives null.
            if (noiseExposureSetting?.ValueEnum is null || !noiseExposureSetting.ValueEnum.Equals("No Limiting"))
            {
                return null;
            }

            var hoursOnPhonePerDaySetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);
            // In the only case that returns it, the setting is both disabled and hidden.
            hoursOnPhonePerDaySetting.Meta.Enabled = false;
            hoursOnPhonePerDaySetting.Meta.Visible = false;
            return hoursOnPhonePerDaySetting;
        }
        catch (Exception)
        {
            // This read is outside any try, so if it fails too, the exception reaches the caller.
            var hoursOnPhonePerDaySetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);
            return hoursOnPhonePerDaySetting;
        }
    }
}
