/*
 * Presents the enum "Transparency Mode" setting as a boolean through base helpers, with
 * "Environment" and "Off" as the two enum values. A write converts back, writes "Transparency
 * Mode", and updates the ANC/transparency state setting only for a true value.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class TransparencyModeBoolSettingConfig: AncTransparencySettingsConfigBase
{
	private readonly IDeviceOperations deviceOperations;
	public TransparencyModeBoolSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations, "Transparency Mode Active")
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		var settingData = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode", CancellationToken.None);
		var fixedSetting = TryConvertingToBoolVersion(settingData,device, false, "Environment", "Off");
		return fixedSetting;
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// If the base helper cannot convert the value back, false is returned and nothing is
		// written.
		if (ConvertSettingBackFromBoolToEnumVersion(data, "Environment", "Off") is not {} enumData)
		{
			return false;
		}

		await deviceOperations.SetSettingAsync(enumData, cancellationToken);
		// Only a value that parses as true updates the state setting. False or unparsable values
		// skip that step, although the enum write above has already happened.
		if (data.SettingValue is not null
			&& bool.TryParse(data.SettingValue.ToString(), out var boolValue)
			&& boolValue)
		{
			await TrySettingAncTransparencyStateSetting(data, cancellationToken);
		}
		return true;
	}
}
