/*
 * Drives the service's client API end to end: a DevicesHost started with a WebSocket port and a
 * WebSocketMessageClient that registers and subscribes on connect. Incoming messages of the
 * registered types collect in an Inbox, and tests poll it for the first message of a type that
 * matches. Requests are sent on the client, and answers and errors are read back from the Inbox.
 * One test also opens a bare ClientWebSocket to send messages the server cannot handle, then shows
 * that the registered client is still served.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using static LensControlService.Devices.Tests.DevicesHost;

namespace LensControlService.Devices.Tests;

using DeviceDetached = LensServiceApi.Messages.DeviceDetached;
using DeviceState = LensServiceApi.Messages.DeviceState;

/// <summary>
/// The client API as the apps use it: the service's WebSocket server over the devices part, and
/// the project's own message client.
/// </summary>
public class ClientApiTests
{
    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port; the listener is stopped so that the
    /// service can bind the same port.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Keeps every message it receives: Next does not remove what it returns, so a later call can
    /// find the same message again.
    /// </summary>
    internal sealed class Inbox
    {
        private readonly ConcurrentQueue<JsonMessage> messages = new();

        public void Add(JsonMessage message) => messages.Enqueue(message);

        public async Task<T> Next<T>(Func<T, bool>? match = null) where T : JsonMessage
        {
            // Polls up to 200 times at 50 ms, about 10 s, and then throws a TimeoutException that
            // names the awaited type.
            for (var i = 0; i < 200; i++)
            {
                if (messages.OfType<T>().FirstOrDefault(m => match?.Invoke(m) ?? true) is { } found)
                {
                    return found;
                }

                await Task.Delay(50);
            }

            throw new TimeoutException(typeof(T).Name);
        }
    }

    /// <summary>
    /// Handlers are registered before Start, so messages that arrive right after connecting are
    /// caught. Each time Connected is raised, the client registers under the name "Test client" and
    /// subscribes to every message type that the Inbox collects.
    /// </summary>
    internal static WebSocketMessageClient Connect(int port, Inbox inbox)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [WebSocketMessageClient.PortSetting] = port.ToString() })
            .Build();
        var client = new WebSocketMessageClient(Microsoft.Extensions.Logging.Abstractions.NullLogger<WebSocketMessageClient>.Instance, configuration);
        client.RegisterMessageHandler<ClientRegistered>(inbox.Add);
        client.RegisterMessageHandler<DeviceList>(inbox.Add);
        client.RegisterMessageHandler<DeviceSettingsMetadata>(inbox.Add);
        client.RegisterMessageHandler<DeviceSettings>(inbox.Add);
        client.RegisterMessageHandler<DeviceSetting>(inbox.Add);
        client.RegisterMessageHandler<DeviceDetached>(inbox.Add);
        client.RegisterMessageHandler<ErrorOccurred>(inbox.Add);
        client.Connected += () => client.Send(new RegisterClient { Name = "Test client" }
            .SubscribeTo<ClientRegistered>().SubscribeTo<DeviceList>().SubscribeTo<DeviceSettingsMetadata>()
            .SubscribeTo<DeviceSettings>().SubscribeTo<DeviceSetting>().SubscribeTo<DeviceDetached>().SubscribeTo<ErrorOccurred>(), registerClient: true);
        client.Start();
        return client;
    }

    [Fact]
    public async Task AClientRegistersReadsAndSetsSettingsAndSeesADetach()
    {
        var port = FreePort();
        // A non-zero client API port makes StartAsync add the WebSocket server.
        var (host, _) = await StartAsync(clientApiPort: port);
        await using var _ = host;
        var inbox = new Inbox();
        using var client = Connect(port, inbox);

        Assert.Equal("Test client", (await inbox.Next<ClientRegistered>()).Name);
        // Skips any list that does not yet hold both devices.
        var list = await inbox.Next<DeviceList>(l => l.Devices.Count == 2);
        Assert.All(list.Devices, device => Assert.Equal(DeviceState.Online, device.State));

        client.Send(new GetDeviceSettingsMetadata { DeviceId = Headset });
        Assert.Contains((await inbox.Next<DeviceSettingsMetadata>(m => m.DeviceId == Headset)).Settings, s => s.Name == "Mute Reminder");
        client.Send(new DeviceSettings { DeviceId = Headset });
        Assert.Contains((await inbox.Next<DeviceSettings>(s => s.DeviceId == Headset)).Settings, s => s.Name == "Wearing Sensor" && s.ValueBool == true);

        client.Send(new SetDeviceSetting { DeviceId = Headset, Name = "Wearing Sensor", Value = false });
        Assert.False((await inbox.Next<DeviceSetting>(s => s.DeviceId == Headset && s.Setting.Name == "Wearing Sensor")).Setting.ValueBool);

        // Removing the second entry of the devices file detaches the camera, and the client is
        // told with DeviceDetached.
        host.EditDevices(file => file["Devices"]!.AsArray().RemoveAt(1));
        Assert.Equal(Camera, (await inbox.Next<DeviceDetached>()).DeviceId);
    }

    [Fact]
    public async Task UnknownDevicesRefusedWritesAndUnknownMessageTypesAreAnsweredOrIgnored()
    {
        var port = FreePort();
        var (host, _) = await StartAsync(clientApiPort: port);
        await using var _ = host;
        var inbox = new Inbox();
        using var client = Connect(port, inbox);
        await inbox.Next<ClientRegistered>();

        // A bare socket sends an unknown message type and text that is not JSON, then is disposed;
        // the requests below show the server still answers.
        using (var raw = new ClientWebSocket())
        {
            await raw.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
            await raw.SendAsync(Encoding.UTF8.GetBytes("{\"Type\":\"NoSuchMessage\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
            await raw.SendAsync(Encoding.UTF8.GetBytes("not json"), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        client.Send(new GetDeviceSettingsMetadata { DeviceId = "no-such-device" });
        // An unknown device id comes back as an ErrorOccurred that names the id.
        Assert.NotNull(await inbox.Next<ErrorOccurred>(error => error.Message.Contains("no-such-device")));
        client.Send(new SetDeviceSetting { DeviceId = Headset, Name = "No Such Setting", Value = 1 });
        var refused = await inbox.Next<ErrorOccurred>(error => error.Message.Contains("No Such Setting"));
        // A setting the headset lacks is refused with the "[NOT_SUPPORTED]" tag in the message.
        Assert.Contains("[NOT_SUPPORTED]", refused.Message);
        client.Send(new GetDeviceList());
        Assert.Equal(2, (await inbox.Next<DeviceList>()).Devices.Count);
    }
}
