/*
 * Hosts the devices part for tests: StartAsync copies the shipped devices file into a folder,
 * points JalreLixDevicesFile at the copy, builds a generic host with the service registrations,
 * and returns once DevicesEnumerated is published. A "Probe" subscription on the bus receives
 * every IEvent and hands it to waiters registered by WaitFor. RequestAsync registers its waiter
 * before publishing, so an answer cannot slip past it. EditDevices rewrites the copied file, which
 * is how tests make devices arrive or leave.
 */
using System.Text.Json.Nodes;
using LensControlService.CloudStandIn;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Version;
using LensControlService.JalreLixStandIn;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LensControlService.Devices.Tests;

/// <summary>
/// The devices part as Program joins it, over the device library's stand-in with a copy of its
/// devices file, and a bus probe that publishes requests and waits for answers.
/// </summary>
internal sealed class DevicesHost : IAsyncDisposable
{
    public const string Headset = "047F430B_H20A0000123";
    public const string Camera = "047F92B2_C2B0000456";

    private readonly IHost host;
    private readonly ISubscription probe;
    /// <summary>
    /// Pending waits, each a match and the completion it resolves; the list is only touched under
    /// its own lock.
    /// </summary>
    private readonly List<(Func<IEvent, bool> Match, TaskCompletionSource<IEvent> Result)> waiters = [];

    private DevicesHost(string folder, IHost host)
    {
        Folder = folder;
        this.host = host;
        // The probe is subscribed before the host starts, so events published during startup reach
        // the waiters.
        probe = host.Services.GetRequiredService<IBus>().Subscribe("Probe");
        probe.RegisterNonBlocking<IEvent>(Receive);
    }

    public string Folder { get; }

    public string DevicesFile => Path.Combine(Folder, "devices.json");

    public IServiceProvider Services => host.Services;

    /// <summary>
    /// Starts the devices part on the shipped devices file, changed by edit, in folder (a new one
    /// by default), with the services added by services, and waits until its devices are enumerated.
    /// </summary>
    public static async Task<(DevicesHost Host, DevicesEnumerated Enumerated)> StartAsync(string? folder = null, Action<JsonNode>? edit = null,
        int clientApiPort = 0, Action<IServiceCollection>? services = null)
    {
        // Without a folder, each host gets a new temporary directory.
        folder ??= Directory.CreateTempSubdirectory("lcs-devices").FullName;
        // The shipped devices file is read from the test output, changed by edit, and written to
        // the folder that the host uses.
        var devices = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "clockwork", "devices.json")))!;
        edit?.Invoke(devices);
        File.WriteAllText(Path.Combine(folder, "devices.json"), devices.ToJsonString());
        JalreLixDevicesFile.Use(Path.Combine(folder, "devices.json"));

        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // Console logging is on only when LCS_TEST_LOG names a LogLevel; an unknown name makes
        // Enum.Parse throw.
        if (Environment.GetEnvironmentVariable("LCS_TEST_LOG") is { } level) builder.Logging.AddSimpleConsole().SetMinimumLevel(Enum.Parse<LogLevel>(level));
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Constants:ProgramDataPath"] = folder,
            ["Constants:ServiceProgramDataPath"] = folder,
            ["LensServiceApi:Port"] = clientApiPort.ToString(),
        });
        // The WebSocket server is added only when a port is given; 0 means no client API.
        if (clientApiPort != 0)
        {
            builder.Services.UseLensServiceApiSocketServer();
        }

        builder.Services.UseConstantsOptions(builder.Configuration)
            .Configure<ServiceOptions>(builder.Configuration.GetSection(ServiceOptions.Service))
            .AddSingleton<IBus, Bus>()
            .AddSingleton<Interfaces.IFileSystem, Utilities.Wrappers.FileSystem>()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .AddSingleton<IClientContextProvider, MacClientContextProvider>()
            .UseObjectDatabase()
            .UseCloudCatalogStandIn()
            .UseDevices(builder.Configuration);
        // Extra services are added after the defaults, so a later registration of the same service
        // type is the one that gets resolved.
        services?.Invoke(builder.Services);

        var devicesHost = new DevicesHost(folder, builder.Build());
        // The wait is registered before StartAsync, since DevicesEnumerated can be published while
        // the host is still starting.
        var enumerated = devicesHost.WaitFor<DevicesEnumerated>();
        await devicesHost.host.StartAsync();
        return (devicesHost, await enumerated);
    }

    public void Publish(IEvent request) => probe.Publish(request);

    /// <summary> The next event of type T that matches, published after this call. </summary>
    public Task<T> WaitFor<T>(Func<T, bool>? match = null, int seconds = 10) where T : IEvent
    {
        // Continuations run asynchronously, so test code awaiting the result never runs inside
        // Receive while the lock is held.
        var result = new TaskCompletionSource<IEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (waiters)
        {
            waiters.Add((e => e is T t && (match?.Invoke(t) ?? true), result));
        }

        // WaitAsync fails the task after the given seconds; the cast then rethrows that failure
        // through Result.
        return result.Task.WaitAsync(TimeSpan.FromSeconds(seconds)).ContinueWith(t => (T)t.Result);
    }

    /// <summary> Publishes the request and returns the answer of type T that matches. </summary>
    public Task<T> RequestAsync<T>(IEvent request, Func<T, bool>? match = null, int seconds = 10) where T : IEvent
    {
        // Waiting first and publishing second means an answer that arrives before this method
        // returns is still caught.
        var answer = WaitFor(match, seconds);
        Publish(request);
        return answer;
    }

    public Task<DeviceSettingValueRead> ReadAsync(string deviceId, string settingName) =>
        RequestAsync<DeviceSettingValueRead>(new DeviceSettingValueRequested { DeviceId = deviceId, SettingName = settingName },
            read => read.DeviceId == deviceId && read.Setting.Name == settingName);

    /// <summary>
    /// Updates get 20 s, twice the default wait.
    /// </summary>
    public Task<Events.Devices.Settings.DeviceSettingUpdated> SetAsync(string deviceId, string settingName, object? value,
        IEnumerable<BusListSettingsValueCompound>? compound = null, bool autoMode = false) =>
        RequestAsync<Events.Devices.Settings.DeviceSettingUpdated>(
            new DeviceSettingUpdateRequested { DeviceId = deviceId, SettingName = settingName, SettingValue = value, SettingValueCompound = compound, AutoMode = autoMode },
            updated => updated.DeviceId == deviceId && updated.SettingName == settingName, 20);

    /// <summary> Changes the devices file, as a device arriving or leaving does. </summary>
    public void EditDevices(Action<JsonNode> edit)
    {
        var devices = JsonNode.Parse(File.ReadAllText(DevicesFile))!;
        edit(devices);
        File.WriteAllText(DevicesFile, devices.ToJsonString());
    }

    public async ValueTask DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }

    private Task Receive(IEvent incoming)
    {
        lock (waiters)
        {
            // Matching waiters are copied out before removal; each is resolved once with this
            // event and dropped, and others stay pending.
            foreach (var waiter in waiters.Where(waiter => waiter.Match(incoming)).ToList())
            {
                waiters.Remove(waiter);
                waiter.Result.TrySetResult(incoming);
            }
        }

        return Task.CompletedTask;
    }
}
