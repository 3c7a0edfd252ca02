/*
 * Registers the platform power-event sources and the background service that turns them into bus
 * messages. UseWindowsSystemEvents or UseMacSystemEvents supplies the IPowerEventWatcher
 * singleton. UseSystemEvents adds the hosted service, whose constructor needs that watcher, so one
 * platform method must be called too.
 */
using LensControlService.SystemEventMonitor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService;

public static class DependencyInjection
{
    public static IServiceCollection UseWindowsSystemEvents(this IServiceCollection services)
    {
        // The Windows watcher takes an ISystemEvents in its constructor, so both singletons are
        // registered together.
        return services
            .AddSingleton<IPowerEventWatcher, WindowsPowerEventWatcher>()
            .AddSingleton<ISystemEvents, WindowsSystemEventsWrapper>();
    }
    
    public static IServiceCollection UseMacSystemEvents(this IServiceCollection services)
    {
        return services
            .AddSingleton<IPowerEventWatcher, MacPowerEventWatcher>();
    }

    public static IServiceCollection UseSystemEvents(this IServiceCollection services)
    {
        return services
            .AddHostedService<SystemEventsBackgroundService>()
            .AddSingleton<global::SystemEventMonitor.INetworkChangeEvents, global::SystemEventMonitor.NetworkChangeEventsWrapper>();
    }
}
