using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Modifies the setting data for the ANC Transparency State.
/// This is needed since its Meta information differs from the original setting data, not just a fringe setting.
/// This specifically does that.
///
/// This setting is only an input option, so we do not care what its return value is
/// </summary>
internal class AncTransparencyStateSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncTransparencyStateSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, null)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <inheritdoc />
    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // Both reads block synchronously; a null result is dereferenced below and lands in the
        // caller.
        var ancSetting = deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode")
            .GetAwaiter().GetResult();

        var transparencySetting = deviceOperations
            .GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode")
            .GetAwaiter().GetResult();

        // Advanced mode is used unless either setting has exactly two values; two values means the
        // bool form.
        if (ancSetting.Meta.PossibleValues.Count != 2 &&
            transparencySetting.Meta.PossibleValues.Count != 2)
        {
            // The changed state value drives both conversions so ANC and transparency reflect the
            // same state.
            Setting? advancedANC = TrySwitchingToAdvancedMode(ancSetting, device, changedSetting.ValueEnum, "Anc Mode Active");
            Setting? advancedTransparency = TrySwitchingToAdvancedMode(transparencySetting,
                device,
                changedSetting.ValueEnum,
                "Transparency Mode Active");
            if (advancedANC != null && advancedTransparency != null)
            {
                InvokeSettingChanged(advancedANC);
                InvokeSettingChanged(advancedTransparency);
            }
        }
        else
        {
            Setting? boolSetting = TryConvertingToBoolVersion(ancSetting,
                changedSetting.ValueEnum, "Anc Mode Active", true, "Standard", "Off");
            Setting? transparencyBoolSetting = TryConvertingToBoolVersion(transparencySetting,
                changedSetting.ValueEnum, "Transparency Mode Active", false,
                "Environment", "Off");
            // Events go out only as a pair; if either conversion fails, nothing is raised.
            if (boolSetting != null && transparencyBoolSetting != null)
            {
                InvokeSettingChanged(boolSetting);
                InvokeSettingChanged(transparencyBoolSetting);
            }
        }

        return changedSetting;
    }
}
