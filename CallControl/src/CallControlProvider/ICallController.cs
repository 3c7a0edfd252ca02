/*
 * Drives a controlled device through call states and reports its requests back. The state methods
 * and MakeTransitionToState push state out to the device, while the parameterless events bring
 * answer, terminate, reject, hold, resume, redial, flash and mute requests in.
 */
using System;
using CallControlSDK;

namespace CallControl.CallControlProvider;

public interface ICallController : IDisposable
{
    void Idle();
    void Incoming();
    void Outgoing();
    void Active();
    void ActiveAndIncoming();
    void ActiveAndHeld();
    void Held();
    void Muted();
    void Unmuted();

    void MakeTransitionToState(CallState state);

    event Action Answer;
    event Action Terminate;
    event Action Reject;
    event Action Hold;
    event Action Resume;
    event Action Redial;
    event Action Flash;
    event Action Mute;
    event Action Unmute;

    event System.Action<InternalEvent> InternalEventReceived;
}
