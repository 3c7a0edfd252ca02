/*
 * When the wearing-sensor setting changes, passes it with four dependent setting names to the base
 * class's ChangeChildSettingsEnablement and returns that result.
 */
namespace LensControlService.Devices.Settings;

using System.Collections.Generic;
using LensControlService.PolyDeviceApi;

internal class WearingSensorSettingConfig : SettingConfigBase
{
    public WearingSensorSettingConfig(string settingName)
        : base(settingName)
    {
    }

    public override Setting OnSettingChanged(Setting changedSetting, Device.IAttachedDevice device)
    {
        return this.ChangeChildSettingsEnablement(
            changedSetting,
            device,
            new List<string>()
            {
                "Active Call Audio",
                "Auto-Answer",
                "Auto-Pause Music",
                "Auto-Lock Call Button Mode",
            });
    }
}
