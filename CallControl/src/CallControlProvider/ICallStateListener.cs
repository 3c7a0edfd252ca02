/*
 * Observer callback for call state changes, keyed by plugin id and call id.
 */
using System;

namespace CallControl.CallControlProvider;

public interface ICallStateListener
{
    void OnCallStateChanged(Guid pluginId, Guid callId, CallState callState);
}
