/*
 * Registers the watcher's dependencies as singletons and adds
 * BluetoothDeviceWatcherBackgroundService as a hosted service. The host then creates one shared
 * instance of each dependency and starts the watcher together with the other hosted services. Call
 * it on the service collection before the host is built; it returns the same collection, so
 * further registrations can be chained.
 */
using LensControlService.BluetoothDeviceWatcher;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Database;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    /// <summary>
    /// Helper class to register all necessary dependencies for BluetoothDeviceWatcherBackgroundService
    /// </summary>
    public static class DependencyInjection
    {
        public static IServiceCollection UseBluetoothDeviceWatcher(this IServiceCollection services)
        {
            // UiAppStarter is registered by its concrete type because the background service's
            // constructor takes it directly; every other dependency here is bound to an interface.
            return services.AddSingleton<IFilterDriverNotificationListener, FilterDriverNotificationListener>()
                .AddSingleton<IEtlLogger, HpPairEtlLogger>()
                .AddSingleton<IInterop, Interop>()
                .AddSingleton<IOverlappedWrapper, OverlappedWrapper>()
                .AddSingleton<IManagementEventWatcherFactory, WrappedManagementEventWatcherFactory>()
                .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
                .AddSingleton<ILowerFiltersSettingWatchdog, LowerFiltersSettingWatchdog>()
                .AddSingleton<Utilities.Impersonation.UiAppStarter>()
                .AddSingleton<Utilities.Impersonation.IProcessServices, Utilities.Impersonation.ProcessServices>()
                .AddSingleton<Utilities.Impersonation.IWtsMethods, Utilities.Impersonation.NativeMethods>()
                .AddSingleton<Utilities.Impersonation.IImpersonationImportedMethodsHelper, Utilities.Impersonation.ImpersonationImportedMethodsHelper>()
                .AddHostedService<BluetoothDeviceWatcherBackgroundService>();
        }
    }
}
