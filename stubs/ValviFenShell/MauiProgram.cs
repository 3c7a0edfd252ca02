// Stand-in for the pair app's missing MauiProgram and for the start of its WinUI App (src/WinUI/App.xaml.cs),
// because the MAUI and Windows App SDK packages they build on are not served here: a web host that reads the
// app's command line, registers the app's services, starts it and serves its components to a browser.
using System.Text.RegularExpressions;
using LensControlService.BluetoothPairing;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;
using LensControlService.Utilities.Messaging;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using ValviFen.Data;
using ValviFen.Resources;
using ValviFen.Shared;

namespace ValviFen;

public static class MauiProgram
{
    private const string ZeroValue = "0";
    private const string ValidMacAddressRegexPattern = @"([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})";

    public static string BluetoothMacAddress { get; set; } = string.Empty;
    public static string BluetoothDeviceId { get; set; } = string.Empty;
    public static string BluetoothPairingType { get; set; } = string.Empty;

    public static void Main(string[] args)
    {
        CreateMauiApp(ReadCommandLine(args)).Run();
    }

    /// <summary>
    /// App.OnLaunched's parsing: <c>&lt;btAddress&gt; &lt;btId&gt; [&lt;btType&gt;]</c> into the statics, "0" for a
    /// missing type, and an invalid MAC address throws. Returns the host options that follow (e.g. --urls).
    /// </summary>
    public static string[] ReadCommandLine(string[] args)
    {
        var values = args.TakeWhile(arg => !arg.StartsWith('-')).ToArray();
        if (values.Length is < 2 or > 3)
        {
            throw new ArgumentException("Usage: ValviFen <btAddress> <btId> [<btType>] [host options]");
        }

        BluetoothMacAddress = values[0];
        BluetoothDeviceId = values[1];
        BluetoothPairingType = values.Length == 3 ? values[2] : ZeroValue;
        if (!Regex.IsMatch(BluetoothMacAddress, ValidMacAddressRegexPattern))
        {
            throw new ArgumentException($"Invalid MAC address {BluetoothMacAddress}");
        }

        return args[values.Length..];
    }

    public static WebApplication CreateMauiApp(string[] hostArgs)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = hostArgs, ContentRootPath = AppContext.BaseDirectory });
        // The framework's scripts (_framework/blazor.web.js) are static web assets of the build.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddValviFen();
        // Exiting the app stops the host; an open page must not hold it long.
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(2));

        var app = builder.Build();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        app.Lifetime.ApplicationStarted.Register(() => Start(app.Services));
        return app;
    }

    /// <summary>
    /// The app's services; the pages force-reload, so the data model is one instance.
    /// </summary>
    public static IServiceCollection AddValviFen(this IServiceCollection services)
    {
        services.AddLogging();
        services.AddLocalization();
        services.AddSingleton<DataModel>();
        services.AddSingleton<DataModelMessageClient>();
        services.AddSingleton<IMessageClient<JsonMessage>, WebSocketMessageClient>();
        services.AddSingleton<IResourcesManager, ResourcesManager>();
        services.AddSingleton<LensControlService.Interfaces.IFileSystem, FileSystem>();
        services.AddSingleton<ISettingsReader, SettingsReader>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<IAppLifetimeManager, AppLifetimeManager>();
        services.AddSingleton<IValnenexStudioOpener, ValnenexStudioOpener>();
        services.AddTransient<IProcess, ProcessWrapper>();

        // Stand-ins for the window and the system's Bluetooth (this folder).
        services.AddSingleton<IEnvironment, HostEnvironment>();
        services.AddSingleton<IWindowVisibilityService, WindowVisibilityService>();
        services.AddSingleton<IApplicationTimer, ApplicationTimer>();
        services.AddSingleton<SimulatedBluetoothDevices>();
        services.AddSingleton<IDeviceWatcherService, SimulatedDeviceWatcherService>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IBluetoothPair, BluetoothPair>();
            services.AddSingleton<IBluetoothDevice, ValnenexBluetoothDevice>();
            services.AddSingleton<IBluetoothLEDevice, ValnenexBluetoothLEDevice>();
            services.AddSingleton<IBthHelper, BthHelper>();
        }
        else
        {
            services.AddSingleton<IBluetoothPair, SimulatedBluetoothPair>();
        }

        return services;
    }

    /// <summary>
    /// Gives the data model the device of the command line and connects to the service, as CreateMauiApp would;
    /// then, as App.OnLaunched does, closes the app when the device is removed or the idle timer elapses.
    /// </summary>
    public static void Start(IServiceProvider services)
    {
        var device = services.GetRequiredService<DataModel>().Device!;
        device.MacAddress = BluetoothMacAddress;
        device.DeviceId = BluetoothDeviceId;
        device.PairingType = BluetoothPairingType;
        services.GetRequiredService<DataModelMessageClient>().InitializeCommunicationToLCS();

        var appLifetimeManager = services.GetRequiredService<IAppLifetimeManager>();
        var deviceWatcherService = services.GetRequiredService<IDeviceWatcherService>();
        var appTimer = services.GetRequiredService<IApplicationTimer>();
        deviceWatcherService.DeviceRemovedHandler += (_, _) =>
        {
            appTimer.Stop();
            appLifetimeManager.ExitApp();
        };
        appTimer.Elapsed += (_, _) =>
        {
            deviceWatcherService.StopWatcher();
            appLifetimeManager.ExitApp();
        };
        deviceWatcherService.StartWatcher(BluetoothMacAddress, BluetoothPairingType);
        appTimer.Start();
    }
}
