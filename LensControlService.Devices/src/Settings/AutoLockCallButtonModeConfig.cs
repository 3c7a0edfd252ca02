/*
 * Shares the "Wearing Sensor" parent with AutoAnswerSettingConfig and AutoPauseMusicSettingConfig.
 * GetAsync hands SubSettingHelper that parent name and a reader bound to
 * device.PrimaryConnectionBusDeviceId, so deviceId goes unused. No other base behavior is
 * overridden.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class AutoLockCallButtonModeConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AutoLockCallButtonModeConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName) =>
        this.deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        => await Device.SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Wearing Sensor",
            SettingName,
            async (name) => await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None));
}
