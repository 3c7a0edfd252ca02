/*
 * Hosted service that hands the host's graceful-shutdown token to the handler, so the handler's
 * watchers stay active until shutdown is signalled.
 */
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.UpdateServicesHandling;

public sealed class PolyUpdateServicesHandlerBackgroundService : EventProducingBackgroundService
{
    private readonly IPolyUpdateServicesHandler polyUpdateServicesHandler;

    public PolyUpdateServicesHandlerBackgroundService(
        ILogger<PolyUpdateServicesHandlerBackgroundService> logger,
        IBus bus,
        IPolyUpdateServicesHandler polyUpdateServicesHandler) :
        base(logger, nameof(PolyUpdateServicesHandlerBackgroundService), bus)
    {
        this.polyUpdateServicesHandler = polyUpdateServicesHandler;
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // The handler waits indefinitely, so this await completes only when the token is cancelled
        // or the watchers fail to start.
        await polyUpdateServicesHandler.DetectAndDisablePolyUpdateServicesAsync(gracefulShutdownToken);        
    }
}
