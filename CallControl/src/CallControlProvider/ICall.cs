/*
 * Describes one tracked call. It exposes read-only identity and state, setters that move the call
 * between call states, and registration of softphone request dispatchers and call state listeners.
 * Of its properties, only StartTime can be written.
 */
using System;

namespace CallControl.CallControlProvider;

public interface ICall
{
    CallType Type { get; }
    CallState State { get; }
    Guid Id { get; }
    string ContactName { get; }
    DateTime StartTime { get; set; }
    Guid PluginId { get; }


    void SetCallMode(CallMode callMode);

    CallInfo GetCallInfo();
    /// <summary>
    /// Takes the id and new state of another call, passed by id rather than as an ICall.
    /// </summary>
    void OnBuddyCallStateChanged(Guid callId, CallState callState);

    void SetCallAccepted();
    void SetCallIncoming();
    void SetCallActiveAndRinging();
    void SetCallActiveOthersHeld();
    void SetCallActive();
    void SetCallEnded();
    void SetCallHeld();
    void SetCallHeldOthersHeld();
    void SetCallUnHeld();
    void SyncDeviceState();

    void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
    void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);

    void RegisterCallListener(ICallStateListener listener);
    void UnregisterCallListener(ICallStateListener listener);

    /// <summary>
    /// Pairs with UnregisterControllerEvents and takes no controller, so the implementation decides
    /// which controller's events get hooked.
    /// </summary>
    void RegisterControllerEvents();
    void UnregisterControllerEvents();
}
