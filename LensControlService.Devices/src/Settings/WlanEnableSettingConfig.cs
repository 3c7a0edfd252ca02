/*
 * For desk phones only, appends a placeholder setting named "WiFi Available SSID Info" with just
 * its name set; for other device types the list is left unchanged.
 */
namespace LensControlService.Devices.Settings;

using System.Collections.Generic;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;
using LensControlService.Utilities;

internal class WlanEnableSettingConfig : SettingConfigBase
{
    public WlanEnableSettingConfig(string settingName)
        : base(settingName)
    {
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (device.DeviceType == DeviceType.DeskPhone)
        {
            existingSettings.Add(new Setting { Name = "WiFi Available SSID Info" });
        }
    }
}
