/*
 * When the noise exposure setting changes, shows and enables "Hours on Phone Per Day" for any
 * value except "No Limiting", and hides and disables it for that value. It then reports the edited
 * setting as changed after 50 ms, without awaiting.
 */
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class NoiseExposureSettingConfig : SettingConfigBase
{
	public NoiseExposureSettingConfig(string settingName) : base(settingName)
	{ }

	public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
	{
		var hoursOnPhonePerDaySetting = device.GetSettingAsync("Hours on Phone Per Day", CancellationToken.None).Result;
		var noiseExposureSettingValue = changedSetting.Value?.ToString();

		// If the hours setting cannot be read, or the new value is null, nothing is edited and no
		// notification is sent.
		if (hoursOnPhonePerDaySetting is not null && noiseExposureSettingValue is not null)
		{
			if (!noiseExposureSettingValue.Equals("No Limiting"))
			{
				hoursOnPhonePerDaySetting.Meta.Enabled = true;
				hoursOnPhonePerDaySetting.Meta.Visible = true;
			}
			else
			{
				hoursOnPhonePerDaySetting.Meta.Enabled = false;
				hoursOnPhonePerDaySetting.Meta.Visible = false;
			}
			Task.Delay(50).ContinueWith(_ => { InvokeSettingChanged(hoursOnPhonePerDaySetting); });
		}
		return changedSetting;
	}
}
