/*
 * Keeps per-device favorites (named groups of camera settings) in one stored list and sends a
 * chosen group's settings to an attached camera. Every public method loads the whole list, finds
 * the entry by device ID, changes it and saves the whole list again. Changes are usually made by
 * building a `with` copy and putting it back at the same index. Methods that touch the camera look
 * up the device path in the attachedCameraDevices map and send one setting per call through
 * deviceOperations. They send the tracking mode before the settings that depend on it, and turn
 * auto modes off before values go out and back on, or to their stored state, afterwards.
 */
using System.Collections.Concurrent;
using LensControlService.DeviceLibraries;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices.Favorites;

public class FavoritesProcessor : IFavoritesProcessor
{
    private readonly IObjectDatabase database;

    /// <summary>
    /// Folder passed to every database read and save; it is read from ConstantsOptions once, in the
    /// constructor.
    /// </summary>
    private readonly string serviceProgramDataPath;

    /// <summary>
    /// Key under which the whole favorites list is stored, so the entries of all devices live
    /// together under this one name.
    /// </summary>
    private const string FileName = "Favorites";
    /// <summary>
    /// Receives single camera settings; only SetCameraSettingAsync calls it.
    /// </summary>
    private readonly IDeviceOperations deviceOperations;

    private readonly ILogger<FavoritesProcessor> logger;

    public FavoritesProcessor(
        IObjectDatabase database,
        IOptions<ConstantsOptions> constantOptions,
        IDeviceOperations deviceOperations,
        ILogger<FavoritesProcessor> logger)
    {
        this.database = database;
        serviceProgramDataPath = constantOptions.Value.ServiceProgramDataPath;
        this.deviceOperations = deviceOperations;
        this.logger = logger;
    }

    // Load favorites from database file
    public async Task<List<FavoriteEntry>> LoadFavoritesAsync(CancellationToken cancellationToken)
    {
        // A null read is mapped to an empty list, so every caller can search and append without a
        // null check.
        var favoritesList = await this.database.ReadAsync<List<FavoriteEntry>>(FileName, cancellationToken, serviceProgramDataPath);
        return favoritesList ?? new List<FavoriteEntry>();
    }

    // Save favorites to database file
    public async Task SaveFavoritesAsync(List<FavoriteEntry> favoritesList, CancellationToken cancellationToken)
    {
        // Callers always pass the complete loaded list, so the entries of other devices are
        // written back along with the changed one.
        await this.database.SaveAsync(favoritesList, FileName, cancellationToken, serviceProgramDataPath);
    }

    // Retrieves or creates a FavoriteEntry for a specified device ID. 
    // If the entry does not exist, a new one is created with default settings
    public async Task<FavoriteEntry?> GetOrCreateFavoriteAsync(string deviceId, List<Setting> defaultSettings, CancellationToken cancellationToken)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null)
        {
            // Meta is read for every passed setting before the ControlSettings filter runs, so
            // each element needs a non-null Meta, and a null DefaultValue is kept as an empty
            // string. Example: defaults [A, B] with only A in ControlSettings give one
            // SettingDefaultValue, for A.
            var defaultSettingsForFavorites = defaultSettings
                .Select(x => new SettingDefaultValue { SettingName = x.Name, DefaultValue = x.Meta.DefaultValue ?? string.Empty })
                .Where(x => FavoritesConstants.ControlSettings.Contains(x.SettingName))
                .ToList();

            List<FavoriteSettings> favoriteSettings = new List<FavoriteSettings>();
            // One group is made per predefined favorite name, each with its own list holding the
            // same filtered default Setting objects, so a new device starts with every predefined
            // favorite equal to the defaults.
            foreach (var possibleValue in FavoritesConstants.PossibleValues)
            {
                favoriteSettings.Add(new FavoriteSettings
                {
                    FavoriteName = possibleValue,
                    Settings = defaultSettings.Where(x => FavoritesConstants.ControlSettings.Contains(x.Name)).ToList()
                });
            }

            // Value starts as "None", so the first favorite chosen through UpdateFavoriteAsync
            // sends all of its settings instead of a difference.
            favoriteEntry = new FavoriteEntry
            {
                DeviceId = deviceId,
                Value = "None",
                PossibleValues = new List<string>(FavoritesConstants.PossibleValues),
                DefaultSettings = defaultSettingsForFavorites,
                FavoriteSettings = favoriteSettings
            };
            // The new entry is saved at once, so a later call for the same device returns it
            // unchanged; for an existing entry defaultSettings is ignored and nothing is written.
            favorites.Add(favoriteEntry);
            await SaveFavoritesAsync(favorites, cancellationToken);
        }

        return favoriteEntry;
    }


    // Updates the chosen favorite value for a device and saves the favorites to the database file.
    // Sends the settings of the new favorite that differ from the current one to the camera,
    // with the auto modes turned off while the settings are applied and restored afterwards.
    public async Task<FavoriteEntry?> UpdateFavoriteAsync(string deviceId, string newValue, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices, bool forceApply = false)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry != null)
        {
            // The copy carries the new Value while favoriteEntry keeps the old one, which the
            // lookups below use to find the previously applied group.
            var updatedEntry = favoriteEntry with
            {
                Value = newValue
            };
            favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
            // The choice is saved before anything is sent, so the stored Value changes even if
            // camera calls fail (they are only logged) or if null is returned below for a missing
            // group.
            await SaveFavoritesAsync(favorites, cancellationToken);
            // Choosing "None" only records it; nothing is sent to the camera.
            if (newValue == "None") return updatedEntry;

            // When the old Value has no group, for example "None", the empty list makes every
            // setting of the new favorite count as changed.
            var chosenSettings = favoriteEntry.FavoriteSettings.FirstOrDefault(x => x.FavoriteName == favoriteEntry.Value)?.Settings ?? new List<Setting>();
            var newSettings = favoriteEntry.FavoriteSettings.FirstOrDefault(x => x.FavoriteName == newValue)?.Settings;

            if (newSettings == null)
            {
                return null;
            }
            // Example: switching from A to B where only one setting differs sends just that
            // setting; with forceApply or an old Value of "None", every setting of B is sent.
            var settingsToUpdate = forceApply || favoriteEntry.Value == "None" ? newSettings : GetChangedSettings(chosenSettings, newSettings);
            var settingsToUpdateAutoModesOff = settingsToUpdate;

            var trackingMode = settingsToUpdate.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
            // The tracking mode is looked up in the changed list, so this path runs only when the
            // mode differs. The later loops then handle only IndependentSettings, and changed
            // settings that are neither dependent on the mode nor independent are not sent.
            if (trackingMode != null)
            {
                // send tracking mode setting to camera first if it has been changed
                await UpdateTrackingModeSettingsAsync(settingsToUpdate, attachedCameraDevices, deviceId, cancellationToken);
                // only the settings independent of the tracking mode are left to update
                settingsToUpdateAutoModesOff = settingsToUpdate.Where(s => FavoritesConstants.IndependentSettings.Contains(s.Name))
                    .ToList();
            }

            // send device settings with auto modes turned off
            await SetAutoModeSettingsAsync(settingsToUpdateAutoModesOff, false, attachedCameraDevices, deviceId, cancellationToken);

            // Each value goes out with AutoMode forced false; settings that support auto mode were
            // already switched to manual above, so they are sent twice before the restore.
            foreach (var settingToUpdate in settingsToUpdateAutoModesOff)
            {
                await SetCameraSettingAsync(settingToUpdate with { AutoMode = false }, attachedCameraDevices, deviceId, cancellationToken);
            }

            // Resends auto-capable settings with their stored AutoMode, so one saved as automatic
            // returns to automatic after its value was applied; settings without auto support are
            // not sent again.
            await RestoreAutoModeSettingsAsync(settingsToUpdateAutoModesOff, attachedCameraDevices, deviceId, cancellationToken);

            return updatedEntry;
        }

        // Null when the device has no entry; nothing is saved then.
        return null;
    }

    // Adds a new favorite value for the specified device ID,
    // ensuring it exists in the list of possible values and settings.
    public async Task<FavoriteEntry?> CreateFavoriteValueAsync(string deviceId, string newValue, CancellationToken cancellationToken)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        // An unknown device or an empty or null name returns null without saving.
        if (favoriteEntry != null && !string.IsNullOrEmpty(newValue))
        {
            // copy current settings to new Favorite
            var chosenSettings = favoriteEntry.FavoriteSettings.FirstOrDefault(x => x.FavoriteName == favoriteEntry.Value)?.Settings;

            // When the current Value has no group, such as "None" with nothing stored, no favorite
            // is created and null is returned.
            if (chosenSettings != null)
            {
                // If newValue already exists, its settings stay as they are and the call only
                // switches Value to it, without sending anything to the camera.
                if (!favoriteEntry.PossibleValues.Contains(newValue))
                {
                    favoriteEntry.PossibleValues.Add(newValue);
                    // The new group reuses the current group's Settings list object rather than a
                    // copy, so in memory both groups refer to one list.
                    favoriteEntry.FavoriteSettings.Add(new FavoriteSettings
                    {
                        FavoriteName = newValue,
                        Settings = chosenSettings
                    });
                }

                // Create a new instance with the updated value
                var updatedEntry = favoriteEntry with
                {
                    Value = newValue,
                    PossibleValues = favoriteEntry.PossibleValues,         // Updated list
                    FavoriteSettings = favoriteEntry.FavoriteSettings      // Updated settings
                };

                // The lists were changed in place on favoriteEntry, so the copy shares them; it
                // replaces the loaded entry at the same position before saving.
                favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
                await SaveFavoritesAsync(favorites, cancellationToken); // Save changes

                return updatedEntry;
            }
        }

        return null;
    }

    // Edits the value of an existing favorite entry for a device, 
    // ensuring new settings are populated if the value doesn't exist
    public async Task<FavoriteEntry?> EditFavoriteValueAsync(string deviceId, string newValue, CancellationToken cancellationToken)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry != null && !string.IsNullOrEmpty(newValue))
        {
            // Renames the current favorite. Example: PossibleValues [A, B] with Value B and
            // newValue C give [A, C], the B group renamed to C, and Value C.
            var currentValueIndex = favoriteEntry.PossibleValues.IndexOf(favoriteEntry.Value);

            if (currentValueIndex != -1)
            {
                // The group is found by the current name; if there is none, only the name in
                // PossibleValues is replaced.
                var settingIndex = favoriteEntry.FavoriteSettings.FindIndex(x => x.FavoriteName == favoriteEntry.PossibleValues[currentValueIndex]);

                if (settingIndex != -1)
                {
                    var updatedSetting = favoriteEntry.FavoriteSettings[settingIndex] with { FavoriteName = newValue };
                    favoriteEntry.FavoriteSettings[settingIndex] = updatedSetting;
                }

                // Renaming to a name that is already listed leaves that name in PossibleValues
                // twice.
                favoriteEntry.PossibleValues[currentValueIndex] = newValue;
            }
            else if (!favoriteEntry.PossibleValues.Contains(newValue))
            {
                // When the current Value is not listed, newValue is added as a name with no
                // settings group, and Value below switches to it.
                favoriteEntry.PossibleValues.Add(newValue);
            }

            // Create a new instance with the updated Value
            var updatedEntry = favoriteEntry with
            {
                Value = newValue,                          // Updated value
                PossibleValues = favoriteEntry.PossibleValues,        // Updated possible values
                FavoriteSettings = favoriteEntry.FavoriteSettings     // Updated settings
            };

            favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);

            return updatedEntry;
        }

        return null;
    }

    /// <summary>
    /// Records one setting change in the device's currently chosen favorite and saves it; nothing
    /// is sent to the camera, and unknown devices are ignored.
    /// </summary>
    public async Task SaveFavoriteSettingAsync(string deviceId, string settingName, string settingValue, bool autoMode, CancellationToken cancellationToken)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        FavoriteEntry? favoriteEntry = SelectFavoriteEntryByDeviceId(deviceId, favorites);
        if (favoriteEntry == null)
        {
            return;
        }

        FavoriteSettings? favoriteSettings = GetCurrentFavoriteSettings(favoriteEntry);
        // This also runs while Value is "None" without a group, so a group named "None" holding
        // this setting can be created.
        if (favoriteSettings == null)
        {
            //favorite setings have been deleted so create a new one
            favoriteSettings = new FavoriteSettings
            {
                FavoriteName = favoriteEntry.Value,
                Settings = new List<Setting>()
            };

            favoriteEntry.FavoriteSettings.Add(favoriteSettings);
        }

        Setting? settingToUpdate = FindSettingByName(favoriteSettings, settingName);

        if (settingToUpdate == null)
        {
            // setting isn't contained in this favorite so create a new one
            Setting newSetting = UpdateSettingValue(
                new Setting
                {
                    Name = settingName,
                    Value = settingValue,
                    AutoMode = autoMode
                },
                settingValue);

            favoriteSettings.Settings.Add(newSetting);
        }
        else
        {
            // Keeps the setting's type: the string is parsed into the typed field it already uses,
            // then AutoMode is replaced.
            var updatedSetting = UpdateSettingValue(settingToUpdate, settingValue);
            updatedSetting = updatedSetting with
            {
                AutoMode = autoMode
            };
            int index = favoriteSettings.Settings.IndexOf(settingToUpdate);
            if (index != -1)
            {
                favoriteSettings.Settings[index] = updatedSetting;
            }
        }

        favorites[favorites.IndexOf(favoriteEntry)] = favoriteEntry;
        await SaveFavoritesAsync(favorites, cancellationToken);
    }

    /// <summary>
    /// Returns the first entry whose DeviceId matches, or null.
    /// </summary>
    private FavoriteEntry? SelectFavoriteEntryByDeviceId(string deviceId, List<FavoriteEntry> favorites)
    {
        return favorites.FirstOrDefault(f => f.DeviceId == deviceId);
    }

    /// <summary>
    /// Returns the group whose FavoriteName equals the entry's current Value, or null when none
    /// exists, for example with Value "None" and no group.
    /// </summary>
    private static FavoriteSettings? GetCurrentFavoriteSettings(FavoriteEntry favoriteEntry)
    {
        return favoriteEntry.FavoriteSettings.FirstOrDefault(fs => fs.FavoriteName == favoriteEntry.Value);

    }

    /// <summary>
    /// Uses a case-sensitive, exact match on the name and returns the first hit.
    /// </summary>
    private static Setting? FindSettingByName(FavoriteSettings favoriteSettings, string settingName)
    {
        return favoriteSettings.Settings.FirstOrDefault(s => s.Name == settingName);
    }

    /// <summary>
    /// Writes the text into whichever typed field the setting already uses, checked in the order
    /// bool, int, enum, string, and mirrors it into Value as a bool, int or string. Example:
    /// ValueInt 5 with "7" gives ValueInt 7 and Value 7; with "abc" the parse fails and the setting
    /// comes back unchanged, with no later type tried.
    /// </summary>
    private static Setting UpdateSettingValue(Setting settingToUpdate, string settingValue)
    {
        if (settingToUpdate.ValueBool.HasValue)
        {
            if (bool.TryParse(settingValue, out bool updatedValue))
            {
                return settingToUpdate with { ValueBool = updatedValue, Value = updatedValue };
            }
        }
        else if (settingToUpdate.ValueInt.HasValue)
        {
            if (int.TryParse(settingValue, out int updatedValue))
            {
                return settingToUpdate with { ValueInt = updatedValue, Value = updatedValue };
            }
        }
        else if (!string.IsNullOrEmpty(settingToUpdate.ValueEnum))
        {
            // Enum and string settings take the text as given; an empty ValueEnum or ValueString
            // counts as unset and falls through.
            return settingToUpdate with { ValueEnum = settingValue, Value = settingValue };
        }
        else if (!string.IsNullOrEmpty(settingToUpdate.ValueString))
        {
            return settingToUpdate with { ValueString = settingValue, Value = settingValue };
        }
        // Reached when no typed field is set or parsing failed.
        return settingToUpdate;
    }
    /// <summary>
    /// Deletes the device's currently chosen favorite, both its name and its settings group, and
    /// sets Value to "None"; nothing is sent to the camera.
    /// </summary>
    public async Task<FavoriteEntry?> RemoveFavoriteValueAsync(string deviceId, CancellationToken cancellationToken)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry != null)
        {
            // List.Remove drops only the first matching name and does nothing if the name is
            // absent; while Value is "None", it removes "None" if that name is listed.
            favoriteEntry.PossibleValues.Remove(favoriteEntry.Value);
            // No settings are removed when none are stored under the current Value, for example
            // while Value is "None".
            var settingsToRemove = favoriteEntry.FavoriteSettings.FirstOrDefault(t => t.FavoriteName == favoriteEntry.Value);
            if (settingsToRemove != null)
            {
                favoriteEntry.FavoriteSettings.Remove(settingsToRemove);
            }
            var updatedEntry = favoriteEntry with
            {
                Value = "None",
                PossibleValues = favoriteEntry.PossibleValues         // Updated list
            };

            favorites[favorites.IndexOf(favoriteEntry)] = updatedEntry;

            await SaveFavoritesAsync(favorites, cancellationToken);

            return updatedEntry;
        }

        return null;
    }

    /// <summary>
    /// Sets the current favorite's settings back to the entry's stored defaults, sends them to the
    /// camera, and saves the result.
    /// </summary>
    public async Task<FavoriteEntry?> ResetFavoriteAsync(string deviceId, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices)
    {
        List<FavoriteEntry> favorites = await LoadFavoritesAsync(cancellationToken);
        FavoriteEntry? favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);

        if (favoriteEntry == null) return null;
        
        FavoriteSettings? currentFavoriteSettings = GetCurrentFavoriteSettings(favoriteEntry);
        // Returns null without saving when the device is unknown or its current Value has no
        // group.
        if (currentFavoriteSettings == null) return null;

        List<Setting> resetSettings = new List<Setting>();

        // Only settings that appear both in DefaultSettings and in the current group are reset,
        // and their objects are replaced in the group's list in place.
        foreach (var defaultSetting in favoriteEntry.DefaultSettings)
        {
            var settingToUpdate = currentFavoriteSettings.Settings.FirstOrDefault(s => s.Name == defaultSetting.SettingName);
            if (settingToUpdate != null)
            {
                // The default only takes effect if it parses for the setting's type; for example,
                // "" on an int setting leaves it unchanged. Every matched setting is still added
                // and sent.
                var updatedSetting = UpdateSettingValue(settingToUpdate, defaultSetting.DefaultValue?.ToString() ?? string.Empty);
                var index = currentFavoriteSettings.Settings.IndexOf(settingToUpdate);
                currentFavoriteSettings.Settings[index] = updatedSetting;
                resetSettings.Add(updatedSetting);
            }
        }

        // All reset settings are sent, not only changed ones, so the tracking mode path runs
        // whenever the group holds a default for the tracking mode.
        var trackingMode = resetSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
        if (trackingMode != null)
        {
            // send tracking mode setting to camera first if it has been changed
            await UpdateTrackingModeSettingsAsync(resetSettings, attachedCameraDevices, deviceId, cancellationToken);

            // only the settings independent of the tracking mode are left to update
            var settingsToUpdateAutoModesOff = resetSettings.Where(s => FavoritesConstants.IndependentSettings.Contains(s.Name))
                .ToList();
            // ProcessSettingsAsync ends by turning auto mode on for every auto-capable setting,
            // whatever AutoMode is stored.
            await ProcessSettingsAsync(settingsToUpdateAutoModesOff, attachedCameraDevices, deviceId, cancellationToken);
        }
        else
        {
            await ProcessSettingsAsync(resetSettings, attachedCameraDevices, deviceId, cancellationToken);
        }

        // The group was changed in place, so storing favoriteEntry back and saving keeps the
        // defaults; this save happens after the camera calls.
        favorites[favorites.IndexOf(favoriteEntry)] = favoriteEntry;
        await SaveFavoritesAsync(favorites, cancellationToken);
        return favoriteEntry;
    }

    /// <summary>
    /// Sends the tracking mode, then the settings tied to its value. Group or Speaker Framing send
    /// Maximum Zoom, Tracking Speed, Frame Size and Camera Movement; Presenter sends Tracking Speed
    /// and Frame Size. Off, Conversation, People Framing and any other value send nothing more.
    /// Settings absent from the list are skipped, and each goes out with its own AutoMode.
    /// </summary>
    private async Task UpdateTrackingModeSettingsAsync(List<Setting> favoriteSettings, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        if (favoriteSettings == null || !favoriteSettings.Any()) return;

        var trackingModeSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
        var maximumZoomSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Maximum Zoom");
        var trackingSpeedSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Tracking Speed");
        var frameSizeSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Frame Size");
        var cameraMovementSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Camera Movement");

        // The mode goes out before its dependent settings, which follow in the fixed order of the
        // handlers below.
        await SendTrackingModeSettingAsync(trackingModeSetting, attachedCameraDevices, deviceId, cancellationToken);

        if (ShouldSkipDependentSettings(trackingModeSetting))
        {
            return;
        }

        if (IsGroupOrSpeakerFraming(trackingModeSetting))
        {
            await HandleGroupOrSpeakerFramingAsync(
                maximumZoomSetting,
                trackingSpeedSetting,
                frameSizeSetting,
                cameraMovementSetting,
                attachedCameraDevices,
                deviceId,
                cancellationToken);
        }
        else if (IsPresenter(trackingModeSetting))
        {
            await HandlePresenterFramingAsync(
                trackingSpeedSetting,
                frameSizeSetting,
                attachedCameraDevices,
                deviceId,
                cancellationToken);
        }
    }

    private async Task SendTrackingModeSettingAsync(Setting? trackingModeSetting, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        if (trackingModeSetting != null)
        {
            await SetCameraSettingAsync(trackingModeSetting, attachedCameraDevices, deviceId, cancellationToken);
        }
    }

    /// <summary>
    /// Values are compared through ToString; a missing setting or a null value also skips the
    /// dependent settings.
    /// </summary>
    private bool ShouldSkipDependentSettings(Setting? trackingModeSetting)
    {
        return trackingModeSetting == null ||
               trackingModeSetting.Value == null ||
               trackingModeSetting.Value.ToString() == "Off" ||
               trackingModeSetting.Value.ToString() == "Conversation" ||
               trackingModeSetting.Value.ToString() == "People Framing";
    }

    /// <summary>
    /// A null setting or value matches neither name, so the call returns false.
    /// </summary>
    private bool IsGroupOrSpeakerFraming(Setting? trackingModeSetting)
    {
        return trackingModeSetting?.Value?.ToString() == "Group Framing" ||
               trackingModeSetting?.Value?.ToString() == "Speaker Framing";
    }

    private bool IsPresenter(Setting? trackingModeSetting)
    {
        return trackingModeSetting?.Value?.ToString() == "Presenter";
    }

    private async Task HandleGroupOrSpeakerFramingAsync(
        Setting? maximumZoomSetting,
        Setting? trackingSpeedSetting,
        Setting? frameSizeSetting,
        Setting? cameraMovementSetting,
        ConcurrentDictionary<string, string> attachedCameraDevices,
        string deviceId,
        CancellationToken cancellationToken)
    {
        await SetCameraSettingAsync(maximumZoomSetting, attachedCameraDevices, deviceId, cancellationToken);
        await SetCameraSettingAsync(trackingSpeedSetting, attachedCameraDevices, deviceId, cancellationToken);
        await SetCameraSettingAsync(frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
        await SetCameraSettingAsync(cameraMovementSetting, attachedCameraDevices, deviceId, cancellationToken);
    }

    private async Task HandlePresenterFramingAsync(
        Setting? trackingSpeedSetting,
        Setting? frameSizeSetting,
        ConcurrentDictionary<string, string> attachedCameraDevices,
        string deviceId,
        CancellationToken cancellationToken)
    {
        await SetCameraSettingAsync(trackingSpeedSetting, attachedCameraDevices, deviceId, cancellationToken);
        await SetCameraSettingAsync(frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
    }


    /// <summary>
    /// Sends only the settings whose Meta has IsAutoSupported true, each with AutoMode set to the
    /// given flag and its stored value; settings with no Meta are skipped.
    /// </summary>
    private async Task SetAutoModeSettingsAsync(List<Setting> settings, bool enableAutoMode, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        foreach (var setting in settings)
        {
            if (setting.Meta is { IsAutoSupported: true })
            {
                var updatedSetting = setting with { AutoMode = enableAutoMode };
                await SetCameraSettingAsync(updatedSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Sends auto-capable settings unchanged, which puts each back to its stored AutoMode after
    /// values were applied with auto off.
    /// </summary>
    private async Task RestoreAutoModeSettingsAsync(List<Setting> settings, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        foreach (var setting in settings)
        {
            if (setting.Meta is { IsAutoSupported: true })
            {
                await SetCameraSettingAsync(setting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Null settings are ignored, so callers can pass optional lookups straight in.
    /// </summary>
    private async Task SetCameraSettingAsync(Setting? setting, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        if (setting == null)
        {
            return;
        }

        // The map is read outside the try, so a device missing from attachedCameraDevices throws
        // KeyNotFoundException to the caller and no later settings are sent.
        var deviceSettingRequestData = new DeviceSettingRequestData
        {
            DeviceType = DeviceType.ValnenexAi,
            SettingName = setting.Name,
            AutoMode = setting.AutoMode,
            SettingValue = setting.Value,
            SettingValueCompound = setting.ValueCompound,
            Path = attachedCameraDevices[deviceId]
        };

        // A failure on one setting, cancellation included, is logged and swallowed so the
        // remaining settings still go out; callers cannot tell which ones failed.
        try
        {
            await deviceOperations.SetSettingAsync(deviceSettingRequestData, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set camera setting {SettingName} for device {DeviceId}", setting.Name, deviceId);
        }
    }

    /// <summary>
    /// Returns the settings of newSettings that are new, or that differ under Equals from the
    /// same-named current setting; settings found only in the current list are ignored. Example:
    /// current [A=1, B=2] and new [A=1, B=3, C=4] give [B=3, C=4].
    /// </summary>
    private static List<Setting> GetChangedSettings(List<Setting> currentSettings, List<Setting> newSettings)
    {
        var changedSettings = new List<Setting>();

        foreach (var newSetting in newSettings)
        {
            var currentSetting = currentSettings.FirstOrDefault(s => s.Name == newSetting.Name);
            if (currentSetting == null || !currentSetting.Equals(newSetting))
            {
                changedSettings.Add(newSetting);
            }
        }

        return changedSettings;
    }

    /// <summary>
    /// Sends in three passes: auto-capable settings switched to manual, then every setting as
    /// stored, then auto-capable settings switched to automatic, so these end in auto mode even if
    /// saved as manual.
    /// </summary>
    private async Task ProcessSettingsAsync(List<Setting> settings, ConcurrentDictionary<string, string> attachedCameraDevices, string deviceId, CancellationToken cancellationToken)
    {
        await SetAutoModeSettingsAsync(settings, false, attachedCameraDevices, deviceId, cancellationToken);

        foreach (var setting in settings)
        {
            await SetCameraSettingAsync(setting, attachedCameraDevices, deviceId, cancellationToken);
        }

        await SetAutoModeSettingsAsync(settings, true, attachedCameraDevices, deviceId, cancellationToken);
    }
}
