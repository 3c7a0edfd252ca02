/*
 * Holds restart and restore-defaults configs. Each constructor fills the name fields that the
 * dependent-camera base classes use: a renamed name, a default and an original camera name, and
 * "Simple Password Value" as the dependent setting. The two restart configs reboot directly.
 * Restore defaults forwards the write as "Factory Reset". SettingsNameMap pairs a device id with a
 * setting's original and renamed names.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.LensServiceApi.Messages;
using LensControlService.PolyDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;


/// <summary>
/// Every field defaults to an empty string, so none is null unless set so explicitly.
/// </summary>
public record SettingsNameMap
{
	public string DeviceId { get; init; } = string.Empty;
	public string OriginalSettingName { get;init; }= string.Empty;
	public string RenamedSettingName { get; init; } =string.Empty;
}

internal class RebootSettingConfig : DependentCameraBasicSettingConfigBase
{
	public RebootSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
	{
		RenamedSettingName = "Restart Device";
		DefaultCameraSettingName = "Restart Device";
		DependentSettingName = "Simple Password Value";
		OriginalCameraSettingName = "Reboot";
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// The request value is ignored: any write reboots the device and reports success.
		device.Reboot();
		return await Task.FromResult(true);
	}
}

internal class RestartDeviceSettingConfig : DependentCameraSettingConfigBase
{
	public RestartDeviceSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
	{
		RenamedSettingName = "Restart Device";
		DefaultCameraSettingName = "Reboot";
		DependentSettingName = "Simple Password Value";
		OriginalCameraSettingName = "Factory Reset";
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		device.Reboot();
		return await Task.FromResult(true);
	}
}

internal class RestoreDefaultsSettingConfig : DependentCameraSettingConfigBase
{
	private readonly IDeviceOperations deviceOperations;
	private const string AdminRestoreDefaultsPrefix = "Admin ";
	public RestoreDefaultsSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
	{
		this.deviceOperations = deviceOperations;
		// Gives the renamed setting the name "Admin Restore Defaults".
		RenamedSettingName = AdminRestoreDefaultsPrefix+"Restore Defaults";
		DefaultCameraSettingName = "Restore Defaults";
		DependentSettingName = "Simple Password Value";
		OriginalCameraSettingName = "Reboot";
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		try
		{
			// The `with` copy keeps every other field and the value, changes only the target name,
			// and leaves the incoming data unchanged.
			var restoreDefaultsRequestData = data with
			{
				SettingName = "Factory Reset",
			};
			await deviceOperations.SetSettingAsync(restoreDefaultsRequestData, cancellationToken);
		}
		catch
		{
			// Any exception from the write is reported as false instead of being thrown.
			return false;
		}
		return true;
	}
}
