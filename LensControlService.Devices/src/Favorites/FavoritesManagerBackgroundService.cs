/*
 * Keeps a map of camera device id to primary bus device id and uses it to decide which devices get
 * favorites handling. Enumeration and attach events fill the map, and settings-read and
 * setting-update events for ids not in it are ignored. Storing, loading and applying favorites is
 * left to the injected processor, which also receives the map on update and reset. Whenever a
 * settings read or a Favorites action yields an entry, its value and choices are published again
 * as a "Favorites" enum setting. On attach, a stored favorite other than empty or "None" is
 * applied again.
 */
namespace LensControlService.Devices.Favorites
{
    using System.Collections.Concurrent;
    using System.Text.Json;

    using LensControlService.Events;
    using LensControlService.Interfaces;
    using LensControlService.ValnenexDeviceApi;
    using LensControlService.Utilities;
    using Microsoft.Extensions.Logging;

    public sealed class FavoritesManagerBackgroundService : EventHandlingBackgroundService
    {
        private readonly IFileSystem fileSystem;
        private readonly IFavoritesProcessor favoritesProcessor;
        /// <summary>
        /// Being a key here is the only test of favorites support in this class.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> cameraDeviceIdToBusId = new();

        public FavoritesManagerBackgroundService(
            ILogger<FavoritesManagerBackgroundService> logger,
            IBus eventBus,
            IFileSystem fileSystem,
            IFavoritesProcessor favoritesProcessor)
            : base(logger, "FavoritesManagerBackgroundService", eventBus)
        {
            this.fileSystem = fileSystem;
            this.favoritesProcessor = favoritesProcessor;

            this.subscription.RegisterBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated);
            this.subscription.RegisterNonBlocking<DeviceAttached>(this.HandleDeviceAttached);
            this.subscription.RegisterNonBlocking<DeviceSettingsRead>(this.HandleSettingsReadAsync);
            this.subscription.RegisterNonBlocking<DeviceSettingUpdateRequested>(this.HandleDeviceSettingUpdateRequestedAsync);
        }

        /// <summary>
        /// For a supported device, copies the reported settings into a list, lets the processor
        /// fetch or create the device's favorite entry from them, and publishes that entry.
        /// </summary>
        private async Task HandleSettingsReadAsync(DeviceSettingsRead device)
        {
            if (this.IsFavoritesSupportedDevice(device.DeviceId))
            {
                var settings = device.Settings.ToList();
                var response = await this.favoritesProcessor.GetOrCreateFavoriteAsync(device.DeviceId, settings, this.gracefulShutdownToken);
                this.PublishFavoriteSetting(device.DeviceId, response.PossibleValues!, response.Value);
            }
        }

        /// <summary>
        /// Registers each enumerated camera; other device types are skipped, as are cameras with an
        /// empty bus id.
        /// </summary>
        private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            foreach (var currentDevice in devicesEnumerated.DevicesProperties)
            {
                if (currentDevice.DeviceType == DeviceType.Camera)
                {
                    this.TryAddCameraToDeviceIdBusIdDictionary(currentDevice.DeviceId, currentDevice.PrimaryConnectionBusDeviceId);
                }
            }
        }

        /// <summary>
        /// Registers the attached camera, then loads every stored favorite and reapplies the first
        /// one whose device id matches, passing true as the last argument, which the Update action
        /// path leaves out.
        /// </summary>
        private async Task HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            if (deviceAttached.Properties.DeviceType == DeviceType.Camera)
            {
                this.TryAddCameraToDeviceIdBusIdDictionary(deviceAttached.Properties.DeviceId, deviceAttached.Properties.PrimaryConnectionBusDeviceId);
                var favoritesSettings = await this.favoritesProcessor.LoadFavoritesAsync(this.gracefulShutdownToken);
                var favorite = favoritesSettings.FirstOrDefault(f => f.DeviceId == deviceAttached.Properties.DeviceId);

                // No match, an empty value or "None" (the default used in PublishFavoriteSetting)
                // means nothing is reapplied.
                if (favorite != null && !string.IsNullOrEmpty(favorite.Value) && favorite.Value != "None")
                {
                    await this.favoritesProcessor.UpdateFavoriteAsync(deviceAttached.Properties.DeviceId, favorite.Value, this.gracefulShutdownToken, this.cameraDeviceIdToBusId, true);
                }
            }
        }

        /// <summary>
        /// Only setting names in FavoritesConstants.ControlSettings from supported devices pass. A
        /// plain control setting is saved with its value as a string, where null becomes empty,
        /// while "Favorites" carries a JSON action payload.
        /// </summary>
        private async Task HandleDeviceSettingUpdateRequestedAsync(DeviceSettingUpdateRequested request)
        {
            if (FavoritesConstants.ControlSettings.Contains(request.SettingName))
            {
                if (this.IsFavoritesSupportedDevice(request.DeviceId))
                {
                    if (request.SettingName != "Favorites")
                    {
                        await this.favoritesProcessor.SaveFavoriteSettingAsync(request.DeviceId, request.SettingName, request.SettingValue?.ToString() ?? string.Empty, request.AutoMode, this.gracefulShutdownToken);
                    }
                    else
                    {
                        var payloadString = request.SettingValue?.ToString() ?? string.Empty;
                        FavoriteEntry? favoriteEntry = null;
                        // Parses a body such as {"Action":"Create","Value":"Studio"} with
                        // case-sensitive property names. An empty or malformed string throws
                        // JsonException, and a JSON null gives null, so nothing is published.
                        var payload = JsonSerializer.Deserialize<FavoritePayload>(payloadString);
                        if (payload != null)
                        {
                            // Actions match exactly, so "create" or any unknown action yields
                            // null. Remove and Reset ignore payload.Value.
                            favoriteEntry = payload.Action switch
                            {
                                "Remove" => await this.favoritesProcessor.RemoveFavoriteValueAsync(request.DeviceId, this.gracefulShutdownToken),
                                "Edit" => await this.favoritesProcessor.EditFavoriteValueAsync(request.DeviceId, payload.Value, this.gracefulShutdownToken),
                                "Create" => await this.favoritesProcessor.CreateFavoriteValueAsync(request.DeviceId, payload.Value, this.gracefulShutdownToken),
                                "Update" => await this.favoritesProcessor.UpdateFavoriteAsync(request.DeviceId, payload.Value, this.gracefulShutdownToken, this.cameraDeviceIdToBusId),
                                "Reset" => await this.favoritesProcessor.ResetFavoriteAsync(request.DeviceId, this.gracefulShutdownToken, this.cameraDeviceIdToBusId),
                                _ => null
                            };
                        }

                        if (favoriteEntry != null)
                        {
                            this.PublishFavoriteSetting(request.DeviceId, favoriteEntry.PossibleValues!, favoriteEntry.Value);
                        }
                    }
                }
            }
        }

        private bool IsFavoritesSupportedDevice(string deviceId)
        {
            return this.cameraDeviceIdToBusId.ContainsKey(deviceId);
        }

        /// <summary>
        /// Returns false without adding when the bus id is empty (which is logged) or when the
        /// device id is already a key, since TryAdd keeps the first bus id recorded.
        /// </summary>
        private bool TryAddCameraToDeviceIdBusIdDictionary(string deviceId, string primaryConnectionBusDeviceId)
        {
            if (string.IsNullOrEmpty(primaryConnectionBusDeviceId))
            {
                this.logger.LogInformation("Camera device {DeviceId} has empty {BusDeviceId} - device appears disconnected and will be ignored for favorites operations", deviceId, "primaryConnectionBusDeviceId");
                return false;
            }

            return this.cameraDeviceIdToBusId.TryAdd(deviceId, primaryConnectionBusDeviceId);
        }

        /// <summary>
        /// Publishes the "Favorites" setting as an enum read event with "None" as its default,
        /// carrying the current favorite and its list of choices.
        /// </summary>
        private void PublishFavoriteSetting(string deviceId, List<string> possibleValues, string value)
        {
            this.subscription.Publish(new DeviceSettingValueRead()
            {
                DeviceId = deviceId,
                Setting = new Setting()
                {
                    Name = "Favorites",
                    Value = value,
                    Meta = new BusListSettingsMetadata()
                    {
                        PossibleValues = possibleValues,
                        DefaultEnumValue = "None",
                        Type = "enum",
                    },
                },
            });
        }
    }
}
