/*
 * Client for typed messages whose base type implements IMessage. It raises Connected and
 * Disconnected, dispatches incoming messages to handlers registered per message subtype, and can
 * reconnect automatically at a set interval.
 */
using System;

namespace LensControlService.Utilities.Messaging
{
    public interface IMessageClient<MessageBaseT> where MessageBaseT : IMessage
    {
        event MessageClientEventHandler Disconnected;
        event MessageClientEventHandler Connected;
        bool IsConnected { get; }
        /// <summary>
        /// The returned registration is the key that UnregisterMessageHandler takes to remove this
        /// handler.
        /// </summary>
        IMessageHandlerRegistration RegisterMessageHandler<IncomingMessageT>(Action<IncomingMessageT> handler) where IncomingMessageT : MessageBaseT;
        bool UnregisterMessageHandler(IMessageHandlerRegistration registration);
        bool ReconnectAutomatically { get; set; }
        int ReconnectionInterval { get; set; }
        void Start();
        void Stop();
        void Send<OutgoingMessageT>(OutgoingMessageT message, bool registerClient = false) where OutgoingMessageT : MessageBaseT;
    }

    /// <summary>
    /// Has no parameters, so subscribers get no sender or state.
    /// </summary>
    public delegate void MessageClientEventHandler();
}
