namespace LensControlService.Events;

/// <summary> A client app registered with the service's client API under this name. </summary>
public record ClientRegistered : IEvent
{
    public string Name { get; init; } = string.Empty;
}

/// <summary> A registered client app disconnected. </summary>
public record ClientUnregistered : IEvent
{
    public string Name { get; init; } = string.Empty;
}
