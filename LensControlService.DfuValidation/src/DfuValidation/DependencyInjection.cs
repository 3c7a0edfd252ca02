using LensControlService.DfuValidation;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the DFU availability service, its readiness rules and the battery monitor that
    /// feeds them. Needs the DFU execution part (UseDfuExecution) and the bound DfuOptions.
    /// </summary>
    public static IServiceCollection UseDfuValidation(this IServiceCollection services)
    {
        return services.AddSingleton<IDfuAvailabilityWarningsProcessor, DfuAvailabilityWarningsProcessor>()
            .AddSingleton<Interfaces.ITaskHelper, TaskHelper>()
            .AddHostedService<DfuBatteryMonitorBackgroundService>()
            .AddHostedService<DfuAvailabilityBackgroundService>();
    }
}
