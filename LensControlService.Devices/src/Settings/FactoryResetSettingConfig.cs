using LensControlService.DeviceLibraries;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the setting config for FactoryReset setting of the camera 
/// </summary>
internal class FactoryResetSettingConfig : DependentCameraBasicSettingConfigBase
{
    /// <summary>
    /// Prefixed to "Restore Defaults" to form the renamed name, giving "Admin Restore Defaults".
    /// </summary>
    private const string AdminRestoreDefaultsPrefix = "Admin ";

    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName">The name of the setting</param>
    /// <param name="deviceOperations">The device operations service</param>
    public FactoryResetSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations)
    {
        RenamedSettingName = $"{AdminRestoreDefaultsPrefix}Restore Defaults";
        DefaultCameraSettingName = "Restore Defaults";
        // A configured simple password selects the admin name; its absence leaves "Restore
        // Defaults".
        DependentSettingName = "Simple Password Value";
        this.deviceOperations = deviceOperations;
        // The device setting that is removed and replaced in the listed settings.
        OriginalCameraSettingName = "Factory Reset";
    }
}
