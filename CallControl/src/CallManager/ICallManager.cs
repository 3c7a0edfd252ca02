/*
 * Combines handling of plugin call events, call state setters and state listening. It adds call
 * creation, dispatcher registration and active-device handling per plugin. Subscribers receive
 * CallInfo through CallControlEvent and an in-call flag through InCallStateChanged.
 */
using CallControl.CallControlProvider;
using CallControl.Plugins;
using System;

namespace CallControl.CallManager;

public interface ICallManager : ICallEventHandler, ICallStateController, ICallStateListener
{
    event Action<CallInfo> CallControlEvent;
    event Action<bool> InCallStateChanged;

    void OnIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, 
                        Uri contactImage, string callDetails, Uri ringtone);
    void OnOutgoingCall(Guid pluginId, Guid callId, string contactName);
    /// <summary>
    /// Ends the call named by callId and creates an outgoing call in a single call.
    /// </summary>
    void OnEndCallAndCreateOutgoingCall(Guid pluginId, Guid callId, string contactName);

    void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
    void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);

    void OnActiveDeviceReset(Guid pluginId, IDevice device);

    void SetActiveDevice(Guid pluginId, IDevice device);
    void OnPluginEndAllCalls(Guid pluginId);
}
