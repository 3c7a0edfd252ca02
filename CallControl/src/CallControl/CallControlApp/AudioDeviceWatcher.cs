using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Runtime.InteropServices;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// This class is implementation of the IAudioDeviceWatcher. 
    /// The class provides methods for audio device lookup and aquisition. 
    /// It also serves as provider of the audio device change events.
    /// 
    /// The NAudio (https://github.com/naudio/NAudio) API is used for the 
    /// underlying implementation.
    /// </summary>
    public class AudioDeviceWatcher : IAudioDeviceWatcher, IMMNotificationClient
    {
        /// <summary>
        /// Instance to enumerator for audio devices.
        /// Devices are discovered using WASAPI (Windows Audio Session API) 
        /// implemented within the NAudio API (https://github.com/naudio/NAudio).
        /// </summary>
        readonly MMDeviceEnumerator devEnumerator = new MMDeviceEnumerator();

        /// <summary>
        /// Logger instance used to record diagnostic and error information for this class.
        /// </summary>
        private readonly ILogger<AudioDeviceWatcher> logger;

        /// <summary>
        /// Factory used to retrieve all loggers in the app.
        /// </summary>
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Provides synchronization lock object. Used for the access to the class data.
        /// </summary>
        private readonly object watcherLock = new object();

        /// <summary>
        /// Provides list of the listeners to the events in order to react.
        /// </summary>
        private readonly ICollection<IAudioDeviceWatcherListener> callListenerList = new List<IAudioDeviceWatcherListener>();

        /// <summary>
        /// Registration in the constructor means the IMMNotificationClient callbacks can arrive on
        /// system threads as soon as this returns.
        /// </summary>
        public AudioDeviceWatcher(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<AudioDeviceWatcher>();

            // Initialize event registration.
            devEnumerator.RegisterEndpointNotificationCallback(this);
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("AudioDeviceWatcher created successfully.");
            }
        }

        public void RegisterListener(IAudioDeviceWatcherListener listener)
        {
            try
            {
                lock (watcherLock)
                {
                    // Duplicates are not filtered, so a listener registered twice is notified
                    // twice.
                    callListenerList.Add(listener);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("RegisterListener() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Unregisters the listener to audio device watcher events
        /// </summary>
        /// <param name="listener"></param>
        public void UnregisterListener(IAudioDeviceWatcherListener listener)
        {
            try
            {
                lock (watcherLock)
                {
                    // Remove only removes the first matching entry.
                    callListenerList.Remove(listener);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("UnregisterListener() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Gets list of audio capture devices.
        /// Deleted, Disabled or UnPlugged devices are filtered out.
        /// </summary>
        public ICollection<IDevice> GetCaptureDeviceList()
        {
            var collection = new List<IDevice>();

            try
            {
                // Only active capture endpoints are returned. Each call creates new AudioDevice
                // wrappers, and the caller owns their disposal.
                var mmCollection = devEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

                foreach (MMDevice mmDevice in mmCollection)
                    collection.Add(new AudioDevice(mmDevice, loggerFactory.CreateLogger<AudioDevice>()));
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("GetCaptureDeviceList() exception: {@ex}", ex);
                }
            }

            return collection;
        }

        /// <summary>
        /// Notification for when the state of an audio device has changed 
        /// </summary>
        public void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string deviceId,
            [MarshalAs(UnmanagedType.I4)] DeviceState newState)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDeviceStateChanged(): deviceId: {@deviceId}, DeviceState: {@newState}", deviceId, newState);
            }
        }

        /// <summary>
        /// Notification for when an audio device is added 
        /// </summary>
        public void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDeviceAdded(): deviceId: {@pwstrDeviceId}", pwstrDeviceId);
            }
        }

        /// <summary>
        /// Notification for when an audio device is removed 
        /// </summary>
        public void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string deviceId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDeviceRemoved(): deviceId: {@deviceId}", deviceId);
            }
        }

        /// <summary>
        /// Notification for when default device was changed 
        /// </summary>      
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, [MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
        {
            // DataFlow can be Render or Capture
            // Role can be Console, Communications or Multimedia
            // Keep in mind that when the headset plugs in the OnDefailtDeviceChanged is called multiple times:
            // flow=Render, role=Console, devideId=Headphones id
            // flow=Render, role=Multimedia, devideId=Headphones id
            // flow=Capture, role=Console, devideId=Headset Microphone id
            // flow=Capture, role=Multimedia, devideId=Headset Microphone id....

            // Carefull about device plugging in and unplugging. 
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDefaultDeviceChanged(): deviceId: {@defaultDeviceId}", defaultDeviceId);
            }

            // The role is not filtered, so listeners may be notified once per role for a single
            // device change.
            if (flow == DataFlow.Render)
            {
                OnDefaultRenderChanged(defaultDeviceId);
            }
            else if (flow == DataFlow.Capture)
            {
                OnDefaultCaptureChanged(defaultDeviceId);
            }
        }

        /// <summary>
        /// This method is required by IMMNotificationClient. Property changes are deliberately not
        /// acted on.
        /// </summary>
        public void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, PropertyKey key)
        {
        }

        /// <summary>
        /// Default Renderer Device. Notifies when the default rendering (speaker or headphone) audio out has changed.
        /// </summary>
        private void OnDefaultRenderChanged([MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
        {
            // Listeners are invoked while watcherLock is held, so they run serialized with
            // RegisterListener and UnregisterListener.
            lock (watcherLock)
            {
                foreach (var listener in callListenerList)
                {
                    listener.OnDefaultAudioRenderChanged();
                }
            }
        }

        /// <summary>
        /// Default Capturing Device. Notifies when the default capturing (microphone) device has changed.
        /// </summary>
        private void OnDefaultCaptureChanged([MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
        {
            // Same locking as for render changes. The device ID is not passed on, so listeners
            // must query the new default themselves.
            lock (watcherLock)
            {
                foreach (var listener in callListenerList)
                {
                    listener.OnDefaultAudioCaptureChanged();
                }
            }
        }
    }
}
