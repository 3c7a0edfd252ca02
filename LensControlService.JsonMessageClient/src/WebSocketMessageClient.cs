using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using LensControlService.Utilities;
using LensControlService.Utilities.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// The clients' connection to the service: JSON messages over a WebSocket on this machine, each
/// text frame one message whose Type names it. Incoming messages go to the handlers registered for
/// their type; with ReconnectAutomatically the client reconnects after losing the service.
/// </summary>
public sealed class WebSocketMessageClient : IMessageClient<JsonMessage>, IDisposable
{
    /// <summary> The setting that holds the service's port. </summary>
    public const string PortSetting = "LensServiceApi:Port";
    public const int DefaultPort = 47110;

    private readonly ILogger<WebSocketMessageClient> logger;
    private readonly Uri serviceUri;
    private readonly ConcurrentDictionary<Registration, bool> registrations = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private ClientWebSocket? socket;
    private CancellationTokenSource? stop;

    public WebSocketMessageClient(ILogger<WebSocketMessageClient> logger, IConfiguration configuration)
    {
        this.logger = logger;
        // Same setting and default port as the server, so both meet without configuration.
        serviceUri = new Uri($"ws://localhost:{configuration.GetValue(PortSetting, DefaultPort)}/");
    }

    public event MessageClientEventHandler? Disconnected;
    public event MessageClientEventHandler? Connected;

    public bool IsConnected => socket?.State == WebSocketState.Open;
    public bool ReconnectAutomatically { get; set; }

    /// <summary> Milliseconds between connection attempts. </summary>
    public int ReconnectionInterval { get; set; } = 2000;

    public IMessageHandlerRegistration RegisterMessageHandler<IncomingMessageT>(Action<IncomingMessageT> handler)
        where IncomingMessageT : JsonMessage
    {
        // Each call wraps the handler in a new delegate, so every registration is its own key,
        // even for the same handler twice.
        var registration = new Registration(typeof(IncomingMessageT).Name,
            json => handler(JsonSerializer.Deserialize<IncomingMessageT>(json, DefaultJsonOptions.Deserialize)!));
        registrations[registration] = true;
        return registration;
    }

    public bool UnregisterMessageHandler(IMessageHandlerRegistration registration)
    {
        // A registration this client did not create, or one already removed, returns false.
        return registration is Registration known && registrations.TryRemove(known, out _);
    }

    public void Start()
    {
        stop = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(stop.Token));
    }

    public void Stop()
    {
        stop?.Cancel();
        // Abort ends a pending connect or receive at once.
        socket?.Abort();
    }

    /// <summary>
    /// Sends the message if connected; otherwise it is dropped, since the clients send their state
    /// again when the connection comes back. The registerClient flag needs no special handling
    /// here: messages are not encrypted.
    /// </summary>
    public void Send<OutgoingMessageT>(OutgoingMessageT message, bool registerClient = false) where OutgoingMessageT : JsonMessage
    {
        // RunAsync replaces the field on each attempt. The local copy keeps the state check and
        // the send on the same socket.
        var current = socket;
        if (current?.State != WebSocketState.Open)
        {
            logger.LogWarning("Not connected to the service, {Type} not sent", message.Type);
            return;
        }

        try
        {
            JsonMessageSocket.Send(current, sendLock, message);
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            logger.LogWarning(exception, "Sending {Type} failed", message.Type);
        }
    }

    public void Dispose()
    {
        Stop();
        socket?.Dispose();
        stop?.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        do
        {
            socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(serviceUri, cancellationToken);
                logger.LogInformation("Connected to the service at {Uri}", serviceUri);
                Connected?.Invoke();
                await JsonMessageSocket.ReceiveAsync(socket, Dispatch, cancellationToken);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or HttpRequestException)
            {
                logger.LogDebug(exception, "Connection to the service at {Uri} ended", serviceUri);
            }

            // Decided before Dispose, from the socket's own end state. Disconnected is raised only
            // for a socket that got a close status or ended closed or aborted.
            var wasConnected = socket.CloseStatus.HasValue || socket.State is WebSocketState.Aborted or WebSocketState.Closed;
            socket.Dispose();
            if (wasConnected)
            {
                Disconnected?.Invoke();
            }

            if (ReconnectAutomatically && !cancellationToken.IsCancellationRequested)
            {
                // The continuation swallows the cancellation, so Stop ends the wait without
                // throwing; the loop condition then ends the run.
                await Task.Delay(ReconnectionInterval, cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            }
        }
        while (ReconnectAutomatically && !cancellationToken.IsCancellationRequested);
    }

    private void Dispatch(string json)
    {
        try
        {
            var type = JsonMessageSocket.ReadType(json);
            // A handler that throws skips the handlers after it for that message; the exception is
            // logged below.
            foreach (var registration in registrations.Keys.Where(r => r.MessageType == type))
            {
                registration.Handle(json);
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Handling a message from the service failed: {Json}", json);
        }
    }

    private sealed record Registration(string MessageType, Action<string> Handle) : IMessageHandlerRegistration;
}
