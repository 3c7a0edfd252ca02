/*
 * Shape of the JSON body of a Favorites request: an action and its value.
 */
namespace LensControlService.Devices.Favorites
{
    public class FavoritePayload
    {
        public string Action { get; init; } = string.Empty;

        public string Value { get; init; } = string.Empty;
    }
}
