/*
 * Bridges the static CallControlSDK API to the ICallController events and state setters for one
 * headset at a time. Connecting registers an SDK event handler, connects the headset by serial
 * number, waits for a connect result, then turns on an exclusive-mode channel through an internal
 * command and waits for its acknowledgement. Device button events come back on SDK callbacks and
 * are re-raised as plain C# events, while volume keys go straight to the current IDevice. Outgoing
 * state changes are passed one by one to SetCallState or SetMuteState. Connect and disconnect are
 * serialized by one lock and keep a connected flag, so repeated calls are no-ops.
 */
using CallControl.Plugins;
using CallControlSDK;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace CallControlProvider.CallControllers
{
    class CallControlSdkCallController : CallControl.CallControlProvider.ICallController, IDisposable
    {
        #region Event handling

        public event Action? ControllerConnectionSucceeded;
        public event Action? ControllerConnectionFailed;
        public event Action? Disconnect;
        public event Action? Answer;
        public event Action? Terminate;
        public event Action? Reject;
        public event Action? Hold;
        public event Action? Resume;
        public event Action? Redial;
        public event Action? Flash;
        public event Action? Mute;
        public event Action? Unmute;
        public event Action<InternalEvent>? InternalEventReceived;

        #endregion // Event handling


        private bool disposed = false;
        private EventHandlerDelegate? eventHandlerDelegate = null;
        /// <summary>
        /// Signalled by OnCCSDKEvent on ConnectSuccess or ConnectFailed, so ConnectToController can
        /// block until the SDK reports a result.
        /// </summary>
        private readonly AutoResetEvent deviceLifecycleEvent = new AutoResetEvent(false);
        private const int DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS = 3;

        private InternalEventHandlerDelegate? internalEventHandlerDelegate = null;
        /// <summary>
        /// Signalled by OnInternalSdkEvent on either ExclusiveEnabled or ExclusiveDisabled, which
        /// lets connect and disconnect wait for the acknowledgement of their exclusive-mode
        /// command.
        /// </summary>
        private readonly AutoResetEvent exclusiveModeEvent = new AutoResetEvent(false);
        private const int EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS = 3;

        private bool connected = false;
        /// <summary>
        /// Guards connected and the handler registrations, so only one connect or disconnect
        /// sequence runs at a time. Each sequence can hold the lock for up to six seconds of
        /// timeouts.
        /// </summary>
        private readonly object connectionLock = new object();

        private readonly ILogger<CallControlSdkCallController> logger;

        /// <summary>
        /// Volume keys from the internal channel are forwarded to this device. It is stored even
        /// when ConnectHeadset fails.
        /// </summary>
        private IDevice? currentDevice;

        public CallControlSdkCallController(ILoggerFactory loggerFactory)
        {
            this.logger = loggerFactory.CreateLogger<CallControlSdkCallController>();
        }

        /// <summary>
        /// A second Dispose returns at once. The first one still does nothing to the headset if the
        /// controller is not connected.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            this.DisconnectController();

            disposed = true;
        }

        public void ConnectToController(IDevice device)
        {
            lock (this.connectionLock)
            {
                if (connected)
                {
                    return;
                }

                // The delegate is kept in a field so it stays referenced for as long as the SDK
                // may call it.
                eventHandlerDelegate = new EventHandlerDelegate(this.OnCCSDKEvent);
                CallControlSDK.CallControl.RegisterEventHandler(eventHandlerDelegate);

                // When ConnectHeadset returns false, the exclusive-mode step is skipped and
                // connected stays false, so a later call tries the whole connection again.
                connected = CallControlSDK.CallControl.ConnectHeadset(device.GetDeviceSerialNumber());
                this.currentDevice = device;

                if (connected)
                {
                    // The result of the wait is ignored. If neither ConnectSuccess nor
                    // ConnectFailed arrives within 3 seconds, setup simply continues.
                    deviceLifecycleEvent.WaitOne(TimeSpan.FromSeconds(DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS));

                    // Enable exclusive mode channel
                    this.exclusiveModeEvent.Reset();
                    this.internalEventHandlerDelegate = new InternalEventHandlerDelegate(this.OnInternalSdkEvent);
                    CallControlSDK.CallControl.RegisterInternalEventHandler(this.internalEventHandlerDelegate);
                    CallControlSDK.CallControl.SendInternalCommand(InternalCommand.ExclusiveInc);

                    // If ExclusiveEnabled does not arrive within 3 seconds, the method returns
                    // anyway, with connected already true.
                    this.exclusiveModeEvent.WaitOne(TimeSpan.FromSeconds(EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS));
                }
            }
        }

        /// <summary>
        /// Resets the headset to idle, unregisters the main handler, and ends exclusive mode while
        /// the internal handler is still registered to see ExclusiveDisabled. The headset is
        /// disconnected last, and connected becomes the inverse of DisconnectHeadset's result. If
        /// that call reports failure, the controller stays marked connected and a later call
        /// repeats the sequence.
        /// </summary>
        public void DisconnectController()
        {
            lock (this.connectionLock)
            {
                if (!connected)
                {
                    return;
                }

                // Disable active call controls if still showing
                CallControlSDK.CallControl.SetCallState(CallState.Idle);
                // Button events stop being raised here, before the exclusive-mode teardown and the
                // headset disconnect.
                CallControlSDK.CallControl.RegisterEventHandler(null);
                this.eventHandlerDelegate = null;

                // Disable exclusive mode channel
                this.exclusiveModeEvent.Reset();
                CallControlSDK.CallControl.SendInternalCommand(InternalCommand.ExclusiveDec);
                this.exclusiveModeEvent.WaitOne(TimeSpan.FromSeconds(EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS));
                // The internal handler is removed only after the wait, so the ExclusiveDisabled
                // acknowledgement can still reach exclusiveModeEvent.
                CallControlSDK.CallControl.RegisterInternalEventHandler(null);
                this.internalEventHandlerDelegate = null;

                // Disconnect the device
                connected = !CallControlSDK.CallControl.DisconnectHeadset();
            }
        }

        public void Active()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.Active);
        }

        public void ActiveAndHeld()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.ActiveAndHeld);
        }

        public void ActiveAndIncoming()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.ActiveAndIncoming);
        }

        public void Held()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.Held);
        }

        public void Idle()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.Idle);
        }

        public void Incoming()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.Incoming);
        }

        public void Outgoing()
        {
            var sent = CallControlSDK.CallControl.SetCallState(CallState.Outgoing);
        }

        public void Muted()
        {
            var sent = CallControlSDK.CallControl.SetMuteState(true);
        }

        public void Unmuted()
        {
            var sent = CallControlSDK.CallControl.SetMuteState(false);
        }

        /// <summary>
        /// Runs on whatever thread the SDK uses for callbacks, and raises the matching event on
        /// that thread. Event values with no case here are logged and otherwise ignored.
        /// </summary>
        private void OnCCSDKEvent(SdkEvent sdkEvent)
        {
            logger.LogInformation("App <-- Device: {sdkEvent}.", sdkEvent);

            switch (sdkEvent)
            {
                // Both connect outcomes release the wait in ConnectToController. Subscribers then
                // learn which outcome it was from the separate events.
                case SdkEvent.ConnectSuccess:
                    this.deviceLifecycleEvent.Set();
                    this.ControllerConnectionSucceeded?.Invoke();
                    break;

                case SdkEvent.ConnectFailed:
                    this.deviceLifecycleEvent.Set();
                    this.ControllerConnectionFailed?.Invoke();
                    break;

                case SdkEvent.Disconnect:
                    this.Disconnect?.Invoke();
                    break;

                case SdkEvent.Answer:
                    this.Answer?.Invoke();
                    break;

                case SdkEvent.Reject:
                    this.Reject?.Invoke();
                    break;

                case SdkEvent.Hold:
                    this.Hold?.Invoke();
                    break;

                case SdkEvent.Resume:
                    this.Resume?.Invoke();
                    break;

                case SdkEvent.Redial:
                    this.Redial?.Invoke();
                    break;

                case SdkEvent.Flash:
                    this.Flash?.Invoke();
                    break;

                case SdkEvent.Mute:
                    this.Mute?.Invoke();
                    break;

                case SdkEvent.Unmute:
                    this.Unmute?.Invoke();
                    break;

                case SdkEvent.Terminate:
                    this.Terminate?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Exclusive-mode acknowledgements and volume keys are handled here and are not raised.
        /// Every other internal event goes to InternalEventReceived.
        /// </summary>
        private void OnInternalSdkEvent(InternalEvent internalEvent)
        {
            switch (internalEvent)
            {
                case InternalEvent.ExclusiveEnabled:
                case InternalEvent.ExclusiveDisabled:
                    this.exclusiveModeEvent.Set();
                    break;

                case InternalEvent.HID2VolumeUp:
                    this.currentDevice?.VolumeUp();
                    break;

                case InternalEvent.HID2VolumeDown:
                    this.currentDevice?.VolumeDown();
                    break;

                // Volume keys for a null currentDevice are dropped, not forwarded here.
                default:
                    this.InternalEventReceived?.Invoke(internalEvent);
                    break;
            }
        }

        /// <summary>
        /// Always sends active first, then the target state; Outgoing maps to active and
        /// ActiveOthersHeld to the active-and-held device state. Unlisted states end
        /// idle.
        /// </summary>
        public void MakeTransitionToState(CallControl.CallControlProvider.CallState state)
        {
            this.Active();
            // For example, OnHold sends SetCallState(Active) and then SetCallState(Held). Ended
            // sends Active and then Idle.
            switch (state)
            {
                case CallControl.CallControlProvider.CallState.Ended:
                case CallControl.CallControlProvider.CallState.Unknown:
                    this.Idle();
                    break;
                case CallControl.CallControlProvider.CallState.OnHold:
                case CallControl.CallControlProvider.CallState.OnHoldOthersHeld:
                    this.Held();
                    break;
                case CallControl.CallControlProvider.CallState.Active:
                    this.Active();
                    break;
                case CallControl.CallControlProvider.CallState.Incoming:
                    this.Incoming();
                    break;
                case CallControl.CallControlProvider.CallState.ActiveAndIncoming:
                    this.ActiveAndIncoming();
                    break;
                case CallControl.CallControlProvider.CallState.ActiveOthersHeld:
                    this.ActiveAndHeld();
                    break;
                case CallControl.CallControlProvider.CallState.Outgoing:
                    this.Active();
                    break;
                default:
                    this.Idle();
                    break;
            }
        }
    }
}
