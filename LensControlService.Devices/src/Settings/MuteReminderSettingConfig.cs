/*
 * Shows or hides "Mute Reminder Time" according to whether the mute reminder value is
 * "Time-Based". This happens both when the setting changes and when the settings list is built.
 * Both paths share UpdateMuteReminderTimeSetting, which edits the time setting's metadata in place
 * and then reports it as changed.
 */
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class MuteReminderSettingConfig : SettingConfigBase
{
	public MuteReminderSettingConfig(string settingName) : base(settingName)
	{ }

	public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
	{
		// On a change, the time setting is read from the device, blocking on the result.
		var muteReminderTimeSetting = device.GetSettingAsync("Mute Reminder Time", CancellationToken.None).Result;
		var muteReminderSettingValue = changedSetting.Value?.ToString();
		UpdateMuteReminderTimeSetting(muteReminderTimeSetting, muteReminderSettingValue);
		return changedSetting;
	}

	public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		var currentSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
		// When the list is built, both entries come from the list itself. If either entry is
		// missing or its value is null, nothing changes.
		var muteReminderTimeSetting = existingSettings.FirstOrDefault(s => s.Name == "Mute Reminder Time");
		var muteReminderSettingValue = currentSetting?.Value?.ToString();
		UpdateMuteReminderTimeSetting(muteReminderTimeSetting, muteReminderSettingValue);
	}

	private void UpdateMuteReminderTimeSetting(Setting? muteReminderTimeSetting, string? muteReminderSettingValue)
	{
		if (muteReminderTimeSetting is null || muteReminderSettingValue is null)
			return;

		// This is an exact, case-sensitive match; any other value, such as "Off", hides and
		// disables the time setting.
		var shouldShowMuteReminderTimeSetting = muteReminderSettingValue.Equals("Time-Based");
		muteReminderTimeSetting.Meta.Enabled = shouldShowMuteReminderTimeSetting;
		muteReminderTimeSetting.Meta.Visible = shouldShowMuteReminderTimeSetting;

		// The change is reported on a continuation after 50 ms and is not awaited, so this method
		// returns before the notification fires.
		Task.Delay(50).ContinueWith(_ => { InvokeSettingChanged(muteReminderTimeSetting); });
	}
}
