/*
 * Connects softphone plugins to the call and mute managers. A watcher reports when a softphone
 * process starts or stops, and the process type is mapped to a PluginInfo. The plugin is loaded
 * only when it is enabled, its process is running and it is not already connected, and it is
 * unloaded when the process stops or the plugin is disabled. While a plugin is loaded, its events
 * are forwarded to the call manager, the device mute manager and the event bus, and requests from
 * the call manager are routed back to the plugin by Guid. Per-plugin state records are kept under
 * one lock, the loaded plugin list under another, and a third lock serializes every load and
 * unload decision.
 */
using LensControlService.Events;
using CallControl.CallManager;
using CallControl.Events;
using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CallControl.Softphones
{
    public class SoftphoneAppManager : ISoftphonePluginManager, CallControlProvider.ISoftphoneRequestDispatcher
    {
        /// <summary>
        /// all loaded plugins, synced access only
        /// </summary>
        private readonly List<IPlugin> pluginList = new List<IPlugin>();
        private readonly object pluginListLock = new object();
        private readonly ICallManager callManager;
        private readonly IDeviceMuteManager deviceMuteManager;
        private readonly IPluginLoader pluginLoader;
        private readonly ILogger<SoftphoneAppManager> logger;
        private readonly ISubscription subscription;
        private readonly ISoftphoneProcessWatcher softphoneProcessWatcher;
        private readonly IEnumerable<PluginInfo> pluginsInfo;
        /// <summary>
        /// Maps each watched process type to the display name used to find its PluginInfo; the
        /// lookup by Name is exact and case-sensitive, so these strings must match the configured
        /// names.
        /// </summary>
        private readonly Dictionary<SoftphoneProcessType, string> softphoneProcessType2Name = new Dictionary<SoftphoneProcessType, string>()
        {
            {SoftphoneProcessType.AvayaOneXAgent, "Avaya one-X Agent"},
            {SoftphoneProcessType.Zoom, "Zoom"},
            {SoftphoneProcessType.Teams, "Microsoft Teams"},
            {SoftphoneProcessType.Webex, "Webex"},
            {SoftphoneProcessType.Jabber, "Cisco Jabber"},
            {SoftphoneProcessType.AvayaWorkplace, "Avaya Workplace"}
        };

        /// <summary>
        /// One record per configured plugin, created in the constructor. Entries are never added or
        /// removed afterwards, only replaced with updated copies through the Update* methods.
        /// </summary>
        private readonly List<PluginState> supportedPluginsStates = new List<PluginState>();
        private readonly object supportedPluginsStatesLock = new object();

        /// <summary>
        /// Held by EnablePlugin and by the process start and stop handlers, so a load and an unload
        /// of the same plugin cannot interleave. Startup replay and watcher events also go through
        /// it.
        /// </summary>
        private readonly object pluginLifecycle = new object();

        public SoftphoneAppManager(IBus eventBus, ILogger<SoftphoneAppManager> logger, ICallManager callManager,
            IDeviceMuteManager deviceMuteManager, IPluginLoader pluginLoader,
            ISoftphoneProcessWatcher softphoneProcessWatcher, IEnumerable<PluginInfo> pluginsInfo)
        {
            this.logger = logger;
            this.callManager = callManager;
            this.deviceMuteManager = deviceMuteManager;
            this.pluginLoader = pluginLoader;
            this.softphoneProcessWatcher = softphoneProcessWatcher;
            this.softphoneProcessWatcher.SoftphoneProcessStarted += OnSoftphoneProcessStarted;
            this.softphoneProcessWatcher.SoftphoneProcessStopped += OnSoftphoneProcessStopped;
            this.pluginsInfo = pluginsInfo;

            // The subscription is the only channel used to publish ActiveDeviceSelected,
            // PluginStatusChanged and ActiveDeviceRequested.
            subscription = eventBus.Subscribe("SoftphoneAppManager");

            // From here on the call manager may call the Send* methods, which reach only plugins
            // that are already in pluginList.
            this.callManager.RegisterSoftphoneRequestListener(this);

            foreach (var p in pluginsInfo)
            {
                // Every plugin starts enabled, with its process not running and not connected, so
                // nothing is loaded until a process start is seen.
                supportedPluginsStates.Add(new PluginState()
                {
                    Guid = p.Guid,
                    PluginId = p.PluginId,
                    Name = p.Name,
                    IsEnabled = true,
                    IsSoftphoneProcessRunning = false,
                    IsConnectedToSoftphoneProcess = false
                });
            }

            // Runs on the thread pool so the constructor returns at once. Softphones that were
            // already running before the watcher could report them still get their plugins loaded.
            Task.Run(LoadSoftphonesPluginsForRunningSoftphones);
        }

        public bool SetActiveDevice(IDevice dev, Guid pluginGuid)
        {
            // Returns false when no loaded plugin has this Guid, as well as when the plugin itself
            // refuses the device.
            return GetPlugin(pluginGuid)?.SetActiveDevice(dev) ?? false;
        }

        public void ResetActiveDevice(Guid pluginGuid)
        {   
            // The device is unregistered from the mute manager even when the plugin is not loaded.
            deviceMuteManager.UnregisterDevice();
            GetPlugin(pluginGuid)?.ResetActiveDevice();
        }

        public bool EnablePlugin(Guid pluginGuid, bool isEnable)
        {
            lock (pluginLifecycle)
            {
                // An unknown Guid reads as disabled, so disabling an unknown plugin returns false
                // here without any lookup.
                var wasEnabled = IsPluginEnabled(pluginGuid);
                if (wasEnabled == isEnable)
                {
                    logger?.LogWarningIfEnabled("Plugin {@pluginGuid} enabled state is not changed", pluginGuid);
                    return false;
                }

                var pluginInfo = pluginsInfo.FirstOrDefault(p => p.Guid == pluginGuid);
                if (pluginInfo == null)
                {
                    logger?.LogErrorIfEnabled("Failed to find plugin configuration for plugin {@pluginGuid}", pluginGuid);
                    return false;
                }

                // The new enabled flag is stored and published before the load or unload runs, so
                // it stays set even when that step fails. Example: enabling a plugin whose
                // softphone is not running stores IsEnabled=true, then LoadPlugin returns false.
                // The plugin loads later when OnSoftphoneProcessStarted fires.
                UpdatePluginEnabledState(pluginGuid, isEnable);
                return isEnable ? LoadPlugin(pluginInfo) : UnloadPlugin(pluginInfo);
            }
        }

        public ICollection<PluginState> GetSupportedPluginsStates()
        {
            lock (supportedPluginsStatesLock)
            {
                // Returns a copy of the list, so state records replaced later are not seen through
                // the returned collection.
                return supportedPluginsStates.ToList();
            }
        }

        public IPlugin GetPlugin(Guid pluginGuid)
        {
            // Linear search over a snapshot of the list; returns null when the plugin is not
            // currently loaded.
            return GetPluginList().FirstOrDefault(item => item.PluginGuid == pluginGuid);
        }

        public IEnumerable<IPlugin> GetPluginList()
        {
            // Callers get a copy to iterate without holding pluginListLock. If taking the copy
            // throws, the empty list is returned instead.
            List<IPlugin> pluginsCopy = new List<IPlugin>();
            try
            {
                lock (pluginListLock)
                {
                    pluginsCopy = pluginList.ToList();
                }
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled(e, "GetPluginList() Failed to obtain plugins");
            }

            return pluginsCopy;
        }

        private void AddPlugin(IPlugin plugin)
        {
            try
            {
                lock (pluginListLock)
                {
                    pluginList.Add(plugin);
                }
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled(e, "AddPlugin() Failed to add plugin " + plugin.PluginName);
            }
        }

        private void RemovePlugin(IPlugin plugin)
        {
            try
            {
                lock (pluginListLock)
                {
                    pluginList.Remove(plugin);
                }
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled(e, "RemovePlugin() Failed to remove plugin " + plugin.PluginName);
            }
        }
        
        /// <summary>
        /// Matches a loaded plugin by PluginId and a case-insensitive name rather than by Guid, and
        /// returns the first match. A failure is logged and gives null.
        /// </summary>
        private IPlugin FindPlugin(PluginInfo pluginInfo)
        {
            try
            {
                return GetPluginList().FirstOrDefault(p =>
                    p.PluginId == pluginInfo.PluginId &&
                    string.Equals(p.PluginName, pluginInfo.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled(e, "FindPlugin() Failed to find plugin " + pluginInfo.Name);
            }
            return null;
        }

        internal void UpdatePluginEnabledState(Guid pluginGuid, bool isEnabled)
        {
            lock (supportedPluginsStatesLock)
            {
                var index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
                if (index == -1)
                {
                    return;
                }
                var state = supportedPluginsStates[index];
                // PluginState is replaced with a `with` copy instead of being changed in place,
                // which is why readers can hold earlier snapshots.
                supportedPluginsStates[index] = state with { IsEnabled = isEnabled };
            }

            // Publishing happens after the lock is released. The published values are re-read
            // through helpers that take the lock again.
            OnPluginStatusChanged(pluginGuid, IsPluginConnectedToSoftphoneProcess(pluginGuid), IsPluginEnabled(pluginGuid));
        }
        /// <summary>
        /// Unlike the other two updates, this one publishes nothing, because the running flag is
        /// not part of PluginStatusChanged.
        /// </summary>
        internal void UpdatePluginSoftphoneProcessState(Guid pluginGuid, bool isSoftphoneProcessRunning)
        {
            lock (supportedPluginsStatesLock)
            {
                var index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
                if (index == -1)
                {
                    return;
                }
                var state = supportedPluginsStates[index];
                supportedPluginsStates[index] = state with { IsSoftphoneProcessRunning = isSoftphoneProcessRunning };
            }
        }

        internal void UpdatePluginConnectedToSoftphoneProcessState(Guid pluginGuid, bool isPluginConnectedToSoftphoneProcess)
        {
            lock (supportedPluginsStatesLock)
            {
                var index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
                if (index == -1)
                {
                    return;
                }
                var state = supportedPluginsStates[index];
                supportedPluginsStates[index] = state with { IsConnectedToSoftphoneProcess = isPluginConnectedToSoftphoneProcess };
            }
            // Each call publishes a status event, including the call that sets the flag to false
            // just before a load attempt.
            OnPluginStatusChanged(pluginGuid, IsPluginConnectedToSoftphoneProcess(pluginGuid), IsPluginEnabled(pluginGuid));
        }

        private bool IsPluginEnabled(Guid pluginGuid)
        {
            lock (supportedPluginsStatesLock)
            {
                var plugin = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
                // An unknown Guid yields false, and the same holds for the two helpers below.
                return plugin != null ? plugin.IsEnabled : false;
            }
        }
        private bool IsPluginSoftphoneProcessRunning(Guid pluginGuid)
        {
            lock (supportedPluginsStatesLock)
            {
                var plugin = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
                return plugin != null ? plugin.IsSoftphoneProcessRunning : false;
            }
        }

        private bool IsPluginConnectedToSoftphoneProcess(Guid pluginGuid)
        {
            lock (supportedPluginsStatesLock)
            {
                var plugin = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
                return plugin != null ? plugin.IsConnectedToSoftphoneProcess : false;
            }
        }

        /// <summary>
        /// Two-step lookup, for example Teams becomes "Microsoft Teams", which becomes the
        /// PluginInfo with that Name. It returns null for unmapped types or names with no
        /// configuration, and the caller then ignores the event.
        /// </summary>
        private PluginInfo SoftphoneProcessType2PluginInfo(SoftphoneProcessType sofphoneProcessType)
        {
            if(!softphoneProcessType2Name.TryGetValue(sofphoneProcessType, out string pluginName))
            {
                return null;
            }
            return pluginsInfo.FirstOrDefault(p => p.Name == pluginName);
        }

        internal void OnSoftphoneProcessStarted(SoftphoneProcessType sofphoneProcessType)
        {
            lock(pluginLifecycle)
            {
                try
                {
                    logger.LogInformationIfEnabled($"SoftphoneProcessStarted {sofphoneProcessType}");
                    var pluginInfo = SoftphoneProcessType2PluginInfo(sofphoneProcessType);
                    if (pluginInfo == null)
                    {
                        return;
                    }

                    // The running flag must be set before LoadPlugin, because LoadPlugin refuses
                    // to load while the flag is false.
                    UpdatePluginSoftphoneProcessState(pluginInfo.Guid, true);
                    LoadPlugin(pluginInfo);
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed so a failing plugin does not propagate
                    // into the watcher's event raise.
                    logger.LogErrorIfEnabled(e, $"Exception during loading plugin of type {sofphoneProcessType}");
                }
            }
        }

        internal void OnSoftphoneProcessStopped(SoftphoneProcessType sofphoneProcessType)
        {
            lock (pluginLifecycle)
            {
                try
                {
                    logger.LogInformationIfEnabled($"SoftphoneProcessStopped {sofphoneProcessType}");
                    var pluginInfo = SoftphoneProcessType2PluginInfo(sofphoneProcessType);
                    if (pluginInfo == null)
                    {
                        return;
                    }

                    // The flag is cleared even when no loaded plugin is found to unload.
                    UpdatePluginSoftphoneProcessState(pluginInfo.Guid, false);
                    UnloadPlugin(pluginInfo);
                }
                catch (Exception e)
                {
                    logger.LogErrorIfEnabled(e, $"Exception during unloading plugin of type {sofphoneProcessType}");
                }
            }
        }

        /// <summary>
        /// Returns true only when the plugin is loaded on return. A plugin that is already
        /// connected returns true without loading a second instance, so repeated start events have
        /// no further effect.
        /// </summary>
        private bool LoadPlugin(PluginInfo pluginInfo)
        {
            if (!IsPluginEnabled(pluginInfo.Guid))
            {
                logger.LogWarningIfEnabled("Plugin " + pluginInfo.Name + " cannot be loaded since it is not enabled");
                return false;
            }
            if (!IsPluginSoftphoneProcessRunning(pluginInfo.Guid))
            {
                logger.LogWarningIfEnabled("Plugin " + pluginInfo.Name + " cannot be loaded since softphone process is not running");
                return false;
            }
            if (IsPluginConnectedToSoftphoneProcess(pluginInfo.Guid))
            {
                logger?.LogDebugIfEnabled("Plugin {PluginName} is already loaded", pluginInfo.Name);
                return true;
            }
            UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, false);

            var plugin = pluginLoader.LoadPlugin(pluginInfo);
            if (plugin == null)
            {
                logger.LogErrorIfEnabled("Plugin " + pluginInfo.Name + " failed to load");
                return false;
            }

            // Listeners are attached before Initialize so that events raised during initialization
            // are already handled. They are detached again if initialization fails.
            RegisterPluginListener(plugin);

            if (!plugin.Initialize())
            {
                logger.LogErrorIfEnabled("Plugin " + pluginInfo.Name + " failed to initialize");
                UnregisterPluginListeners(plugin);
                return false;
            }

            // The plugin is added to the list before the connected flag is published, so a
            // consumer reacting to the status event can already find it through GetPlugin.
            AddPlugin(plugin);
            UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, true);

            logger?.LogInformationIfEnabled("Plugin " + pluginInfo.Name + " successfully loaded");

            return true;
        }

        private void RegisterPluginListener(IPlugin plugin)
        {
            plugin.MixerMuted += OnMixerMute;
            plugin.MixerUnmuted += OnMixerUnmute;
            plugin.IncomingCallRinging += OnPluginIncomingCall;
            plugin.OutgoingCallStarted += OnPluginOutgoingCall;
            plugin.CallAccepted += OnPluginAcceptCall;
            plugin.CallAcceptedOrDeclined += OnPluginAcceptedOrDeclinedCall;
            plugin.CallEnded += OnPluginEndCall;
            plugin.EndCallConfirmationShowed += OnPluginEndCallConfirmationShowed;
            plugin.CallHeld += OnPluginHoldCall;
            plugin.CallResumed += OnPluginResumeCall;
            plugin.AllCallsEnded += OnPluginEndAllCalls;
            plugin.DeviceSelected += OnPluginDeviceSelected;
            plugin.StatusChanged += OnPluginStatusChanged;
            plugin.DeviceReset += OnPluginDeviceReset;
            plugin.DeviceActivated += OnPluginDeviceActivated;
            plugin.ActiveDeviceRequested += OnPluginActiveDeviceRequested;
        }

        /// <summary>
        /// The plugin is found by PluginId and name. Returns false when none is loaded, for example
        /// when a disabled plugin's process stops.
        /// </summary>
        private bool UnloadPlugin(PluginInfo pluginInfo)
        {
            var plugin = FindPlugin(pluginInfo);
            
            if (plugin == null)
            {
                logger.LogErrorIfEnabled("Plugin " + pluginInfo.Name + " failed to unload");
                return false;
            }

            // Reset runs while the listeners are still attached, so events raised during the reset
            // still reach this manager.
            plugin.ResetActiveDevice();
            // Removing the plugin first means GetPlugin no longer returns it before it is
            // disposed.
            RemovePlugin(plugin);
            UnregisterPluginListeners(plugin);
            plugin.Dispose();
            UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, false);
            
            return true;
        }

        /// <summary>
        /// Must mirror RegisterPluginListener exactly. Any handler added there has to be removed
        /// here, or a disposed plugin stays subscribed to this manager.
        /// </summary>
        private void UnregisterPluginListeners(IPlugin plugin)
        {
            plugin.MixerMuted -= OnMixerMute;
            plugin.MixerUnmuted -= OnMixerUnmute;
            plugin.IncomingCallRinging -= OnPluginIncomingCall;
            plugin.OutgoingCallStarted -= OnPluginOutgoingCall;
            plugin.CallAccepted -= OnPluginAcceptCall;
            plugin.CallAcceptedOrDeclined -= OnPluginAcceptedOrDeclinedCall;
            plugin.CallEnded -= OnPluginEndCall;
            plugin.EndCallConfirmationShowed -= OnPluginEndCallConfirmationShowed;
            plugin.CallHeld -= OnPluginHoldCall;
            plugin.CallResumed -= OnPluginResumeCall;
            plugin.AllCallsEnded -= OnPluginEndAllCalls;
            plugin.DeviceSelected -= OnPluginDeviceSelected;
            plugin.StatusChanged -= OnPluginStatusChanged;
            plugin.DeviceReset -= OnPluginDeviceReset;
            plugin.DeviceActivated -= OnPluginDeviceActivated;
            plugin.ActiveDeviceRequested -= OnPluginActiveDeviceRequested;
        }


        /// <summary>
        /// The plugin passed on is null when no plugin with this Guid is loaded.
        /// </summary>
        public void SendSetMuteRequest(Guid pluginId, bool isMuted)
        {
            deviceMuteManager.ProcessCCSDKMuteEvent(GetPlugin(pluginId), isMuted);
        }

        public void SendAnswerCallRequest(Guid pluginId, Guid callId)
        {
            // The request is dropped silently when the plugin is not loaded, and the same holds
            // for the other Send* methods.
            GetPlugin(pluginId)?.SendAnswerCallRequest(callId);
        }

        public void SendEndCallRequest(Guid pluginId, Guid callId)
        {
            // The plugin is cleared as active in the mute manager before the end request is
            // forwarded.
            deviceMuteManager.RemoveActivePluginGuid(GetPlugin(pluginId));
            GetPlugin(pluginId)?.SendEndCallRequest(callId);
        }

        public void SendHoldCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendHoldCallRequest(callId);
        }

        public void SendFlashRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendFlashRequest(callId);
        }

        public void SendRejectCallRequest(Guid pluginId, Guid callId)
        {
            deviceMuteManager.RemoveActivePluginGuid(GetPlugin(pluginId));
            GetPlugin(pluginId)?.SendRejectCallRequest(callId);
        }

        public void SendResumeCallRequest(Guid pluginId, Guid callId)
        {
            GetPlugin(pluginId)?.SendResumeCallRequest(callId);
        }

        public void OnMixerMute(Guid pluginId, Guid callId)
        {
            // The mute manager is given the call manager so it can act on the mixer mute for this
            // plugin; callId is not used.
            deviceMuteManager.ProcessMixerMuteCommand(callManager, GetPlugin(pluginId));
        }


        public void OnMixerUnmute(Guid pluginId, Guid callId)
        {
            deviceMuteManager.ProcessMixerUnmuteCommand(callManager, GetPlugin(pluginId));
        }

        public void OnPluginIncomingCall(Guid pluginId, Guid callId)
        {
            deviceMuteManager.AddActivePluginGuid(GetPlugin(pluginId));
            // The plugin event carries only ids, so caller details go to the call manager as empty
            // strings and nulls.
            callManager?.OnIncomingCall(pluginId, callId, "", "", null, "", null);
        }

        public void OnPluginOutgoingCall(Guid pluginId, Guid callId)
        {
            // As with incoming calls, the plugin is marked active for mute handling before the
            // call manager is told.
            deviceMuteManager.AddActivePluginGuid(GetPlugin(pluginId));
            callManager?.OnOutgoingCall(pluginId, callId, "");
        }
        
        public void OnPluginAcceptCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallAccepted(pluginId, callId);
        }

        public void OnPluginAcceptedOrDeclinedCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallAcceptedOrDeclined(pluginId, callId);
        }

        public void OnPluginEndCall(Guid pluginId, Guid callId)
        {
            // The plugin is dropped as active for mute handling before the call manager is
            // notified.
            deviceMuteManager.RemoveActivePluginGuid(GetPlugin(pluginId));
            callManager?.OnCallEnded(pluginId, callId);
        }

        public void OnPluginEndCallConfirmationShowed(Guid pluginId, Guid callId)
        {
            // Forwards the confirmation as an end-and-create-outgoing call with an empty number,
            // since the event carries only ids.
            callManager?.OnEndCallAndCreateOutgoingCall(pluginId, callId, "");
        }

        public void OnPluginHoldCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallHeld(pluginId, callId);
        }

        public void OnPluginResumeCall(Guid pluginId, Guid callId)
        {
            callManager?.OnCallUnHeld(pluginId, callId);
        }

        public void OnPluginDeviceSelected(Guid pluginId, string deviceName, string deviceGUID)
        {
            try
            {
                logger?.LogInformationIfEnabled($"OnPluginDeviceSelected pluginId : {pluginId}, Name: {deviceName}, Guid: {deviceGUID}.");
                // A null or empty device name is logged and nothing is published; a null device
                // GUID is published as an empty string.
                if (deviceName != null && deviceName.Length > 0)
                {
                    subscription.Publish(new ActiveDeviceSelected() { PluginId = pluginId, DeviceName = deviceName?.ToString() ?? string.Empty, DeviceId = deviceGUID?.ToString() ?? string.Empty });
                }
                else
                {
                    logger?.LogErrorIfEnabled("OnPluginDeviceSelected: empty / null device name");
                }
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled($"OnPluginDeviceSelected() exception {e}");
            }
        }

        public void OnPluginDeviceReset(Guid pluginId, IDevice device)
        {
            try
            {
                // A null device throws here. The exception is caught and logged, and
                // OnActiveDeviceReset is then not called.
                logger?.LogInformationIfEnabled($"OnPluginDeviceReset pluginId : {pluginId} deviceId: {device.GetId()}");
                callManager?.OnActiveDeviceReset(pluginId, device);
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled($"OnPluginDeviceReset() exception {e}");
            }
        }

        public void OnPluginDeviceActivated(Guid pluginId, IDevice device)
        {
            // The device is registered with the mute manager before the call manager is told it is
            // the active device.
            deviceMuteManager.RegisterDevice(device, pluginId);
            callManager?.SetActiveDevice(pluginId, device);
        }

        /// <summary>
        /// Serves both as the handler for a plugin's StatusChanged event and as the publisher for
        /// state changes made in this class.
        /// </summary>
        public void OnPluginStatusChanged(Guid pluginId, bool isConnected, bool isEnabled)
        {
            try
            {
                logger?.LogInformationIfEnabled($"OnPluginStatusChanged pluginId : {pluginId}");
                subscription.Publish(new PluginStatusChanged() { PluginId = pluginId, IsConnected = isConnected, IsEnabled = isEnabled });
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled($"OnPluginStatusChanged() exception {e}");
            }
        }

        public void OnPluginEndAllCalls(Guid pluginId)
        {
            try
            {
                logger?.LogInformationIfEnabled($"OnPluginEndAllCalls pluginId : {pluginId}");
                // Exceptions from the call manager are logged here rather than passed back to the
                // plugin raising the event.
                callManager?.OnPluginEndAllCalls(pluginId);
            }
            catch (Exception e)
            {
                logger?.LogErrorIfEnabled(e, $"OnPluginEndAllCalls() exception");
            }
        }

        public void OnPluginActiveDeviceRequested(Guid pluginId, SupportedDeviceConnectionType deviceConnectionType)
        {
            // Only these four plugin Guids may request an active device. A request from any other
            // plugin is logged and nothing is published.
            if (pluginId != PluginGuid.TEAMS && pluginId != PluginGuid.JABBER && pluginId != PluginGuid.AVAYA_ONE_X_AGENT && pluginId != PluginGuid.AVAYA_WORKPLACE)
            {
                logger?.LogWarningIfEnabled($"OnPluginActiveDeviceRequested is not supported for pluginId: {pluginId}");
                return;
            }

            subscription.Publish(new ActiveDeviceRequested()
            {
                PluginId = pluginId,
                ConnectionType = deviceConnectionType
            });
        }

        /// <summary>
        /// Replays a start event for each running softphone. Each replay takes the lifecycle lock,
        /// so it is serialized with live watcher events. A plugin already loaded by such an event
        /// returns early in LoadPlugin.
        /// </summary>
        private void LoadSoftphonesPluginsForRunningSoftphones()
        {
            try
            {
                var runningSoftphones = softphoneProcessWatcher.GetRunningSoftphones();
                foreach (var softphoneType in runningSoftphones)
                {
                    OnSoftphoneProcessStarted(softphoneType);
                }
            }
            catch (Exception e)
            {
                // An error from the watcher query ends the replay, and only that error is logged.
                // Errors while loading individual plugins are caught inside
                // OnSoftphoneProcessStarted.
                logger.LogErrorIfEnabled(e, "Error handling already running softphones at startup");
            }
        }
    }
}
