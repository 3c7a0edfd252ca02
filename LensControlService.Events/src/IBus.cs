namespace LensControlService.Events;

/// <summary>
/// The in-process event bus: each owner subscribes once, registers its handlers on the returned
/// subscription and publishes through it.
/// </summary>
public interface IBus
{
    ISubscription Subscribe(string ownerName);
}
