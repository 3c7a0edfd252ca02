using LensControlService.DfuExecution;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.DfuExecution.SoftwareUpdate;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the DFU execution and the Lens Desktop software update services, with the cloud
    /// firmware lookup, the bundled executors and the blocking state both services share. The
    /// Lens Desktop installer (ILensDesktopInstaller) is registered by the caller.
    /// </summary>
    public static IServiceCollection UseDfuExecution(this IServiceCollection services)
    {
        return services.AddSingleton<ISilentUpdateBlockingState, SilentUpdateBlockingState>()
            .AddSingleton<IFirmwareVersionGetter, FirmwareVersionGetter>()
            .AddSingleton<ILocalDfuRepository, LocalDfuRepository>()
            .AddSingleton<ISoftwareComponentUpdater, SoftwareComponentUpdater>()
            .AddSingleton<ILensControlServiceUpdater, LensControlServiceUpdater>()
            .AddSingleton<ISoftwareUpdateHandler, SoftwareUpdateHandler>()
            .AddSingleton<IEventAwaiter, EventAwaiter>()
            // A process and a download each get their own instance.
            .AddTransient<IProcess>(_ => new Utilities.Wrappers.Process.ProcessWrapper())
            .AddTransient<IWebFileDownloader, Utilities.Web.WebFileDownloader>()
            .AddHostedService<DfuExecutionBackgroundService>()
            .AddHostedService<LensDesktopSoftwareUpdateBackgroundService>();
    }
}
