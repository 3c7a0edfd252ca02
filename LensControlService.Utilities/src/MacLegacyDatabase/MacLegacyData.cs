using System.Text.Json.Serialization;

namespace LensControlService.Utilities.MacLegacyDatabase
{
    /// <summary>
    /// Represents a MAC address entry.
    /// </summary>
    public record MacLegacyData
    {
        /// <summary>
        /// Gets UUID of the IOT device. This is used to re-adopt the device if the service is restarted.
        /// </summary>
        [JsonPropertyName("IOT_DEVICE_ID")]
        public string IotDeviceId { get; init; } = string.Empty;
    }
}
