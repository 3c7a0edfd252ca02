/*
 * Receives call events that name both the plugin and the call. OnCallMuted also passes the new
 * mute flag.
 */
using System;

namespace CallControl.CallManager;

public interface ICallEventHandler
{   
    void OnCallAccepted(Guid pluginId, Guid callId);
    void OnCallAcceptedOrDeclined(Guid pluginId, Guid callId);
    void OnCallEnded(Guid pluginId, Guid callId);
    void OnCallHeld(Guid pluginId, Guid callId);
    void OnCallUnHeld(Guid pluginId, Guid callId);
    void OnCallMuted(Guid pluginId, Guid callId, bool isMute);
}
