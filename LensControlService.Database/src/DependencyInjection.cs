/*
 * Registers the storage services as singletons through IServiceCollection extension methods, each
 * returning the collection so calls can be chained. If both system-database methods are called,
 * the later ISystemDatabase registration is the one resolved.
 */
using LensControlService.Database.System;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Database;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    public static IServiceCollection UseProgramDataDatabase(
        this IServiceCollection services
    )
    {
        // Singleton lifetime means every consumer shares one instance, and so one set of per-path
        // locks.
        return services.AddSingleton<IKeyValueDatabase, Database.ProgramDataDatabase>();
    }

    public static IServiceCollection UseObjectDatabase(this IServiceCollection services)
    {
        return services.AddSingleton<IObjectDatabase, Database.JsonObjectDatabase>();
    }

    public static IServiceCollection UseProtectedStorage(this IServiceCollection services)
    {
        return services.AddSingleton<IProtectedStorage, Database.ProtectedStorage>();
    }

    /// <summary>
    /// Registers IWindowsRegistryTool together with the ISystemDatabase implementation in one
    /// chain.
    /// </summary>
    public static IServiceCollection UseWindowsRegistrySystemDatabase(
        this IServiceCollection services
    )
    {
        return services
            .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
            .AddSingleton<ISystemDatabase, Database.WindowsRegistrySystemDatabase>();
    }

    public static IServiceCollection UseMacSystemDatabase(this IServiceCollection services)
    {
        return services.AddSingleton<ISystemDatabase, MacSystemDatabase>();
    }
}
