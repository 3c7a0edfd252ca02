/*
 * Presents the device's "Transparency Mode" setting under this config's name, passing reads
 * through the base's TrySwitchingToAdvancedMode. Writes go to "Transparency Mode" first and then,
 * through the base helper, to the ANC/transparency state setting. "Transparency Mode Active" is
 * handed to the base.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;
namespace LensControlService.Devices.Settings;

internal class TransparencyModeAdvancedSettingConfig : AncTransparencySettingsConfigBase
{
	/// <summary>
	/// Kept alongside the copy handed to the base constructor.
	/// </summary>
	private readonly IDeviceOperations deviceOperations;
	public TransparencyModeAdvancedSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Transparency Mode Active")
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		var settingData = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode", CancellationToken.None);
		var fixedSetting = TrySwitchingToAdvancedMode(settingData, device);
		return fixedSetting;
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		var setting = data with { SettingName = "Transparency Mode" };
		await deviceOperations.SetSettingAsync(setting, cancellationToken);
		// Runs only after the mode write completes. True is returned whenever neither await
		// throws.
		await TrySettingAncTransparencyStateSetting(data, cancellationToken);
		return true;
	}
}
