/*
 * VoipCall keeps one call's state, pushes each state change to the headset controller, and turns
 * the controller's button events into requests to every registered softphone dispatcher. The flag
 * controllerEventsRegistered means both "subscribed to the controller" and "this call is current":
 * Apply reads it to decide whether the headset follows. callLock guards that flag and both
 * listener lists. Headset pushes, listener callbacks and dispatcher sends all run on copies,
 * outside the lock. The constructor subscribes, so a call is current from creation. SetCallEnded
 * unsubscribes only after its Idle push has been decided.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider
{
    /// <summary>
    /// One call as the headset sees it. State changes from the call manager are pushed to the controller, and the
    /// controller's button events become requests to the softphone dispatchers. Only the current call (the last one
    /// the call manager added) listens to the controller and drives it; a new call starts as the current one, and a
    /// call that ends stops listening.
    /// </summary>
    public class VoipCall : ICall
    {
        /// <summary>
        /// The headset-side controller: this call sets its state through it and subscribes to its
        /// button events.
        /// </summary>
        private readonly ICallController controller;
        private readonly ILogger<VoipCall> logger;
        /// <summary>
        /// Guards controllerEventsRegistered and both listener lists. State is also written under
        /// it in Apply.
        /// </summary>
        private readonly object callLock = new();
        private readonly List<ISoftphoneRequestDispatcher> requestListeners = [];
        private readonly List<ICallStateListener> stateListeners = [];
        /// <summary>
        /// True between RegisterControllerEvents and UnregisterControllerEvents. Apply pushes to
        /// the headset only while it is true.
        /// </summary>
        private bool controllerEventsRegistered;
        private CallMode callMode = CallMode.SingleCall;

        public VoipCall(ICallController controller, Guid pluginId, Guid callId, string contactName, CallType type, ILogger<VoipCall> logger)
        {
            this.controller = controller;
            this.logger = logger;
            PluginId = pluginId;
            Id = callId;
            ContactName = contactName;
            Type = type;
            // Any type other than IncomingCall starts as Outgoing, so an unknown type is treated
            // as outgoing.
            State = type == CallType.IncomingCall ? CallState.Incoming : CallState.Outgoing;
            // Kept in UTC because GetCallInfo subtracts it from DateTime.UtcNow. A caller setting
            // StartTime must also use UTC, or the duration is off by the local offset.
            StartTime = DateTime.UtcNow;
            // Subscribing here makes a new call current at once. Its first button press is routed
            // to this call.
            RegisterControllerEvents();
        }

        public CallType Type { get; }
        public CallState State { get; private set; }
        public Guid Id { get; }
        public string ContactName { get; }
        public DateTime StartTime { get; set; }
        public Guid PluginId { get; }

        public void SetCallMode(CallMode callMode)
        {
            this.callMode = callMode;
        }

        public CallInfo GetCallInfo()
        {
            // The duration is whole milliseconds with the fraction truncated: 1.5 s after
            // StartTime gives 1500. StateName collapses states: Ended becomes Disconnected, the
            // three pre-answer states become Unknown, and any other state, OnHold included,
            // reports as Active.
            return new CallInfo
            {
                PluginGuid = PluginId,
                Id = Id.ToString(),
                Direction = Type == CallType.IncomingCall ? CallDirection.Incoming : CallDirection.Outgoing,
                DurationMilliseconds = (int)(DateTime.UtcNow - StartTime).TotalMilliseconds,
                LineType = CallLineType.Unknown,
                StateName = State switch
                {
                    CallState.Ended => CallStateName.Disconnected,
                    CallState.Unknown or CallState.Incoming or CallState.Outgoing => CallStateName.Unknown,
                    _ => CallStateName.Active,
                },
                UserAction = CallUserAction.Unknown,
            };
        }

        public void OnBuddyCallStateChanged(Guid callId, CallState callState)
        {
            // A buddy call's change is only logged; this call's State and the headset are left as
            // they are.
            logger.LogDebug("Call {Id}: call {BuddyId} is now {State}", Id, callId, callState);
        }

        /// <summary>
        /// Accepting, becoming active and being unheld all land in the same Active state and
        /// headset push.
        /// </summary>
        public void SetCallAccepted() => Apply(CallState.Active, c => c.Active());
        public void SetCallIncoming() => Apply(CallState.Incoming, c => c.Incoming());
        public void SetCallActiveAndRinging() => Apply(CallState.ActiveAndIncoming, c => c.ActiveAndIncoming());
        /// <summary>
        /// The call state records that others are held, and the headset gets its combined
        /// active-and-held state.
        /// </summary>
        public void SetCallActiveOthersHeld() => Apply(CallState.ActiveOthersHeld, c => c.ActiveAndHeld());
        public void SetCallActive() => Apply(CallState.Active, c => c.Active());
        public void SetCallHeld() => Apply(CallState.OnHold, c => c.Held());
        /// <summary>
        /// The headset gets the same Held push as plain OnHold, so it cannot tell the two apart.
        /// </summary>
        public void SetCallHeldOthersHeld() => Apply(CallState.OnHoldOthersHeld, c => c.Held());
        public void SetCallUnHeld() => Apply(CallState.Active, c => c.Active());

        public void SetCallEnded()
        {
            // Apply runs first, while the flag is still set, so a current call sends Idle to the
            // headset. Unsubscribing afterwards stops an ended call from forwarding further button
            // presses.
            Apply(CallState.Ended, c => c.Idle());
            UnregisterControllerEvents();
        }

        /// <summary>
        /// Puts the headset in this call's state, for a call that has just become current again.
        /// </summary>
        public void SyncDeviceState()
        {
            logger.LogInformation("Call {Id}: sync device state {State}", Id, State);
            // Only sets the headset state; it does not subscribe to controller events, which
            // RegisterControllerEvents does.
            controller.MakeTransitionToState(State);
        }

        public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            // List.Add allows duplicates. A dispatcher added twice receives every request twice.
            lock (callLock) requestListeners.Add(listener);
        }

        public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            // Removes only the first occurrence and does nothing when the listener is absent.
            lock (callLock) requestListeners.Remove(listener);
        }

        public void RegisterCallListener(ICallStateListener listener)
        {
            lock (callLock) stateListeners.Add(listener);
        }

        public void UnregisterCallListener(ICallStateListener listener)
        {
            lock (callLock) stateListeners.Remove(listener);
        }

        public void RegisterControllerEvents()
        {
            // The check-and-set under the lock makes a second call return early. Subscribing twice
            // would fire each handler twice and send duplicate requests.
            lock (callLock)
            {
                if (controllerEventsRegistered)
                {
                    return;
                }
                controllerEventsRegistered = true;
            }
            controller.Answer += OnAnswer;
            controller.Terminate += OnTerminate;
            controller.Reject += OnReject;
            controller.Hold += OnHold;
            controller.Resume += OnResume;
            controller.Flash += OnFlash;
            controller.Mute += OnMute;
            controller.Unmute += OnUnmute;
        }

        public void UnregisterControllerEvents()
        {
            // Mirrors RegisterControllerEvents: unregistering an already unsubscribed call is a
            // no-op.
            lock (callLock)
            {
                if (!controllerEventsRegistered)
                {
                    return;
                }
                controllerEventsRegistered = false;
            }
            controller.Answer -= OnAnswer;
            controller.Terminate -= OnTerminate;
            controller.Reject -= OnReject;
            controller.Hold -= OnHold;
            controller.Resume -= OnResume;
            controller.Flash -= OnFlash;
            controller.Mute -= OnMute;
            controller.Unmute -= OnUnmute;
        }

        /// <summary>
        /// Records the new state and tells the listeners; the headset follows only while this call is current.
        /// </summary>
        private void Apply(CallState state, Action<ICallController> push)
        {
            bool current;
            ICallStateListener[] listeners;
            // State, the current flag and a copy of the listeners are taken together under the
            // lock. A listener that registers or unregisters during its callback therefore cannot
            // change the list being walked.
            lock (callLock)
            {
                State = state;
                current = controllerEventsRegistered;
                listeners = [.. stateListeners];
            }

            logger.LogInformation("Call {Id}: {State}{Pushed}", Id, state, current ? "" : " (not current, headset unchanged)");
            // A call that is not current still records its state and notifies listeners; only the
            // headset is left alone.
            if (current)
            {
                push(controller);
            }
            // Listeners hear the change after the headset push, in registration order.
            foreach (var listener in listeners)
            {
                listener.OnCallStateChanged(PluginId, Id, state);
            }
        }

        private void Request(string name, Action<ISoftphoneRequestDispatcher> send)
        {
            ISoftphoneRequestDispatcher[] listeners;
            // Copied under the lock for the same reason as in Apply; the sends then run without
            // holding callLock.
            lock (callLock) listeners = [.. requestListeners];

            logger.LogInformation("Call {Id}: headset requests {Request}", Id, name);
            foreach (var listener in listeners)
            {
                send(listener);
            }
        }

        /// <summary>
        /// Each button event becomes one request per dispatcher, carrying this call's plugin id and
        /// call id.
        /// </summary>
        private void OnAnswer() => Request("answer", l => l.SendAnswerCallRequest(PluginId, Id));
        private void OnTerminate() => Request("end", l => l.SendEndCallRequest(PluginId, Id));
        private void OnReject() => Request("reject", l => l.SendRejectCallRequest(PluginId, Id));
        private void OnHold() => Request("hold", l => l.SendHoldCallRequest(PluginId, Id));
        private void OnResume() => Request("resume", l => l.SendResumeCallRequest(PluginId, Id));
        private void OnFlash() => Request("flash", l => l.SendFlashRequest(PluginId, Id));
        /// <summary>
        /// Mute requests carry only the plugin id and the flag, not the call id.
        /// </summary>
        private void OnMute() => Request("mute", l => l.SendSetMuteRequest(PluginId, true));
        private void OnUnmute() => Request("unmute", l => l.SendSetMuteRequest(PluginId, false));
    }
}
