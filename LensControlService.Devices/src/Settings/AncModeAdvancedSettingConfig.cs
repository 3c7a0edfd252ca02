using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Addes setting data for the ANC Mode setting.
/// This is needed since its Meta information differs from the original setting data, not just a fringe setting.
/// This specifically does that.
///
/// By not returning the value, the setting "ANC Mode"'s data (defined in the ANC_Mode.txt protocol file) is passed.
///
/// This setting's metadata will list every setting avaliable (enums). This setting is to keep comparability between the
/// older devices.
/// </summary>
internal class AncModeAdvancedSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeAdvancedSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    /// <inheritdoc />
    public override async Task<Setting?> GetAsync(string deviceId,
        IAttachedDevice device)
    {
        // Reads the real "ANC Mode" setting because this advanced setting has no device setting of
        // its own.
        Setting? settingTask = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode");
        return TrySwitchingToAdvancedMode(settingTask, device);
    }

    /// <inheritdoc />
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // Writes go to "ANC Mode"; the original request keeps this setting's name for the state
        // update that follows.
        DeviceSettingRequestData modifiedData = data with {SettingName = "ANC Mode"};
        await deviceOperations.SetSettingAsync(modifiedData, cancellationToken);
        // Runs after the mode write so the state setting follows the new mode; always reports
        // success.
        await TrySettingAncTransparencyStateSetting(data, cancellationToken);
        return true;
    }
}
