/*
 * Tests the pair app through its real start path, MauiProgram.ReadCommandLine then Start on
 * bUnit's services, rendering Routes. Each test has a temporary devices file of simulated
 * Bluetooth devices, an in-memory configuration pointing at that file and at FakeService's port,
 * and a RecordingEnvironment that queues exit codes instead of exiting. Pages are driven by
 * data-test selectors and NavigationManager; the app closing shows as an entry in exits.
 * FakeService is a minimal ASP.NET Core WebSocket server that records each registration name and
 * replies ClientRegistered unless Answer is false.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Bunit;
using Bunit.TestDoubles;
using LensControlService.BluetoothPairing;
using LensControlService.Utilities.Wrappers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValviFen.Pages;
using Windows.Devices.Enumeration;

namespace ValviFen.Tests;

/// <summary>
/// The pair app as its host joins it: command line, services, the connection to a service on this machine, and
/// the pages through the Router, with the simulated Bluetooth devices of a temporary devices file.
/// </summary>
public sealed class ValviFenTests : BunitContext
{
    /// <summary>
    /// Written to the devices file by the constructor and passed as the first command-line argument
    /// in most tests.
    /// </summary>
    private const string Mac = "aa:bb:cc:dd:ee:01";
    private readonly string devicesFile = Path.GetTempFileName();
    private readonly FakeService service = new();
    private readonly ConcurrentQueue<int> exits = new();
    /// <summary>
    /// The IConfiguration factory below builds from this dictionary when first resolved, so a
    /// test's changes made before Start take effect.
    /// </summary>
    private readonly Dictionary<string, string?> settings = new()
    {
        ["TimeForAppToRegisterInSeconds"] = "5",
        ["ApplicationTimerIntervalInSeconds"] = "60",
        ["BluetoothStandIn:PairingMilliseconds"] = "0",
    };

    public ValviFenTests()
    {
        WriteDevices(Mac);
        settings["BluetoothStandIn:DevicesFile"] = devicesFile;
        settings["LensServiceApi:Port"] = service.Port.ToString();
        Services.AddSingleton<IConfiguration>(_ => new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        Services.AddValviFen();
        // Registered after AddValviFen so this is the IEnvironment resolved; Exit only queues the
        // code.
        Services.AddSingleton<IEnvironment>(new RecordingEnvironment(exits));
    }

    [Fact]
    public void StartPage_ShowsTheCommandLineDevice_WithConnectAndNoThanks()
    {
        var page = Start(Mac, "44072", "2");

        // The command line's device is shown with the headset image, a Connect link to /Pairing,
        // and No thanks, which exits with code 0.
        Assert.Equal("images/Devices/headset.png", page.Find("[data-test=deviceImageWithButtons-img-deviceImage]").GetAttribute("src"));
        Assert.Equal("/Pairing", page.Find("[data-test=deviceImageWithButtons-button-connect]").GetAttribute("href"));
        Assert.Equal("Connect", page.Find(".connect-button").TextContent);
        page.Find("[data-test=deviceImageWithButtons-button-nothanks]").Click();
        Assert.Equal([0], exits);
    }

    [Fact]
    public void Connect_PairsTheSimulatedDevice_AndShowsSuccess()
    {
        var page = Start(Mac, "44072");
        // Navigation follows the Connect link's own href rather than a hard-coded route.
        Services.GetRequiredService<NavigationManager>().NavigateTo(page.Find("[data-test=deviceImageWithButtons-button-connect]").GetAttribute("href")!);

        page.WaitForAssertion(() => page.Find("[data-test=deviceImageWithButtons-button-polystudio]"), TimeSpan.FromSeconds(5));
        Assert.Equal("/SuccessfulPairing", new Uri(Services.GetRequiredService<NavigationManager>().Uri).AbsolutePath);
        Assert.Equal("User Guide", page.Find(".user-guide-button").TextContent);
        page.Find("[data-test=deviceImageWithButtons-button-polystudio]").Click();
        Assert.Equal([0], exits);
    }

    [Fact]
    public void PairingAnUnknownDevice_ShowsFailure_RetriesOnce_AndStillClosesWhenTheDeviceGoes()
    {
        // This MAC is not in the devices file, so pairing fails and the try-again link carries
        // false.
        var page = Start("aa:bb:cc:dd:ee:02", "44072");
        var navigation = Services.GetRequiredService<BunitNavigationManager>();
        navigation.NavigateTo("/Pairing");

        page.WaitForAssertion(() => Assert.Equal("/Pairing/false", page.Find("[data-test=failedPairing-anchor-tryAgain]").GetAttribute("href")), TimeSpan.FromSeconds(5));
        Assert.Contains("Pairing unsuccessful", page.Markup);
        // The countdown retries once; the retry's failure stays on the page.
        page.WaitForAssertion(() => Assert.EndsWith("/FailedPairing/false", navigation.History.First().Uri), TimeSpan.FromSeconds(8));
        Assert.Contains(navigation.History, entry => entry.Uri.EndsWith("/Pairing/false"));

        // The watcher paused while pairing runs again: the device coming and going closes the app.
        WriteDevices("aa:bb:cc:dd:ee:02");
        Thread.Sleep(1500);
        WriteDevices();
        WaitUntil(() => exits.Count > 0);
    }

    [Fact]
    public void App_RegistersWithTheService_AndClosesWhenTheServiceGoes()
    {
        // A 0.5 s registration window; the 1 s sleep shows a registered app stays open past it,
        // then Drop aborts the socket and the app exits.
        settings["TimeForAppToRegisterInSeconds"] = "0.5";
        Start(Mac, "44072");

        WaitUntil(() => service.Registered.Contains("ValviFen_aa:bb:cc:dd:ee:01_44072"));
        Thread.Sleep(1000);
        Assert.Empty(exits);
        service.Drop();
        WaitUntil(() => exits.Count > 0);
    }

    [Fact]
    public void App_ClosesWhenTheServiceDoesNotRegisterIt()
    {
        // With no ClientRegistered reply the app exits once the 0.3 s window passes, having sent
        // exactly one registration.
        service.Answer = false;
        settings["TimeForAppToRegisterInSeconds"] = "0.3";
        Start(Mac, "44072");

        WaitUntil(() => exits.Count > 0);
        Assert.Single(service.Registered);
    }

    [Fact]
    public void App_ClosesWhenTheDeviceIsRemoved()
    {
        Start(Mac, "44072");
        // The pause lets the watcher see the device before the file is emptied.
        Thread.Sleep(300);

        WriteDevices();
        WaitUntil(() => exits.Count > 0);
    }

    [Fact]
    public void App_ClosesAfterItsIdleTime()
    {
        settings["ApplicationTimerIntervalInSeconds"] = "0.2";
        Start(Mac, "44072");

        WaitUntil(() => exits.Count > 0);
    }

    /// <summary>
    /// Paired and AlreadyPaired lead to success; NotPaired and PairingCanceled to
    /// /FailedPairing/true; Failed with FirstTry "false" to /FailedPairing/false; a thrown
    /// exception (null row) to /FailedPairing/true.
    /// </summary>
    [Theory]
    [InlineData(DevicePairingResultStatus.Paired, null, "/SuccessfulPairing")]
    [InlineData(DevicePairingResultStatus.NotPaired, null, "/FailedPairing/true")]
    [InlineData(DevicePairingResultStatus.AlreadyPaired, null, "/SuccessfulPairing")]
    [InlineData(DevicePairingResultStatus.PairingCanceled, null, "/FailedPairing/true")]
    [InlineData(DevicePairingResultStatus.Failed, "false", "/FailedPairing/false")]
    [InlineData(null, null, "/FailedPairing/true")]
    public void PairingResult_ShowsItsOverlay_AndLeadsToItsPage(DevicePairingResultStatus? result, string? firstTry, string route)
    {
        var pairing = new TaskCompletionSource<DevicePairingResultStatus>();
        // Registered before Start so it replaces the app's pairer; the pending task keeps the page
        // in its loading state until the test completes it.
        Services.AddSingleton<IBluetoothPair>(new FakePair(pairing.Task));
        Start(Mac, "44072");
        var page = Render<Pairing>(parameters => parameters.Add(p => p.FirstTry, firstTry));

        // Find throws when nothing matches, so this asserts the loading overlay is shown before
        // any result arrives.
        page.Find("[data-test=deviceImageWithButtons-img-loading]");
        if (result is { } status)
        {
            pairing.SetResult(status);
        }
        else
        {
            pairing.SetException(new InvalidOperationException("pairing broke"));
        }

        var navigation = Services.GetRequiredService<BunitNavigationManager>();
        page.WaitForAssertion(() => Assert.EndsWith(route, navigation.History.First().Uri), TimeSpan.FromSeconds(5));
        // Every outcome navigates with ForceLoad, and only the success route shows the success
        // image.
        Assert.True(navigation.History.First().Options.ForceLoad);
        Assert.Equal(route == "/SuccessfulPairing", page.FindAll("[data-test=deviceImageWithButtons-img-successful]").Count == 1);
    }

    /// <summary>
    /// Starts the app as its host does, with this command line, and renders its Router.
    /// </summary>
    private IRenderedComponent<Routes> Start(params string[] commandLine)
    {
        // The command line is read first so Start registers services with it.
        MauiProgram.ReadCommandLine(commandLine);
        MauiProgram.Start(Services);
        return Render<Routes>();
    }

    private void WriteDevices(params string[] macAddresses)
    {
        // Produces {"Devices":[{"Data":{"Enumerator":"Bluetooth","DeviceAddress":mac}}]}; called
        // with no addresses it writes an empty list, which removes all devices.
        var devices = macAddresses.Select(mac => new { Data = new { Enumerator = "Bluetooth", DeviceAddress = mac } });
        File.WriteAllText(devicesFile, JsonSerializer.Serialize(new { Devices = devices }));
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // Polls for up to 10 seconds; a timeout fails the assertion.
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));
    }

    protected override void Dispose(bool disposing)
    {
        // bUnit's context is disposed first, then the fake server, then the temporary devices
        // file.
        base.Dispose(disposing);
        service.DisposeAsync().AsTask().Wait();
        File.Delete(devicesFile);
    }

    private sealed class RecordingEnvironment(ConcurrentQueue<int> exits) : IEnvironment
    {
        public void Exit(int exitCode) => exits.Enqueue(exitCode);
    }

    private sealed class FakePair(Task<DevicePairingResultStatus> result) : IBluetoothPair
    {
        public Task<DevicePairingResultStatus> PairAsync(string macAddress, string pairingType) => result;
    }

    /// <summary>
    /// The service's end of the client API: answers RegisterClient with ClientRegistered unless told not to, and
    /// drops its connections on Drop.
    /// </summary>
    private sealed class FakeService : IAsyncDisposable
    {
        private readonly WebApplication app;
        private readonly CancellationTokenSource dropped = new();

        public FakeService()
        {
            // Same free-port trick: port 0, read the chosen port, release it for the web app.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://localhost:{Port}");
            app = builder.Build();
            app.UseWebSockets();
            // Every request goes to ServeAsync, with no routing, and is accepted as a WebSocket.
            app.Run(ServeAsync);
            app.StartAsync().Wait();
        }

        public int Port { get; }
        public bool Answer { get; set; } = true;
        public ConcurrentQueue<string> Registered { get; } = new();

        public void Drop() => dropped.Cancel();

        public async ValueTask DisposeAsync()
        {
            dropped.Cancel();
            await app.DisposeAsync();
        }

        /// <summary>
        /// Each receive is parsed as one JSON message from the bytes that receive returned; its
        /// Name is recorded and, if Answer is set, echoed back in a ClientRegistered reply.
        /// </summary>
        private async Task ServeAsync(HttpContext context)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[4096];
            try
            {
                while (true)
                {
                    // Drop or dispose cancels this receive; the catch then aborts the socket, so
                    // the client sees its connection lost.
                    var received = await socket.ReceiveAsync(buffer, dropped.Token);
                    using var message = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
                    var name = message.RootElement.GetProperty("Name").GetString()!;
                    Registered.Enqueue(name);
                    if (Answer)
                    {
                        var reply = JsonSerializer.SerializeToUtf8Bytes(new { Type = "ClientRegistered", Name = name });
                        await socket.SendAsync(reply, WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                socket.Abort();
            }
        }
    }
}
