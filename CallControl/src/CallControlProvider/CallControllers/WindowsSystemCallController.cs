/*
 * Mirrors plugin calls as Windows VoIP calls through the system VoipCallCoordinator, so the OS
 * call UI and the app agree on call state. CreateVoipCall requests an incoming or outgoing OS call
 * and makes it the current device control, keeping the previous one as a single retained context.
 * OS requests for answer, reject, end, hold and resume arrive as VoipPhoneCall events, update the
 * tracked state under syncLock, and then raise the matching public event. App-side calls such as
 * Active, Held and Idle push state back to the OS through MakeTransitionToState. The microphone is
 * opened when the first call control appears and closed when none remain.
 */
using CallControl.CallControlProvider;
using CallControl.Plugins;
using CallControlSDK;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Calls;

namespace CallControlProvider.CallControllers
{
    internal class WindowsSystemCallController : ICallController, IDisposable
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger logger;
        /// <summary>
        /// Shown as the service name on every OS call requested here, whether incoming, outgoing or
        /// recreated.
        /// </summary>
        private readonly static string callServiceName = "Valnenex Call Control Service";
        /// <summary>
        /// Fetched once in the constructor; every OS call in this class is requested from this
        /// coordinator.
        /// </summary>
        private readonly VoipCallCoordinator voipCallCoordinator;
        /// <summary>
        /// Opened when a call control appears and none is current yet, and closed when the last one
        /// goes. Connect and Disconnect are only forwarded from ConnectToController and
        /// DisconnectController.
        /// </summary>
        private readonly IMicrophoneController microphoneController;

        /// <summary>
        /// Each of these is raised after the matching OS request has been applied to the tracked
        /// state and the lock has been released. It is not raised when the handler finds no current
        /// call to act on.
        /// </summary>
        public event Action Answer;
        public event Action Terminate;
        public event Action Reject;
        public event Action Hold;
        public event Action Resume;
        public event Action Redial;
        public event Action Flash;
        public event Action Mute;
        public event Action Unmute;
        public event Action<InternalEvent> InternalEventReceived;

        // Device control contexts.
        private DeviceControl deviceControl;
        /// <summary>
        /// Holds the previously current call while a newer one is set up; there is at most one. It
        /// is ended and dropped when a newer call arrives, when the current call is answered, or
        /// when the app makes it active or held.
        /// </summary>
        private DeviceControl contextDeviceControl;

        /// <summary>
        /// Builds the default microphone controller from the same factory, with its own typed
        /// logger.
        /// </summary>
        public WindowsSystemCallController(ILoggerFactory loggerFactory)
            : this(loggerFactory, new MediaCaptureMicrophoneController(loggerFactory.CreateLogger<MediaCaptureMicrophoneController>()))
        {
        }

        /// <summary>
        /// Guards deviceControl, contextDeviceControl and the microphone calls. Monitor locks are
        /// reentrant, so methods that call Idle or MakeTransitionToState while already holding this
        /// lock do not block themselves.
        /// </summary>
        private readonly object syncLock = new object();

        /// <summary>
        /// Accepts any IMicrophoneController; the coordinator is still the system default one.
        /// </summary>
        internal WindowsSystemCallController(ILoggerFactory loggerFactory, IMicrophoneController microphoneController)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<WindowsSystemCallController>();
            voipCallCoordinator = VoipCallCoordinator.GetDefault();
            this.microphoneController = microphoneController;
        }

        /// <summary>
        /// Creates the plugin-side VoipCall together with its OS call. If a call is already
        /// current, it is put on hold first so that the OS shows at most one active call.
        /// SetupDeviceControlForCall then turns that held call into the retained context.
        /// </summary>
        public VoipCall CreateVoipCall(Guid pluginId, Guid callId, CallType type)
        {
            if (deviceControl != null)
            {
                logger.LogInformation("CreateVoIpCall - There can be only one active call at the time. Holding {0}.", deviceControl.GetCallContext());
                deviceControl.NotifyCallHeld();
            }

            // The call type is passed both as its enum name and as the enum value.
            var voipCall = new VoipCall(
                    this,
                    pluginId,
                    callId,
                    type.ToString(),
                    type,
                    loggerFactory.CreateLogger<VoipCall>());

            SetupDeviceControlForCall(voipCall);
            return voipCall;
        }

        /// <summary>
        /// The order of steps matters. Handlers are registered on the new OS call, then any older
        /// retained call is ended and dropped, then the current call becomes the retained one, and
        /// only then is the new call made current. Example: with A current and B arriving, A is
        /// retained and B becomes current in Ringing. A third call C would end A, retain B and make
        /// C current.
        /// </summary>
        private void SetupDeviceControlForCall(VoipCall call)
        {
            lock (syncLock)
            {
                VoipPhoneCall? voipPhoneCall;
                // Only IncomingCall rings; every other CallType is requested as an outgoing call.
                if (call.Type == CallType.IncomingCall)
                {
                    // The call id string is used as the context, the contact name and the number,
                    // so GetCallContext later reports the id. The OS rings for up to 60 seconds,
                    // with audio only.
                    voipPhoneCall = voipCallCoordinator.RequestNewIncomingCall(
                        call.Id.ToString(),
                        call.Id.ToString(),
                        call.Id.ToString(),
                        null,
                        callServiceName,
                        null,
                        "Incoming Call",
                        null,
                        VoipPhoneCallMedia.Audio,
                        TimeSpan.FromSeconds(60));
                }
                else
                {
                    // Outgoing calls carry the call id as both the context and the contact name.
                    voipPhoneCall = voipCallCoordinator.RequestNewOutgoingCall(
                        call.Id.ToString(),
                        call.Id.ToString(),
                        callServiceName,
                        VoipPhoneCallMedia.Audio);
                }

                RegisterDeviceControlEvents(voipPhoneCall);
                DiscardDeviceControlContext();

                // If another call control is already available, put it in the context.
                if (deviceControl != null)
                {
                    // The microphone is already open in this branch, because a call was current.
                    contextDeviceControl = deviceControl;
                }
                else
                {
                    // Make sure our microphone is created when the device control is active.
                    microphoneController.Open();
                }

                deviceControl = new DeviceControl(voipPhoneCall);
                // MakeTransitionToState relies on the Ringing state to accept the call before
                // making it active.
                deviceControl.deviceState = call.Type == CallType.IncomingCall ? CallState.Ringing : CallState.Outgoing;
            }
        }

        /// <summary>
        /// The parameter is the OS call, not the field of the same name. The same handler methods
        /// serve every OS call, so a handler can only tell calls apart through sender, and only
        /// OnEndRequested checks it.
        /// </summary>
        private void RegisterDeviceControlEvents(VoipPhoneCall? deviceControl)
        {
            deviceControl.AnswerRequested += OnAnswerRequested;
            deviceControl.EndRequested += OnEndRequested;
            deviceControl.HoldRequested += OnHoldRequested;
            deviceControl.RejectRequested += OnRejectRequested;
            deviceControl.ResumeRequested += OnResumeRequested;
        }

        /// <summary>
        /// Removes the same method groups that RegisterDeviceControlEvents added, so requests from
        /// this OS call no longer reach this controller.
        /// </summary>
        private void UnregisterDeviceControlEvents(VoipPhoneCall? deviceControl)
        {
            deviceControl.AnswerRequested -= OnAnswerRequested;
            deviceControl.EndRequested -= OnEndRequested;
            deviceControl.HoldRequested -= OnHoldRequested;
            deviceControl.RejectRequested -= OnRejectRequested;
            deviceControl.ResumeRequested -= OnResumeRequested;
        }

        /// <summary>
        /// This should be called to mark a retained device control as discarded.
        /// Must be called within a lock.
        /// </summary>
        private void DiscardDeviceControlContext()
        {
            // Handlers are removed before the OS is told the call ended. A failure while ending is
            // only logged, and the field is still cleared either way.
            if (contextDeviceControl != null)
            {
                logger.LogInformation("Discarding device control context: {0}.", contextDeviceControl.GetCallContext());
                UnregisterDeviceControlEvents(contextDeviceControl.control);

                try
                {
                    contextDeviceControl.NotifyCallEnded();
                }
                catch (Exception ex)
                {
                    logger.LogInformation(ex, "Unclean discarding of context control.");
                }
                contextDeviceControl = null;
            }
        }

        /// <summary>
        /// Tells the OS the call is active, then blocks the thread for 300 ms while holding the
        /// lock, so other requests and app-side calls wait. The state recorded is that of the
        /// current device control, whichever call sent the request. Once the call is answered, any
        /// retained call is ended.
        /// </summary>
        private void OnAnswerRequested(VoipPhoneCall sender, CallAnswerEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnAnswerRequested for {0}.", sender.ContactName);
                sender.NotifyCallActive();
                Task.Delay(300).Wait();
                if (deviceControl == null)
                {
                    logger.LogError("OnAnswerRequested - No device control available to answer the call.");
                    return;
                }
                else
                {
                    logger.LogInformation("OnAnswerRequested control state {0}.", deviceControl.deviceState);
                    deviceControl.deviceState = CallState.Active;
                }


                if (contextDeviceControl != null)
                {
                    logger.LogInformation("OnAnswerRequested - Call answered. Discard device control context.");
                    DiscardDeviceControlContext();
                }
            }

            Answer?.Invoke();
        }

        /// <summary>
        /// Rejecting closes the current call. If a call is retained, it is promoted back to current
        /// and the microphone stays open. If none is retained, the microphone is closed and nothing
        /// is current. With no current call, only an error is logged and Reject is not raised.
        /// </summary>
        private void OnRejectRequested(VoipPhoneCall sender, CallRejectEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnRejectRequested for {0}.", sender.ContactName);
                sender.NotifyCallEnded();
                Task.Delay(300).Wait();

                if (contextDeviceControl != null && deviceControl != null)
                {
                    logger.LogInformation("OnRejectRequested - Call rejected: {0}.", deviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(deviceControl.control);

                    // The promoted call keeps the state it had when it was retained; a call
                    // retained through CreateVoipCall was recorded as Held.
                    deviceControl = contextDeviceControl;
                    contextDeviceControl = null;
                }
                else if (deviceControl != null && contextDeviceControl == null)
                {
                    // Close the microphone - we don't have any calls left.
                    microphoneController.Close();

                    logger.LogInformation("OnRejectRequested - Ending call: {0}.", deviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(deviceControl.control);
                    deviceControl = null;
                }
                else
                {
                    logger.LogError("OnRejectRequested - Device control in invalid state: {0}-{1}.", deviceControl != null, contextDeviceControl != null);
                    return;
                }
            }

            Reject?.Invoke();
        }

        /// <summary>
        /// Follows the same flow as OnRejectRequested but raises Terminate instead of Reject. The
        /// sender is compared only against the retained call.
        /// </summary>
        private void OnEndRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnEndRequested for {0}.", sender.ContactName);
                sender.NotifyCallEnded();
                Task.Delay(300).Wait();

                // Same promotion rules as reject. Here both controls being present is logged as a
                // warning. If the retained call itself was ended, it is dropped and the current one
                // stays.
                if (contextDeviceControl != null && deviceControl != null && contextDeviceControl.control == sender)
                {
                    logger.LogInformation("OnEndRequested - Retained call ended: {0}.", contextDeviceControl.GetCallContext());
                    contextDeviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(contextDeviceControl.control);
                    contextDeviceControl = null;
                    // The current call goes on, so Terminate, which ends it, is not raised.
                    return;
                }
                else if (contextDeviceControl != null && deviceControl != null)
                {
                    logger.LogWarning("OnEndRequested - Unexpected. Both control and it's context active: {0}, {1}.", deviceControl.GetCallContext(), contextDeviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(deviceControl.control);

                    deviceControl = contextDeviceControl;
                    contextDeviceControl = null;
                }
                else if (deviceControl != null && contextDeviceControl == null)
                {
                    // Close the microphone - we don't have any calls left.
                    microphoneController.Close();

                    logger.LogInformation("OnEndRequested - Ending call: {0}.", deviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(deviceControl.control);
                    deviceControl = null;
                }
                else
                {
                    logger.LogError("OnEndRequested - Device control in invalid state: {0}-{1}.", deviceControl != null, contextDeviceControl != null);
                    return;
                }
            }

            Terminate?.Invoke();
        }

        /// <summary>
        /// Only the current device control's recorded state changes; the retained call, if any, is
        /// left as it is.
        /// </summary>
        private void OnHoldRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnHoldRequested for {0}.", sender.ContactName);
                sender.NotifyCallHeld();
                Task.Delay(300).Wait();
                if (deviceControl == null)
                {
                    logger.LogError("OnHoldRequested - No device control available to hold the call.");
                    return;
                }
                deviceControl.deviceState = CallState.Held;
            }

            Hold?.Invoke();
        }

        /// <summary>
        /// Mirrors OnHoldRequested: the OS call is notified active and the current control is
        /// recorded as Active before Resume is raised.
        /// </summary>
        private void OnResumeRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnResumeRequested for {0}.", sender.ContactName);
                sender.NotifyCallActive();
                Task.Delay(300).Wait();

                if (deviceControl == null)
                {
                    logger.LogError("OnResumeRequested - No device control available to resume the call.");
                    return;
                }
                deviceControl.deviceState = CallState.Active;
            }

            logger.LogInformation("OnResumeRequested: Notifying VoipCall resume.");
            Resume?.Invoke();
        }

        /// <summary>
        /// Called from the app side. Making a call active ends any retained call first, and the OS
        /// is only notified when the recorded state is not already Active. Example: a new incoming
        /// call in Ringing is accepted and then made active through MakeTransitionToState.
        /// </summary>
        public void Active()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("Active() - No device control available to make active.");
                    return;
                }

                DiscardDeviceControlContext();
                logger.LogInformation("Active() - Current state: {1}.", deviceControl.deviceState);
                if (deviceControl.deviceState != CallState.Active)
                {
                    MakeTransitionToState(CallControl.CallControlProvider.CallState.Active);
                }
            }
        }

        /// <summary>
        /// Handled exactly like Active. Only the current call is tracked, so the held calls are not
        /// represented on the OS side.
        /// </summary>
        public void ActiveAndHeld()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("ActiveAndHeld() - No device control available to make ActiveAndHeld.");
                    return;
                }

                DiscardDeviceControlContext();
                logger.LogInformation("ActiveAndHeld() - Current state: {0}.", deviceControl.deviceState);
                if (deviceControl.deviceState != CallState.Active)
                {
                    // Just make the current call active.
                    MakeTransitionToState(CallControl.CallControlProvider.CallState.Active);
                }
            }
        }

        /// <summary>
        /// Only logs the current state; it neither ends the retained call nor notifies the OS.
        /// </summary>
        public void ActiveAndIncoming()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("ActiveAndIncoming() - No device control available to make ActiveAndIncoming.");
                    return;
                }

                logger.LogInformation("ActiveAndIncoming() - Current state: {0}.", deviceControl.deviceState);
            }
        }

        /// <summary>
        /// Ends any retained call, then holds the current one unless it is already recorded as
        /// Held. A Ringing call goes Ringing, accepted, Active, Held through MakeTransitionToState,
        /// blocking 300 ms after each step.
        /// </summary>
        public void Held()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("Held() - No device control available to make held.");
                    return;
                }

                DiscardDeviceControlContext();
                logger.LogInformation("Held() - Current state: {0}.", deviceControl.deviceState);
                if (deviceControl.deviceState != CallState.Held)
                {
                    MakeTransitionToState(CallControl.CallControlProvider.CallState.OnHold);
                }
            }
        }

        /// <summary>
        /// Ends the current OS call and falls back to the retained one if there is one. The
        /// microphone is closed only when no call is left. A current control already recorded as
        /// Idle is left in place untouched.
        /// </summary>
        public void Idle()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogInformation("Idle() - Device already Idle.");
                    return;
                }

                logger.LogInformation("Idle() - Current state: {0}.", deviceControl.deviceState);
                if (deviceControl.deviceState == CallState.Idle)
                {
                    logger.LogInformation("Idle() - already in Idle state. Returning.");
                    return;
                }

                if (deviceControl != null)
                {
                    logger.LogInformation("Idle - Closing device control: {0}.", deviceControl.GetCallContext());
                    deviceControl.NotifyCallEnded();
                    UnregisterDeviceControlEvents(deviceControl.control);
                    deviceControl = null;
                }

                if (contextDeviceControl != null)
                {
                    logger.LogInformation("Idle - Restoring device control from context: {0}.", contextDeviceControl.GetCallContext());
                    // The restored call keeps its recorded state, and no notification is sent to
                    // the OS for it.
                    deviceControl = contextDeviceControl;
                    contextDeviceControl = null;
                }

                if (deviceControl == null)
                {
                    // Close the microphone - we don't have any calls left.
                    microphoneController.Close();
                }
            }
        }
        /// <summary>
        /// None of these four touches the OS call; the ringing or outgoing state is set when the
        /// call is requested.
        /// </summary>
        public void Incoming() { }


        public void Muted() { }

        public void Outgoing() { }

        public void Unmuted() { }

        /// <summary>
        /// Drives the current OS call to match a provider-level state. Every path first leaves the
        /// call active: a Ringing call is accepted, any non-Active call is notified active, and
        /// only then is the requested state applied. Example: OnHold on a call recorded as Outgoing
        /// sends active, then held, ending in Held, with 300 ms of blocking after each
        /// notification.
        /// </summary>
        public void MakeTransitionToState(CallControl.CallControlProvider.CallState newState)
        {
            lock (syncLock)
            {
                logger.LogInformation("MakeTransitionToState() - New state: {0}.", newState);
                if (deviceControl == null)
                {
                    logger.LogInformation("MakeTransitionToState() - Device control not available to make transition.");
                    if (contextDeviceControl != null)
                    {
                        logger.LogInformation("MakeTransitionToState() - Restoring device control from context.");
                        deviceControl = contextDeviceControl;
                        contextDeviceControl = null;
                    }

                    logger.LogInformation("MakeTransitionToState() - No device control context available either. Recreate device control.");
                    // Requests a fresh outgoing OS call with fixed context and contact strings, so
                    // GetCallContext reports "Caller" for it. Its recorded state starts as Idle,
                    // so the code below makes it active.
                    VoipPhoneCall? voipPhoneCall = voipCallCoordinator.RequestNewOutgoingCall("Recreated control", "Caller", callServiceName, VoipPhoneCallMedia.Audio);
                    RegisterDeviceControlEvents(voipPhoneCall);
                    deviceControl = new DeviceControl(voipPhoneCall);

                    // Make sure our microphone is created when the device control is active.
                    microphoneController.Open();
                }

                logger.LogInformation("MakeTransitionToState() - For: {0}.", deviceControl.GetCallContext());
                // If device isn't in ringing state, call won't be marked as active for OS while terminating.
                if (deviceControl.deviceState == CallState.Ringing)
                {
                    logger.LogInformation("MakeTransitionToState() - Before anything, marking ringing call as accepted.");
                    deviceControl.control.NotifyCallAccepted(VoipPhoneCallMedia.Audio);
                    Task.Delay(300).Wait();
                }

                // If device isn't active, mark it as active
                if (deviceControl.deviceState != CallState.Active)
                {
                    logger.LogInformation("MakeTransitionToState() - Make call active.");
                    deviceControl.NotifyCallActive();
                }

                logger.LogInformation("MakeTransitionToState() - Current device state: {0}.", deviceControl.deviceState);
                // Incoming, Outgoing and unlisted states end the current call through Idle, which
                // can be called here because the lock is reentrant. The Active variants need
                // nothing more, because the call was just made active.
                switch (newState)
                {
                    case CallControl.CallControlProvider.CallState.Incoming:
                    case CallControl.CallControlProvider.CallState.Outgoing:
                        Idle();
                        break;
                    case CallControl.CallControlProvider.CallState.OnHold:
                    case CallControl.CallControlProvider.CallState.OnHoldOthersHeld:
                        deviceControl.NotifyCallHeld();
                        break;
                    case CallControl.CallControlProvider.CallState.Active:
                    case CallControl.CallControlProvider.CallState.ActiveOthersHeld:
                    case CallControl.CallControlProvider.CallState.ActiveAndIncoming:
                        break;
                    default:
                        Idle();
                        break;
                }
            }
        }

        /// <summary>
        /// Forwarded under the lock so it cannot interleave with the Open and Close calls made
        /// during call handling.
        /// </summary>
        internal void ConnectToController(IDevice device)
        {
            lock (syncLock)
            {
                microphoneController.Connect(device);
            }
        }

        internal void DisconnectController()
        {
            lock (syncLock)
            {
                microphoneController.Disconnect();
            }
        }

        /// <summary>
        /// Disconnects under the lock before disposing the microphone controller.
        /// </summary>
        public void Dispose()
        {
            DisconnectController();
            microphoneController?.Dispose();
        }

        /// <summary>
        /// Locally recorded state of one OS call, separate from the provider's CallState, which
        /// this file always names in full.
        /// </summary>
        private enum CallState
        {
            Idle,
            Outgoing,
            Ringing,
            Answered,
            Active,
            ActiveAndIncoming,
            ActiveAndHeld,
            Held,
            OnHoldOthersHeld
        }
        /// <summary>
        /// Pairs an OS call with the state this controller last sent to it. The state is recorded
        /// locally, not read back from the OS.
        /// </summary>
        private class DeviceControl
        {
            public VoipPhoneCall control;
            public CallState deviceState;
            public DeviceControl(VoipPhoneCall voipPhoneCall)
            {
                this.control = voipPhoneCall;
                deviceState = CallState.Idle;
            }

            /// <summary>
            /// Each notify method tells the OS first, blocks the calling thread for 300 ms, and
            /// only then records the new state.
            /// </summary>
            public void NotifyCallActive()
            {
                control.NotifyCallActive();
                Task.Delay(300).Wait();
                deviceState = CallState.Active;
            }

            public void NotifyCallHeld()
            {
                control.NotifyCallHeld();
                Task.Delay(300).Wait();
                deviceState = CallState.Held;
            }

            public void NotifyCallEnded()
            {
                control.NotifyCallEnded();
                Task.Delay(300).Wait();
                deviceState = CallState.Idle;
            }

            /// <summary>
            /// Returns the contact name, which for calls created here is the call id string, or
            /// "Caller" for a recreated control.
            /// </summary>
            public string? GetCallContext()
            {
                return control.ContactName;
            }
        }
    }
}
