/*
 * Test doubles for the app's outside connections, plus a polling helper. FakeMessageClient takes
 * the service's place: it stores the app's handlers by message type name, Deliver feeds them, and
 * whatever the app sends is queued in Sent for WaitFor to find. JabberPipeClient connects to the
 * plugin's named pipe as the softphone would and reads fixed-size frames into a blocking queue on
 * a background task. Wait.For is the polling loop both rely on for replies that arrive on other
 * threads.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using CallControl.Plugin.Jabber;
using LensControlService.JsonMessageClient;
using IMessageHandlerRegistration = LensControlService.IMessageHandlerRegistration;
using LensControlService.Utilities.Messaging;

namespace CallControl.Tests;

/// <summary>
/// The service's side of the app's message client, in memory: what the app sends is recorded, and the test delivers
/// what the service would send.
/// </summary>
public sealed class FakeMessageClient : IMessageClient<JsonMessage>
{
    private readonly ConcurrentDictionary<string, Action<JsonMessage>> handlers = new();

    public ConcurrentQueue<JsonMessage> Sent { get; } = new();
    public event MessageClientEventHandler? Disconnected;
    public event MessageClientEventHandler? Connected;
    public bool IsConnected { get; private set; }
    public bool ReconnectAutomatically { get; set; }
    public int ReconnectionInterval { get; set; }

    public IMessageHandlerRegistration RegisterMessageHandler<T>(Action<T> handler) where T : JsonMessage
    {
        // Handlers are keyed by class name, and Deliver looks them up by message.Type. Deliver
        // therefore throws when a message's Type differs from its class name or no handler exists
        // for it. Registering a type again replaces its handler.
        handlers[typeof(T).Name] = message => handler((T)message);
        return null!;
    }

    public bool UnregisterMessageHandler(IMessageHandlerRegistration registration) => false;
    public void Start() { }
    public void Stop() => Disconnected?.Invoke();
    /// <summary>
    /// Every message is queued whatever registerClient says; messages leave the queue only when a
    /// test clears Sent.
    /// </summary>
    public void Send<T>(T message, bool registerClient = false) where T : JsonMessage => Sent.Enqueue(message);

    public void Connect()
    {
        IsConnected = true;
        Connected?.Invoke();
    }

    public void Deliver(JsonMessage message) => handlers[message.Type](message);

    /// <summary>
    /// Returns the last sent message of type T that matches, or the last of that type when match is
    /// null, polling until one appears.
    /// </summary>
    public T WaitFor<T>(Func<T, bool>? match = null) where T : JsonMessage =>
        Wait.For(() => Sent.OfType<T>().LastOrDefault(m => match?.Invoke(m) ?? true), typeof(T).Name);
}

/// <summary>
/// The Jabber connector's end of the plugin's pipe, speaking its wire frames.
/// </summary>
public sealed class JabberPipeClient : IDisposable
{
    private readonly NamedPipeClientStream pipe = new(".", "plt_jabber_pipe", PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    public BlockingCollection<JabberMessage> Received { get; } = new();

    public JabberPipeClient()
    {
        // Waits up to 10 seconds for the plugin to open its end, then throws TimeoutException.
        pipe.Connect(10000);
        _ = Task.Run(async () =>
        {
            // One JabberMessage per frame: each read takes exactly the struct's marshalled size.
            var frame = new byte[Marshal.SizeOf<JabberMessage>()];
            try
            {
                while (true)
                {
                    await pipe.ReadExactlyAsync(frame);
                    Received.Add(JabberUtils.DeserializeJabberMessage(frame));
                }
            }
            catch (Exception)
            {
                // When the pipe closes, ReadExactlyAsync ends with an exception, which marks
                // Received complete. Tests take that as the sign that the plugin has let go of the
                // pipe.
                Received.CompleteAdding();
            }
        });
    }

    public void Send(MessageType type, JabberCallState state, DeviceState device = DeviceState.DeviceAdded, uint callId = 0)
    {
        // Fields the test does not set are filled with empty strings and 64-byte arrays, and
        // device defaults to DeviceAdded.
        pipe.Write(JabberUtils.SerializeJabberMessage(new JabberMessage
        {
            msgId = type, state = state, device = device, id = callId, devicePath = "", name = "", number = "",
            option = new byte[64], value = new byte[64], pid = 1,
        }));
    }

    /// <summary>
    /// Returns the next message the plugin sends with the given call state, skipping others.
    /// </summary>
    public JabberMessage Expect(JabberCallState state)
    {
        // Each message gets its own 10-second wait, and non-matching messages are discarded. The
        // wait also ends once Received is completed and empty.
        while (Received.TryTake(out var message, TimeSpan.FromSeconds(10)))
        {
            if (message.state == state)
            {
                return message;
            }
        }
        throw new TimeoutException($"Jabber did not get {state}");
    }

    public void Dispose() => pipe.Dispose();
}

public static class Wait
{
    public static T For<T>(Func<T?> probe, string what, int seconds = 10)
    {
        // Polls every 50 ms until the deadline. A result counts when it is neither null nor the
        // boolean false: a bool probe must return true, and a reference probe any non-null value,
        // which is then returned.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value && !value.Equals(false))
            {
                return value;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException($"Waited in vain for {what}");
    }
}
