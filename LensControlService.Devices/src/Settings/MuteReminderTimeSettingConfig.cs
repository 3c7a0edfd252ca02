/*
 * Supplies the "Mute Reminder Time" setting, deciding what to return from the "Mute Reminder"
 * setting read from the device each time.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class MuteReminderTimeSettingConfig : SettingConfigBase
{
	private readonly IDeviceOperations deviceOperations;
	public MuteReminderTimeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
	{
		this.deviceOperations = deviceOperations;
	}

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		try
		{
			var muteReminderSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Mute Reminder", CancellationToken.None);

			if (muteReminderSetting?.ValueEnum is null || muteReminderSetting.ValueEnum.Equals("Time-Based"))
				return null;
			var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
			setting.Meta.Enabled = false;
			setting.Meta.Visible = false;
			return setting;
		}
		catch
		{
			// If reading either setting fails, the plain setting is returned as the device reports
			// it, with no metadata changes. An exception from this second read propagates.
			return await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
		}
	}
}
