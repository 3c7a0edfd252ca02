/*
 * Registers the socket server as a hosted service, so the host starts and stops it with the
 * application.
 */
using LensControlService.LensServiceApi.SocketServer;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    public static IServiceCollection UseLensServiceApiSocketServer(this IServiceCollection services)
    {
        // Returns the same collection so further registrations can be chained.
        return services.AddHostedService<SocketServerBackgroundService>();
    }
}
