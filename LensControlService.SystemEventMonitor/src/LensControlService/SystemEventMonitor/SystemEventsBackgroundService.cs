/*
 * Turns the injected watcher's sleep and resume events into bus messages, then logs each one.
 * Handlers are attached in the constructor, so messages can flow as soon as the service is built.
 * They are detached on the first disposal.
 */
using global::SystemEventMonitor;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemEventMonitor;

public sealed class SystemEventsBackgroundService : EventProducingBackgroundService
{
    private bool isDisposed;
    private const string ServiceName = nameof(SystemEventsBackgroundService);
    private readonly IPowerEventWatcher powerEventWatcher;

    public SystemEventsBackgroundService(
        ILogger<SystemEventsBackgroundService> logger,
        IPowerEventWatcher powerEventWatcher,
        IBus eventBus
    ) :
        base(logger, ServiceName, eventBus)
    {
        this.powerEventWatcher = powerEventWatcher;
        this.powerEventWatcher.SystemSleeping += HandleSystemSleeping;
        this.powerEventWatcher.SystemResuming += HandleSystemResuming;
    }

    private void HandleSystemResuming(object sender, EventArgs e)
    {
        HandleResumeEvent();
    }

    private void HandleSystemSleeping(object sender, EventArgs e)
    {
        HandleSleepEvent();
    }

    private void HandleSleepEvent()
    {
        // Publishing comes before logging, so the log line only appears if Publish returns without
        // throwing.
        subscription.Publish(new MachineIsAboutToGoToSleep());
        logger.LogInformation("System is going to sleep");
    }

    private void HandleResumeEvent()
    {
        subscription.Publish(new MachineHasResumedFromSleep());
        logger.LogInformation("System is resuming");
    }

    protected override void Dispose(bool disposing)
    {
        // The flag keeps the handlers from being removed twice; base.Dispose still runs on every
        // call.
        if (!isDisposed)
        {
            isDisposed = true;
            // Unsubscribing happens only on the disposing path, where the watcher is still a live
            // managed object.
            if (disposing)
            {
                powerEventWatcher.SystemSleeping -= HandleSystemSleeping;
                powerEventWatcher.SystemResuming -= HandleSystemResuming;
            }
        }

        base.Dispose(disposing);
    }
}
