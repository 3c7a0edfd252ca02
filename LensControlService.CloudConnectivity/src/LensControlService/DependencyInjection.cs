namespace LensControlService;

using LensControlService.CloudConnectivity;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the cloud connectivity availability service.
    /// Probes cloud endpoints on network change events to maintain the availability status.
    /// </summary>
    public static IServiceCollection UseCloudNetworkAvailability(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The options are bound but only checked for null by the service; they change no behaviour
        // shown here.
        services.Configure<CloudNetworkAvailabilityOptions>(
            configuration.GetSection("Lens:CloudNetwork"));

        // Registered as a singleton and resolved for the hosted service too, so consumers and the
        // host share one instance and one state.
        services.AddSingleton<CloudNetworkAvailabilityService>();
        services.AddHostedService(sp => sp.GetRequiredService<CloudNetworkAvailabilityService>());

        return services;
    }

    /// <summary>
    /// Registers a no-op cloud connectivity service for testing or offline scenarios.
    /// Always reports cloud as available.
    /// </summary>
    public static IServiceCollection UseNoOpCloudNetworkAvailability(this IServiceCollection services)
    {
        // Registered only as its concrete type, so consumers resolving
        // CloudNetworkAvailabilityService will not receive this instance.
        var service = new NoOpCloudNetworkAvailabilityService();
        return services.AddSingleton(service);
    }
}
