/*
 * Registers the device settings policies background service as a hosted service and returns the
 * same collection for chaining.
 */
namespace LensControlService;

using DeviceSettingsPoliciesService;
using Microsoft.Extensions.DependencyInjection;

public static class DependencyInjection
{
    public static IServiceCollection UseDeviceSettingsPolicies(this IServiceCollection services)
    {
        services.AddHostedService<DeviceSettingsPoliciesBackgroundService>();
        return services;
    }
}
