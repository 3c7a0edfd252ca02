namespace LensControlService.Events;

/// <summary>
/// A hosted service that, once initialized, runs its subscription's blocking handlers as events
/// arrive until the host stops.
/// </summary>
public abstract class EventHandlingBackgroundService : EventProducingBackgroundService
{
    protected EventHandlingBackgroundService(ILogger logger, string name, IBus eventBus, TimeSpan? taskCompletionTimeout = null)
        : base(logger, name, eventBus, taskCompletionTimeout)
    {
    }

    protected override Task RunAsync(CancellationToken stoppingToken)
    {
        return subscription.WaitForEventsAsync(stoppingToken);
    }
}
