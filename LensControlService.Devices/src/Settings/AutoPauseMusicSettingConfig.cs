/*
 * Reads this setting through SubSettingHelper with "Wearing Sensor" as the parent name. The
 * supplied reader resolves each requested name against the device's primary connection bus id, so
 * the deviceId parameter is never used. All remaining behavior is inherited from
 * SettingConfigBase.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class AutoPauseMusicSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AutoPauseMusicSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName) =>
        this.deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        => await Device.SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Wearing Sensor",
            SettingName,
            async (name) => await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None));
}
