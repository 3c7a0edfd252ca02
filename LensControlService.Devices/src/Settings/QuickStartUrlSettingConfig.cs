/*
 * Builds this setting from the device's product quick-start URL property instead of reading it
 * from the device.
 */
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class QuickStartUrlSettingConfig : SettingConfigBase
{
	public QuickStartUrlSettingConfig(string settingName) : base(settingName)
	{ }

	public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
	{
		return await Task.FromResult(new Setting() { Name = SettingName, Value = device.Properties.ProductQuickStartUrl });
	}

	public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
	{
		// Appends without checking for an existing entry of the same name, so two calls leave two
		// entries.
		existingSettings.Add(new Setting() { Name = SettingName, Value = device.Properties.ProductQuickStartUrl });
	}
}
