using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Addes setting data for the ANC Mode setting and builds on it.
/// This is needed since its Meta information differs from the original setting data, not just a fringe setting.
/// This specifically does that.
///
/// This setting overrides the original ANC Mode setting, however due to a mistake in the original protocol file,
/// we must generate this setting instead (it removes a few options that are not avaliable in the hardware).
///
/// This setting is not publically accessible.
/// </summary>
internal class AncModeSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    /// <inheritdoc />
    public override async Task<Setting?> GetAsync(string deviceId,
        IAttachedDevice device)
    {
        Setting? setting = await deviceOperations
            .GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);

        // Both conversions operate on the same fetched setting and their results are discarded, so
        // only changes they make to it in place take effect.
        TryConvertingToBoolVersion(setting, device, true, "Standard", "Off");
        TrySwitchingToAdvancedMode(setting, device);
        return setting;
    }

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        Setting? oldSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);

        if (oldSetting != null)
        {
            // A bool form is preferred; the advanced form is only added when the bool conversion
            // yields null.
            if (TryConvertingToBoolVersion(oldSetting, device, true,
                "Standard", "Off") is { } boolSetting)
            {
                // Adds a derived entry next to the original rather than replacing it.
                existingSettings.Add(boolSetting);
                return;
            }

            if (TrySwitchingToAdvancedMode(oldSetting, device) is { } advance)
            {
                existingSettings.Add(advance);
            }
        }
    }

    /// <inheritdoc />
    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // When the bool form applies, no device reads are made and only the bool form is raised.
        if (TryConvertingToBoolVersion(changedSetting, device, true,
            "Standard", "Off") is { } boolSetting)
        {
            InvokeSettingChanged(boolSetting);
            return changedSetting;
        }

        // Blocks on the async read because this override is synchronous.
        var transparancyState = deviceOperations
            .GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State")
            .GetAwaiter().GetResult();

        Setting? advancedANC = TrySwitchingToAdvancedMode(changedSetting, device, transparancyState?.ValueEnum);

        var transparencySetting = deviceOperations
            .GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode")
            .GetAwaiter().GetResult();

        Setting? advancedTransparency = TrySwitchingToAdvancedMode(transparencySetting, device, transparancyState?.ValueEnum,
            "Transparency Mode Active");

        // Both events are raised only when both conversions succeed, so listeners never see one
        // without the other.
        if (advancedANC != null && advancedTransparency != null)
        {
            InvokeSettingChanged(advancedTransparency);
            InvokeSettingChanged(advancedANC);
        }

        return changedSetting;
    }
}
