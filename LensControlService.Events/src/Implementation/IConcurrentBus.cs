/*
 * Extends the bus for concurrent subscriptions: subscribing one yields an ISubscription, and
 * publishing passes the source subscription along with the event.
 */
using LensControlService.Events;

namespace LensControlService.Events.Implementation;

public interface IConcurrentBus : IBus
{
    ISubscription Subscribe(IConcurrentSubscription subscription);
    void Publish(IConcurrentSubscription source, IEvent outgoingEvent);
    void Unsubscribe(IConcurrentSubscription subscription);
}
