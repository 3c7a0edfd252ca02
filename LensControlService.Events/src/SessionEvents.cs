namespace LensControlService.Events;

/// <summary> A Windows session changed, e.g. a user logged on or connected to the console. </summary>
public record SessionEvent : IEvent
{
    public SessionEventType SessionEventType { get; init; }
}

/// <summary> The machine's system information has been gathered. </summary>
public record SystemInformationCollected : IEvent
{
    public SystemInformationData SystemInformation { get; init; } = new();
}

/// <summary> What is known of the machine; the board's manufacturer as the firmware reports it. </summary>
public record SystemInformationData
{
    public string? BaseBoardManufacturer { get; init; }
}
