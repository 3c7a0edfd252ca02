using LensControlService.CallControl.InCallStateHandling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LensControlService
{
    /// <summary>
    /// Registers the in-call tracker as a hosted service, so it is started and stopped by the host
    /// and subscribes to the bus on construction.
    /// </summary>
    public static class DependencyInjection
    {
        /// <summary>
        /// Extension method to connect the InCallHandling process within the DI system.
        /// </summary>
        /// <param name="services">The services to augment with InCallState process components.</param>
        /// <returns>The services component.</returns>
        public static IServiceCollection UseInCallStateEvents(this IServiceCollection services)
            => services.AddHostedService<InCallStateBackgroundService>();
    }
}
