namespace LensControlService;

/// <summary>
/// The handle that RegisterMessageHandler returns and UnregisterMessageHandler takes back; both
/// message client contracts (Interfaces and Utilities.Messaging) share it.
/// </summary>
public interface IMessageHandlerRegistration
{
    /// <summary> The message type the handler was registered for. </summary>
    string MessageType { get; }
}
