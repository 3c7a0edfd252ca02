using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using System.Collections.Immutable;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// This class allows to control volume state of the Audio device.
    /// 
    /// When the audio device gets connected, dll creates AudioDevice
    /// class instance for each found audio device dll creates WindowsAudioDevice
    /// </summary>
    public class AudioDevice : IDevice, IDisposable
    {
        /// <summary>
        /// This is non-null only between SetActivated and SetDeactivated. Mute changes are reported
        /// only while it is set.
        /// </summary>
        private IActiveDeviceListener? activeDeviceListener;

        /// <summary>
        /// Variable holding reference to the MMDevice's (Multmedia API device) instance of the audio device.
        /// </summary>
        readonly MMDevice mDevice;

        /// <summary>
        /// Flag indicating whether audio device is muted.
        /// </summary>
        private bool mIsMuted;

        /// <summary>
        /// State machine protecting against multiple state transitions on SetMuted(true/false)
        /// which would result in an infinite loop
        /// </summary>
        private readonly MuteOperationStateMachine mMuteOperationStateMachine = new MuteOperationStateMachine();

        /// <summary>
        /// Logger instance used to record diagnostic and error information for this class.
        /// </summary>
        private readonly ILogger<AudioDevice> logger;

        /// <summary>
        /// Used for protecting access to the data of the instance.
        /// </summary>
        private readonly object devLock = new object();

        /// <summary>
        /// Property key of the device path, from which the Bluetooth MAC address (if it is a BT device) is extracted.
        /// </summary>
        public static readonly PropertyKey PKEY_BTHENUM_Path = new PropertyKey(new Guid(3019438675, 4, 17294, 144, 3, 81, 164, 110, 19, 155, 252), 39);

        /// <summary>
        /// This is static and shared by every AudioDevice, so it tracks the one active device
        /// across all instances.
        /// </summary>
        private static IDevice? sActiveDevice = null;

        private string deviceSerialNumber = string.Empty;
        private string deviceBluetoothAddress = string.Empty;
        private string deviceSystemPath = string.Empty;

        private readonly global::CallControlProvider.VolumeController volumeController;

        public AudioDevice(MMDevice mmDevice, ILogger<AudioDevice> logger)
        {
            this.logger = logger;
            mDevice = mmDevice;

            // Each AudioDevice owns its own VolumeController. That controller acts on the system
            // default render device, not on mDevice, which is a capture endpoint when built by the
            // watcher.
            volumeController = new global::CallControlProvider.VolumeController(logger);
        }

        /// <summary>
        /// Gets audio session collection aggregated from all audio sessions on the device.
        /// If there are no audio sessions, an empty collection is returned.
        /// </summary>
        public IEnumerable<IDeviceAudioSession> Sessions
        {
            get
            {
                List<IDeviceAudioSession> sessions = new List<IDeviceAudioSession>();

                // Sessions are refreshed before reading so the list reflects the current sessions.
                // A new list of wrappers is built on each get, and it is empty when there are
                // none.
                mDevice.AudioSessionManager.RefreshSessions();
                SessionCollection nSessions = mDevice.AudioSessionManager.Sessions;
                for (var i = 0; i < nSessions.Count; i++)
                {
                    AudioSessionControl nAudioSessionControl = nSessions[i];
                    global::CallControlApp.AudioDeviceSession session = new global::CallControlApp.AudioDeviceSession(nAudioSessionControl);
                    sessions.Add(session);
                }
                return sessions;
            }
        }

        /// <summary>
        /// Returns device unique ID.
        /// </summary>
        public string GetId()
        {
            return mDevice.ID;
        }

        /// <summary>
        /// This method parses Bluetooth MAC address from PKEY_BTHENUM_Path property of the NAudio device.
        /// </summary>
        public string GetBtMacAddress()
        {
            string deviceAddress = string.Empty;

            // Devices without this property, such as wired devices, return an empty string.
            if (mDevice.Properties.Contains(PKEY_BTHENUM_Path))
            {
                // The cast assumes the property holds a string value.
                string devicePath = (string)(mDevice.Properties[PKEY_BTHENUM_Path].Value)!;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Extracting Bluetooth Mac address from path: \"" + devicePath + "\".");
                }

                // The address is taken as the 12 characters after the last '&'. For example,
                // "x&0123456789AB_y" yields "0123456789AB". If fewer than 12 characters follow,
                // the result is empty.
                var pos = devicePath.LastIndexOf('&');
                if (pos != -1 && (pos + 1 + 12 <= devicePath.Length))
                {
                    deviceAddress = devicePath.Substring(pos + 1, 12);
                }
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Bluetooth Mac address for device {DeviceName} is: \"{BtAddress}\".", mDevice.DeviceFriendlyName, deviceAddress);
            }

            return deviceAddress;
        }

        /// <summary>
        /// Returns audio device serial number.
        /// </summary>
        /// <returns>Audio device serial number. If it is not set, it returns empty string.</returns>
        public string GetDeviceSerialNumber()
        {
            return deviceSerialNumber;
        }

        /// <summary>
        /// Sets audio device serial number.
        /// </summary>
        /// <param name="deviceSerialNumber">Audio device serial number</param>
        public void SetDeviceSerialNumber(string deviceSerialNumber)
        {
            this.deviceSerialNumber = deviceSerialNumber;
        }

        /// <summary>
        /// Returns Bluetooth MAC address of the device.
        /// </summary>
        /// <returns>Bluetooth MAC address of the device. If not set then returns empty string.</returns>
        public string GetDeviceBluetoothAddress()
        {
            return deviceBluetoothAddress;
        }

        /// <summary>
        /// Sets device's full friendly name that can be passed to the
        /// async send increase/decrease volume command from the login message.
        /// </summary>
        public void SetSdkAttachedDeviceName(string sdkAttachedDeviceName)
        {
            volumeController.SetSdkAttachedDeviceName(sdkAttachedDeviceName);
        }

        /// <summary>
        /// This getter provides SDK-managed audio device's friendly name.
        /// This name must be exactly the same as the attached device name that
        /// will then be set afterwards from the async inc/dec volume command.
        /// </summary>
        public string GetSdkAttachedDeviceName()
        {
            return volumeController.GetSdkAttachedDeviceName();
        }

        /// <summary>
        /// This setter allows to set system path of the device discovered 
        /// on the second system level.
        /// </summary>
        /// <param name="systemPath">The system path</param>
        public void SetDeviceSystemPath(string systemPath)
        {
            deviceSystemPath = systemPath;
        }

        /// <summary>
        /// This getter allows to get system path of the device discovered 
        /// on the second system level.
        /// </summary>
        /// <returns>Device system path.</returns>
        public string GetDeviceSystemPath()
        {
            return deviceSystemPath;
        }

        /// <summary>
        /// Sets Bluetooth MAC address of the audio device.
        /// </summary>
        /// <param name="bluetoothAddress">Audio device's Bluetooth MAC address</param>
        public void SetDeviceBluetoothAddress(string bluetoothAddress)
        {
            deviceBluetoothAddress = bluetoothAddress;
        }

        /// <summary>
        /// Returns friendly name of the capture device.
        /// </summary>
        public string GetFriendlyName()
        {
            return mDevice.FriendlyName;
        }

        /// <summary>
        /// Returns friendly of the device interface.
        /// </summary>
        public string GetDeviceInterfaceFriendlyName()
        {
            return mDevice.DeviceFriendlyName;
        }


        /// <summary>
        /// Use this method to mute/unmute the audio from the audio device.
        /// </summary>
        /// <returns> true=success, false=failure</returns>
        public bool SetMuted(bool isMuted)
        {
            try
            {
                lock (devLock)
                {

                    int oCurrentThreadId = Thread.CurrentThread.ManagedThreadId;

                    // The state machine stops a mute echoed back from OnVolumeNotification from
                    // being written again within the block window.
                    if (mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.OnSetMuteOperation))
                    {
                        bool isValueChanged = false;

                        if (!(mDevice.AudioEndpointVolume.Mute == isMuted))
                        {
                            mDevice.AudioEndpointVolume.Mute = isMuted;
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"SET: AudioDevice.SetMuted({isMuted}). Win11. Thread Id {oCurrentThreadId}");
                            }

                            isValueChanged = true;
                        }
                        else
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"Ignored: AudioDevice.SetMuted({isMuted}). Win11. Thread Id {oCurrentThreadId}");
                            }
                        }

                        // If nothing was written, no notification will follow, so the state goes
                        // straight back to Idle. If the value changed, it stays in
                        // OnSetMuteOperation so the resulting notification is blocked for up to
                        // 200 ms.
                        if (!isValueChanged)
                            mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);

                        // The cache is updated before the notification arrives so
                        // OnVolumeNotification sees no difference and ignores the echo.
                        mIsMuted = isMuted;

                        return true;
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"BLOCKED: AudioDevice.SetMuted({isMuted}). Thread Id {oCurrentThreadId}");
                        }
                    }

                    // A blocked call still reports success. False is returned only when an
                    // exception is thrown.
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"SetMuted() exception {ex}");
                }
            }

            return false;
        }


        public void VolumeUp()
        {
            // Lock order here is devLock, then the controller's volumeLock. Taking them in the
            // reverse order elsewhere would risk deadlock.
            lock (devLock)
            {
                volumeController.VolumeUp();
            }
        }

        public void VolumeDown()
        {
            lock (devLock)
            {
                volumeController.VolumeDown();
            }
        }

        /// <summary>
        /// Notification event handler invoked when the endpoint volume changes or when the endpoint gets muted/unmuted.
        /// </summary>
        private void OnVolumeNotification(AudioVolumeNotificationData data)
        {
            // The sleep happens before the lock is taken, so it does not hold up SetMuted on other
            // threads.
            if (data != null)
            {
                // To avoid Mute event be handled twice
                Thread.Sleep(50);

                lock (devLock)
                {
                    bool isMuted = data.Muted;
                    int oCurrentThreadId = Thread.CurrentThread.ManagedThreadId;

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"AudioDevice.OnVolumeNotification()." +
                            $"isMuted = {isMuted}, " +
                            $"this.mIsMuted = {mIsMuted}, " +
                            $"data.MasterVolume = {data.MasterVolume}, " +
                            $"System.Volume = {mDevice.AudioSessionManager.SimpleAudioVolume.Volume}, " +
                            $"data.Muted = {data.Muted}, " +
                            $"data.Guid = {data.Guid}, " +
                            $"Thread Id {oCurrentThreadId}");
                    }

                    // mIsMuted is updated even when the state machine blocks the callback, so a
                    // repeat of the same notification is later ignored rather than forwarded.
                    if (mIsMuted != isMuted)
                    {
                        mIsMuted = isMuted;

                        if (mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.OnVolumeNotificationOperation))
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"SET: AudioDevice.OnVolumeNotification(). isMuted = {isMuted}. Thread Id {oCurrentThreadId}");
                            }

                            // The listener is called while devLock is held. A listener that calls
                            // SetMuted on this device from the same thread re-enters the lock, and
                            // the state machine then blocks it.
                            activeDeviceListener?.OnDeviceMuteChanged(mDevice.DeviceFriendlyName, isMuted);
                        }
                        else
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"BLOCKED: AudioDevice.OnVolumeNotification(). isMuted = {isMuted}. Thread Id {oCurrentThreadId}");
                            }
                        }
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"Ignored: AudioDevice.OnVolumeNotification(). Thread Id {oCurrentThreadId}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the device as active listener.
        /// For Webex normal operation only one audio device/headset must be active.
        /// </summary>
        public void SetActivated(IActiveDeviceListener listener)
        {
            lock (devLock)
            {
                // Last wins... so we overwrite the candidate device.
                if (sActiveDevice != this)
                {
                    if (sActiveDevice != null)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError($"SetActivated(): Device was not deactivated: {sActiveDevice.GetDeviceInterfaceFriendlyName()} Thread id: {Thread.CurrentThread.ManagedThreadId}");
                        }
                    }
                    sActiveDevice = this;
                    activeDeviceListener = listener;

                    // Removing before adding keeps exactly one subscription even if this path runs
                    // twice for the same device.
                    mDevice.AudioEndpointVolume.OnVolumeNotification -= new AudioEndpointVolumeNotificationDelegate(OnVolumeNotification);
                    mDevice.AudioEndpointVolume.OnVolumeNotification += new AudioEndpointVolumeNotificationDelegate(OnVolumeNotification);
                    // The cache is seeded from the real endpoint so the first notification
                    // compares against the actual state.
                    mIsMuted = mDevice.AudioEndpointVolume.Mute;

                    // Any lockout left from a previous activation is cleared.
                    mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SetActivated(): Device ACTIVATED: {mDevice.DeviceFriendlyName}, muted={mIsMuted}, Thread id: {Thread.CurrentThread.ManagedThreadId}");
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"SetActivated(): Device already activated: {mDevice.DeviceFriendlyName} Thread id: {Thread.CurrentThread.ManagedThreadId}");
                    }
                }
            }
        }

        /// <summary>
        /// Sets the device as inactive listener.
        /// For Webex normal operation only one audio device/headset must be active.
        /// </summary>
        public void SetDeactivated()
        {
            lock (devLock)
            {
                if (sActiveDevice == null)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"SetDeactivated(): There is no active device. Thread id: {Thread.CurrentThread.ManagedThreadId}");
                    }
                    return;
                }
                if (sActiveDevice == this)
                {
                    activeDeviceListener = null;
                    sActiveDevice = null;

                    mDevice.AudioEndpointVolume.OnVolumeNotification -= new AudioEndpointVolumeNotificationDelegate(OnVolumeNotification);

                    // The state is reset so a later SetActivated starts unblocked.
                    mMuteOperationStateMachine.TrySetOperationState(MuteOperationState.Idle);

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SetDeactivated(): Device deactivated: {mDevice.DeviceFriendlyName} Thread id: {Thread.CurrentThread.ManagedThreadId}");
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"SetDeactivated(): Device already deactivated: {mDevice.DeviceFriendlyName} Thread id: {Thread.CurrentThread.ManagedThreadId}");
                    }
                }
            }
        }

        /// <summary>
        /// A Bluetooth address takes precedence. A device with both a Bluetooth address and a
        /// serial number is reported as Bluetooth.
        /// </summary>
        public DeviceConnectionType GetConnectionType()
        {
            if (!string.IsNullOrEmpty(deviceBluetoothAddress))
                return DeviceConnectionType.Bluetooth;

            if (!string.IsNullOrEmpty(deviceSerialNumber))
                return DeviceConnectionType.Usb;


            // If device hasn't set any serial or BT address,
            // the connection type is considered not supported.
            return DeviceConnectionType.Unknown;
        }

        public void Dispose()
        {
            // The MMDevice passed to the constructor is owned and released here.
            mDevice.Dispose();
            volumeController?.Dispose();
        }

        /// <summary>
        /// State machine introduced so that we don't receive new OnVolumeNotification events while handling them.
        /// OnVolumeNotification is calling SetMuted that fires another OnVolumeNotification which lead to never ending loop
        /// that finishes on exceeded stack (inspection of the logs after the freeze shows stack overflow).
        /// This state machine also blocks OnAudioSessionDisconnected and OnChannelVolumeChanged events.
        /// Blocking for 200ms is sufficient for ww audio setups.
        /// </summary>
        private class MuteOperationStateMachine
        {
            /// <summary>
            /// This method shall be used if intention is to set new state.
            /// </summary>
            /// <param name="newState">new state to be set</param>
            /// <returns>true if change to the new state is allowed, false if not</returns>
            public bool TrySetOperationState(MuteOperationState newState)
            {
                // A transition is allowed when the target is Idle, the current state is Idle, the
                // target repeats the current state, or more than 200 ms have passed. Example:
                // SetMuted at t=1000 sets OnSetMuteOperation. A notification at t=1150 is refused,
                // and one at t=1250 is accepted.
                long current = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                // don't lock out if no operation in place or setting to idle state
                bool retVal = (newState == MuteOperationState.Idle)
                              || mLastOpState == MuteOperationState.Idle
                              || newState == mLastOpState
                              || current - mLastOpTime > TRANSITION_DELAY;

                if (retVal)
                {
                    mLastOpState = newState;
                    mLastOpTime = current;
                }

                return retVal;
            }

            private MuteOperationState mLastOpState = MuteOperationState.Idle;
            /// <summary>
            /// The timer starts at construction. It only matters once a non-Idle state is set.
            /// </summary>
            private long mLastOpTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            /// <summary>
            /// How long the state machine is going to block an incoming mute event.
            /// </summary>
            private static readonly long TRANSITION_DELAY = 200;
        }

        /// <summary>
        /// This enum provides information about which operation is currently in place.
        /// We need to secure that while handling mute event, the new OnVolumeNotification events
        /// do not go through. In addition, because we simulate plugging out and in the audio device,
        /// the OnAudioSessionConnect/Disconnect/StateChange and ChannelVolumeChange events are simulated.
        /// Therefore they need to get blocked as well.
        /// </summary>
        private enum MuteOperationState
        {
            /// <summary>
            /// Only equality between members is tested, so the numeric values carry no meaning.
            /// </summary>
            OnSetMuteOperation = 0,
            OnVolumeNotificationOperation,
            Idle
        }
    }
}
