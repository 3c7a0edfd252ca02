// Stand-in for the Windows Core Audio endpoints as NAudio.Wasapi's NAudio.CoreAudioApi wraps them, because Core Audio
// is Windows COM and cannot run here. It simulates the simulated headset's two endpoints: a capture endpoint
// (microphone, with endpoint mute) and the default render endpoint (with volume), named by the environment variable
// CALLCONTROL_AUDIO_ENDPOINT (default "Valnenex Headset H20", the headset of the device library's stand-in). Only
// the members the call-control app calls are here; mute and volume changes raise the endpoint's volume
// notification on another thread, as Windows does. The capture endpoint is the simulated headset's microphone: when
// its mute changes the headset follows and reports it through the headset SDK's stand-in, by adding the press to
// that stand-in's buttons file ($CALL_CONTROL_SDK_DIR/buttons, default /tmp/call_control_sdk/buttons).
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum Role { Console, Multimedia, Communications }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;

        public PropertyKey(Guid formatId, int propertyId)
        {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData(Guid eventContext, bool muted, float masterVolume)
    {
        public Guid Guid { get; } = eventContext;
        public bool Muted { get; } = muted;
        public float MasterVolume { get; } = masterVolume;
    }

    /// <summary>
    /// One simulated endpoint; every MMDevice opened on it shares its state, as COM objects of one endpoint do.
    /// </summary>
    internal sealed class SimulatedEndpoint(string id, DataFlow flow, string friendlyName, string deviceFriendlyName)
    {
        private static readonly string HeadsetName =
            Environment.GetEnvironmentVariable("CALLCONTROL_AUDIO_ENDPOINT") is { Length: > 0 } name ? name : "Valnenex Headset H20";

        public static readonly SimulatedEndpoint Capture = new("{0.0.1.00000000}.{5e2f6a71-0c1d-4b8e-9a43-3c0de1a2b001}",
            DataFlow.Capture, $"Microphone ({HeadsetName})", HeadsetName);
        public static readonly SimulatedEndpoint Render = new("{0.0.0.00000000}.{5e2f6a71-0c1d-4b8e-9a43-3c0de1a2b002}",
            DataFlow.Render, $"Headphones ({HeadsetName})", HeadsetName);

        private readonly object stateLock = new();
        private bool muted;
        private float level = -20f;

        public string Id { get; } = id;
        public DataFlow Flow { get; } = flow;
        public string FriendlyName { get; } = friendlyName;
        public string DeviceFriendlyName { get; } = deviceFriendlyName;
        public const float MinDecibels = -60f;
        public const float MaxDecibels = 0f;

        public event AudioEndpointVolumeNotificationDelegate? Changed;

        public bool Muted
        {
            get { lock (stateLock) return muted; }
            set
            {
                if (Update(() => { var changed = muted != value; muted = value; return changed; }) && this == Capture)
                {
                    HeadsetFollowsMute(value);
                }
            }
        }

        public float Level
        {
            get { lock (stateLock) return level; }
            set => Update(() => { var clamped = Math.Clamp(value, MinDecibels, MaxDecibels); var changed = level != clamped; level = clamped; return changed; });
        }

        public float Scalar => (Level - MinDecibels) / (MaxDecibels - MinDecibels);

        private bool Update(Func<bool> change)
        {
            AudioVolumeNotificationData data;
            lock (stateLock)
            {
                if (!change())
                {
                    return false;
                }
                data = new AudioVolumeNotificationData(Guid.Empty, muted, (level - MinDecibels) / (MaxDecibels - MinDecibels));
            }
            var handlers = Changed;
            if (handlers != null)
            {
                ThreadPool.QueueUserWorkItem(_ => handlers(data));
            }
            return true;
        }

        private static void HeadsetFollowsMute(bool mute)
        {
            var sdkDirectory = Environment.GetEnvironmentVariable("CALL_CONTROL_SDK_DIR") is { Length: > 0 } dir ? dir : "/tmp/call_control_sdk";
            try
            {
                File.AppendAllText(Path.Combine(sdkDirectory, "buttons"), mute ? "mute\n" : "unmute\n");
            }
            catch (IOException)
            {
                // No headset SDK directory: no headset is connected to follow the endpoint.
            }
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            var endpoints = (dwStateMask & DeviceState.Active) == 0 ? [] :
                new[] { SimulatedEndpoint.Capture, SimulatedEndpoint.Render }.Where(e => dataFlow == DataFlow.All || e.Flow == dataFlow);
            return new MMDeviceCollection(endpoints.Select(e => new MMDevice(e)).ToList());
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice(dataFlow == DataFlow.Capture ? SimulatedEndpoint.Capture : SimulatedEndpoint.Render);
        }

        /// <summary>
        /// The simulated endpoints never change, so the client is never called back.
        /// </summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            return 0;
        }

        public void Dispose()
        {
        }
    }

    public class MMDeviceCollection(List<MMDevice> devices) : IEnumerable<MMDevice>
    {
        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice : IDisposable
    {
        private readonly SimulatedEndpoint endpoint;

        internal MMDevice(SimulatedEndpoint endpoint)
        {
            this.endpoint = endpoint;
            AudioEndpointVolume = new AudioEndpointVolume(endpoint);
        }

        public string ID => endpoint.Id;
        public string FriendlyName => endpoint.FriendlyName;
        public string DeviceFriendlyName => endpoint.DeviceFriendlyName;

        /// <summary>
        /// A USB headset's endpoint has no Bluetooth device path, so the store is empty.
        /// </summary>
        public PropertyStore Properties { get; } = new();
        public AudioEndpointVolume AudioEndpointVolume { get; }
        public AudioSessionManager AudioSessionManager { get; } = new();

        public void Dispose()
        {
        }
    }

    public class PropertyStore
    {
        private readonly Dictionary<PropertyKey, PropertyStoreProperty> properties = [];

        public bool Contains(PropertyKey key) => properties.ContainsKey(key);

        public PropertyStoreProperty this[PropertyKey key] => properties[key];
    }

    public class PropertyStoreProperty(object value)
    {
        public object Value { get; } = value;
    }

    public class AudioEndpointVolume
    {
        private readonly SimulatedEndpoint endpoint;

        internal AudioEndpointVolume(SimulatedEndpoint endpoint)
        {
            this.endpoint = endpoint;
        }

        public bool Mute
        {
            get => endpoint.Muted;
            set => endpoint.Muted = value;
        }

        public float MasterVolumeLevel
        {
            get => endpoint.Level;
            set => endpoint.Level = value;
        }

        public float MasterVolumeLevelScalar => endpoint.Scalar;

        public AudioEndpointVolumeVolumeRange VolumeRange { get; } = new();

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
        {
            add => endpoint.Changed += value;
            remove => endpoint.Changed -= value;
        }
    }

    public class AudioEndpointVolumeVolumeRange
    {
        public float MinDecibels => SimulatedEndpoint.MinDecibels;
        public float MaxDecibels => SimulatedEndpoint.MaxDecibels;
    }

    /// <summary>
    /// No application plays or records through the simulated endpoints, so there are no sessions.
    /// </summary>
    public class AudioSessionManager
    {
        public SessionCollection Sessions { get; } = new();
        public SimpleAudioVolume SimpleAudioVolume { get; } = new();

        public void RefreshSessions()
        {
        }
    }

    public class SessionCollection
    {
        public int Count => 0;

        public AudioSessionControl this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class AudioSessionControl
    {
        public AudioSessionState State { get; }
        public uint GetProcessID { get; }
    }

    public class SimpleAudioVolume
    {
        public float Volume => 1f;
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState
    {
        AudioSessionStateInactive = 0,
        AudioSessionStateActive = 1,
        AudioSessionStateExpired = 2,
    }

    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}
