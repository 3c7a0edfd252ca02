/*
 * Manages the camera tracking mode by narrowing the setting's possible values to the list kept for
 * the device's LensProductId and, for the selected mode, showing or hiding Camera Movement,
 * Tracking Speed, Frame Size and Maximum Zoom. UpdateSettingList applies only the mode list.
 * GetAsync applies the list and then child visibility. OnSettingChanged applies only visibility
 * and skips values equal to the cached state. The static IsChildSettingVisible and
 * IsMovementOrZoomVisible give child configs such as CameraMovementSettingConfig mode-based
 * visibility checks.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.PolyDeviceApi;

namespace LensControlService.Devices.Settings;

internal class CameraTrackingModeSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Holds the last mode that OnSettingChanged processed; only that method updates it. Because it
    /// starts null, a first event with a null value returns early.
    /// </summary>
    private string? state = null;

    /// <summary>
    /// Possible tracking modes keyed by LensProductId. Products not listed keep the metadata the
    /// device reported, including its own PossibleValues.
    /// </summary>
    private readonly Dictionary<string, List<string>> supportedTrackingModesForCameras = new()
    {
        // Rig E60
        { "9290", new()
            {
                "Off",
                "Group Framing"
            }
        },
        // Studio X30, X50
        { "92b2", new()
            {
                "Off",
                "Group Framing",
                "Speaker Framing",
                "Gallery",
                "Conversation",
                "Presenter"
            }
        },
        // Studio E70
        { "9217", new()
            {
                "Off",
                "Group Framing",
                "Speaker Framing",
                "Gallery",
                "Conversation",
                "Presenter"
            }
        },
        // Studio P5 NO Camera (audio only device, no settings for tracking modes)
        { "9204", new()
            {
                "Off"
            }
        },
        // Dratavia EagleEye Acoustic (USB ONLY)
        { "92a1", new()
            {
                "Off",
                "Group Framing",
                "Speaker Framing",
                "Gallery"
            }
        },
        // Dratavia EagleEye Participant NDI (HDBaseT)
        { "92c6", new()
            {
                "Off",
                "Group Framing",
                "Speaker Framing",
                "Gallery"
            }
        },
        // EagleEye Mini
        { "9294", new()
            {
                "Off",
                "Group Framing",
                "Presenter"
            }
        },
        // EagleEye Director II 12x, Can support additional camera modes as for other products.
        { "92d8", new()
            {
                "Off",
                "Group Framing",
                "Speaker Framing",
                "Gallery"
            }
        }
    };

    public CameraTrackingModeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName) => this.deviceOperations = deviceOperations;

    public override Setting? OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        var settingValue = changedSetting.Value?.ToString();

        if (settingValue == state)
        {
            // don't process setting if it has not changed.
            return changedSetting;
        }

        state = settingValue;
        // A null value is passed on as the empty string, which matches no case in
        // SetRelatedSettings, so the setting comes back with no children changed.
        return SetRelatedSettings(settingValue ?? string.Empty, changedSetting, device);
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        Setting? setting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, this.SettingName, CancellationToken.None);

        if (setting != null)
        {
            // The mode list is applied before visibility, and the copy it returns carries the same
            // Value. State is not updated here, so a later change event with this value is still
            // processed.
            var modifiesList = SetPossibleTrackingMode(device, setting);
            return SetRelatedSettings(modifiesList.Value?.ToString() ?? string.Empty, modifiesList, device);
        }

        return null;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Only the first entry with this name is handled. It is removed and the result appended,
        // so it moves to the end of the list even when the product has no mode list and the same
        // instance comes back.
        var existingSetting = existingSettings.FirstOrDefault(s => s.Name == this.SettingName);

        if (existingSetting != null)
        {
            existingSettings.Remove(existingSetting);
            var modifiesList = SetPossibleTrackingMode(device, existingSetting);
            existingSettings.Add(modifiesList);
        }
    }

    /// <summary>
    /// "Gallery", "People Framing", "Conversation" and "Off" hide the children; null or other modes show them.
    /// </summary>
    public static bool IsChildSettingVisible(string? trackingModeValue) => !(trackingModeValue == "Gallery" || trackingModeValue == "People Framing" || trackingModeValue == "Conversation" || trackingModeValue == "Off");

    /// <summary>
    /// Camera Movement and Maximum Zoom are also hidden for "Presenter", as SetRelatedSettings hides them.
    /// </summary>
    public static bool IsMovementOrZoomVisible(string? trackingModeValue) => IsChildSettingVisible(trackingModeValue) && trackingModeValue != "Presenter";

    private Setting SetPossibleTrackingMode(IAttachedDevice device, Setting setting)
    {
        if (!this.supportedTrackingModesForCameras.TryGetValue(device.LensProductId, out List<string>? possibleValues))
        {
            return setting;
        }

        // Meta is replaced rather than edited. The new BusListSettingsMetadata keeps only the old
        // Type, takes the product's list as PossibleValues and fixes DefaultValue to "Off", so a
        // mapped product needs non-null Meta. For example, LensProductId "9294" yields Off, Group
        // Framing and Presenter.
        return setting with
        {
            Meta = new BusListSettingsMetadata
            {
                PossibleValues = possibleValues,
                Type = setting.Meta!.Type,
                DefaultValue="Off",
            }
        };
    }

    private Setting SetRelatedSettings(string changedParentSettingValue, Setting changedSetting, IAttachedDevice device)
    {
        // Each mode passes its children with a predicate. Group and Speaker Framing always pass
        // true, and Conversation, Gallery and People Framing always pass false. Off compares each
        // argument's Value against "Off".
        switch (changedParentSettingValue)
        {
            case "Off":
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"], (x) => x.Value?.ToString() != "Off");
            case "Group Framing":
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"], (x) => true);
            case "Speaker Framing":
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"], (x) => true);
            case "Presenter":
                // Presenter splits the children into two calls on the same changedSetting.
                // Tracking Speed and Frame Size get true, Camera Movement and Maximum Zoom get
                // false, and only the second call's result is returned.
                ChangeChildSettingsVisibility(changedSetting, device, ["Tracking Speed", "Frame Size"], (x) => true);
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Maximum Zoom"], (x) => false);
            case "Conversation":
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"], (x) => false);
            case "Gallery":
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"], (x) => false);
            case "People Framing":
                return ChangeChildSettingsVisibility(changedSetting, device, ["Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom"], (x) => false);
            default:
                return changedSetting;
        }
    }
}
