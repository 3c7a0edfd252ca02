/*
 * Binds ConstantsOptions to the Constants configuration section and returns the collection so
 * calls can be chained.
 */
using LensControlService.Interfaces.Configuration;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class ConstantsOptionsExtensions
{
    public static IServiceCollection UseConstantsOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services.Configure<ConstantsOptions>(configuration.GetSection("Constants"));
    }
}
