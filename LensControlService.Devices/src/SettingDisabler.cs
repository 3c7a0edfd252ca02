using LensControlService.Events;

namespace LensControlService.Devices;

/// <summary>
/// Disables the settings that must not change while a status applies: during a call, the settings
/// whose change restarts the device or its audio; while a firmware-update warning blocks updates,
/// the language, which is changed by a firmware download.
/// </summary>
internal static class SettingDisabler
{
    private static readonly string[] SettingsRestartingTheDevice = ["Restore Defaults", "Factory Reset", "Reboot", "Language Selection"];
    private static readonly string[] SettingsChangedByFirmwareDownload = ["Language Selection"];

    private static readonly IReadOnlyDictionary<SettingStatus, string[]> DisabledSettingsByStatus = new Dictionary<SettingStatus, string[]>
    {
        [SettingStatus.IN_CALL_SETTING_BLOCKED] = SettingsRestartingTheDevice,
        [SettingStatus.DFU_BATTERY_LOW] = SettingsChangedByFirmwareDownload,
        [SettingStatus.DFU_CALL_IN_PROGRESS] = SettingsChangedByFirmwareDownload,
        [SettingStatus.DFU_DEVICE_INCORRECT_STATE] = SettingsChangedByFirmwareDownload,
        [SettingStatus.DFU_SINGLE_EARBUD] = SettingsChangedByFirmwareDownload,
        [SettingStatus.DFU_MULTIPLE_DEVICES] = SettingsChangedByFirmwareDownload,
        [SettingStatus.DFU_USB_CABLE_REQUIRED] = SettingsChangedByFirmwareDownload,
    };

    /// <summary>
    /// Disables the setting when a current status blocks it; settings without metadata are left
    /// as they are.
    /// </summary>
    public static void TryUpdateEnablementAndStatuses(Setting? setting, HashSet<SettingStatus> statuses)
    {
        if (setting?.Meta is null)
        {
            return;
        }

        if (statuses.Any(status => DisabledSettingsByStatus.TryGetValue(status, out var names) && names.Contains(setting.Name)))
        {
            setting.Meta.Enabled = false;
        }
    }

    public static void TryUpdateEnablementAndStatuses(List<Setting> settings, HashSet<SettingStatus> statuses)
    {
        settings.ForEach(setting => TryUpdateEnablementAndStatuses(setting, statuses));
    }

    /// <summary>
    /// The settings blocked by the statuses that were added or removed.
    /// </summary>
    public static IEnumerable<string> GetSettingsAffectedByTheStatusChange(HashSet<SettingStatus> oldStatuses, HashSet<SettingStatus> newStatuses)
    {
        var changedStatuses = new HashSet<SettingStatus>(oldStatuses);
        changedStatuses.SymmetricExceptWith(newStatuses);
        return changedStatuses
            .SelectMany(status => DisabledSettingsByStatus.GetValueOrDefault(status, []))
            .Distinct()
            .ToList();
    }
}

/// <summary>
/// Shows or hides the camera settings that depend on the tracking mode, in a list of settings;
/// the rule is CameraTrackingModeSettingConfig's.
/// </summary>
internal static class TrackingModeDependentSettingsVisibilityProcessor
{
    private static readonly string[] DependentSettings = ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"];
    private static readonly string[] PresenterSettings = ["Tracking Speed", "Frame Size"];

    public static void TryUpdate(List<Setting> settings)
    {
        var trackingMode = settings.FirstOrDefault(setting => setting.Name == "Camera Tracking Mode")?.Value?.ToString();
        if (trackingMode is null)
        {
            return;
        }

        foreach (var setting in settings.Where(setting => DependentSettings.Contains(setting.Name) && setting.Meta is not null))
        {
            setting.Meta!.Visible = trackingMode switch
            {
                "Off" => setting.Value?.ToString() != "Off",
                "Group Framing" or "Speaker Framing" => true,
                "Presenter" => PresenterSettings.Contains(setting.Name),
                "Conversation" or "Gallery" or "People Framing" => false,
                _ => setting.Meta.Visible,
            };
        }
    }
}
