/*
 * Exposes the transparency mode setting, with "Transparency Mode Active" as its active state, and
 * adds derived copies from the base class: a bool version when the setting's values are exactly
 * "Environment" and "Off", otherwise an advanced version. When the setting changes, it raises
 * change events for the derived copies so listeners see their updated enabled state.
 */
namespace LensControlService.Devices.Settings;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.PolyDeviceApi;

internal class TransparencyModeSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    // To change: ANC Transparency State, ANC Mode
    public TransparencyModeSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Transparency Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
    {
        var setting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, this.SettingName);
        // The results are discarded; the calls matter only because a successful conversion sets
        // the returned setting's Meta.Visible to false.
        this.TryConvertingToBoolVersion(setting, device, defaultValue: false, enumValueForTrue: "Environment");
        this.TrySwitchingToAdvancedMode(setting, device);
        return setting;
    }

    public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        var settingToUpdate = existingSettings.FirstOrDefault(s => s.Name == this.SettingName);
        if (settingToUpdate == null) return;

        // The bool copy takes precedence, and the advanced copy is tried only when bool conversion
        // returns null. The original stays in the list, hidden whenever a copy was added.
        var convertedToBoolSetting = this.TryConvertingToBoolVersion(settingToUpdate, device, defaultValue: false, enumValueForTrue: "Environment");
        if (convertedToBoolSetting != null)
        {
            existingSettings.Add(convertedToBoolSetting);
        }
        else
        {
            var switchingToAdvancedModeSetting = this.TrySwitchingToAdvancedMode(settingToUpdate, device);
            if (switchingToAdvancedModeSetting != null)
            {
                existingSettings.Add(switchingToAdvancedModeSetting);
            }
        }
    }

    public override Setting OnSettingChanged(Setting changedSetting, Device.IAttachedDevice device)
    {
        var convertedBoolSetting = this.TryConvertingToBoolVersion(changedSetting, device, defaultValue: false, enumValueForTrue: "Environment");
        if (convertedBoolSetting != null)
        {
            this.InvokeSettingChanged(convertedBoolSetting);
            return changedSetting;
        }

        // The state is read once and reused for both advanced copies. Example: "Transparency Mode
        // Active" enables the transparency copy unless its value is "Off" and disables the ANC
        // Mode copy, while "Anc Mode Active" disables the transparency copy and enables ANC Mode
        // unless that is "Off".
        var ancTransparencyStateSetting = this.deviceOperations
            .GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State")
            .GetAwaiter()
            .GetResult();
        var switchingToAdvancedModeSetting = this.TrySwitchingToAdvancedMode(changedSetting, device, ancTransparencyStateSetting?.ValueEnum);
        var ancMode = this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode")
            .GetAwaiter()
            .GetResult();
        var advancedAncModeSetting = this.TrySwitchingToAdvancedMode(ancMode, device, ancTransparencyStateSetting?.ValueEnum, settingValueWhenShouldBeEnabled: "Anc Mode Active");

        // Events fire only when both copies could be built, ANC Mode first.
        if (switchingToAdvancedModeSetting != null && advancedAncModeSetting != null)
        {
            this.InvokeSettingChanged(advancedAncModeSetting);
            this.InvokeSettingChanged(switchingToAdvancedModeSetting);
        }

        return changedSetting;
    }
}
