namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

using System.Text.Json.Serialization;

/// <summary>
/// Top-level v2 payload for NetworkResult (single run).
/// </summary>
public record SpeedTestPayload
{
    /// <summary>
    /// garbage to satisfy the mock ingestion endpoint
    /// format must match exactly what the client is expecting
    /// </summary>
    public string Attr { get; init; } = "hubv3";

    /// <summary>
    /// garbage to satisfy the mock Ingestion endpoint
    /// must match what the client is expecting
    /// </summary>
    public string Version { get; init; } = "0.0.1";

    /// <summary>
    /// Envelope containing event metadata, correlation, provenance and the varied payload.
    /// </summary>
    public SpeedTestValue Value { get; init; }
}
