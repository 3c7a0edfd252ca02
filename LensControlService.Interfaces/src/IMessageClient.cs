using System;

namespace LensControlService.Interfaces;

/// <summary>
/// Type names the message kind that handlers are registered for.
/// </summary>
public interface IMessage
{
    string Type { get; }
}

public delegate void MessageClientEventHandler();

/// <summary>
/// Handlers are registered per message type constrained to MessageBaseT; keep the returned
/// registration, since it is the only way to unregister.
/// </summary>
public interface IMessageClient<MessageBaseT> where MessageBaseT : IMessage
{
    /// <summary> Returns the connection status of the client </summary>
    bool IsConnected { get; }

    /// <summary> This flag determines whether the client should reconnect automatically </summary>
    bool ReconnectAutomatically { get; set; }

    /// <summary> Determines the time (in milliseconds) the client will wait before attempting to reconnect upon disconnection </summary>
    int ReconnectionInterval { get; set; }

    /// <summary> This event is raised every time the client gets disconnected </summary>
    event MessageClientEventHandler Disconnected;

    /// <summary> This event is raised every time the client gets connected </summary>
    event MessageClientEventHandler Connected;

    /// <summary> Registers a message handler for a particular type of message </summary>
    IMessageHandlerRegistration RegisterMessageHandler<IncomingMessageT>(Action<IncomingMessageT> handler) where IncomingMessageT : MessageBaseT;    

    /// <summary> Unregisters a message handler </summary>
    /// <remarks> Pass in the registration object returned by RegisterMessageHandler in order to unregister </remarks>
    bool UnregisterMessageHandler(IMessageHandlerRegistration registration);

    /// <summary> Starts the client </summary>
    void Start();

    /// <summary> Stops the client </summary>
    void Stop();

    /// <summary> Sends a message out the client </summary>
    void Send<OutgoingMessageT>(OutgoingMessageT message, bool bypassEncryption = false) where OutgoingMessageT : MessageBaseT;
}
