/*
 * Tests the MTR settings feature two ways: end to end through a host assembled like the service,
 * and directly against MtrSettingsManager. StartAsync seeds fake registry values, an executable
 * and an account file, and a WMI service list, and picks a free loopback port. It then builds the
 * host with these fakes and subscribes a probe to the bus before starting. The host tests drive it
 * by publishing bus events or sending WebSocket messages, then poll the recorded events or monitor
 * calls. Manager() builds a repository and manager over empty fakes with no host, for synchronous
 * checks of parsing, writing and read-only rules.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.MtrSettings;
using LensControlService.MtrSettings.Monitor;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace LensControlService.Windows.Tests;

using ClientRegistered = LensServiceApi.Messages.ClientRegistered;

/// <summary>
/// The MTR settings as Program joins them on Windows, over a fake registry key, files, WMI and
/// process monitor; the client API serves them.
/// </summary>
public class MtrSettingsTests
{
    /// <summary>
    /// The name under which the plugin on/off setting is both read and written, through the client
    /// API and through the manager alike.
    /// </summary>
    private const string Plugin = "RoomControlPlugin";
    private static readonly string InstallFolder = Path.Combine(@"C:\", "Plugin");
    /// <summary>
    /// StartAsync puts an empty file at this path; the monitor's first call is asserted to be
    /// Initialize with this full path.
    /// </summary>
    private static readonly string PluginExe = Path.Combine(InstallFolder, MtrSettingsConstants.HPCCExecutableName);
    /// <summary>
    /// Folder searched for account files: a file holding display_name gives "Room 12" for
    /// MTRUserDisplayName, while a missing or unparsable file gives "".
    /// </summary>
    private static readonly string Accounts = Path.Combine(@"C:\", "Users", "Skype", "AppData", "Local", "Packages",
        "MSTeamsRooms_8wekyb3d8bbwe", "LocalCache", "Local", "Microsoft", "OneAuth", "accounts");

    /// <summary>
    /// Holds the fakes, the running host and the probe together, so one await using stops and
    /// disposes the host at the end of a test.
    /// </summary>
    private sealed class MtrHost : IAsyncDisposable
    {
        public readonly FakeRegistry Registry = new();
        public readonly FakeFileSystem Files = new();
        public readonly FakeWmi Wmi = new();
        public readonly FakeAppMonitor Monitor = new();
        /// <summary>
        /// Filled by the probe's handler; a concurrent queue so it can be appended to while
        /// Wait.Until reads it from the test.
        /// </summary>
        public readonly ConcurrentQueue<IEvent> Events = new();
        /// <summary>
        /// Set by StartAsync before a test sees the MtrHost.
        /// </summary>
        public IHost Host = null!;
        public ISubscription Probe = null!;
        public int Port;

        /// <summary>
        /// The host is stopped before it is disposed, so its hosted services get their stop call.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }
    }

    /// <summary>
    /// enabled seeds the plugin flag as a DWord (0 off, 1 on); serviceInstalled decides whether the
    /// Win32_Service query returns an entry with that Name or nothing.
    /// </summary>
    private static async Task<MtrHost> StartAsync(int enabled = 0, bool serviceInstalled = false)
    {
        var mtr = new MtrHost();
        mtr.Registry.Values[MtrSettingsConstants.HPCCInstallLocationKey] = (InstallFolder, RegistryValueKind.String);
        mtr.Registry.Values[MtrSettingsConstants.EnableHPCCPluginKey] = (enabled, RegistryValueKind.DWord);
        mtr.Files.Files[PluginExe] = "";
        mtr.Files.Files[Path.Combine(Accounts, "account-1")] = """{"display_name":"Room 12","email":"room12@localhost"}""";
        mtr.Wmi.Objects["Win32_Service"] = serviceInstalled ? [new() { ["Name"] = "IXVEVO.ConsoleControl.Svc" }] : [];
        // Binding port 0 lets the OS choose a free loopback port; the listener is stopped once the
        // number is read so the host's socket server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        mtr.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // Both the host's socket server and the test's WebSocketMessageClient, which is given the
        // host's IConfiguration, take the port from this setting.
        builder.Configuration[WebSocketMessageClient.PortSetting] = mtr.Port.ToString();
        // The fakes come after UseMtrSettings; with Microsoft dependency injection the last
        // registration of a service type is the one a single resolve returns.
        builder.Services.AddSingleton<IBus, Bus>()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .Configure<DeviceSettingsOptions>(_ => { })
            .UseLensServiceApiSocketServer()
            .UseMtrSettings()
            .AddSingleton<IWindowsRegistryTool>(mtr.Registry)
            .AddSingleton<IFileSystem>(mtr.Files)
            .AddSingleton<IAppMonitor>(mtr.Monitor)
            .AddSingleton<Func<string, IManagementObjectSearcher>>(mtr.Wmi.Search);
        mtr.Host = builder.Build();
        // Subscribing before StartAsync lets the probe capture events published while the host
        // starts.
        mtr.Probe = mtr.Host.Services.GetRequiredService<IBus>().Subscribe("Probe")
            .RegisterNonBlocking<IEvent>(e => { mtr.Events.Enqueue(e); return Task.CompletedTask; });
        await mtr.Host.StartAsync();
        return mtr;
    }

    [Fact]
    public async Task AClientReadsTheMtrSettingsAndTurnsThePluginOn()
    {
        await using var mtr = await StartAsync();
        // At start the plugin app is registered and monitored, and stopped as the setting is off.
        await Wait.Until(() => mtr.Monitor.Calls.Contains("StopApplication " + MtrSettingsConstants.HPCCExecutableName));
        // Order check: initialising with the full executable path, then StartMonitoring, are the
        // first two monitor calls.
        Assert.Equal(["Initialize " + PluginExe, "StartMonitoring"], mtr.Monitor.Calls.Take(2));

        var received = new ConcurrentQueue<JsonMessage>();
        using var client = new WebSocketMessageClient(NullLogger<WebSocketMessageClient>.Instance, mtr.Host.Services.GetRequiredService<IConfiguration>());
        client.RegisterMessageHandler<ClientRegistered>(received.Enqueue);
        client.RegisterMessageHandler<MtrSettingsList>(received.Enqueue);
        client.RegisterMessageHandler<MtrSetting>(received.Enqueue);
        // Registration is sent on each connect with subscriptions to the three reply types the
        // handlers above queue; the test waits for ClientRegistered before requesting anything.
        client.Connected += () => client.Send(new RegisterClient { Name = "Room client" }
            .SubscribeTo<ClientRegistered>().SubscribeTo<MtrSettingsList>().SubscribeTo<MtrSetting>(), registerClient: true);
        client.Start();
        await Wait.Until(() => received.OfType<ClientRegistered>().Any());

        // An empty MtrSettingsList acts as the request; the reply is the same type with Settings
        // filled, looked up here by name.
        client.Send(new MtrSettingsList());
        await Wait.Until(() => received.OfType<MtrSettingsList>().Any());
        var settings = received.OfType<MtrSettingsList>().Single().Settings.ToDictionary(s => s.Name);
        Assert.Equal((false, false), (settings[Plugin].ValueBool, settings[Plugin].Meta!.ReadOnly));
        Assert.Equal(("Room 12", true), (settings["MTRUserDisplayName"].ValueString, settings["MTRUserDisplayName"].Meta!.ReadOnly));
        Assert.True(settings["HPCCInstalledVersion"].Meta!.ReadOnly);

        // Turning the plugin on must write DWord 1 to the registry and also reach the monitor as
        // StartApplications.
        client.Send(new MtrSetting { Setting = new Setting { Name = Plugin, Value = true } });
        await Wait.Until(() => received.OfType<MtrSetting>().Any());
        Assert.True(received.OfType<MtrSetting>().Single().Setting.ValueBool);
        Assert.Equal((1, RegistryValueKind.DWord), mtr.Registry.Values[MtrSettingsConstants.EnableHPCCPluginKey]);
        Assert.Contains("StartApplications", mtr.Monitor.Calls);
    }

    [Fact]
    public async Task AFailedChangeIsReportedAndTheUnchangedValueReadAgain()
    {
        await using var mtr = await StartAsync();
        // Published straight on the bus, bypassing the client; "yes" is rejected, so
        // MtrSettingUpdated carries Status false, and a MtrSettingValueRead reports the stored
        // value, still false.
        mtr.Probe.Publish(new MtrSettingUpdateRequested { Name = Plugin, Value = "yes" });
        await Wait.Until(() => mtr.Events.OfType<MtrSettingValueRead>().Any());

        // Single() here relies on the failed update being published before the read-back the wait
        // above watched for.
        var updated = mtr.Events.OfType<MtrSettingUpdated>().Single();
        Assert.False(updated.Status);
        Assert.Contains("Invalid value", updated.ErrorDesc);
        Assert.False(mtr.Events.OfType<MtrSettingValueRead>().Single().Setting.ValueBool);
        Assert.Equal((0, RegistryValueKind.DWord), mtr.Registry.Values[MtrSettingsConstants.EnableHPCCPluginKey]);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task APluginEnabledStartsInANewSessionUnlessItsServiceIsInstalled(bool serviceInstalled, bool started)
    {
        await using var mtr = await StartAsync(enabled: 1, serviceInstalled: serviceInstalled);
        // Events are handled once the start is done.
        mtr.Probe.Publish(new MtrSettingsRequested());
        await Wait.Until(() => mtr.Events.OfType<MtrSettingsRead>().Any());
        mtr.Monitor.Calls.Clear();
        mtr.Events.Clear();

        mtr.Probe.Publish(new SessionEvent { SessionEventType = SessionEventType.Lock });
        mtr.Probe.Publish(new SessionEvent { SessionEventType = SessionEventType.SessionLogon });
        // The reply to this trailing request is the marker that the lock and logon events before
        // it have been handled.
        mtr.Probe.Publish(new MtrSettingsRequested());
        await Wait.Until(() => mtr.Events.OfType<MtrSettingsRead>().Any());

        // With the service installed the logon starts nothing; without it exactly one
        // StartApplications follows.
        Assert.Equal(started ? ["StartApplications"] : [], mtr.Monitor.Calls);
    }

    /// <summary>
    /// Fresh fakes with no values, so each test writes only what it needs; the registry and files
    /// are returned for seeding and inspection.
    /// </summary>
    private static (MtrSettingsManager Manager, FakeRegistry Registry, FakeFileSystem Files) Manager()
    {
        var registry = new FakeRegistry();
        var files = new FakeFileSystem();
        var repository = new MtrSettingsRepository(NullLogger<MtrSettingsRepository>.Instance, registry, files);
        return (new MtrSettingsManager(NullLogger<MtrSettingsManager>.Instance, repository), registry, files);
    }

    /// <summary>
    /// Only an int 1 reads as enabled; 0, 2, the string "1" stored under DWord kind, and an absent
    /// value all read as disabled.
    /// </summary>
    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(2, false)]
    [InlineData("1", false)]
    [InlineData(null, false)]
    public void OnlyADwordOf1ReadsAsEnabled(object? stored, bool enabled)
    {
        var (manager, registry, _) = Manager();
        // A null row leaves the value absent from the fake registry.
        if (stored is not null) registry.Values[MtrSettingsConstants.EnableHPCCPluginKey] = (stored, RegistryValueKind.DWord);

        Assert.Equal(enabled, manager.GetMtrSetting(Plugin).ValueBool);
    }

    [Fact]
    public void ThePluginSettingTakesABoolOrItsText_WritesADword_AndNeverCreatesTheKey()
    {
        var (manager, registry, _) = Manager();
        // Text is parsed case-insensitively ("true", "False") and stored as DWord 1 or 0.
        Assert.True(manager.ProcessMtrSettingsRequest(Plugin, "true"));
        Assert.Equal((1, RegistryValueKind.DWord), registry.Values[MtrSettingsConstants.EnableHPCCPluginKey]);
        Assert.True(manager.ProcessMtrSettingsRequest(Plugin, "False"));
        Assert.Equal(0, registry.Values[MtrSettingsConstants.EnableHPCCPluginKey].Value);

        // The text "yes", an int 1 and null all throw ArgumentException, and the stored 0 is left
        // as it was.
        foreach (var invalid in new object?[] { "yes", 1, null })
        {
            Assert.Throws<ArgumentException>(() => manager.ProcessMtrSettingsRequest(Plugin, invalid!));
        }

        Assert.Equal(0, registry.Values[MtrSettingsConstants.EnableHPCCPluginKey].Value);
        // A registry write failure comes out of ProcessMtrSettingsRequest as the same exception
        // type.
        registry.WriteError = new UnauthorizedAccessException("no admin");
        Assert.Throws<UnauthorizedAccessException>(() => manager.ProcessMtrSettingsRequest(Plugin, true));

        // With the key absent the request returns false instead of creating the key, and reading
        // gives false.
        registry.Present = false;
        Assert.False(manager.ProcessMtrSettingsRequest(Plugin, true));
        Assert.False(manager.GetMtrSetting(Plugin).ValueBool);
    }

    [Fact]
    public void TheVersionAndTheRoomsUserAreReadOnly_AndUnknownNamesAreRejected()
    {
        var (manager, _, files) = Manager();
        foreach (var readOnly in new[] { "HPCCInstalledVersion", "MTRUserDisplayName" })
        {
            Assert.Throws<ArgumentException>(() => manager.ProcessMtrSettingsRequest(readOnly, "x"));
            Assert.Equal(("string", true), (manager.GetMtrSetting(readOnly).Meta!.Type, manager.GetMtrSetting(readOnly).Meta!.ReadOnly));
        }

        // Unknown names throw ArgumentException; the message has this exact form with the name
        // inserted.
        Assert.Equal("GetMtrSetting(): Setting Volume not supported", Assert.Throws<ArgumentException>(() => manager.GetMtrSetting("Volume")).Message);
        Assert.Throws<ArgumentException>(() => manager.ProcessMtrSettingsRequest("Volume", "true"));
        // With no registry value seeded, the installed version reads as null, not as an empty
        // string.
        Assert.Null(manager.GetMtrSetting("HPCCInstalledVersion").ValueString);

        // The display name: none without an account file, none from a broken one.
        Assert.Equal("", manager.GetMtrSetting("MTRUserDisplayName").ValueString);
        files.Files[Path.Combine(Accounts, "account-1")] = "{ not json";
        Assert.Equal("", manager.GetMtrSetting("MTRUserDisplayName").ValueString);
    }
}
