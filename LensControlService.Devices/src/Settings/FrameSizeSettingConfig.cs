/*
 * Reads the frame-size setting and sets its visibility from the current "Camera Tracking Mode"
 * value. The visibility rule belongs to CameraTrackingModeSettingConfig.IsChildSettingVisible.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents the FrameSizeSettingConfig class
/// </summary>
internal class FrameSizeSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="settingName"> The name of the setting</param>
    public FrameSizeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        => this.deviceOperations = deviceOperations;

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The helper gets the parent name, this setting's name, a delegate that reads any named
        // setting from the device's primary connection bus id, and a predicate that passes the
        // parent's Value as a string (null when Value is null) to the tracking-mode rule.
        return await SubSettingHelper.SetVisibilityAndReturnSettingAsync(
            "Camera Tracking Mode",
            SettingName,
            async (name) => { return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name); },
            (parentSetting) => { return CameraTrackingModeSettingConfig.IsChildSettingVisible(parentSetting.Value?.ToString()); });
    }
}
