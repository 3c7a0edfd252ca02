/*
 * Registers the call events handler as a hosted background service for the host to run.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    /// <summary>
    /// Returns the same collection, so further registrations can be chained.
    /// </summary>
    public static IServiceCollection UseCallEvents(this IServiceCollection services)
        => services.AddHostedService<CallControl.CallEvents.CallEventsHandlerBackgroundService>();
}
