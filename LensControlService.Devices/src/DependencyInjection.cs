using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.JalreLix;
using LensControlService.DeviceLibraries.JalreLix.Settings;
using LensControlService.Devices;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Favorites;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Networking;

namespace LensControlService;

/// <summary>
/// Registers the devices part: the device library, the device registry and its stores, and the
/// hosted services that serve the devices on the bus.
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection UseDevices(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<JalreLixOptions>(configuration.GetSection(JalreLixOptions.OptionsSection))
            .Configure<LensDeviceIdOptions>(configuration.GetSection(LensDeviceIdOptions.OptionsSection))
            .AddSingleton<ISettingsMetadataCache, SettingsMetadataCache>()
            .AddSingleton<ILibraryNotificationDebouncerFactory, LibraryNotificationDebouncerFactory>()
            // One library instance serves all four device interfaces: the registry and every
            // device subscribe to the events of the instance that the hosted service starts.
            .AddSingleton<JalreLixLibrary>()
            .AddSingleton<IDeviceLibrary>(provider => provider.GetRequiredService<JalreLixLibrary>())
            .AddSingleton<IDeviceEnumeration>(provider => provider.GetRequiredService<JalreLixLibrary>())
            .AddSingleton<IDeviceOperations>(provider => provider.GetRequiredService<JalreLixLibrary>())
            .AddSingleton<IDeviceEvents>(provider => provider.GetRequiredService<JalreLixLibrary>())
            .AddSingleton<IDevicesDatabase, DevicesDatabase>()
            .AddSingleton<ICertificatesUtilities, CertificatesUtilities>()
            .AddSingleton<IDevicesRepository, DevicesRepository>()
            .AddSingleton<IFavoritesProcessor, FavoritesProcessor>()
            // Every device's Wi-Fi rule asks for the scanner; it scans only for desk phones.
            .AddSingleton<IWifiScanner, WifiScanner>()
            .AddHostedService<DevicesBackgroundService>()
            .AddHostedService<SettingsStatusesBackgroundService>()
            .AddHostedService<FavoritesManagerBackgroundService>();
        return services;
    }
}
