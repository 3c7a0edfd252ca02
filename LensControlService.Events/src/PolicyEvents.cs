namespace LensControlService.Events;

/// <summary> A settings policy from the cloud, as its JSON payload. </summary>
public record DevicePolicyUpdateReceived : IEvent
{
    public string Policy { get; init; } = string.Empty;
}

/// <summary> Asks to turn telemetry reports on or off, and where to send them. </summary>
public record TelemetryConfigurationRequested : IEvent
{
    public bool? Enabled { get; init; }
    public string? ServerUrl { get; init; }
}

/// <summary> Asks to report a device's telemetry configuration to the cloud. </summary>
public record TelemetryZooEntityUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool ReportsEnabled { get; init; }
    public string? ReportsServer { get; init; }
}
