/*
 * Abstract base for softphone plugins: it stores the plugin's GUID, int ID and name from the
 * constructor, declares the commands each subclass must implement, and owns the events that report
 * call, mute, device and status changes. Subclasses raise the events only through the protected On
 * helpers, which put the stored plugin GUID first so each event carries which plugin raised it.
 * Every event is raised synchronously on the caller's thread and does nothing when it has no
 * subscribers.
 */
namespace CallControl.Plugins;

public abstract class BasePlugin : IPlugin, IDisposable
    {
        /// <summary>
        /// Set only by the constructor and exposed read-only; every On helper passes _pluginGuid as
        /// the first event argument.
        /// </summary>
        private readonly Guid _pluginGuid;
        private readonly int _pluginId;
        private readonly string _pluginName;
        public abstract string PluginVersion { get; }
        /// <summary>
        /// Supplied by the subclass; the base keeps no device state of its own.
        /// </summary>
        public abstract string PluginActiveDeviceName { get; }
        

        /// <summary>
        /// Protected, so only subclasses create instances; the three identity values cannot change
        /// afterwards.
        /// </summary>
        protected BasePlugin(Guid pluginGuid, int pluginId, string pluginName)
        {
            _pluginGuid = pluginGuid;
            _pluginId = pluginId;
            _pluginName = pluginName;
        }

        /// <summary>
        /// Returns the plugin GUID
        /// </summary>
        public Guid PluginGuid => _pluginGuid;

        /// <summary>
        /// Returns the plugin int ID
        /// </summary>
        public int PluginId => _pluginId;

        /// <summary>
        /// Returns the plugin name
        /// </summary>
        public string PluginName => _pluginName;

        /// <summary>
        /// Returns bool so a subclass can report a failed start; the base adds no behavior around
        /// it.
        /// </summary>
        public abstract bool Initialize();

        public abstract bool SetActiveDevice(IDevice dev);

        public abstract void ResetActiveDevice();
        
        public abstract void SendSetMuteRequest(bool isMute);

        /// <summary>
        /// Call requests name the call by Guid, the same callId type the call events below carry.
        /// </summary>
        public abstract void SendAnswerCallRequest(Guid callId);

        public abstract void SendEndCallRequest(Guid callId);

        public abstract void SendHoldCallRequest(Guid callId);

        public abstract void SendFlashRequest(Guid callId);

        public abstract void SendRejectCallRequest(Guid callId);
        
        public abstract void SendResumeCallRequest(Guid callId);       

        /// <summary>
        /// Abstract, so each subclass decides what to release; the base itself holds only identity
        /// values and event delegates.
        /// </summary>
        public abstract void Dispose();
        
        // Events
        /// <summary>
        /// MixerMuted event
        /// </summary>
        public event Action<Guid, Guid>? MixerMuted;

        /// <summary>
        /// MixerUnmuted event
        /// </summary>
        public event Action<Guid, Guid>? MixerUnmuted;

        /// <summary>
        /// IncomingCallRinging event
        /// </summary>
        public event Action<Guid, Guid>? IncomingCallRinging;

        /// <summary>
        /// OutgoingCallStarted event
        /// </summary>
        public event Action<Guid, Guid>? OutgoingCallStarted;

        /// <summary>
        /// CallAccepted event
        /// </summary>
        public event Action<Guid, Guid>? CallAccepted;

        /// <summary>
        /// CallAcceptedOrDeclined event
        /// </summary>
        public event Action<Guid, Guid>? CallAcceptedOrDeclined;

        /// <summary>
        /// CallHeld event
        /// </summary>
        public event Action<Guid, Guid>? CallHeld;

        /// <summary>
        /// CallResumed event
        /// </summary>
        public event Action<Guid, Guid>? CallResumed;

        /// <summary>
        /// CallEnded event
        /// </summary>
        public event Action<Guid, Guid>? CallEnded;

        /// <summary>
        /// EndCallConfirmationShowed event
        /// </summary>
        public event Action<Guid, Guid>? EndCallConfirmationShowed;

        /// <summary>
        /// AllCallsEnded event
        /// </summary>
        public event Action<Guid>? AllCallsEnded;

        /// <summary>
        /// DeviceSelected event
        /// </summary>
        public event Action<Guid, string, string>? DeviceSelected;

        /// <summary>
        /// StatusChanged event
        /// </summary>
        public event Action<Guid, bool, bool>? StatusChanged;

        /// <summary>
        /// DeviceReset event
        /// </summary>
        public event Action<Guid, IDevice>? DeviceReset;

        /// <summary>
        /// DeviceActivated event
        /// </summary>
        public event Action<Guid, IDevice>? DeviceActivated;

        /// <summary>
        /// ActiveDeviceRequested event
        /// </summary>
        public event Action<Guid, SupportedDeviceConnectionType>? ActiveDeviceRequested;
        
        /// <summary>
        /// Returns true if the ActiveDeviceRequested event has subscribers
        /// </summary>
        protected bool HasActiveDeviceRequestedSubscribers => ActiveDeviceRequested != null;

        /// <summary>
        /// Each On helper reads its event field once through ?., so a handler removed on another
        /// thread cannot cause a null reference, and passes _pluginGuid first.
        /// </summary>
        protected void OnMixerMuted(Guid callId) => MixerMuted?.Invoke(_pluginGuid, callId);
        
        protected void OnMixerUnmuted(Guid callId) => MixerUnmuted?.Invoke(_pluginGuid, callId);

        protected void OnIncomingCallRinging(Guid callId) => IncomingCallRinging?.Invoke(_pluginGuid, callId);

        protected void OnOutgoingCallStarted(Guid callId) => OutgoingCallStarted?.Invoke(_pluginGuid, callId);

        protected void OnCallAccepted(Guid callId) => CallAccepted?.Invoke(_pluginGuid, callId);

        protected void OnCallAcceptedOrDeclined(Guid callId) => CallAcceptedOrDeclined?.Invoke(_pluginGuid, callId);

        protected void OnCallHeld(Guid callId) => CallHeld?.Invoke(_pluginGuid, callId);

        protected void OnCallResumed(Guid callId) => CallResumed?.Invoke(_pluginGuid, callId);

        protected void OnCallEnded(Guid callId) => CallEnded?.Invoke(_pluginGuid, callId);

        protected void OnEndCallConfirmationShowed(Guid callId) => EndCallConfirmationShowed?.Invoke(_pluginGuid, callId);

        /// <summary>
        /// Carries only the plugin GUID and no call ID.
        /// </summary>
        protected void OnAllCallsEnded() => AllCallsEnded?.Invoke(_pluginGuid);

        /// <summary>
        /// Subscribers get plugin GUID, device name, then the device identifier string, in the same
        /// order as the DeviceName and DeviceId fields of ActiveDeviceSelected.
        /// </summary>
        protected void OnDeviceSelected(string deviceName, string deviceGuid) => DeviceSelected?.Invoke(_pluginGuid, deviceName, deviceGuid);
        
        /// <summary>
        /// Order is isConnected then isEnabled, as in PluginStatusChanged; swapped arguments still
        /// compile because both are bool.
        /// </summary>
        protected void OnStatusChanged(bool isConnected, bool isEnabled) => StatusChanged?.Invoke(_pluginGuid, isConnected, isEnabled);

        protected void OnDeviceReset(IDevice device) => DeviceReset?.Invoke(_pluginGuid, device);

        protected void OnDeviceActivated(IDevice device) => DeviceActivated?.Invoke(_pluginGuid, device);
        
        /// <summary>
        /// Subclasses can check HasActiveDeviceRequestedSubscribers first, because this helper is
        /// silently a no-op when nothing subscribes.
        /// </summary>
        protected void OnActiveDeviceRequested(SupportedDeviceConnectionType connectionType) => ActiveDeviceRequested?.Invoke(_pluginGuid, connectionType);
    }
