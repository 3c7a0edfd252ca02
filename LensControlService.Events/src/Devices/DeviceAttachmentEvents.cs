using LensControlService.Utilities;

// These three sit in the root namespace: the services that handle them also import the client
// API messages of the same names, and the root namespace is found before either import.
namespace LensControlService;

/// <summary> A device became active. </summary>
public record DeviceAttached : Events.IEvent
{
    public DeviceData Properties { get; init; } = new();
}

/// <summary> The properties of an active device changed. </summary>
public record DeviceUpdated : Events.IEvent
{
    public DeviceData Properties { get; init; } = new();
}

/// <summary> A device is no longer active. </summary>
public record DeviceDetached : Events.IEvent
{
    public DeviceData Properties { get; init; } = new();
}
