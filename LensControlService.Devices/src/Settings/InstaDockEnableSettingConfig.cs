/*
 * Tracks the InstaDock enable flag and drives the visibility of the child "InstaDock Distance".
 * OnSettingChanged compares the parsed flag with the last state it saw and returns early when they
 * match; otherwise it stores the new state and calls the base ChangeChildSettingsVisibility.
 * GetAsync sends device reads through OnSettingChanged, so reads update the stored state as well.
 * UpdateSettingList sets the child's visibility directly from the list.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class InstaDockEnableSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Null until the first notification, so the first "True" or "False" never counts as unchanged.
    /// </summary>
    private bool? state;

    public InstaDockEnableSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        => this.deviceOperations = deviceOperations;

    /// <inheritdoc/>
    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // A value that doesn't parse leaves newState false and skips the comparison, so it is
        // stored as false and the child visibility is updated.
        if (bool.TryParse(changedSetting.Value?.ToString(), out var newState))
        {
            // Example: with state true, an incoming "True" returns the setting without touching
            // the child.
            if(newState == state)
            {
                // Don't report the unchanged state
                return changedSetting;
            }
        }

        state = newState;
        return ChangeChildSettingsVisibility(changedSetting, device, new List<string>(1) { "InstaDock Distance" });
    }

    /// <inheritdoc />
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        var testControlSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);
        // Each read goes through the same change path, so a read can update the child's
        // visibility.
        return OnSettingChanged(testControlSetting, device);
    }

    /// <inheritdoc />
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        Setting? targetSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (targetSetting != null)
        {
            if (bool.TryParse(targetSetting.Value?.ToString(), out var shouldHideChild))
            {
                var childSetting = existingSettings.FirstOrDefault(s => s.Name == "InstaDock Distance");
                if (childSetting != null)
                {
                    // The parsed flag becomes the child's Visible flag: "True" shows the distance
                    // and "False" hides it.
                    childSetting.Meta.Visible = shouldHideChild;
                }
            }
        }
    }
}
