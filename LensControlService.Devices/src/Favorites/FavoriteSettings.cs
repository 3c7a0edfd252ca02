/*
 * Record pairing a favorite's name with the device settings saved under it.
 */
namespace LensControlService.Devices.Favorites
{
    using LensControlService.ValnenexDeviceApi;

    public record FavoriteSettings
    {
        public required string FavoriteName { get; init; }
        public required List<Setting> Settings { get; init; }
    }
}
