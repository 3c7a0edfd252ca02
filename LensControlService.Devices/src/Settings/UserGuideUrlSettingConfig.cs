/*
 * Serves the device's product user guide URL as a setting value, built from device properties
 * without any device query. GetAsync returns it, and UpdateSettingList appends it to the list on
 * every call.
 */
namespace LensControlService.Devices.Settings;

using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.PolyDeviceApi;

internal class UserGuideUrlSettingConfig : SettingConfigBase
{
    public UserGuideUrlSettingConfig(string settingName)
        : base(settingName)
    {
    }

    public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
    {
        return await Task.FromResult<Setting>(new Setting()
        {
            Name = this.SettingName,
            Value = device.Properties.ProductUserGuideUrl,
        });
    }

    public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        existingSettings.Add(new Setting()
        {
            Name = this.SettingName,
            Value = device.Properties.ProductUserGuideUrl
        });
    }
}
