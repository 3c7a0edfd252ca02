/*
 * Sets a call's state by call id alone, with no plugin id.
 */
using System;

namespace CallControl.CallManager;

public interface ICallStateController
{
    void SetCallAccepted(Guid callId);
    void SetCallEnded(Guid callId);
    void SetCallHeld(Guid callId);
    void SetCallUnHeld(Guid callId);
}
