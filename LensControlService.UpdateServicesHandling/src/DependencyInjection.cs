/*
 * Registers the update-services handler as one shared instance and the hosted background service
 * that runs it, returning the collection for chaining.
 */
using LensControlService.UpdateServicesHandling;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    public static IServiceCollection UsePolyUpdateServiceHandler(this IServiceCollection services)
    {
        services.AddSingleton<IPolyUpdateServicesHandler, PolyUpdateServicesHandler>();
        return services.AddHostedService<PolyUpdateServicesHandlerBackgroundService>();
    }
}
