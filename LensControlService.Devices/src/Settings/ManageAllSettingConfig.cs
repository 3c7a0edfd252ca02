/*
 * When a boolean master setting changes, enables or disables a fixed group of call-related child
 * settings through ChangeChildSettingsEnablement.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class ManageAllSettingConfig : SettingConfigBase
{
	/// <summary>
	/// Last value applied. It is null until the first change, so the first change always reaches
	/// the child settings.
	/// </summary>
	private bool? state = null;
	public ManageAllSettingConfig(string settingName) : base(settingName)
	{ }

	public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
	{
		// Repeating the value already applied returns the setting at once and skips updating the
		// children.
		if (bool.TryParse(changedSetting.Value?.ToString(), out var parsedValue)
			&& parsedValue == state)
			return changedSetting;

		state = parsedValue;
		return ChangeChildSettingsEnablement(changedSetting, device, ["Calls", "Connection", "Incoming Call", "Answering Call", "Active Audio Tone", "Answer/Ignore", "Hold Reminder"]);
	}
}
