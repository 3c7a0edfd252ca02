/*
 * Defines a subscription contract for registering typed event handlers, inline or task-returning,
 * publishing events, and draining or awaiting received events.
 */
using LensControlService.Events;

namespace LensControlService.Events;

public interface ISubscription : IDisposable
{
    ISubscription RegisterBlocking<T>(Action<T> handler) where T : class, IEvent;

    ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : class, IEvent;
    void Publish(IEvent outgoingEvent);
    void ReceiveEvents();
    Task WaitForEventsAsync(CancellationToken cancellationToken);
    void WaitForAsyncHandlersToComplete(CancellationToken cancellationToken);
}

/// <summary>
/// Kinds of session change; None is the first member, so it is the enum's default value of zero.
/// </summary>
public enum SessionEventType
{
    None,
    Unlock,
    Lock,
    Login,
    Logout,
    SessionLogon,
    ConsoleConnect,
}
