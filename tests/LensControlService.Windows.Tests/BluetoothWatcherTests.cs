/*
 * Runs the Bluetooth device watcher and the system information service in a real generic host.
 * WMI, the filter driver listener, process launching and the environment are all replaced by
 * fakes. The manufacturer reported for the base board decides whether the watcher listens at all.
 * A pairing notification from the listener makes the watcher start the pair app in the user's
 * session with the device's address, id and type, unless a client has registered on the bus for
 * that device. Separate tests check payload parsing, and the driver trace logger's start sequence
 * and log pruning against a fake interop layer.
 */
using System.Collections.Concurrent;
using LensControlService.BluetoothDeviceWatcher;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.SystemEventMonitor;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using IProcessServices = LensControlService.Utilities.Impersonation.IProcessServices;

namespace LensControlService.Windows.Tests;

/// <summary>
/// The Bluetooth device watcher as Program joins it on Windows, with the system information it
/// waits for, over a fake pair filter driver listener, WMI and user session.
/// </summary>
public class BluetoothWatcherTests
{
    private const string PairAppFolder = "/opt/Ixvevo Pair";

    private sealed record Watcher(IHost Host, FakeListener Listener, FakeProcessServices Processes, ISubscription Probe) : IAsyncDisposable
    {
        /// <summary>
        /// ExecuteTask is set once the host has started the background service. The tests wait on
        /// it to see the watcher give up.
        /// </summary>
        public Task Executing => Host.Services.GetServices<IHostedService>().OfType<BluetoothDeviceWatcherBackgroundService>().Single().ExecuteTask!;

        public async ValueTask DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }
    }

    private static async Task<Watcher> StartAsync(string manufacturer, string environment = "Production", string? runOnOtherManufacturers = null)
    {
        var wmi = new FakeWmi();
        // The value carries a trailing space, which the manufacturer check has to tolerate for the
        // pairing test to pass.
        wmi.Objects["Win32_BaseBoard"] = [new() { ["Manufacturer"] = manufacturer + " " }];
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // The pair app's folder is set through configuration so the expected command line can be
        // built from PairAppFolder.
        builder.Configuration["Constants:ProgramFilesValnenexHpPairPath"] = PairAppFolder;
        // A null value leaves the setting unset, which the theory expects to act like false.
        builder.Configuration["RunHpPairOnNonHPBIOSManufacturer"] = runOnOtherManufacturers;
        // The record starts with a null host and probe so that its fakes exist in time to be
        // registered. The with expression fills both in once the host is running.
        var watcher = new Watcher(null!, new FakeListener(), new FakeProcessServices(), null!);
        builder.Services.AddSingleton<IBus, Bus>()
            .UseConstantsOptions(builder.Configuration)
            .UseBluetoothDeviceWatcher()
            .AddHostedService<SystemInformationBackgroundService>()
            .AddSingleton<IFilterDriverNotificationListener>(watcher.Listener)
            .AddSingleton<IProcessServices>(watcher.Processes)
            .AddSingleton<IEnvironmentProvider>(new FakeEnvironment(environment))
            .AddSingleton<Func<string, IManagementObjectSearcher>>(wmi.Search);
        var host = builder.Build();
        await host.StartAsync();
        // The probe is a separate bus subscription, so the events it publishes reach the watcher's
        // subscription.
        return watcher with { Host = host, Probe = host.Services.GetRequiredService<IBus>().Subscribe("Probe") };
    }

    [Fact]
    public async Task ADeviceAskingToPairStartsThePairApp_UnlessOneIsRegisteredForIt()
    {
        await using var watcher = await StartAsync("IXVEVO");
        // The watcher starts asynchronously, so the test waits until the listener has started
        // before raising anything.
        await watcher.Listener.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var device = new DetectedBluetoothDevice("aa:bb:cc:dd:ee:ff", "44072", "2");

        watcher.Listener.Raise(device);
        await Wait.Until(() => watcher.Processes.Started.Count == 1);
        // The command line is the pair executable in the configured folder, followed by the
        // device's address, id and type.
        Assert.Equal(Path.Combine(PairAppFolder, "ValviFen.exe") + " aa:bb:cc:dd:ee:ff 44072 2", watcher.Processes.Started.Single());

        // A registered client named after the executable, address and id stops the app from being
        // launched for that device. The fixed delays let the bus deliver each event before the
        // test checks that nothing new started.
        watcher.Probe.Publish(new ClientRegistered { Name = "ValviFen_aa:bb:cc:dd:ee:ff_44072" });
        await Task.Delay(300);
        watcher.Listener.Raise(device);
        await Task.Delay(300);
        Assert.Single(watcher.Processes.Started);

        // Unregistering the same name lets the next notification launch the app again, which makes
        // two starts.
        watcher.Probe.Publish(new ClientUnregistered { Name = "ValviFen_aa:bb:cc:dd:ee:ff_44072" });
        await Task.Delay(300);
        watcher.Listener.Raise(device);
        await Wait.Until(() => watcher.Processes.Started.Count == 2);
    }

    /// <summary>
    /// On a board from another manufacturer, the service finishes ExecuteAsync without starting the
    /// listener. The exceptions are a Development environment or the setting "true"; a null or
    /// "false" setting still stops it.
    /// </summary>
    [Theory]
    [InlineData("Other", "Production", null, false)]
    [InlineData("Other", "Production", "false", false)]
    [InlineData("Other", "Production", "true", true)]
    [InlineData("Other", "Development", null, true)]
    public async Task OnOtherBoardsTheWatcherStops_UnlessInDevelopmentOrAllowed(string manufacturer, string environment, string? allowed, bool listens)
    {
        await using var watcher = await StartAsync(manufacturer, environment, allowed);
        if (listens)
        {
            await watcher.Listener.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(watcher.Executing.IsCompleted);
        }
        else
        {
            await watcher.Executing.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(watcher.Listener.Started.Task.IsCompleted);
        }
    }

    [Theory]
    [InlineData(new byte[] { 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x28, 0xAC, 2 }, "11:22:33:44:55:66", "44072", "2")]
    [InlineData(new byte[] { 0x0F, 0x0E, 0x0D, 0x0C, 0x0B, 0xFA, 0, 0, 1 }, "fa:0b:0c:0d:0e:0f", "0", "1")]
    [InlineData(new byte[] { 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x28, 0xAC }, "", "", "")]
    [InlineData(new byte[] { 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0x28, 0xAC, 2, 0 }, "", "", "")]
    public void ThePairingPayloadIsTheAddressReversed_TheId_AndTheType(byte[] payload, string mac, string id, string type)
    {
        // The first two rows use the nine-byte form and parse into an address, id and type. The
        // eight- and ten-byte payloads give empty strings for all three fields.
        Assert.Equal((mac, id, type), (PayloadProcessor.MacAddressFromPayload(payload), PayloadProcessor.DeviceIdFromPayload(payload),
            PayloadProcessor.DeviceBluetoothTypeFromPayload(payload)));
    }

    /// <summary>
    /// Records each trace call as text and returns codes the test sets. The session handle is
    /// always 7, so later calls can be matched to it. The file and device calls are not used here.
    /// </summary>
    private sealed class FakeInterop : IInterop
    {
        public uint StartResult;
        public uint EnableResult;
        public readonly ConcurrentQueue<string> Calls = new();

        public uint CallStartTrace(out ulong session, string sessionName, ref Interop.EventTraceProperties properties)
        {
            session = 7;
            Calls.Enqueue($"start {sessionName} {properties.logFileName}");
            return StartResult;
        }

        public uint CallEnableTrace(ulong session, in Guid provider, uint enable, byte level)
        {
            Calls.Enqueue($"enable {session} {enable}");
            return EnableResult;
        }

        public uint CallControlTrace(ulong session, string sessionName, ref Interop.EventTraceProperties properties, uint controlCode)
        {
            Calls.Enqueue($"control {session} {controlCode}");
            return 0;
        }

        public int CallGetLastPInvokeError() => 5;
        public SafeFileHandle CallCreateFile(string devicePath) => throw new NotSupportedException();
        public bool CallDeviceIoControl(SafeFileHandle device, uint ioControlCode, nint outBuffer, uint outBufferSize, nint overlapped) => throw new NotSupportedException();
        public bool CallCancelIoEx(SafeFileHandle device) => throw new NotSupportedException();
    }

    [Fact]
    public void TheDriverTraceKeepsFiveLogs_LeavesARunningSession_AndStopsOneItCannotEnable()
    {
        var files = new FakeFileSystem();
        // Seven existing driver logs, two more than the five the logger keeps.
        for (var day = 1; day <= 7; day++)
        {
            files.Files[$"/logs/HpPairDriver_2026-01-0{day}_10-00-00.etl"] = "";
        }

        // When start reports that the session already exists, the logger leaves it running: it
        // makes only the start call and never calls enable.
        var interop = new FakeInterop { StartResult = (uint)Interop.WinErrors.ERROR_ALREADY_EXISTS };
        var logger = new HpPairEtlLogger(NullLogger<HpPairEtlLogger>.Instance,
            Options.Create(new ConstantsOptions { HpPairDriverLogsProgramDataPath = "/logs" }), interop, files);
        logger.Start();
        // Pruning removes the two oldest names, the newer of the two first, before the session
        // starts.
        Assert.Equal(["/logs/HpPairDriver_2026-01-02_10-00-00.etl", "/logs/HpPairDriver_2026-01-01_10-00-00.etl"], files.Deleted);
        Assert.StartsWith("start HpPair Event Trace Session /logs/HpPairDriver_", Assert.Single(interop.Calls));

        interop.Calls.Clear();
        interop.StartResult = 0;
        interop.EnableResult = 5;
        logger.Start();
        // Skip(1) drops the start call. An enable failure is followed by a disable and then a
        // control call on session 7, which is the stop the test name refers to.
        Assert.Equal(["enable 7 1", "enable 7 0", "control 7 1"], interop.Calls.Skip(1));
    }
}
