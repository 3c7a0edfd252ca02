/*
 * Keeps the calls reported by softphone plugins in an ordered list whose last entry is the current
 * call. It also maps each plugin to the headset device it activated, so that the matching USB or
 * Bluetooth call control provider can create the call objects. Plugin notifications such as
 * incoming, outgoing, accept, hold and end add or remove calls and set states on the current and
 * previous calls. Requests coming back from a call are sent on to every registered softphone
 * listener. A device must be activated for a plugin first; otherwise GetCallControlProvider
 * returns null and no call is created. All shared state is guarded by one monitor, which is
 * reentrant, so public methods call each other while holding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using CallControl.Plugins;
using CallControl.CallManager;
using CallControl.CallControlProvider;
using System.Collections.Concurrent;

namespace CallControl.CallControlApp;

/// <summary>
/// Both providers are injected by DI key, and the one that serves a plugin depends only on the
/// connection type of the device that plugin activated.
/// </summary>
public class CallManager(
    [FromKeyedServices(ICallControlProvider.ProviderType.Bluetooth)] ICallControlProvider btCcProvider,
    [FromKeyedServices(ICallControlProvider.ProviderType.Usb)] ICallControlProvider usbCcProvider,
    ILoggerFactory loggerFactory
) : ICallManager, ICallEventHandler, ICallStateController, ICallStateListener, ISoftphoneRequestDispatcher
{
    private readonly ILogger<CallManager> logger = loggerFactory.CreateLogger<CallManager>();
    private readonly ICallControlProvider usbCallControlProvider = usbCcProvider;
    private readonly ICallControlProvider bluetoothCallControlProvider = btCcProvider;

    // Since both IncomingCallListener and CallSessionDelegate can be called from different request threads.
    // We will add a lock to protect the callList list. This is ok because the callControlApp it not heavy load.
    private readonly object lockObject = new();

    // Data stuct that stores active device IDs mapped to list of plugin GUIDs
    private ConcurrentDictionary<string, List<Guid>> activeDeviceId2PluginGuids = new();

    // List that stores active devices currently used
    private List<IDevice> activeDevicesList = new();

    /// <summary>
    /// Backs the fan-out done by the Send*Request methods; duplicates are allowed, so a listener
    /// added twice receives each request twice.
    /// </summary>
    private readonly ICollection<ISoftphoneRequestDispatcher> softphoneListenersList = [];
    /// <summary>
    /// Ordered by arrival: the last entry is the current call and the only one that keeps
    /// controller events registered, while earlier entries are held calls. Every read and write
    /// happens under lockObject.
    /// </summary>
    private readonly List<ICall> callList = [];

    /// <summary>
    /// Raised with an Active CallInfo when a lone call is accepted, and with a Disconnected
    /// CallInfo when ending a call empties the list.
    /// </summary>
    public event Action<CallInfo>? CallControlEvent;
    /// <summary>
    /// true when the first call starts, meaning an accepted lone incoming call or an outgoing call
    /// that is the only one; false when ending a call through OnCallEnded or EndPluginCall empties
    /// the list.
    /// </summary>
    public event Action<bool>? InCallStateChanged;

    /// <summary>
    /// Resolves plugin, then device ID, then active device, then provider. Returns null after a
    /// warning when the plugin has no activated device, when that ID has no entry in
    /// activeDevicesList, or when the device is neither Bluetooth nor USB.
    /// </summary>
    private ICallControlProvider? GetCallControlProvider(Guid pluginGuid)
    {
        // The Guid lists inside the ConcurrentDictionary are plain Lists, so they are read and
        // changed only under this lock; the dictionary itself does not protect them.
        lock (lockObject)
        {
            // Iterate to find corresponding deviceId
            string foundDeviceId = "";
            // If a plugin were listed under several devices, the first match in the dictionary's
            // enumeration wins, and that order is not defined.
            foreach (var (deviceId, pluginGuids) in activeDeviceId2PluginGuids)
            {
                if (pluginGuids.Contains(pluginGuid))
                {
                    foundDeviceId = deviceId;
                    break; // Stop searching if found
                }
            }

            // Early return from not finding a matching plugin ID
            if (string.IsNullOrEmpty(foundDeviceId))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"GetCallControlProvider() - cannot find call control provider for plugin {pluginGuid}");
                }

                return null;
            }

            // Access the device from the current active list
            var specifiedDevice = activeDevicesList?
                .FirstOrDefault(d => string.Equals(d.GetId(), foundDeviceId));
            // The device is looked up by its ID string with an ordinal comparison, not by object
            // identity.
            if (specifiedDevice == null)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("GetCallControlProvider() - cannot find call control provider - active device is not selected!");
                }

                return null;
            }

            // Return corresponding call control service
            if (specifiedDevice.GetConnectionType() == DeviceConnectionType.Bluetooth)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("GetCallControlProvider() - active device is Bluetooth device");
                }

                return bluetoothCallControlProvider;
            }
            else if (specifiedDevice.GetConnectionType() == DeviceConnectionType.Usb)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("GetCallControlProvider() - active device is USB device");
                }

                return usbCallControlProvider;
            }

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("GetCallControlProvider() - cannot find call control provider - active device is neither Bluetooth nor Usb!");
            }

            return null;
        }
    }

    /// <summary>
    /// Caller must hold lockObject. Example: with call A current, adding B first detaches A's
    /// controller events so device buttons act on B only, then subscribes this manager to B's
    /// softphone requests and state callbacks.
    /// </summary>
    private void AddCall(ICall call)
    {
        if (callList.Count > 0)
        {
            logger.LogInformation("Call: {id}, UnregisterControllerEvents.", callList.Last().Id);
            callList.Last().UnregisterControllerEvents();
        }
        callList.Add(call);
        logger.LogInformation("AddCall(): {@callId} created, type: {@callType}. New number of calls: {callNum}.",
                               call.Id, call.Type, callList.Count);
        call.RegisterSoftphoneRequestListener(this);
        call.RegisterCallListener(this);
    }

    /// <summary>
    /// Caller must hold lockObject. Matches by Id, and an unknown call is only logged. After
    /// removal, the new last call gets its controller events back and SyncDeviceState pushes its
    /// state to the device; for example, ending B leaves A driving the headset again.
    /// </summary>
    private void RemoveCall(ICall call)
    {
        ICall? callToRemove = callList.FirstOrDefault(c => c.Id == call.Id);
        if (callToRemove == null)
        {
            logger.LogError("RemoveCall(): Failed to remove call {@callId} from call list.", call.Id);
            return;
        }
        callList.Remove(callToRemove);
        logger.LogInformation("RemoveCall(): {@callId} removed, type: {@callType}.", call.Id, call.Type);
        call.UnregisterSoftphoneRequestListener(this);
        call.UnregisterCallListener(this);
        // Update the controller for the current call (last call)
        if (callList.Count > 0)
        {
            callList.Last().RegisterControllerEvents();
            callList.Last().SyncDeviceState();
        }

        logger.LogInformation("RemoveCall(): Number of calls: {callNum}.", callList.Count);
    }

    /// <summary>
    /// When no provider is found, the call is dropped with a warning and nothing is raised. No
    /// events fire here even when a call is added; the in-call state changes only on acceptance.
    /// </summary>
    public void OnIncomingCall(Guid pluginId, Guid callId, string? contactName, string? contactNumber, Uri? contactImage, string? callDetails, Uri? ringtone)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnIncomingCall(): Receiving call #{callNum}.", callList.Count + 1);
            // If null Guid from plugin, generate a new one
            if (callId.Equals(Guid.Empty))
            {
                // An empty ID from the plugin is replaced so that RemoveCall and EndPluginCall
                // have a non-empty ID to match on.
                callId = Guid.NewGuid();
            }

            if (callList.Count > 0)
            {
                logger.LogInformation("OnIncomingCall() New incoming call with current call state: {0}",
                    callList.Last().State);
            }

            ICallControlProvider? callControlProvider = GetCallControlProvider(pluginId);
            if (callControlProvider == null)
            {
                logger.LogWarning("OnIncomingCall() - cannot find call control provider");
                return;
            }

            AddCall(callControlProvider.CreateIncomingCall(pluginId, callId, contactName, contactNumber, contactImage, callDetails, ringtone));

            // Example: with one active call and a second incoming one, the count becomes 2, so the
            // new call is set active-and-ringing and the first call is left untouched. A lone call
            // is set incoming instead.
            if (callList.Count > 1)
            {
                callList.Last().SetCallActiveAndRinging();
            }
            else
            {
                callList.Last().SetCallIncoming();
            }
        }
    }

    /// <summary>
    /// InCallStateChanged(true) fires only when the new call is the only one in the list. When
    /// creation fails because no provider is found, the method returns without raising anything.
    /// </summary>
    public void OnOutgoingCall(Guid pluginId, Guid callId, string? contactName)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnOutgoingCall()");
            if (!CreateOutgoingCall(pluginId, callId, contactName))
            {
                logger.LogError("Failed to create outgoing call.");
                return;
            }
            if (callList.Count == 1)
            {
                InCallStateChanged?.Invoke(true);
            }
        }
    }

    /// <summary>
    /// Public and raises no events, so OnEndCallAndCreateOutgoingCall and OnCallAcceptedOrDeclined
    /// can replace a call without toggling the in-call state. Returns false only when no provider
    /// is found.
    /// </summary>
    public bool CreateOutgoingCall(Guid pluginId, Guid callId, string? contactName)
    {
        lock (lockObject)
        {
            // If null Guid from plugin, generate a new one
            if (callId.Equals(Guid.Empty))
            {
                callId = Guid.NewGuid();
            }

            ICallControlProvider? callControlProvider = GetCallControlProvider(pluginId);
            if (callControlProvider == null)
            {
                logger.LogWarning("CreateOutgoingCall(): cannot find call control provider");
                return false;
            }

            AddCall(callControlProvider.CreateOutgoingCall(pluginId, callId, contactName));

            // Example: with calls A and B, a new call C brings the count to 3, so B (callList[^2])
            // becomes HeldOthersHeld and C ActiveOthersHeld, while A is not touched. With only A
            // present, adding B makes A Held.
            if (callList.Count > 1)
            {
                if (callList.Count == 2)
                {
                    callList[^2].SetCallHeld();
                }
                else
                {
                    callList[^2].SetCallHeldOthersHeld();
                }
                callList.Last().SetCallActiveOthersHeld();
            }
            else
            {
                callList.Last().SetCallActive();
            }

            return true;
        }
    }

    /// <summary>
    /// Swaps the current call for a new outgoing one while keeping the original start time. If
    /// callId is empty, the ended call's ID is reused for the replacement. A state other than
    /// Outgoing, Active or ActiveOthersHeld is only logged, and the swap still proceeds.
    /// </summary>
    public void OnEndCallAndCreateOutgoingCall(Guid pluginId, Guid callId, string? contactName)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnEndCallAndCreateOutgoingCall: {@callId}, {@contactName}.", callId, contactName);
            if (callList.Count == 0)
            {
                logger.LogError("OnEndCallAndCreateOutgoingCall() error: Call list is empty.");
                return;
            }

            if (callList.Last().State != CallState.Outgoing && callList.Last().State != CallState.Active && callList.Last().State != CallState.ActiveOthersHeld)
            {
                logger.LogWarning("OnEndCallAndCreateOutgoingCall() Unexpected call state for ending a meeting: {@callPairCurrentCallState}", callList.Last().State);
            }

            var callStartTime = DateTime.UtcNow;
            if (callList.Last() != null)
            {
                callStartTime = callList.Last().StartTime;
                if (callId.Equals(Guid.Empty))
                {
                    callId = callList.Last().Id;
                }
                // SetCallEnded ends and removes the last call without raising events, so listeners
                // see no in-call change across the swap.
                SetCallEnded(callId);
            }

            // For any remaining held calls, unregister controller events
            if (callList.Count > 0)
            {
                // This detaches the remaining held call, which RemoveCall had just re-registered.
                // If creating the replacement fails below, that call stays detached.
                callList.Last().UnregisterControllerEvents();
            }

            if (CreateOutgoingCall(pluginId, callId, contactName))
            {
                // Set only when creation succeeded; a failed creation leaves the list one call
                // shorter with no event raised.
                callList.Last().StartTime = callStartTime;
            }
        }
    }

    /// <summary>
    /// callId does not select a call; the last call is always the one accepted. Events fire only
    /// for a lone call: its CallInfo with state forced to Active, then InCallStateChanged(true).
    /// </summary>
    public void SetCallAccepted(Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("SetCallAccepted()");
            if (callList.Count > 0)
            {
                callList.Last().SetCallAccepted();
                if (callList.Count == 1)
                {
                    var callinfo = callList.Last().GetCallInfo();
                    callinfo.StateName = LensControlService.Utilities.CallStateName.Active;
                    CallControlEvent?.Invoke(callinfo);
                    InCallStateChanged?.Invoke(true);
                }
            }
            else
            {
                logger.LogError("SetCallAccepted(): Can't accept call. Call list is empty.");
            }
        }
    }

    /// <summary>
    /// With several calls, the accepted incoming call becomes ActiveOthersHeld and the one before
    /// it becomes Held (two calls) or HeldOthersHeld (three or more), with no events raised. A lone
    /// call goes through SetCallAccepted, which raises them, and an empty list is logged there.
    /// </summary>
    public void OnCallAccepted(Guid pluginId, Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnCallAccepted() - pluginId: {pluginId}, callId: {callId}", pluginId, callId);
            if (callList.Count > 1)
            {
                if (callList.Count == 2)
                {
                    callList[^2].SetCallHeld();
                }
                else
                {
                    callList[^2].SetCallHeldOthersHeld();
                }
                callList.Last().SetCallActiveOthersHeld();
            }
            else
            {
                SetCallAccepted(callId);
            }
        }
    }

    public void OnCallAcceptedOrDeclined(Guid pluginId, Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnCallAcceptedOrDeclined() - pluginId: {pluginId}, callId: {callId}", pluginId, callId);
            if (callList.Count > 1)
            {
                // CreateOutgoingCall() Disco sets the previous call to held which can cause calls
                // to be dropped if they're previously ended, but not removed.  Remove the
                // previous call on accept or decline, to avoid running into the race condition.
                logger.LogInformation("OnCallAcceptedOrDeclined() - Ending incoming call and recreating ghost (outgoing) call.");
                callList.Last().SetCallEnded();
                RemoveCall(callList.Last());
                // The replacement reuses callId, or gets a fresh one if callId is empty, and lands
                // as ActiveOthersHeld, so the previous call is put on hold by CreateOutgoingCall's
                // rules. With one call or none, this method only logs.
                CreateOutgoingCall(pluginId, callId, "Ghost Call");
                logger.LogInformation("OnCallAcceptedOrDeclined() - Finished setting up ghost call.");
                return;
            }
            logger.LogInformation("OnCallAcceptedOrDeclined() - Logic error only acceptable when there are multiple calls.");
        }
    }

    /// <summary>
    /// callId is only logged: the call ended is always the last one in the list. No events are
    /// raised; OnCallEnded and EndPluginCall wrap this with notifications.
    /// </summary>
    public void SetCallEnded(Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("SetCallEnded: {@callId}.", callId);
            if (callList.Count > 0)
            {
                var call = callList.Last();
                call.SetCallEnded();
                // Remove the call from call list
                RemoveCall(call);
            }
            else
            {
                logger.LogError("SetCallEnded() called but call list is empty.");
            }
        }
    }

    public void OnCallEnded(Guid pluginId, Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnCallEnded() - pluginId: {pluginId}, callId: {callId}.", pluginId, callId);
            if (callList.Count > 0)
            {
                // CallInfo is captured before ending so that the Disconnected event describes the
                // call just removed. Events fire only when the list becomes empty; for example,
                // ending B while A is held removes B, makes A current, and raises nothing.
                var currentCall = callList.Last().GetCallInfo();
                currentCall.StateName = LensControlService.Utilities.CallStateName.Disconnected;
                SetCallEnded(callId);
                if (callList.Count == 0)
                {
                    CallControlEvent?.Invoke(currentCall);
                    InCallStateChanged?.Invoke(false);
                }
            }
            else
            {
                logger.LogWarning("OnCallEnded(), call is null (CC started while call is in progress?");
            }
        }
    }

    /// <summary>
    /// Acts on the last call: Held when it is alone, HeldOthersHeld when other calls exist. An
    /// empty list is logged and ignored.
    /// </summary>
    public void SetCallHeld(Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("SetCallHeld()");
            if (callList.Count == 0)
            {
                logger.LogError("SetCallHeld(): Called for empty call list.");
                return;
            }
            else if (callList.Count == 1)
            {
                callList.Last().SetCallHeld();
            }
            else
            {
                callList.Last().SetCallHeldOthersHeld();
            }
        }
    }

    public void OnCallHeld(Guid pluginId, Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnCallHeld() - pluginId: {pluginId}, callId: {callId}.", pluginId, callId);
            SetCallHeld(callId);
        }
    }

    /// <summary>
    /// A lone call is simply unheld. With several calls, the last one becomes ActiveOthersHeld
    /// because the earlier calls stay on hold.
    /// </summary>
    public void SetCallUnHeld(Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("SetCallUnHeld()");
            if (callList.Count == 0)
            {
                logger.LogError("SetCallUnHeld(): UnHold called for empty call list.");
                return;
            }
            else if (callList.Count == 1)
            {
                callList.Last().SetCallUnHeld();
            }
            else
            {
                callList.Last().SetCallActiveOthersHeld();
            }
        }
    }

    public void OnCallUnHeld(Guid pluginId, Guid callId)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnCallUnHeld() - pluginId: {pluginId}, callId: {callId}.", pluginId, callId);
            SetCallUnHeld(callId);
        }
    }

    public void OnCallMuted(Guid pluginId, Guid callId, bool isMute)
    {
        lock (lockObject)
        {
            logger.LogInformation("OnCallMuted() - pluginId: {pluginId}, callId: {callId} muted: {isMute}.", pluginId, callId, isMute);
            // Mute goes to the provider of the plugin's device rather than to a call object. When
            // none is found, GetCallControlProvider has already logged and nothing happens.
            var callControlProvider = GetCallControlProvider(pluginId);
            callControlProvider?.SetCallMuted(isMute);
        }
    }

    /// <summary>
    /// Only logs; call states are driven by the specific notifications above.
    /// </summary>
    public void OnCallStateChanged(Guid pluginId, Guid callId, CallState callState)
    {
        lock (lockObject)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"OnCallStateChanged() - pluginId: {pluginId}, callId: {callId}, callState: {callState}");
            }
        }
    }

    // ISoftphoneRequestListener
    public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
    {
        lock (lockObject)
        {
            softphoneListenersList.Add(listener);
        }
    }

    public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
    {
        lock (lockObject)
        {
            softphoneListenersList.Remove(listener);
        }
    }

    /// <summary>
    /// Undoes SetActiveDevice for one plugin. Example: plugins A and B share device D. When B
    /// resets, D maps to [A], B's calls are ended and nothing is disconnected. When A then resets,
    /// the list empties, A's calls end, the provider disconnects, and D leaves both collections.
    /// Exceptions are logged and not rethrown.
    /// </summary>
    public void OnActiveDeviceReset(Guid pluginId, IDevice device)
    {
        try
        {
            // Getting deviceId from IDevice
            var deviceId = device.GetId();

            // Checking status of currently active devices
            lock (lockObject)
            {
                if (!activeDeviceId2PluginGuids.ContainsKey(deviceId))
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("OnActiveDeviceReset() Device " + deviceId + " was not activated");
                    }
                    return; // EARLY RETURN
                }

                // A plugin that is not registered for this device leaves everything unchanged,
                // including its calls.
                if (!activeDeviceId2PluginGuids[deviceId].Remove(pluginId))
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"OnActiveDeviceReset() Device {deviceId} was not activated for plugin {pluginId}");
                    }
                    return; // EARLY RETURN
                }

                // End all the calls in this plugin; disconnect the plugin from the calls.
                var callIdList = GetAllCallIdsForPlugin(pluginId);
                // Calls end before any disconnect below, and they end even when the device stays
                // connected for other plugins.
                foreach (var callId in callIdList)
                {
                    EndPluginCall(callId);
                }

                // Disconnects from active device if it's the last plugin to still use it
                if (activeDeviceId2PluginGuids[deviceId].Count > 0)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"OnActiveDeviceReset() Active device {deviceId} for plugin {pluginId} is being used by other plugins - skip device disconnection step");
                    }
                    return; // EARLY RETURN
                }

                // Identify device type and disconnect accordingly
                if (device.GetConnectionType() == DeviceConnectionType.Usb)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"OnActiveDeviceReset() Disconnect from active USB device {deviceId} for plugin {pluginId}");
                    }
                    // Any type other than USB takes the Bluetooth path here, whereas
                    // GetCallControlProvider returns null for such a device.
                    usbCallControlProvider?.DisconnectActiveDevice();
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"OnActiveDeviceReset() Disconnect controller from active Bluetooth device {deviceId} for plugin {pluginId}");
                    }
                    bluetoothCallControlProvider?.DisconnectActiveDevice();
                }

                // Remove unused/unnecessary GUIDs
                activeDeviceId2PluginGuids.TryRemove(deviceId, out _);
                activeDevicesList.Remove(device);
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"OnActiveDeviceReset() CallManager active device {deviceId} for plugin {pluginId} successfully reset");
                }
            }
        }
        catch (Exception exp)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exp, "OnActiveDeviceReset(): Exception while deactivating device");
            }
        }
    }

    /// <summary>
    /// Repeating the same plugin and device pair changes nothing. Only the first plugin for a
    /// device opens a connection; later ones are just recorded so OnActiveDeviceReset knows when
    /// the last user leaves. The mapping is recorded after connecting, so if ConnectActiveDevice
    /// throws, the error is logged and nothing is recorded.
    /// </summary>
    public void SetActiveDevice(Guid pluginId, IDevice device)
    {
        try
        {
            // Getting deviceID and updating global struct to reflect current device ID
            var deviceId = device.GetId();

            // Checking status of currently active devices
            lock (lockObject)
            {
                if (activeDeviceId2PluginGuids.ContainsKey(deviceId) && activeDeviceId2PluginGuids[deviceId].Contains(pluginId))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"SetActiveDevice() Device {deviceId} was already activated for plugin {pluginId}");
                    }
                    return; // EARLY RETURN
                }


                // Example: device D is already used by A; when B activates D, D maps to [A, B] and
                // no second connection is opened.
                if (activeDeviceId2PluginGuids.ContainsKey(deviceId) && activeDeviceId2PluginGuids[deviceId].Count > 0)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("SetActiveDevice() Device " + deviceId + " was already activated by other plugin - skip device connection establishing step");
                    }
                    // Still adding $pluginId to dictionary because map pluginId to device for cleanup
                    activeDeviceId2PluginGuids[deviceId].Add(pluginId);
                    return; // EARLY RETURN
                }

                // Identify device type and connect accordingly
                if (device.GetConnectionType() == DeviceConnectionType.Usb)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SetActiveDevice() Connect to active USB device {deviceId} for plugin {pluginId}");
                    }
                    usbCallControlProvider?.ConnectActiveDevice(device);
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SetActiveDevice() Connect controller to active Bluetooth device {deviceId} for plugin {pluginId}");
                    }
                    bluetoothCallControlProvider?.ConnectActiveDevice(device);
                }

                // Create new plugin ID list if deviceID not found, else add to existing list
                if (activeDeviceId2PluginGuids.ContainsKey(deviceId))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SetActiveDevice() Adding new plugin {pluginId} for existing device {deviceId}");
                    }
                    // Reached when the device has an entry with an empty list; that entry is
                    // reused and activeDevicesList is left as it is.
                    activeDeviceId2PluginGuids[deviceId].Add(pluginId);
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SetActiveDevice() Adding new plugin {pluginId} for new device {deviceId}");
                    }
                    // A new device enters both collections, which GetCallControlProvider needs in
                    // order to resolve the plugin to a provider.
                    activeDeviceId2PluginGuids[deviceId] = new List<Guid> { pluginId };
                    activeDevicesList.Add(device);
                }

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SetActiveDevice() CallManager successfully activated device {deviceId} for plugin {pluginId}");
                }
            }
        }
        catch (Exception exp)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exp, "SetActiveDevice(): Exception while activating device");
            }
        }
    }

    /// <summary>
    /// Each listener is called while lockObject is held. A listener that throws is logged with its
    /// message only, and the rest still get the request. The other Send*Request methods below
    /// follow the same pattern.
    /// </summary>
    public void SendSetMuteRequest(Guid pluginId, bool isMuted)
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendSetMuteRequest(pluginId, isMuted);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendSetMuteRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }
    /// <summary>
    /// The default callId is Guid.Empty, and it is forwarded to listeners exactly as given.
    /// </summary>
    public void SendAnswerCallRequest(Guid pluginId, Guid callId = new())
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendAnswerCallRequest(pluginId, callId);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendAnswerCallRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }

    public void SendEndCallRequest(Guid pluginId, Guid callId = new())
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendEndCallRequest(pluginId, callId);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendEndCallRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }

    public void SendHoldCallRequest(Guid pluginId, Guid callId = new())
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendHoldCallRequest(pluginId, callId);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendHoldCallRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }

    public void SendFlashRequest(Guid pluginId, Guid callId = new())
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendFlashRequest(pluginId, callId);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendFlashRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }

    public void SendRejectCallRequest(Guid pluginId, Guid callId = new())
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendRejectCallRequest(pluginId, callId);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendRejectCallRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }

    public void SendResumeCallRequest(Guid pluginId, Guid callId = new())
    {
        lock (lockObject)
        {
            foreach (var listener in softphoneListenersList)
            {
                try
                {
                    listener.SendResumeCallRequest(pluginId, callId);
                }
                catch (Exception e)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("SendResumeCallRequest(): Exception: {@message}", e.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ends calls one at a time through EndPluginCall, so the in-call events fire once the list
    /// empties. Exceptions are logged and not rethrown.
    /// </summary>
    public void OnPluginEndAllCalls(Guid pluginId)
    {
        try
        {
            lock (lockObject)
            {
                // The IDs are snapshotted first because EndPluginCall removes entries from
                // callList, and walking callList itself while removing would throw.
                var callIdList = GetAllCallIdsForPlugin(pluginId);
                foreach (var callId in callIdList)
                {
                    EndPluginCall(callId);
                }
            }
        }
        catch (Exception exp)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exp, "OnPluginEndAllCalls(): Exception");
            }
        }
    }

    /// <summary>
    /// Ends a plugin's call by its own ID, so calls of other plugins are left untouched. As in
    /// OnCallEnded, Disconnected and InCallStateChanged(false) are reported once the list empties.
    /// </summary>
    private void EndPluginCall(Guid callId)
    {
        // Caller must hold lockObject. An ID that is no longer in the list, for example a call
        // already ended, is skipped silently.
        var call = callList.FirstOrDefault(c => c.Id == callId);
        if (call == null)
        {
            return;
        }
        // Captured before SetCallEnded so that the Disconnected event carries the data of this
        // call.
        var callInfo = call.GetCallInfo();
        callInfo.StateName = LensControlService.Utilities.CallStateName.Disconnected;
        call.SetCallEnded();
        RemoveCall(call);
        if (callList.Count == 0)
        {
            CallControlEvent?.Invoke(callInfo);
            InCallStateChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Returns a new list rather than a view of callList, so callers may end calls while iterating
    /// over it. The lock is reentrant, so taking it here is harmless when the caller already holds
    /// it.
    /// </summary>
    private IEnumerable<Guid> GetAllCallIdsForPlugin(Guid pluginId)
    {
        var callIdList = new List<Guid>();

        lock (lockObject)
        {   // Locking the calls before searching for calls belonging to a plugin + grabbing call ids
            foreach (var call in callList.ToList())
            {
                if (call.PluginId == pluginId)
                {
                    callIdList.Add(call.Id);
                }
            }
        }

        return callIdList;
    }
}
