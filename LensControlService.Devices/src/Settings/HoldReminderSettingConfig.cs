/*
 * Reads the hold-reminder setting, with its enabled state tied to the "Manage All" setting through
 * SubSettingHelper.SetEnabledAndReturnSettingAsync.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the HoldReminderSettingConfig class
/// </summary>
internal class HoldReminderSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    public HoldReminderSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) 
        => this.deviceOperations = deviceOperations;
    
    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Every name the helper asks for, whether "Manage All" or this setting, is read through
        // the delegate from the device's primary connection bus id.
        return await SubSettingHelper.SetEnabledAndReturnSettingAsync("Manage All", SettingName, async (name) =>
        {
            return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name);
        });
    }
}
