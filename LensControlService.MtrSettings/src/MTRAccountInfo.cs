/*
 * Holds the display name and email read from a JSON account file, matched by their snake_case JSON
 * property names.
 */
using System.Text.Json.Serialization;
namespace LensControlService.MtrSettings;

internal class MTRAccountInfo
{
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; }
}
