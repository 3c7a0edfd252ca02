namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record SpeedTestValue : ProxyAgentData
{
    /// <summary>
    /// The UTC timestamp when the original event occurred on the device.
    /// </summary>
    public DateTime EventTime { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// A dot-separated, lowercase name that uniquely identifies the event semantics
    /// (e.g. "Ams.Diagnostics.NetworkLatest"). Used for filtering and schema validation.
    /// </summary>
    public string EventType { get; init; } = "DeviceInfo.deviceInfoUpdate";

    /// <summary>
    /// Semantic version of the <see cref="EventData"/> schema (e.g. "1.4.2").
    /// Enables downstream versioning and gradual schema evolution.
    /// </summary>
    public string EventVersion { get; init; } = "0.0.1";

    /// <summary>
    /// Strongly-typed payload that varies by <see cref="EventType"/>.
    /// </summary>
    public SpeedTestEventData EventData { get; init; }
}
