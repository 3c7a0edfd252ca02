/*
 * Wraps the real "Custom Button" device setting and hides it whenever "Microsoft Teams" is among
 * its possible values; in that case its changes are republished as the virtual provider and
 * behavior settings. Every change notification also works out a Teams running state from the
 * possible values. That state is held in a field, and a "Custom Button Microsoft Teams Running
 * State" change is raised only when it flips.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class CustomButtonSettingConfig : CustomButtonSettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Last running state that was reported. It starts false, so a first detection of "not running"
    /// raises no event.
    /// </summary>
    private bool isMsTeamsRunning;

    public CustomButtonSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) => this.deviceOperations = deviceOperations;

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var newSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);
        ChangeVisibilityBasedOnTeamsOptionPresent(newSetting);
        return newSetting;
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        ChangeVisibilityBasedOnTeamsOptionPresent(changedSetting);

        // This runs after the visibility update, but it only reads PossibleValues, so the order
        // doesn't change its result.
        TryDetectAndUpdateMsTeamsRunningState(changedSetting, device);

        // Hidden here means Teams is among the possible values, because visibility was just set
        // from that list.
        if (!changedSetting.Meta.Visible)
        {
            // Copy virtual provider settings to main card
            InvokeSettingChanged(CreateVirtualSettingForProvidersOnly(changedSetting));
            // Copy virtual behavior settings to main card
            InvokeSettingChanged(CreateVirtualSettingForBehaviorOnly(changedSetting));
        }

        return changedSetting;
    }

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        Setting? customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if(customButtonSetting != null)
        {
            ChangeVisibilityBasedOnTeamsOptionPresent(customButtonSetting);
        }
    }

    /// <summary>
    /// Visible is true only when "Microsoft Teams" is absent from the possible values.
    /// </summary>
    private void ChangeVisibilityBasedOnTeamsOptionPresent(Setting setting) => setting.Meta.Visible = !setting.Meta.PossibleValues.Contains("Microsoft Teams");

    private void TryDetectAndUpdateMsTeamsRunningState(Setting changedSetting, IAttachedDevice device)
    {
        if (changedSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
        {
            // Example: {"Microsoft Teams"} gives running = true; {"Microsoft Teams","Mute"} gives
            // false. If Teams is not offered, the stored state stays as it was.
            UpdateMsTeamsRunningState(changedSetting.Meta.PossibleValues.Count == 1);
        }
    }

    private void UpdateMsTeamsRunningState(bool state)
    {
        // Repeated notifications with the same state raise nothing.
        if (isMsTeamsRunning != state)
        {
            isMsTeamsRunning = state;
            InvokeSettingChanged(new Setting()
            {
                Name = "Custom Button Microsoft Teams Running State",
                Value = state,
                ValueBool = state
            });
        }
    }
}
