/*
 * Connects the CallControl plugin model to a softphone client that talks over JabberPipeServer. On
 * the outgoing side, the Send*Request overrides copy the active device fields into a JabberMessage
 * under activeDeviceLock and write it to the pipe. On the incoming side, messages arrive on the
 * server task's thread in OnJabberEvent and are routed by msgId to the device or call handlers.
 * Those handlers update callState and activeCallId and raise the base class's On* notifications.
 * activeDeviceLock guards the active device, its path, name and pid, and lastAcceptedCallId;
 * callState and activeCallId are also changed outside it. Initialize subscribes to OnJabberEvent
 * before starting the server, and Dispose unsubscribes before stopping it.
 */
using System;
using System.Threading;
using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Jabber
{
    public class JabberPlugin: BasePlugin, IActiveDeviceListener, IDisposable
    {
        private readonly ILogger<JabberPlugin> logger;
        private readonly IJabberPipeServer jabberPipeServer;
        private readonly IJabberLegacyHostPipeClient jabberLegacyHostPipeClient;
        /// <summary>
        /// Holds the Ringing, InCall, OnHold and Muted flags for the single call the plugin tracks;
        /// it is updated by pipe messages and by SendSetMuteRequest.
        /// </summary>
        private readonly CallStateInfo callState = new();

        private int _disposed;
        
        private readonly object activeDeviceLock = new object();
        /// <summary>
        /// The numeric id from the latest IncomingCall or OutgoingCall message, echoed in every
        /// call command; it is 0 when no call is tracked.
        /// </summary>
        private uint activeCallId;
        /// <summary>
        /// The id of the call answered through SendAnswerCallRequest, used by HandleTerminateCall
        /// to drop one terminate for that id; 0 means none is pending.
        /// </summary>
        private uint lastAcceptedCallId;
        /// <summary>
        /// Filled either from a SetActiveDevice message from the client or from the device's system
        /// path in SetActiveDevice, and sent in every outgoing message.
        /// </summary>
        private string activeDevicePath = string.Empty;
        /// <summary>
        /// Written only by HandleSetActiveDevice, so it holds the name the client reported, not the
        /// IDevice friendly name.
        /// </summary>
        private string activeDeviceName = string.Empty;
        private IDevice? activeDevice;

        /// <summary>
        /// Also written only by HandleSetActiveDevice, and sent back unchanged in every outgoing
        /// message.
        /// </summary>
        private uint activeDevicePid;

        public JabberPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, int pluginId, string pluginName): base(pluginGuid, pluginId, pluginName) 
        {
            logger = loggerFactory.CreateLogger<JabberPlugin>();
            jabberPipeServer = new JabberPipeServer(loggerFactory.CreateLogger<JabberPipeServer>());
            // The legacy host client receives the same pipe server instance that this plugin sends
            // and listens on.
            jabberLegacyHostPipeClient = new JabberLegacyHostPipeClient(loggerFactory.CreateLogger<JabberLegacyHostPipeClient>(), jabberPipeServer); 
        }

        public override string PluginVersion => string.Empty;

        public override string PluginActiveDeviceName
        {
            get
            {
                lock(activeDeviceLock)
                {
                    return activeDevice?.GetDeviceInterfaceFriendlyName() ?? string.Empty;
                }
            }
        }

        public override void Dispose()
        {
            bool alreadyDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            
            if (alreadyDisposed) return;
                    
            // Unsubscribing first keeps pipe messages from reaching the handlers while the device
            // is reset and the server is torn down.
            jabberPipeServer.OnJabberEvent -= OnJabberEvent;

            ResetActiveDevice(); 
            jabberPipeServer.Stop();
            // JabberPipeServer.Dispose calls Stop again; by then the task, stream and mutex are
            // already null, so the second call only cancels the token again.
            jabberPipeServer.Dispose();
            
            jabberLegacyHostPipeClient.Stop();
            jabberLegacyHostPipeClient.Dispose();                 
        }

        public override bool Initialize()
        {
            try
            {
                logger.LogInformation("Initializing Jabber Plugin");
                
                ResetActiveDevice();
                
                // Subscribing before Start means no message from the first client can arrive with
                // no handler attached.
                jabberPipeServer.OnJabberEvent += OnJabberEvent;

                jabberPipeServer.Start();
                jabberLegacyHostPipeClient.Start();

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize Jabber plugin");
                
                // Each undo step has its own try, so one failure does not skip the rest, and the
                // legacy client is stopped before the server it was given.
                try
                {
                    jabberPipeServer.OnJabberEvent -= OnJabberEvent;
                }
                catch (Exception ex2)
                {
                    logger.LogError(ex2, "Error unregistering event handler during cleanup");
                }
                
                try
                {
                    jabberLegacyHostPipeClient.Stop();
                }
                catch (Exception ex2)
                {
                    logger.LogError(ex2, "Error stopping legacy host pipe client during cleanup");
                }
                
                try
                {
                    jabberPipeServer.Stop();
                }
                catch (Exception ex2)
                {
                    logger.LogError(ex2, "Error stopping pipe server during cleanup");
                }
            }

            // Reached only when setup threw.
            return false;
        }
        
        public override void ResetActiveDevice()
        {
            try
            {
                lock(activeDeviceLock)
                {
                    // With no device set, callState and activeCallId keep their values and
                    // OnDeviceReset is not raised.
                    if (activeDevice == null)
                    {
                        logger.LogWarning("ResetActiveDevice() Jabber plugin has no active device set!");
                        return;
                    }
                }

                logger.LogInformation("ResetActiveDevice() Jabber plugin reset active device");

                OnDeviceReset(activeDevice);
                    
                callState.Reset();                                        

                // Later commands carry call id 0 until a new IncomingCall or OutgoingCall message
                // arrives.
                activeCallId = 0;

                lock(activeDeviceLock)
                {
                    activeDevice?.SetDeactivated();
                    activeDevice = null;
                    // activeDeviceName and activeDevicePid are not cleared, so messages sent after
                    // a reset still carry the values the client last reported.
                    activeDevicePath = string.Empty;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to reset active device in Jabber plugin");
            }
        }

        public override void SendAnswerCallRequest(Guid callId)
        {
            try
            {
                lock(activeDeviceLock)
                {
                    // Example: an IncomingCall with id 7 sets activeCallId to 7 and answering here
                    // stores 7, so the next TerminateCall with id 7 is dropped and resets this to
                    // 0, while a later one with id 7 ends the call. An AnsweredCall message that
                    // arrives in between clears it first.
                    lastAcceptedCallId = activeCallId;
                }
                
                // Called when answering the call by CallControl without the Headphone/Jabber call button
                SendJabberAcceptCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send answer call command to Jabber");
            }
        }

        /// <summary>
        /// Called when call ends by CallControl without the Headphone/Jabber call button
        /// </summary>
        public override void SendEndCallRequest(Guid callId)
        {
            try
            {
                // Called when the call is ended by CallControl without Headphone/Jabber call button
                SendJabberTerminateCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send terminate call command to Jabber");
            }
        }

        public override void SendFlashRequest(Guid callId)
        {
            try
            {
                // OnHold is not changed here; it changes only when a HoldCall or ResumeCall
                // message is handled or callState is reset, so two flashes before that echo both
                // send hold.
                if(callState.OnHold == false)
                {
                    SendHoldCallRequest(callId);
                    return;
                }

                SendResumeCallRequest(callId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send flash call command to Jabber");
            }
        }

        public override void SendHoldCallRequest(Guid callId)
        {
            try
            {
                SendJabberHoldCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send hold call command to Jabber");
            }
        }

        public override void SendRejectCallRequest(Guid callId)
        {
            try
            {
                SendJabberRejectCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send reject call command to Jabber");
            }
        }

        public override void SendResumeCallRequest(Guid callId)
        {
            try
            {
                SendJabberResumeCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send resume call command to Jabber");
            }
        }

        /// <summary>
        /// Called by CallControl when it need to sync mute state within Jabber world 
        /// For example when call is hold and user want mute the call, the CallControl pass on a Mute request to Jabber         
        /// The plugin calls this method also when plugin receives FullMute mute signal from headphone device to force Jabber system wide mute
        /// </summary>
        public override void SendSetMuteRequest(bool isMute)
        {
            try
            {
                logger.LogInformation($"SendSetMuteRequest() - current state={callState.Muted}, new state={isMute}");
                // Muted is set before the command goes out, so when the client echoes MuteOn or
                // MuteOff, HandleMuteOn or HandleMuteOff finds the state already matching and does
                // not raise the mixer notification a second time.
                callState.Muted = isMute;
                SendJabberMuteCommand(isMute);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send mute device command to Jabber");
            }
        }

        /// <summary>
        /// This method is called when the mute state of the device is changed by some means. 
        /// For example a headphone Full mute button is pressed, so the Jabber world has to be notified and if call is in progress call must be put on hold
        /// </summary>
        public void OnDeviceMuteChanged(string devFriendlyName, bool isMute)
        {
            try
            {
                logger.LogInformation("Device:OnDeviceMuteChanged({@isMute}) from device {@devFriendlyName}", isMute, devFriendlyName);

                // The name is checked before the lock, so an empty name is never treated as a
                // match, even when the active device's name is also empty.
                if (string.IsNullOrEmpty(devFriendlyName))
                {
                    logger.LogWarning("Mute state change ignored: device name is empty.");
                    return;
                }

                string currentDeviceName;
                lock (activeDeviceLock)
                {
                    if (activeDevice == null)
                    {
                        logger.LogWarning("Mute state change ignored: no active device set.");
                        return;
                    }
                    currentDeviceName = activeDevice.GetDeviceInterfaceFriendlyName();
                }

                // Friendly names are compared ordinally and case-sensitively; only the active
                // device may change the softphone's mute state.
                if (currentDeviceName != devFriendlyName)
                {
                    logger.LogWarning("Mute state change ignored: device name {@devFriendlyName} does not match active device name {@activeDeviceName}.",
                        devFriendlyName, currentDeviceName);
                    return;
                }

                SendSetMuteRequest(isMute);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OnDeviceMuteChanged() exception occurred.");
            }
        }
        
        public override bool SetActiveDevice(IDevice dev)
        {
            try
            {
                lock (activeDeviceLock)
                {
                    // Ids are compared case-insensitively; the same device returns true without
                    // resetting call state or resending the device-added message.
                    if (activeDevice != null && string.Equals(activeDevice.GetId(), dev.GetId(), StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogWarning("SetActiveDevice() Jabber plugin already has set the same device!");
                        return true;
                    }                    
                }

                // Clears the previous device and its call state; with no previous device it only
                // logs a warning.
                ResetActiveDevice();

                logger.LogInformation("SetActiveDevice() Jabber plugin set new active device " + dev.GetDeviceInterfaceFriendlyName());

                lock(activeDeviceLock)
                {
                    activeDevice = dev;
                    // ResetActiveDevice empties the path only when a device was active, so a path
                    // set by a client SetActiveDevice message while no device was active is kept
                    // and the device's own system path is not used.
                    if (string.IsNullOrEmpty(activeDevicePath))
                        activeDevicePath = dev.GetDeviceSystemPath();
                }                
            
                // OnDeviceActivated is raised before the client is told about the device; if no
                // client is connected, the device-added message is dropped.
                OnDeviceActivated(dev);
                SendOnDeviceAddedCommand();

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set active device in Jabber");
            }

            // false only when an exception was thrown above.
            return false;
        }

        private void SendJabberAcceptCallCommand()
        {
            // JabberMessage is a struct local, so every field must be assigned before it is passed
            // on; the values are copied under the lock so the path, name, pid and call id come
            // from the same moment.
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.CallEvent;
                jabberMessage.state = JabberCallState.AcceptCall;
                jabberMessage.device = DeviceState.DeviceAdded;
                jabberMessage.id = activeCallId;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty;                
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }

        private void SendJabberTerminateCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.CallEvent;
                jabberMessage.state = JabberCallState.TerminateCall;
                // Every call command reports DeviceAdded as its device state, whatever the
                // command.
                jabberMessage.device = DeviceState.DeviceAdded;
                jabberMessage.id = activeCallId;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty;                
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }

        private void SendJabberRejectCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.CallEvent;
                jabberMessage.state = JabberCallState.RejectCall;
                jabberMessage.device = DeviceState.DeviceAdded;
                jabberMessage.id = activeCallId;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty;                
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }

        private void SendJabberMuteCommand(bool isMute)
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.CallEvent;
                // The argument picks MuteOn or MuteOff; the call id is whatever activeCallId
                // holds, which is 0 outside a call.
                jabberMessage.state = isMute ? JabberCallState.MuteOn : JabberCallState.MuteOff;
                jabberMessage.device = DeviceState.DeviceAdded;
                jabberMessage.id = activeCallId;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty;                
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }
        
        private void SendJabberHoldCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.CallEvent;
                jabberMessage.state = JabberCallState.HoldCall;
                jabberMessage.device = DeviceState.DeviceAdded;
                jabberMessage.id = activeCallId;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty;                
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }
        
        private void SendJabberResumeCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.CallEvent;
                jabberMessage.state = JabberCallState.ResumeCall;
                jabberMessage.device = DeviceState.DeviceAdded;
                jabberMessage.id = activeCallId;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty;                
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }
        
        private void SendOnDeviceAddedCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                jabberMessage.msgId = MessageType.DeviceEvent;
                jabberMessage.state = JabberCallState.DeviceChanged;
                jabberMessage.device = DeviceState.DeviceAdded;
                // A device event is not tied to a call, so its id is always 0.
                jabberMessage.id = 0;
                jabberMessage.devicePath = activeDevicePath;
                jabberMessage.name = activeDeviceName;
                jabberMessage.number = string.Empty; 
                jabberMessage.option = new byte[64];
                jabberMessage.value = new byte[64];
                jabberMessage.pid = activeDevicePid;
            }
            jabberPipeServer.SendMessage(jabberMessage);
        }

        /// <summary>
        /// Runs on the pipe server's task thread; message ids other than CallEvent and DeviceEvent
        /// are ignored, and handler exceptions are logged so the read loop continues.
        /// </summary>
        private void OnJabberEvent(JabberMessage jabberMessage)
        {
            try
            {
                switch (jabberMessage.msgId)
                {
                    case MessageType.CallEvent:
                        HandleJabberCallEvent(jabberMessage);
                        break;
                    case MessageType.DeviceEvent:
                        HandleJabberDeviceEvent(jabberMessage);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle Jabber event");
            }
        }

        private void HandleJabberDeviceEvent(JabberMessage jabberMessage)
        {
            // Device states other than GetActiveDevice and SetActiveDevice are ignored.
            switch(jabberMessage.device)
            {
                case DeviceState.GetActiveDevice:
                    HandleGetActiveDevice(jabberMessage);
                    break;
                case DeviceState.SetActiveDevice:
                    HandleSetActiveDevice(jabberMessage);
                    break;
                default: break;
            }
        }

        private void HandleSetActiveDevice(JabberMessage jabberMessage)
        {
            // activeDevice itself is not changed here; it changes only through SetActiveDevice and
            // ResetActiveDevice.
            lock(activeDeviceLock)
            {
                activeDevicePath = jabberMessage.devicePath;                
                activeDeviceName = jabberMessage.name;
                activeDevicePid = jabberMessage.pid;   
            }

            logger.LogInformation($"HandleSetActiveDevice() Device selected - Name: {jabberMessage.name}, Path: {jabberMessage.devicePath}, PID: 0x{jabberMessage.pid:X}");

            OnDeviceSelected(jabberMessage.name, jabberMessage.devicePath);            
        }

        private void HandleGetActiveDevice(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                if (activeDevice != null)
                {
                    // SendOnDeviceAddedCommand takes activeDeviceLock again; Monitor locks are
                    // reentrant, so nesting on the same thread does not block.
                    SendOnDeviceAddedCommand();
                    return;
                }
            }
            
            // With no active device, the base class is asked to supply one of any connection type.
            OnActiveDeviceRequested(SupportedDeviceConnectionType.All);
        }

        private void HandleJabberCallEvent(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                // Every call event is dropped while no device is active, so callState and
                // activeCallId stay as they are.
                if (activeDevice == null)
                {
                    return;
                }
            }            

            switch (jabberMessage.state)
            {
                case JabberCallState.IncomingCall:
                    HandleIncomingCall(jabberMessage);
                    break;
                case JabberCallState.OutgoingCall:
                    HandleOutgoingCall(jabberMessage);
                    break;
                case JabberCallState.RejectCall:
                    HandleRejectCall(jabberMessage);
                    break;
                case JabberCallState.TerminateCall:
                    HandleTerminateCall(jabberMessage);
                    break;
                case JabberCallState.AnsweredCall:
                    HandleAnsweredCall(jabberMessage);
                    break;
                case JabberCallState.MuteOn:
                    HandleMuteOn(jabberMessage);
                    break;
                case JabberCallState.MuteOff:
                    HandleMuteOff(jabberMessage);
                    break;
                case JabberCallState.HoldCall:
                    HandleHoldCall(jabberMessage);
                    break;
                case JabberCallState.ResumeCall:
                    HandleResumeCall(jabberMessage);
                    break;
            };
        }

        private void HandleIncomingCall(JabberMessage jabberMessage)
        {
            callState.Reset();
            callState.Ringing = true;   
            // The client's numeric id is kept for later commands; the base class receives
            // Guid.Empty because this plugin identifies calls only by activeCallId.
            activeCallId = jabberMessage.id;
                        
            OnIncomingCallRinging(Guid.Empty);
        }

        private void HandleOutgoingCall(JabberMessage jabberMessage)
        {
            callState.Reset();
            // An outgoing call counts as InCall from the start, so mute and hold messages are
            // handled without waiting for an AnsweredCall.
            callState.InCall = true;
            activeCallId = jabberMessage.id;
            
            OnOutgoingCallStarted(Guid.Empty);
        }

        private void HandleRejectCall(JabberMessage jabberMessage)
        {
            // activeCallId is left as it was; only HandleTerminateCall and ResetActiveDevice set
            // it back to 0.
            callState.Reset();
            
            OnAllCallsEnded();
        }

        private void HandleTerminateCall(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                // A terminate for the call that was answered from CallControl is dropped, because
                // the softphone sends a stray end-of-call message after that answer.
                // lastAcceptedCallId is cleared after the first such terminate, so a later
                // terminate with the same id is handled.
                if (lastAcceptedCallId == jabberMessage.id)
                {
                    lastAcceptedCallId = 0;
                    // In Cisco Jabber, there is a known issue where the mute event is not properly processed after accepting a call. Cisco Jabber issues a mute event followed by a call termination message immediately after the call is accepted using the headset button. 
                    // This violates expected behavior, as the call end event should only be sent after the user terminates the call using the headset button.
                    // To address this, the CallControl SDK ignores the unexpected call termination message following an accepted Jabber answered call event immediately after the call.
                    // Additionally, all mute signals are ignored after a call has been answered using the headset button. These signals should only occur after the call termination event, which is now properly ignored in such cases.
                    logger.LogInformation("HandleTerminateCall() Ignored unexpected terminate call event for the call accepted using headset button." +
                                            "AnsweredCall event was expected instead. This is bug in Jabber app.");
                    return;
                }
            }
            
            callState.Reset();
            activeCallId = 0;
            OnAllCallsEnded();
        }

        private void HandleAnsweredCall(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                // Clearing this means a terminate that follows a headset answer is handled
                // normally, even if an earlier answer from CallControl left an id pending;
                // activeCallId keeps the id from the IncomingCall message.
                lastAcceptedCallId = 0;
            }
            callState.Reset();            
            callState.InCall = true;
            
            OnCallAccepted(Guid.Empty);
        }

        private void HandleMuteOn(JabberMessage jabberMessage)
        {
            // Mute messages outside a call are ignored, which includes mute messages that arrive
            // after the call has ended.
            if (!callState.InCall)
            {
                logger.LogWarning("HandleMuteOn() ignored - no active call");
                return;
            }

            logger.LogInformation($"HandleMuteOn() - current state={callState.Muted}, new state=true");

            // Check if already in the desired state
            if (!callState.Muted)
            {
                // Reached only on a real change from unmuted to muted; an echo of a mute sent by
                // SendSetMuteRequest takes the else branch.
                callState.Muted = true;

                // Notify CallControl that system is muted. No lock is held: the mute manager waits here for the
                // headset to confirm, and the confirmation sends the mute state back through this plugin.
                OnMixerMuted(Guid.Empty);
            }
            else
            {
                logger.LogWarning("HandleMuteOn() already muted - state confirmed from Jabber");
            }
        }

        private void HandleMuteOff(JabberMessage jabberMessage)
        {
            if (!callState.InCall)
            {
                logger.LogWarning("HandleMuteOff() ignored - no active call");
                return;
            }

            logger.LogInformation($"HandleMuteOff() - current state={callState.Muted}, new state=false");

            // Check if already in the desired state
            if (callState.Muted)
            {
                // Mirrors HandleMuteOn: only a real change from muted to unmuted raises
                // OnMixerUnmuted.
                callState.Muted = false;

                // Notify CallControl that system is unmuted. No lock is held: the mute manager waits here for the
                // headset to confirm, and the confirmation sends the mute state back through this plugin.
                OnMixerUnmuted(Guid.Empty);
            }
            else
            {
                logger.LogWarning("HandleMuteOff() already unmuted - state confirmed from Jabber");
            }
        }

        private void HandleHoldCall(JabberMessage jabberMessage)
        {
            // Holds outside a call and repeated hold messages raise nothing; OnHold is the only
            // record of hold state.
            if (!callState.InCall || callState.OnHold)
                return;

            callState.OnHold = true;
            
            OnCallHeld(Guid.Empty);
        }

        private void HandleResumeCall(JabberMessage jabberMessage)
        {
            // A resume is acted on only for a call that is currently on hold.
            if (!callState.InCall || !callState.OnHold)
                return;

            callState.OnHold = false;
            
            OnCallResumed(Guid.Empty);
        }

       
    }
}
