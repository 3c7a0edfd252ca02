/*
 * Reports the maximum zoom setting through a sub-setting helper, which reads the Camera Tracking
 * Mode parent from the device and makes this setting visible only when that mode permits movement
 * or zoom.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Visible only when Camera Tracking Mode allows its child settings.
/// </summary>
internal class MaximumZoomSettingConfig : SettingConfigBase
{
	private readonly IDeviceOperations deviceOperations;

	public MaximumZoomSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		return await SubSettingHelper.SetVisibilityAndReturnSettingAsync(
			parentSettingName: "Camera Tracking Mode",
			childSettingName: SettingName,
			getParentSettingFunc: async (name) => await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None),
			isChildSettingVisibleFunc: (parentSetting) => CameraTrackingModeSettingConfig.IsMovementOrZoomVisible(parentSetting.Value?.ToString())
		);
	}
}
