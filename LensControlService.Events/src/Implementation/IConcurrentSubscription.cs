using LensControlService.Events;

namespace LensControlService.Events.Implementation;

/// <summary>
/// OwnerName is settable while Key is read-only, so a subscription's key stays fixed after
/// creation.
/// </summary>
public interface IConcurrentSubscription : ISubscription
{
    string OwnerName { get; set; }

    /// <summary>
    /// Key associated with the subscribed_concurrent subscription.
    /// This helps in identifying subscriptions linked to the same data.This aids in
    /// efficiently filtering for successfully pushed subscriptions.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// Callback mechanism to alert upon finding the required subscription.
    /// Establishes a direct match between incoming(S1I2/S2I1) and
    /// outgoing subscriptions(S2O1/S1O2), facilitating robust communication.
    /// </summary>
    bool TryPush(IConcurrentSubscription source, IEvent incomingEvent);
}
