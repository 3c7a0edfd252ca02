using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LensControlService.Utilities;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// The framing the service and its clients share: one JSON message per WebSocket text frame, its
/// Type naming the message.
/// </summary>
public static class JsonMessageSocket
{
    /// <summary>
    /// Hands each whole message received to handle, until the other side closes the socket.
    /// </summary>
    public static async Task ReceiveAsync(WebSocket socket, Action<string> handle, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                handle(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
    }

    /// <summary> The Type of a received message; throws when the text is not a message. </summary>
    public static string? ReadType(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.GetProperty(nameof(JsonMessage.Type)).GetString();
    }

    /// <summary>
    /// Sends the message as one text frame; the lock keeps concurrent senders' frames apart.
    /// </summary>
    public static void Send(WebSocket socket, SemaphoreSlim sendLock, JsonMessage message)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), DefaultJsonOptions.Serialize);
        sendLock.Wait();
        try
        {
            socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            sendLock.Release();
        }
    }
}
