/*
 * Registers the MTR settings feature with the dependency injection container: the repository,
 * managers, registry, launching and session helpers, their native-call wrappers, and a background
 * service that the host starts. Every service is a singleton, so each resolution shares one
 * instance for the life of the container. The using aliases fix which namespace's contract each of
 * three interface names means.
 */
using System;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Validation;
using LensControlService.MtrSettings;
using LensControlService.MtrSettings.Monitor;
using LensControlService.Utilities.Database;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Validation;
using LensControlService.Utilities.Wrappers.EventWatcher;
using LensControlService.Utilities.Wrappers.ObjectSearcher;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using IImpersonationImportedMethodsHelper = LensControlService.Utilities.Impersonation.IImpersonationImportedMethodsHelper;
using IManagementEventWatcher = LensControlService.Interfaces.IManagementEventWatcher;
using IManagementObjectSearcher = LensControlService.Interfaces.IManagementObjectSearcher;

namespace LensControlService;

public static class DependencyInjection
{
    /// <summary>
    /// Must be called on the collection before the host is built; it returns the same collection,
    /// so calls can chain.
    /// </summary>
    public static IServiceCollection UseMtrSettings(this IServiceCollection services)
    {
        // The two Func registrations take the instance overload: each lambda is itself the
        // singleton, so a consumer receives a delegate that wraps a System.Management watcher, or
        // builds a searcher wrapper from a string.
        return services
            .AddSingleton<ISignatureValidation, WindowsSignatureValidation>()
            .AddSingleton<IMtrSettingsRepository, MtrSettingsRepository>()
            .AddSingleton<IMtrAppManager, MtrAppManager>()
            .AddSingleton<ISettingsManager, MtrSettingsManager>()
            .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
            .AddSingleton<IAppLauncher, AppLauncher>()
            .AddSingleton<IAppMonitor, AppMonitor>()
            .AddSingleton<IMtrUserSessionHelper, MtrUserSessionHelper>()
            .AddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>()
            .AddSingleton<IWtsMethods, NativeMethods>()
            .AddSingleton<IStaticProcess, Utilities.Wrappers.Process.StaticProcessWrapper>()
            .AddSingleton<Func<System.Management.ManagementEventWatcher, IManagementEventWatcher>>(watcher => new ManagementEventWatcherWrapper(watcher))
            .AddSingleton<Func<string, IManagementObjectSearcher>>(searcher => new ManagementObjectSearcherWrapper(searcher))
            .AddHostedService<MtrSettingsBackgroundService>();
    }
}
