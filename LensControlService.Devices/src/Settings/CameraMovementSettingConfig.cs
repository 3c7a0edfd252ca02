using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class CameraMovementSettingConfig(string settingName, IDeviceOperations deviceOperations) : SettingConfigBase(settingName)
{
    private readonly IDeviceOperations deviceOperations = deviceOperations;

    /// <summary>
    /// Visible only when the tracking mode allows it; see
    /// CameraTrackingModeSettingConfig.IsMovementOrZoomVisible.
    /// </summary>
    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        => await SubSettingHelper.SetVisibilityAndReturnSettingAsync(
            "Camera Tracking Mode",
            SettingName,
            async (name) => await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None),
            (parentSetting) => CameraTrackingModeSettingConfig.IsMovementOrZoomVisible(parentSetting?.Value?.ToString()));

    // No need to override OnSettingChanged, as the parent setting handles visibility.
}
