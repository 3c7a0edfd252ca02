/*
 * When the enable switch turns on, re-reads the four perimeter child settings from the device and
 * reports them as changed. Turning it off, or a missing boolean value, only returns the setting.
 */
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class PolyPerimeterEnableSettingConfg : SettingConfigBase
{
	private readonly List<string> childPerimeterSettings = ["Poly Perimeter - Width", "Poly Perimeter - Depth", "Poly Perimeter - Front", "Poly Perimeter - Metric"];
	internal PolyPerimeterEnableSettingConfg(string settingName) : base(settingName)
	{
	}

	public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
	{
		if (changedSetting.ValueBool ?? false)
		{
			var settings = ReadSettings(device, childPerimeterSettings);
			InvokeSettingsChanged(settings);
		}

		return changedSetting;
	}
}
