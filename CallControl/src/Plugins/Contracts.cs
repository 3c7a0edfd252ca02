using System;
using System.Collections.Generic;

namespace CallControl.Plugins;

/// <summary>
/// Describes one device; SupportedDeviceConnectionType below is a filter and has All where this has
/// Unknown.
/// </summary>
public enum DeviceConnectionType 
{
    Unknown,
    Bluetooth,
    Usb 
}

public interface IDevice
{
    IEnumerable<IDeviceAudioSession> Sessions { get; }

    /// <summary>
    /// This is unique identifier of the device, avoid confusion with friendly name
    /// </summary>
    string GetId();
    /// <summary>
    /// Machine-specific Bluetooth endpoint ID (MAC), in the 00:00:00:00:00:00 or 000000000000 format.
    /// </summary>
    string GetBtMacAddress();
    string GetFriendlyName();
    string GetDeviceInterfaceFriendlyName();
    /// <summary>
    /// Returns bool, so callers must check it rather than assume the mute took effect.
    /// </summary>
    bool SetMuted(bool isMuted);
    /// <summary>
    /// Activation supplies the listener that receives mute changes; SetDeactivated takes none.
    /// </summary>
    void SetActivated(IActiveDeviceListener listener);
    void SetDeactivated();

    DeviceConnectionType GetConnectionType();

    string GetDeviceSerialNumber();
    void SetDeviceSerialNumber(string serialNumber);

    void VolumeUp();
    void VolumeDown();

    /// <summary>
    /// Separate from GetBtMacAddress above: this address has a setter, while the MAC is read-only
    /// through this interface.
    /// </summary>
    string GetDeviceBluetoothAddress();

    void SetDeviceBluetoothAddress(string bluetoothAddress);

    void SetSdkAttachedDeviceName(string sdkAttachedDeviceName);
    string GetSdkAttachedDeviceName();

    void SetDeviceSystemPath(string systemPath);
    string GetDeviceSystemPath();
}

public interface IDeviceAudioSession
{
    DeviceAudioSessionState State { get; }
    /// <summary>
    /// uint here, while IProcess.Id is int, so matching a session to a process needs a cast.
    /// </summary>
    uint GetProcessID {  get; }
}

public enum DeviceAudioSessionState
{
    Active,
    Inactive,
    Expired,
}

public interface IActiveDeviceListener
{
    void OnDeviceMuteChanged(string devFriendlyName, bool isMute);
}

public enum SupportedDeviceConnectionType
{
    USB,
    Bluetooth,
    All
}

/// <summary>
/// PluginGuid is a Guid and PluginId an int; Guid-keyed contracts such as ICall.PluginId and
/// ISoftphonePluginManager correspond to PluginGuid.
/// </summary>
public interface IPlugin : IDisposable
{
    Guid PluginGuid { get; }
    int PluginId { get; }
    string PluginName { get; }
    string PluginVersion { get; }
    string PluginActiveDeviceName { get; }

    event Action<Guid, Guid> MixerMuted;
    event Action<Guid, Guid> MixerUnmuted;
    event Action<Guid, Guid> IncomingCallRinging;
    event Action<Guid, Guid> OutgoingCallStarted;
    event Action<Guid, Guid> CallAccepted;
    event Action<Guid, Guid> CallAcceptedOrDeclined;
    event Action<Guid, Guid> CallHeld;
    event Action<Guid, Guid> CallResumed;
    event Action<Guid, Guid> CallEnded;
    event Action<Guid, Guid> EndCallConfirmationShowed;
    event Action<Guid> AllCallsEnded;
    event Action<Guid, string, string> DeviceSelected;
    event Action<Guid, bool, bool> StatusChanged;
    event Action<Guid, IDevice> DeviceReset;
    event Action<Guid, IDevice> DeviceActivated;
    event Action<Guid, SupportedDeviceConnectionType> ActiveDeviceRequested;

    /// <summary>
    /// Returns bool, so callers must check it for failure.
    /// </summary>
    bool Initialize();
    bool SetActiveDevice(IDevice dev);
    void ResetActiveDevice();

    /// <summary>
    /// Unlike ISoftphoneRequestDispatcher, these take no plugin id; the plugin instance itself is
    /// the target.
    /// </summary>
    void SendSetMuteRequest(bool isMute);  
    void SendAnswerCallRequest(Guid callId);
    void SendEndCallRequest(Guid callId);
    void SendHoldCallRequest(Guid callId);
    void SendFlashRequest(Guid callId);
    void SendRejectCallRequest(Guid callId);
    void SendResumeCallRequest(Guid callId);
}

public interface IPluginLoader
{
    IPlugin LoadPlugin(PluginInfo pluginInfo);
}

public interface IPluginFactory
{
    /// <summary>
    /// Lets a caller choose among factories before calling Create with the same PluginInfo.
    /// </summary>
    bool CanCreate(PluginInfo info);
    IPlugin Create(PluginInfo info);
}

/// <summary>
/// Audio Device watcher
/// </summary>
public interface IAudioDeviceWatcher
{
    /// <summary>
    /// Get the active audio capture device collection.
    /// </summary>
    /// <returns>Active audio device.</returns>
    public ICollection<IDevice> GetCaptureDeviceList();
}

/// <summary>
/// Audio device watcher listener
/// </summary>
public interface IAudioDeviceWatcherListener
{
    /// <summary>
    /// This method will be called when the default audio device change to output audio.
    /// </summary>
    public void OnDefaultAudioRenderChanged();

    /// <summary>
    /// This method will be called when the default audio device change to input audio.
    /// </summary>
    public void OnDefaultAudioCaptureChanged();
}

public enum SoftphoneProcessType
{
    /// <summary>
    /// Unknown is first, so it is the default value of this enum.
    /// </summary>
    Unknown,
    Zoom,
    Teams,
    Webex,
    Jabber,
    AvayaOneXAgent,
    AvayaWorkplace
}

/// <summary>
/// Provides lists of the softphone processes that are running currently. Blocking methods.
/// When new process started or stopped it fires the corresponding events, which are raised by watcher thread. 
/// Note that events are raised as often as they may occur.
/// </summary>
public interface ISoftphoneProcessWatcher : IDisposable
{
    /// <summary>
    /// Handlers run on the watcher thread, so any shared state they touch needs synchronisation
    /// with other threads.
    /// </summary>
    event Action<SoftphoneProcessType> SoftphoneProcessStarted;
    event Action<SoftphoneProcessType> SoftphoneProcessStopped;

    IEnumerable<SoftphoneProcessType> GetRunningSoftphones();
}
