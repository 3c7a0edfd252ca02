using LensControlService.PolyDeviceApi;
using System.Collections.Concurrent;

namespace LensControlService.Devices.Favorites;

/// <summary>
/// Encapsulates the logic for managing favorite settings across different sessions and ensures that the settings
/// persist even after exiting a session.
/// </summary>
public interface IFavoritesProcessor
{
    /// <summary>
    /// Loads the list of favorite entries from <b>Favorite.json</b> file.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of favorite entries</returns>
    Task<List<FavoriteEntry>> LoadFavoritesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Saves the list of favorite entries to <b>Favorite.json</b> file.
    /// </summary>
    /// <param name="favoritesList">List of favorite entries</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task SaveFavoritesAsync(List<FavoriteEntry> favoritesList, CancellationToken cancellationToken);
    /// <summary>
    /// Gets the CV protection <paramref name="deviceId"/> entry in the favorites list. If the entry does not exist, creates a new one.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="defaultsettings">Default settings</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>CV protection <paramref name="deviceId"/> favorite entry</returns>
    Task<FavoriteEntry> GetOrCreateFavoriteAsync(string deviceId, List<PolyDeviceApi.Setting> defaultsettings, CancellationToken cancellationToken);
    /// <summary>
    /// Updates the value entry for the CV protection <paramref name="deviceId"/>.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="newValue">New value</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="attachedCameraDevices">List of attached devices</param>
    /// <param name="forceApply">Determines if the backup value should be applied even if the current value matches the new value</param>
    /// <returns>CV protection <paramref name="deviceId"/> with the updated value</returns>
    Task<FavoriteEntry> UpdateFavoriteAsync(string deviceId, string newValue, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices, bool forceApply = false);
    /// <summary>
    /// Creates a new value entry for the CV protection <paramref name="deviceId"/>.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="newValue">New value</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>CV protection <paramref name="deviceId"/> with the created value</returns>
    /// <exception cref="System.Exception">Setting not found</exception>
    Task<FavoriteEntry> CreateFavoriteValueAsync(string deviceId, string newValue, CancellationToken cancellationToken);
    /// <summary>
    /// Edits the value entry for the CV protection <paramref name="deviceId"/>.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="newValue">New value</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>CV protection <paramref name="deviceId"/> with the edited value</returns>
    /// <exception cref="System.Exception">Setting not found</exception>
    Task<FavoriteEntry> EditFavoriteValueAsync(string deviceId, string newValue, CancellationToken cancellationToken);
    /// <summary>
    /// Removes the value entry for the CV protection <paramref name="deviceId"/>.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>CV protection <paramref name="deviceId"/> with the removed value</returns>
    Task<FavoriteEntry> RemoveFavoriteValueAsync(string deviceId, CancellationToken cancellationToken);
    /// <summary>
    /// Resets the CV protection <paramref name="deviceId"/> to the default value.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="attachedCameraDevices">List of attached devices</param>
    /// <returns>CV protection <paramref name="deviceId"/> with the reseted value</returns>
    Task<FavoriteEntry> ResetFavoriteAsync(string deviceId, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices);
    /// <summary>
    /// Saves the CV protection <paramref name="deviceId"/> setting to the favorites list.
    /// </summary>
    /// <param name="deviceId">Device id</param>
    /// <param name="settingName">Setting name</param>
    /// <param name="settingValue">Setting value</param>
    /// <param name="autoMode">AutoMode</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>CV protection <paramref name="deviceId"/> setting with the saved value</returns>
    Task SaveFavoriteSettingAsync(string deviceId, string settingName, string settingValue, bool autoMode, CancellationToken cancellationToken);
}
