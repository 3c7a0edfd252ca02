/*
 * Keeps mute state in step between one active audio device and the plugins that have active calls.
 * RegisterDevice makes a device active and maps its friendly name to one mute state per plugin. A
 * mute change from the device side (OnDeviceMuteChanged) or from the plugin side
 * (ProcessCCSDKMuteEvent) is forwarded with SendSetMuteRequest only when the recorded state
 * differs, so a change that echoes back stops there. The mixer mute and unmute commands first set
 * the device's mute state. They then block the caller for up to MuteUnmuteTimeout milliseconds,
 * waiting for ProcessCCSDKMuteEvent to confirm the state. Without that confirmation they report
 * the change to the call manager through OnCallMuted. deviceLock guards the device, the map and
 * the list of plugins; muteTimerLock guards the start and end of each wait.
 */
using Microsoft.Extensions.Logging;

using CallControl.CallManager;
using CallControl.Plugins;

namespace CallControl.Softphones;

public class DeviceMuteManager : IDeviceMuteManager, IDisposable, IActiveDeviceListener
{
    private readonly ILogger<DeviceMuteManager> logger;
    /// <summary>
    /// At most one device is active at a time, and registering another device deactivates the one
    /// held here.
    /// </summary>
    private IDevice? currentActiveDevice = null;
    private readonly object deviceLock = new();
    private bool disposed = false;
    /// <summary>
    /// Keyed by device friendly name. RegisterDevice keeps at most one state per plugin GUID in
    /// each set; the HashSet alone would not, because PluginMuteState keeps reference equality.
    /// </summary>
    private Dictionary<string, HashSet<PluginMuteState>> devicePluginMap = new Dictionary<string, HashSet<PluginMuteState>>();
    /// <summary>
    /// Only plugins in this list receive requests from OnDeviceMuteChanged. AddActivePluginGuid
    /// checks Contains, so a plugin appears at most once.
    /// </summary>
    private List<IPlugin> pluginsWithActiveCalls = new List<IPlugin>();

    private readonly object muteTimerLock = new();
    /// <summary>
    /// Milliseconds passed to Task.Delay, which is the longest a mixer command waits for
    /// confirmation.
    /// </summary>
    private const int MuteUnmuteTimeout = 500;
    /// <summary>
    /// Replaced each time a mixer command starts a wait. Cancelling it from ProcessCCSDKMuteEvent
    /// ends that wait early as confirmed.
    /// </summary>
    private CancellationTokenSource? muteTimerCts;
    private CancellationTokenSource? unmuteTimerCts;

    public enum MuteStateChange
    {
        PENDING,    // no mute state change
        CONFIRMED,  // mute state change confirmed by device notification
        REQUESTED   // mute state change requested by mixer mute command
    }

    /// <summary>
    /// Moves from REQUESTED (a wait has started) to CONFIRMED (the plugin reported the state) and
    /// is reset to PENDING by the watcher when the wait ends.
    /// </summary>
    private MuteStateChange muteConfirmedByDevice = MuteStateChange.PENDING;
    private MuteStateChange unmuteConfirmedByDevice = MuteStateChange.PENDING;

    /// <summary>
    /// The last mute state recorded for one plugin on one device. A new entry starts unmuted, and
    /// both event handlers compare against it to suppress repeated requests.
    /// </summary>
    public class PluginMuteState
    {
        public Guid PluginGuid { get; set; }
        public bool IsMuted { get; set; }

        public PluginMuteState(Guid pluginGuid, bool isMuted)
        {
            PluginGuid = pluginGuid;
            IsMuted = isMuted;
        }
    }

    public DeviceMuteManager(ILogger<DeviceMuteManager> logger)
    {
        // A missing logger fails construction at once rather than on the first log call.
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        logger.LogInformation("DeviceMuteManager initialized");
    }

    /// <summary>
    /// Registers an audio device for mute management operations.
    /// </summary>
    /// <param name="device">The audio device to register for mute management.</param>
    /// <remarks>
    /// This method performs the following operations atomically within a lock:
    /// - Deactivates the previously active device (if any) and logs its removal
    /// - Updates the current active device reference to the newly registered device
    /// - Creates or updates the device-plugin mapping, ensuring the plugin GUID is registered for the new device
    /// - Activates the newly registered device and associates it with this mute manager
    /// If the provided device is null, a warning is logged and the method returns without modifying the current state.
    /// This method is thread-safe and can be called concurrently.
    /// </remarks>
    public void RegisterDevice(IDevice device, Guid pluginGuid)
    {
        if (device == null)
        {
            logger.LogWarning("RegisterDevice: Called with null device");
            return;
        }

        lock (deviceLock)
        {
            if (currentActiveDevice != null)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("RegisterDevice: Unregistering previous device " + this.currentActiveDevice.GetDeviceInterfaceFriendlyName());
                }
                // The previous device is deactivated before the reference is replaced. If the same
                // device is registered again, it is deactivated here and reactivated below.
                currentActiveDevice.SetDeactivated();
            }

            currentActiveDevice = device;
            string devFriendlyName = device.GetDeviceInterfaceFriendlyName();
            // An existing map entry is reused, so a device registered again keeps the mute states
            // already recorded for its plugins.
            if (!devicePluginMap.TryGetValue(devFriendlyName, out var pluginSet))
            {
                pluginSet = new HashSet<PluginMuteState>();
                devicePluginMap[devFriendlyName] = pluginSet;
            }

            // Only add unique PluginMuteState
            if (!pluginSet.Any(x => x.PluginGuid == pluginGuid))
            {
                // A plugin newly mapped to this device starts as unmuted. A later mute report for
                // it therefore counts as a change.
                pluginSet.Add(new PluginMuteState(pluginGuid, false));
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"RegisterDevice: Added device mapping for device name {devFriendlyName} and plugin Guid {pluginGuid}");
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"RegisterDevice: Device mapping already exists for device name {devFriendlyName} and plugin Guid {pluginGuid}");
                }
            }
            // Passes this instance to the device as its listener, after the map already holds the
            // plugin's state.
            currentActiveDevice.SetActivated(this);
        }
    }

    /// <summary>
    /// Unregisters the currently active device, returning it to an inactive state.
    /// </summary>
    /// <remarks>
    /// This method is thread-safe and uses a lock to ensure safe access to the active device.
    /// If no device is currently active, the method has no effect.
    /// </remarks>
    public void UnregisterDevice()
    {
        lock (deviceLock)
        {
            if (currentActiveDevice != null)
            {
                currentActiveDevice.SetDeactivated();
                // Dropping the entry discards every plugin mute state for this device. A later
                // RegisterDevice starts each plugin unmuted again.
                if (devicePluginMap.ContainsKey(currentActiveDevice.GetDeviceInterfaceFriendlyName()))
                {
                    devicePluginMap.Remove(currentActiveDevice.GetDeviceInterfaceFriendlyName());
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("UnregisterDevice: Removed device mapping for device " + this.currentActiveDevice.GetDeviceInterfaceFriendlyName());
                    }
                }
                // Cleared so that a later RegisterDevice has no previous device to deactivate.
                currentActiveDevice = null;
            }
        }
    }

    /// <summary>
    /// Handles changes in the mute state of a device.
    /// </summary>
    /// <param name="devFriendlyName">The friendly name of the device whose mute state has changed.</param>
    /// <param name="isMuted">True if the device is now muted; otherwise, false.</param>
    /// <remarks>
    /// It updates the mute state for all associated plugins and informs the corresponding plugin to process the change.
    /// The method ensures thread safety using a lock and handles exceptions by logging them.
    /// </remarks>
    public void OnDeviceMuteChanged(string devFriendlyName, bool isMuted)
    {
        try
        {
            lock (deviceLock)
            {
                // inform the plugin about the device mute change
                if (devicePluginMap.TryGetValue(devFriendlyName, out var pluginSet))
                {
                    // A plugin without an active call, or already in the requested state, is
                    // skipped, and the remaining plugins in the set are still visited.
                    foreach (var pluginState in pluginSet)
                    {
                        // Example: a device maps plugin A (unmuted, active call) and plugin B (no
                        // active call). With isMuted true, A is set to muted and sent a request,
                        // while B is skipped and stays unmuted.
                        var plugin = pluginsWithActiveCalls.FirstOrDefault(p => p.PluginGuid == pluginState.PluginGuid);
                        if (plugin == null)
                        {
                            if (logger.IsEnabled(LogLevel.Information))
                            {
                                logger.LogInformation($"OnDeviceMuteChanged: No plugin with active call found for plugin Guid {pluginState.PluginGuid} and device name {devFriendlyName}");
                            }
                            continue;
                        }
                        if (pluginState.IsMuted == isMuted)
                        {
                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug($"OnDeviceMuteChanged: No change in mute state for plugin Guid {pluginState.PluginGuid} and device name {devFriendlyName}");
                            }
                            continue;
                        }
                        // The state is recorded before the request so that the echoing event in
                        // ProcessCCSDKMuteEvent sees no change and sends no request.
                        pluginState.IsMuted = isMuted;
                        plugin.SendSetMuteRequest(isMuted);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown. Plugins handled before the failure keep
            // their updated state and their requests already sent.
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"OnDeviceMuteChanged: Exception occurred while processing mute change {ex}");
            }

        }
    }

    /// <summary>
    /// Handles a mute report from a plugin. It first completes any pending mixer wait, then records
    /// the plugin's state and forwards only a real change.
    /// </summary>
    public void ProcessCCSDKMuteEvent(IPlugin plugin, bool IsMuted)
    {
        try
        {
            lock (deviceLock)
            {
                // Searches the sets of every mapped device, not only the active one, and takes the
                // first state with this plugin's GUID. A null plugin compares as no match, so the
                // method returns below.
                var pluginState = devicePluginMap.Values.SelectMany(set => set).FirstOrDefault(ps => ps.PluginGuid == plugin?.PluginGuid);

                if (pluginState == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"ProcessCCSDKMuteEvent: No plugin with active call found for plugin Guid {plugin?.PluginGuid}");
                    }
                    return;
                }
                // Confirmation is checked before the echo test, so a report that changes nothing
                // still confirms a pending mute or unmute wait. Cancelling the token wakes that
                // waiter early.
                if (IsMuted)
                {
                    if (muteConfirmedByDevice == MuteStateChange.REQUESTED)
                    {
                        muteConfirmedByDevice = MuteStateChange.CONFIRMED;
                        muteTimerCts?.Cancel();
                        logger.LogInformation($"ProcessCCSDKMuteEvent: Device confirmed mute state, stopping Mute_timer");
                    }
                }
                else if (unmuteConfirmedByDevice == MuteStateChange.REQUESTED)
                {
                    unmuteConfirmedByDevice = MuteStateChange.CONFIRMED;
                    unmuteTimerCts?.Cancel();
                    logger.LogInformation($"ProcessCCSDKMuteEvent: Device confirmed unmute state, stopping Unmute_timer");
                }
                // The state was already recorded, for example by OnDeviceMuteChanged before it
                // sent its request, so nothing is sent back.
                if (pluginState.IsMuted == IsMuted)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"ProcessCCSDKMuteEvent: Mute state already changed for plugin Guid {pluginState.PluginGuid}");
                    }
                    return;
                }
                pluginState.IsMuted = IsMuted;
                if(plugin == null)
                {
                    logger.LogWarning($"ProcessCCSDKMuteEvent: Plugin is null - skip sending mute state request");
                    return;
                }
                // The new state is recorded first and then sent through the same plugin that
                // reported it.
                plugin.SendSetMuteRequest(IsMuted);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"ProcessCCSDKMuteEvent: Exception occurred while processing CCSDK mute event {ex}");
            }
        }
    }

    /// <summary>
    /// Mutes the active device and then blocks the calling thread for up to MuteUnmuteTimeout
    /// milliseconds. Without an active device it does neither.
    /// </summary>
    public void ProcessMixerMuteCommand(ICallManager? callManager, IPlugin? plugin)
    {
        if (currentActiveDevice == null)
        {
            logger.LogWarning("ProcessMixerMuteCommand: CurrentActiveDevice is null - skip sending mixer mute command");
            return;
        }
        currentActiveDevice.SetMuted(true);

        // Returns CONFIRMED only if ProcessCCSDKMuteEvent reports a muted state before the timer
        // expires. Otherwise the call manager is told below.
        if (DeviceRespondedToMixerMuting() == MuteStateChange.CONFIRMED)
        {
            logger.LogInformation("ProcessMixerUnmuteCommand: Device responded to Audio mixer muting");
            return;
        }

        if (callManager == null)
        {
            logger.LogWarning("ProcessMixerUnmuteCommand: CallManager is null - skip sending mute command to CallManager");
            return;
        }

        if (plugin == null)
        {
            logger.LogWarning("ProcessMixerUnmuteCommand: Plugin is null - skip sending mute command to CallManager");
            return;
        }

        // Fallback path used when the plugin did not confirm the mute in time.
        callManager.OnCallMuted(plugin.PluginGuid, Guid.Empty, true);
    }

    /// <summary>
    /// Unlike the mute command, this runs the wait and the fallback even when no device is active.
    /// </summary>
    public void ProcessMixerUnmuteCommand(ICallManager? callManager, IPlugin? plugin)
    {
        currentActiveDevice?.SetMuted(false);

        if (DeviceRespondedToMixerUnmuting() == MuteStateChange.CONFIRMED)
        {
            logger.LogInformation("ProcessMixerUnmuteCommand: Device responded to Audio mixer unmuting");
            return;
        }

        if (callManager == null)
        {
            logger.LogWarning("ProcessMixerUnmuteCommand: CallManager is null - skip sending unmute command to CallManager");
            return;
        }

        if (plugin == null)
        {
            logger.LogWarning("ProcessMixerUnmuteCommand: Plugin is null - skip sending unmute command to CallManager");
            return;
        }

        // Fallback path used when the plugin did not confirm the unmute in time.
        callManager.OnCallMuted(plugin.PluginGuid, Guid.Empty, false);
    }

    public void AddActivePluginGuid(IPlugin plugin)
    {
        lock (deviceLock)
        {
            if (plugin == null)
            {
                logger.LogWarning("AddActivePluginGuid: Attempted to add null plugin");
                return;
            }

            if (plugin.PluginGuid == Guid.Empty)
            {
                logger.LogWarning("AddActivePluginGuid: Attempted to add plugin with empty GUID");
                return;
            }

            // Duplicates are ignored, so a single RemoveActivePluginGuid call takes the plugin
            // out.
            if (!pluginsWithActiveCalls.Contains(plugin))
            {
                pluginsWithActiveCalls.Add(plugin);
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"AddActivePluginGuid: Added active plugin with Guid {plugin.PluginGuid}");
                }
            }
        }
    }

    /// <summary>
    /// After removal, OnDeviceMuteChanged no longer sends to the plugin. Its PluginMuteState stays
    /// in the map, and ProcessCCSDKMuteEvent still finds it.
    /// </summary>
    public void RemoveActivePluginGuid(IPlugin plugin)
    {
        lock (deviceLock)
        {
            if (plugin == null)
            {
                logger.LogWarning("RemoveActivePluginGuid: Attempted to remove null plugin");
                return;
            }

            if (!pluginsWithActiveCalls.Contains(plugin))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"RemoveActivePluginGuid: Attempted to remove plugin with Guid {plugin.PluginGuid} which is not in active calls list");
                }
                return;
            }

            pluginsWithActiveCalls.Remove(plugin);
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"RemoveActivePluginGuid: Removed active plugin with Guid {plugin.PluginGuid}");
            }
        }
    }

    /// <summary>
    /// Unregisters the current device, which deactivates it and drops its map entry. A second call
    /// returns at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        UnregisterDevice();
        disposed = true;

        logger.LogInformation("DeviceMuteManager disposed");

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Starts a watcher task and blocks until it finishes. Example: the command comes at 0 ms and
    /// the plugin reports muted at 120 ms; the token is cancelled, Task.Delay throws, and the catch
    /// reads CONFIRMED, so the method returns CONFIRMED after about 120 ms. With no report,
    /// Task.Delay completes at 500 ms and the method returns PENDING. Either way the flag ends as
    /// PENDING.
    /// </summary>
    private MuteStateChange DeviceRespondedToMixerMuting()
    {
        lock (muteTimerLock)
        {
            // If timer already running/pending, cancel it so we start a fresh wait
            muteTimerCts?.Cancel();
            // An earlier wait whose source is cancelled here ends through the catch. It reads the
            // flag, now REQUESTED, as unconfirmed.
            muteTimerCts?.Dispose();
            muteTimerCts = new CancellationTokenSource();
            muteConfirmedByDevice = MuteStateChange.REQUESTED;

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"DeviceRespondedToMixerMuting: Starting Mute_timer, waiting {MuteUnmuteTimeout}ms for device mute response");
            }
        }

        // Captured once, so the watcher keeps observing this wait's source even if a later call
        // replaces muteTimerCts.
        var token = muteTimerCts.Token;

        ManualResetEventSlim confirmationEvent = new ManualResetEventSlim(false);
        // Written by the watcher and read after Wait. The write happens before the Set in finally,
        // so the caller sees the final value.
        bool confirmed = false;

        // Schedule the watcher to run after MuteUnmuteTimeout
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(MuteUnmuteTimeout, token);
                lock (muteTimerLock)
                {
                    // If the delay finished but the token was cancelled or the flag confirmed in
                    // the meantime, the flag is left as it is. confirmed stays false, so the
                    // caller gets PENDING.
                    if (muteConfirmedByDevice != MuteStateChange.CONFIRMED && !token.IsCancellationRequested)
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation($"DeviceRespondedToMixerMuting: Mute_timer expired - device did not confirm mute state within {MuteUnmuteTimeout}ms");
                        }
                        confirmed = false;
                        muteConfirmedByDevice = MuteStateChange.PENDING;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("DeviceRespondedToMixerMuting: Mute_timer cancelled - device confirmed early");
                lock (muteTimerLock)
                {
                    // Cancellation is also caused by a newer wait, not only by confirmation. For
                    // that reason the flag decides the result here, not the cancellation itself.
                    confirmed = (muteConfirmedByDevice == MuteStateChange.CONFIRMED);
                    muteConfirmedByDevice = MuteStateChange.PENDING;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any other failure leaves confirmed false, so the caller falls back to the call
                // manager.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"DeviceRespondedToMixerMuting: Mute_timer exception occurred {ex}");
                }
                return;
            }
            finally
            {
                // Signal that the operation has completed
                confirmationEvent.Set();
            }
        });

        // Wait for hardware response or timeout
        confirmationEvent.Wait();
        confirmationEvent.Dispose();
        // The event is disposed only after Wait returns, which is after the watcher has set it.
        return confirmed ? MuteStateChange.CONFIRMED : MuteStateChange.PENDING;
    }

    /// <summary>
    /// Mirrors the mute wait but uses unmuteTimerCts and unmuteConfirmedByDevice. A mute wait and
    /// an unmute wait therefore do not cancel each other, though they share muteTimerLock.
    /// </summary>
    private MuteStateChange DeviceRespondedToMixerUnmuting()
    {
        lock (muteTimerLock)
        {
            // If timer already running/pending, cancel it so we start a fresh wait
            unmuteTimerCts?.Cancel();
            unmuteTimerCts?.Dispose();
            unmuteTimerCts = new CancellationTokenSource();
            unmuteConfirmedByDevice = MuteStateChange.REQUESTED;

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"DeviceRespondedToMixerUnmuting: Starting Unmute_timer, waiting {MuteUnmuteTimeout}ms for device unmute response");
            }
        }

        // Captured once so this watcher ignores any later replacement of unmuteTimerCts.
        var token = unmuteTimerCts.Token;

        ManualResetEventSlim confirmationEvent = new ManualResetEventSlim(false);
        bool confirmed = false;

        // Schedule the watcher to run after MuteUnmuteTimeout
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(MuteUnmuteTimeout, token);
                lock (muteTimerLock)
                {
                    // A delay that ended after a late cancellation or confirmation returns here
                    // and leaves confirmed false.
                    if (unmuteConfirmedByDevice != MuteStateChange.CONFIRMED && !token.IsCancellationRequested)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning($"DeviceRespondedToMixerUnmuting:Unmute_timer expired - device did not confirm unmute state within {MuteUnmuteTimeout}ms");
                        }
                        confirmed = false;
                        unmuteConfirmedByDevice = MuteStateChange.PENDING;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("DeviceRespondedToMixerUnmuting: Unmute_timer cancelled - device confirmed early");
                lock (muteTimerLock)
                {
                    // The flag, not the cancellation, decides the result, because a newer unmute
                    // wait also cancels this token.
                    confirmed = (unmuteConfirmedByDevice == MuteStateChange.CONFIRMED);
                    unmuteConfirmedByDevice = MuteStateChange.PENDING;
                    return;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"DeviceRespondedToMixerUnmuting: Unmute_timer exception occurred {ex}");
                }
                return;
            }
            finally
            {
                // Signal that the operation has completed
                confirmationEvent.Set();
            }
        });


        // Wait for hardware response or timeout
        confirmationEvent.Wait();
        confirmationEvent.Dispose();
        // PENDING covers both a timeout and a failure in the watcher, and in both cases
        // ProcessMixerUnmuteCommand falls back to the call manager.
        return confirmed ? MuteStateChange.CONFIRMED : MuteStateChange.PENDING;
    }
}
