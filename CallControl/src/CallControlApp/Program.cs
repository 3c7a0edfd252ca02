using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.LcsDevices;
using CallControl.Plugin.Jabber;
using CallControl.PluginLoader;
using CallControl.Plugins;
using CallControl.Softphones;
using CallControl.Utilities;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities.Messaging;

namespace CallControl.CallControlApp;

/// <summary>
/// The call-control app: a per-user program that joins the service as a client and bridges the headset and the
/// softphones.
/// </summary>
public static class Program
{
    public const string AppName = "CallControlApp";
    public const string AppContextName = "CallControlAppContext";

    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddCallControlApp();
        builder.Build().Run();
    }

    public static IServiceCollection AddCallControlApp(this IServiceCollection services)
    {
        services.AddSingleton<IBus, Bus>();
        services.AddSingleton<IMessageClient<JsonMessage>, WebSocketMessageClient>();
        services.AddSingleton<ILcsDeviceRepository, LcsDeviceRepository>();
        services.AddSingleton<IAudioDeviceWatcher, AudioDeviceWatcher>();
        services.AddSingleton<ITeamsApi, TeamsApi>();
        services.AddKeyedSingleton<ICallControlProvider, CcSdkCallControlProvider>(ICallControlProvider.ProviderType.Usb);
#if WINDOWS
        services.AddKeyedSingleton<ICallControlProvider, WindowsSystemCallControlProvider>(ICallControlProvider.ProviderType.Bluetooth);
#else
        // Bluetooth headsets are reached through the Windows call API only; elsewhere there is no provider for them,
        // which CallManager treats as "no call control for this device".
        services.AddKeyedSingleton<ICallControlProvider>(ICallControlProvider.ProviderType.Bluetooth, (_, _) => null!);
#endif
        services.AddSingleton<ICallManager, CallControlApp.CallManager>();
        services.AddSingleton<IDeviceMuteManager, DeviceMuteManager>();
        services.AddSingleton<IProcessProvider, ProcessProvider>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IProcessEventWatcher, WmiProcessEventWatcher>();
        }
        else
        {
            services.AddSingleton<IProcessEventWatcher, PollingProcessEventWatcher>();
        }

        // Jabber is the only softphone with a plugin.
        services.AddSingleton(new PluginInfo
        {
            PluginId = PluginId.JABBER,
            Guid = PluginGuid.JABBER,
            Name = PluginName.JABBER,
            ProcessNames = [PluginProcessName.JABBER_1],
        });
        services.AddSingleton<IPluginFactory, JabberPluginFactory>();
        services.AddSingleton<IPluginLoader, SoftphonePluginLoader>();
        services.AddSingleton<ISoftphoneProcessWatcher, SoftphoneProcessWatcher>();
        services.AddSingleton<ISoftphonePluginManager, SoftphoneAppManager>();
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<CallControlContextBase>(sp, AppName, AppContextName));
        services.AddHostedService<CallControlAppService>();
        return services;
    }
}

/// <summary>
/// Creates the context, whose constructor wires the parts and connects to the service, and stops it on shutdown.
/// </summary>
public sealed class CallControlAppService(IServiceProvider services) : IHostedService
{
    private CallControlContextBase? context;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        context = services.GetRequiredService<CallControlContextBase>();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        context?.Stop();
        return Task.CompletedTask;
    }
}
