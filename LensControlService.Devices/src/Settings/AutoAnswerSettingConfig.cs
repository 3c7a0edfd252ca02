/*
 * Supplies this setting by passing SubSettingHelper the parent name "Wearing Sensor", this
 * config's setting name and a reader. The reader fetches any named setting from the device's
 * primary connection bus id rather than the deviceId argument. Every other member comes from
 * SettingConfigBase.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class AutoAnswerSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AutoAnswerSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName) => this.deviceOperations = deviceOperations;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        => await Device.SubSettingHelper.SetEnabledAndReturnSettingAsync(
            "Wearing Sensor",
            SettingName,
            async (name) => await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, name, CancellationToken.None));
}
