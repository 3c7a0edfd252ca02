/*
 * Returns its setting through the shared sub-setting helper keyed on "Wearing Sensor", reading
 * each setting by name from the device's primary bus connection.
 */
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class ActiveCallAudioSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public ActiveCallAudioSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var resultSetting = await SubSettingHelper
            .SetEnabledAndReturnSettingAsync("Wearing Sensor",
                SettingName, name => deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name));
        // A null result from the helper is passed to the caller unchanged.
        return resultSetting!;
    }
}
