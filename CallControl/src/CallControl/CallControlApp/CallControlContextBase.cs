using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.Events;
using CallControl.LcsDevices;
using CallControl.Plugins;
using CallControl.Softphones;
using LensControlService;
using LensControlService.Events;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.Utilities;
using LensControlService.Utilities.Messaging;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
// The service's own types of these names are in scope too; the app means the client API's.
using ClientRegistered = LensControlService.LensServiceApi.Messages.ClientRegistered;
using DeviceAttached = LensControlService.LensServiceApi.Messages.DeviceAttached;
using DeviceDetached = LensControlService.LensServiceApi.Messages.DeviceDetached;
using DeviceState = LensControlService.LensServiceApi.Messages.DeviceState;
using DeviceUpdated = LensControlService.LensServiceApi.Messages.DeviceUpdated;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// Base class for handling events from LCS.
    /// </summary>
    public class CallControlContextBase
    {
        private readonly string AppName;
        private readonly string AppContextName;
        private readonly CancellationTokenSource gracefulShutdown = new CancellationTokenSource();
        private readonly ISubscription subscription;
        private readonly IBus eventBus;
        private readonly ILogger<CallControlContextBase> logger;
        private readonly IMessageClient<JsonMessage> messageClient;
        private readonly ILcsDeviceRepository lcsDeviceRepository;
        private readonly ISoftphonePluginManager pluginManager;
        private readonly IAudioDeviceWatcher deviceWatcher;
        private readonly ICallManager callManager;
        private Dictionary<Guid, Func<bool>>? pluginActiveDeviceHandlers;

        // LCS service identifiers.
        private string lcServiceName = string.Empty;
        private string lcServiceVersion = string.Empty;
        private string appSessionId = string.Empty;

        // Softphone active devices.
        private ConcurrentDictionary<Guid, ActiveAudioDevice> plugin2ActiveDevice = new ConcurrentDictionary<Guid, ActiveAudioDevice>();
        private readonly object pluginsDeviceSelectionLock = new object();

        /// <summary>
        /// Returns the name of the connected LCS service.
        /// </summary>
        public string GetLcsServiceName()
        {
            return lcServiceName;
        }

        /// <summary>
        /// Returns the version of the connected LCS service.
        /// </summary>
        public string GetLcsServiceVersion()
        {
            return lcServiceVersion;
        }

        /// <summary>
        /// Constructor for CallControlContextBase, which handles events from LCS.
        /// 
        /// This class subscribes to specific events published on the event bus associated
        /// with the provided application context name. It also registers listeners for
        /// certain types of event messages.
        /// 
        /// It registers event listeners for active device selection, plugin status and active
        /// device request events, and starts a background task, waiting for events.
        /// </summary>
        /// <param name="appName">The name of the app.</param>
        /// <param name="appContextName">The unique name of the app context</param>
        /// <param name="logger">An ILogmanager instance to log messages</param>
        /// <param name="eventBus">The event bus instance to subscribe to</param>
        /// <param name="messageClient">The websocketclient to send and receive messages through</param>
        public CallControlContextBase(
            string appName,
            string appContextName,
            ILogger<CallControlContextBase> logger,
            IBus eventBus,
            IMessageClient<JsonMessage> messageClient,
            ILcsDeviceRepository lcsDeviceRepository,
            ISoftphonePluginManager pluginManager,
            IAudioDeviceWatcher devWatcher,
            ICallManager callManager)
        {
            AppName = appName;
            AppContextName = appContextName;
            this.logger = logger;
            this.messageClient = messageClient;
            this.lcsDeviceRepository = lcsDeviceRepository;
            this.pluginManager = pluginManager;
            this.eventBus = eventBus;

            // Subscribe the to events that we need.
            subscription = this.eventBus.Subscribe(appContextName)
                .RegisterBlocking<ActiveDeviceSelected>(HandleActiveDeviceSelectedEvent)
                .RegisterBlocking<PluginStatusChanged>(HandlePluginStatusChangedEvent)
                .RegisterBlocking<ActiveDeviceRequested>(HandleActiveDeviceRequestedEvent);

            // Listen for events in another thread.
            _ = Task.Run(async () => await SubscriptionEventListenerAsync(gracefulShutdown.Token));

            deviceWatcher = devWatcher;
            this.callManager = callManager;

            // Register Call Control event callback function with the CallManager.
            callManager.CallControlEvent += OnCallControlEvent;
            callManager.InCallStateChanged += OnInCallStateChanged;

            //
            // Establish and maintain a connection to the lens control service.
            //

            // Set the automatic reconnection flag
            messageClient.ReconnectAutomatically = true;

            messageClient.Connected += HandleServiceConnected;
            messageClient.Disconnected += HandleServiceDisconnected;

            // Register our message handlers
            messageClient.RegisterMessageHandler<ClientRegistered>(HandleClientRegistered);
            messageClient.RegisterMessageHandler<DeviceList>(HandleDeviceList);
            messageClient.RegisterMessageHandler<DeviceUpdated>(HandleDeviceUpdated);
            messageClient.RegisterMessageHandler<DeviceAttached>(HandleDeviceAttached);
            messageClient.RegisterMessageHandler<DeviceDetached>(HandleDeviceDetached);
            messageClient.RegisterMessageHandler<SoftphonesRegistered>(HandleSoftphonesRegistered);
            messageClient.RegisterMessageHandler<SoftphoneControl>(HandleSoftphoneControl);

            // Start our message client
            messageClient.Start();

            //
            // Initialize softphone handlers
            //

            InitializePluginActiveDeviceHandlers();
        }

        private void InitializePluginActiveDeviceHandlers()
        {
            pluginActiveDeviceHandlers = new Dictionary<Guid, Func<bool>>
            {
                { PluginGuid.ZOOM, SetZoomActiveDevice },
                { PluginGuid.TEAMS, SetTeamsActiveDevice },
                { PluginGuid.WEBEX, SetWebexActiveDevice },
                { PluginGuid.JABBER, SetJabberActiveDevice },
                { PluginGuid.AVAYA_WORKPLACE, SetAvayaWorkplaceActiveDevice },
                { PluginGuid.AVAYA_ONE_X_AGENT, SetAvayaOneXActiveDevice }
            };
        }

        /// <summary>
        /// Stops message client.
        /// </summary>
        public void Stop()
        {
            // Cancelling first ends the bus listener before the client stops, so no bus event
            // starts while the connection is closing.
            gracefulShutdown.Cancel();
            messageClient?.Stop();
        }

        /// <summary>
        /// Event handler - call control event (callback function).
        ///  Is main entry point for handling strings coming from softphone processes to LCS.
        ///  CallInfo strings are parsed in a softphone plugins, and sent as event to LCS via websocket.
        /// </summary>
        /// <param name="callInfo">CallInfo with all call related parameters.</param>
        private void OnCallControlEvent(CallInfo callInfo)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"Sending call control event to LCS.");
            }

            // Call events are sent only for plugins that have an entry, because DeviceId comes
            // from that entry. The entry may still be unactivated.
            if (!plugin2ActiveDevice.ContainsKey(callInfo.PluginGuid))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"There is no active device selected.");
                }
                return;
            }

            var plugin = pluginManager.GetPlugin(callInfo.PluginGuid);

            var callInfoPayload = new CallEventInfo
            {
                CallId = callInfo.Id,
                DeviceId = GetActiveDevicePath(callInfo.PluginGuid),
                Direction = callInfo.Direction,
                Duration = callInfo.DurationMilliseconds,
                EventTime = DateTime.UtcNow.ToString("o"),
                LineType = callInfo.LineType,
                Name = callInfo.StateName,
                PluginId = plugin?.PluginId.ToString() ?? string.Empty,
                SessionId = appSessionId,
                SoftphoneVersion = plugin?.PluginVersion ?? string.Empty,
                Source = plugin?.PluginName ?? string.Empty,
                Type = callInfo.Type,
                UserAction = callInfo.UserAction,
            };

            var ce = new CallEvent { CallEventInfo = callInfoPayload };
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"CallEventInfo: {callInfoPayload}");
            }

            messageClient.Send(ce);
        }

        /// <summary>
        /// Callback for Call Manager InCallStateChanged event.
        /// Notifies LCS if at least one call is in progress.
        /// </summary>
        /// <param name="isInCall">True, if there is at least one call in progress.</param>
        private void OnInCallStateChanged(bool isInCall)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Sending InCall state: {@isInCall} to LCS.", isInCall);
            }
            var inCall = new InCall
            {
                IsInCall = isInCall
            };
            messageClient.Send(inCall);
        }

        /// <summary>
        /// Subscribe Event Listener for returning events to any subscribers.
        /// </summary>
        /// <param name="gracefulShutdownToken"></param>
        /// <returns></returns>
        protected async Task SubscriptionEventListenerAsync(CancellationToken gracefulShutdownToken)
        {
            try
            {
                await subscription.WaitForEventsAsync(gracefulShutdownToken);
                // A normal return means the wait ended, usually through cancellation, so this is
                // logged only as a warning.
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing {@AppContextName}", AppContextName);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Executing {@AppContextName} failed", AppContextName);
                }
            }
        }

        /// <summary>
        /// Event handler - the message client has connected to the LCS.
        /// </summary>
        private void HandleServiceConnected()
        {
            try
            {
                var appName = AppName;
                var prod = Process.GetCurrentProcess();
                // The Windows session id goes into the client name together with the process id.
                // Each app instance per user session therefore registers under its own name, for
                // example "App_1_4312".
                this.appSessionId = $"{prod.SessionId}";
                var procId = $"{prod.Id}";
                var registerClient = new RegisterClient { Name = $"{appName}_{appSessionId}_{procId}" };

                // These subscriptions mirror the handlers registered in the constructor. A message
                // type added to one list must be added to the other, or it is either never
                // delivered or never handled.
                registerClient.SubscribeTo<ClientRegistered>();
                registerClient.SubscribeTo<DeviceList>();
                registerClient.SubscribeTo<DeviceUpdated>();
                registerClient.SubscribeTo<DeviceAttached>();
                registerClient.SubscribeTo<DeviceDetached>();
                registerClient.SubscribeTo<SoftphonesRegistered>();
                registerClient.SubscribeTo<SoftphoneControl>();

                messageClient.Send(registerClient);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandleServiceConnected() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Event handler - the message client has disconnected from the LCS.
        /// </summary>
        private void HandleServiceDisconnected()
        {
            try
            {
                //
                // Reset service info.
                //
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("\"{@lcServiceName}\", Version {@lcServiceVersion} service disconnected!", lcServiceName, lcServiceVersion);
                }
                // The name and version are cleared so the getters report no service while
                // disconnected. HandleClientRegistered refills them after the reconnect.
                lcServiceName = string.Empty;
                lcServiceVersion = string.Empty;

                //
                // Reset LCS device list.
                //
                lcsDeviceRepository.Reset();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandleServiceDisconnected() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Event handler - we have received a "ClientRegistered" message from the
        /// LCS.
        /// </summary>
        /// <param name="appRegistered">The client registration information</param>
        private void HandleClientRegistered(ClientRegistered appRegistered)
        {
            try
            {
                //
                // Reset LCS device list.
                //
                lcsDeviceRepository.Reset();

                //
                // Update service name and version.
                //

                lcServiceName = appRegistered.ServiceProductName;
                lcServiceVersion = appRegistered.ServiceVersion;
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Connected to \"{@lcServiceName}\", Version {@lcServiceVersion}", lcServiceName, lcServiceVersion);
                }

                //
                // Ask for device list
                //

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"Send a request for a list of devices supported by the service.");
                }

                var message = new GetDeviceList();
                messageClient.Send(message);

                //
                // Send list of registered softphone plugins (softphones)
                //

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"Send list of loaded plugins (softphones).");
                }

                // One snapshot of plugin states feeds both the registration list and the status
                // messages, so the two stay consistent within one registration.
                var pluginList = pluginManager.GetSupportedPluginsStates();
                var registerPlugins = new RegisterSoftphones();
                foreach (var p in pluginList)
                {
                    registerPlugins.Softphones.Add(new RegisterSoftphonesEntry()
                    {
                        Id = p.Guid.ToString(),
                        DisplayName = p.Name,
                    });
                }
                messageClient.Send(registerPlugins);

                //
                // Send IsConnected state for all supported plugins.
                //
                foreach (var plugin in pluginList)
                {
                    var registerStatus = new SoftphoneStatus()
                    {
                        Id = plugin.Guid.ToString(),
                        Enabled = plugin.IsEnabled,
                        Connected = plugin.IsConnectedToSoftphoneProcess,
                    };
                    // One status message is sent per plugin, after the registration list, so LCS
                    // already knows each id when its status arrives.
                    messageClient.Send(registerStatus);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandleClientRegistered failed : {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Checks if any previously set device for plugin is now failed, and
        /// sets default device for this plugin.
        /// Choose non-active device selected previously by Plugin and set it as active device
        /// for all plugins.
        /// </summary>
        private void RefreshActiveAudioDeviceForAllPlugins()
        {
            // This takes the same lock as the bus handlers for device selection and device
            // requests. The device list handlers run on the message client's callbacks, so without
            // it a device update could rewrite plugin2ActiveDevice while a selection is half
            // applied.
            lock (pluginsDeviceSelectionLock)
            {
                logger.LogInformation($"RefreshActiveAudioDeviceForAllPlugins(): Refresh active audio device for all plugins.");

                DeactivateDisconnectedPluginDevices();

                // Order matters here. Disconnected devices are marked not activated first, so they
                // drop out of the activated set. A pending selection that is reachable wins over
                // the per-plugin defaults. Defaults are applied only when no pending device could
                // be followed for all plugins.
                if (TryActivatePendingUsbDevices())
                {
                    return;
                }
                else
                {
                    SetDefaultActiveDeviceForPluginsWithoutActiveDevice();
                }
            }
        }

        /// <summary>
        /// Tries to activate pending previously selected devices.
        /// </summary>
        /// <returns>True if pending device was activated, false otherwise.</returns>
        private bool TryActivatePendingUsbDevices()
        {
            var pendingPluginGuids = plugin2ActiveDevice
                .Where(kv => !kv.Value.Activated)
                .Select(kv => kv.Key)
                .ToList();

            // Newest selection first: CreatedAt is set when each ActiveAudioDevice is built, so
            // the device chosen most recently is tried first. Example: entries created at 10:00
            // and 10:05 are tried in the order 10:05, then 10:00.
            pendingPluginGuids.Sort((a, b) => plugin2ActiveDevice[b].CreatedAt.CompareTo(plugin2ActiveDevice[a].CreatedAt));
            foreach(var pluginGuid in pendingPluginGuids)
            {
                logger.LogInformation($"TryActivatePendingUsbDevices(): Found previously selected but not activated device {{deviceName}} for plugin {{pluginGuid}}. Try to follow it for all plugins.", plugin2ActiveDevice[pluginGuid].DeviceName, pluginGuid);

                // A success re-assigns every plugin's entry through UpdatePluginActiveDevice, so
                // the loop stops at the first device that can be followed. Later pending entries
                // are replaced, not retried.
                if (SetUsbDeviceForAllPlugins(plugin2ActiveDevice[pluginGuid].DeviceName, plugin2ActiveDevice[pluginGuid].DeviceId)){
                    return true;
                } else
                {
                    logger.LogInformation($"TryActivatePendingUsbDevices(): Failed to follow device {{deviceName}} for all plugins. Try next one if any.", plugin2ActiveDevice[pluginGuid].DeviceName);
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if active devices are still connected.
        /// Reset the device for the plugin, and deactivated in case if device is disconnected.
        /// </summary>
        private void DeactivateDisconnectedPluginDevices()
        {
            // ToList takes a snapshot, so entries can be changed inside the loop while the
            // concurrent dictionary itself is being enumerated.
            plugin2ActiveDevice.ToList().ForEach(kv => {
                var pluginGuid = kv.Key;
                var activeDevice = kv.Value;
                // An entry that never activated stays in the map as a pending selection.
                // TryActivatePendingUsbDevices retries it later, so it must not be reset here.
                if (!activeDevice.Activated)
                {
                    // Skip not activated devices.
                    return;
                }
                // Presence is checked by SystemName only (connection type All). A device that is
                // still listed but matches only by serial number counts as gone.
                var lcsDevicePresentInDeviceList = FetchCorrespondingLcsDevice(activeDevice.DeviceName, activeDevice.DeviceId, connectionType: SupportedDeviceConnectionType.All) != null;
                if (!lcsDevicePresentInDeviceList)
                {
                    logger.LogInformation($"DeactivateDisconnectedPluginDevices(): Active device {{deviceName}} for plugin {{pluginGuid}} is no longer connected. Resetting active device.", activeDevice.DeviceName, pluginGuid);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    // The entry is kept but only flagged, so its CreatedAt and device name remain
                    // available for the next pending-device pass.
                    plugin2ActiveDevice[pluginGuid].Activated = false;
                }
            });
        }

        /// <summary>
        /// Let all plugins use any connected LCS device if plugin does not have any Active device.
        /// </summary>
        private void SetDefaultActiveDeviceForPluginsWithoutActiveDevice()
        {
            List<Guid> pluginGuids = pluginManager.GetPluginList()
                .Select(p => p.PluginGuid)
                .Where(pluginGuid => !plugin2ActiveDevice.ContainsKey(pluginGuid) || !plugin2ActiveDevice[pluginGuid].Activated)
                .ToList();

            pluginGuids.ForEach(pluginGuid =>
            {
                // PluginGuid.TEAMS is restricted to devices with an Audio connection. Every other
                // plugin accepts the first online, attached device that has a SystemName.
                SetDefaultLcsDeviceActive(pluginGuid, pluginGuid == PluginGuid.TEAMS ?
                    SupportedDeviceConnectionType.USB : SupportedDeviceConnectionType.All);
            });
        }

        /// <summary>
        /// Event handler - we have just received a packet of "DeviceList" messages back from the LCS.
        /// </summary>
        /// <param name="deviceList">All of the connection statuses that just arrived</param>
        private void HandleDeviceList(DeviceList deviceList)
        {
            try
            {
                //
                // Initialize our status list.
                //
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"Received Device List Message:");
                }

                // The full list replaces the repository contents before the refresh, so the
                // refresh matches against the new set.
                lcsDeviceRepository.SetDevices(deviceList);

                RefreshActiveAudioDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandleDeviceList() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Event handler - we have received a Device Update message from LCS
        ///
        /// Update info for a connection status message.
        /// </summary>
        /// <param name="deviceUpdated">A deviceUpdated message</param>
        private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
        {
            try
            {
                // Update device list.
                lcsDeviceRepository.UpdateDevice(deviceUpdated);

                RefreshActiveAudioDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandleDeviceUpdated() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Event handler - we have received a Device Attached message from LCS
        /// </summary>
        /// <param name="deviceAttached">A deviceAttached message</param>
        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            try
            {
                // Add device to devices list.
                lcsDeviceRepository.AddDevice(deviceAttached);

                RefreshActiveAudioDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, $"HandleDeviceAttached() exception occurred.");
                }
            }
        }

        /// <summary>
        /// Event handler - we have received a Device Detached message from LCS
        /// </summary>
        /// <param name="deviceDetached">A deviceDetached message</param>
        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            try
            {
                // Remove device from devices list.
                lcsDeviceRepository.RemoveDevice(deviceDetached);

                RefreshActiveAudioDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandleDeviceDetached() exception: {@ex}", ex);
                }
            }
        }

        /// <summary>
        /// Event handler - we have received a "SoftphonesRegistered" message.
        /// This message contains list of plugin ids, available in LCS.
        /// Sets each listed plugin enabled or disabled as received from LCS.
        /// </summary>
        /// <param name="registeredPlugins"></param>
        private void HandleSoftphonesRegistered(SoftphonesRegistered registeredPlugins)
        {
            try
            {
                //
                // For each plugin id (GUID) string, parse it, and apply its enabled state in the plugin manager.
                //
                foreach (var softphone in registeredPlugins.Softphones)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"SoftphonesRegistered LCS message received - pluginId = {{@Id}}, isEnabled = {{@Enabled}}", softphone.Id, softphone.Enabled);
                    }

                    Guid itemId;
                    try
                    {
                        // A single malformed id is skipped; the rest of the message is still
                        // applied.
                        itemId = Guid.Parse(softphone.Id);
                    }
                    catch (Exception)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning($"HandleSoftphonesRegistered : Plugin id not a GUID: {{@itemId}}, ignored.", softphone.Id);
                        }
                        continue;
                    }

                    var enable = softphone.Enabled;

                    // The return value reports whether the state actually changed. Repeating the
                    // same state is harmless.
                    var changed = pluginManager.EnablePlugin(itemId, enable);

                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation($"Enabling plugin: {{@pluginId}}: with state: {{@isEnabled}}. Status changed: {{@isChanged}}.", itemId, enable, changed);
                    }

                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, $"HandleSoftphonesRegistered failed");
                }
            }
        }

        /// <summary>
        /// Event handler - we have received a "SoftphoneControl" message from LCS.
        /// Update the plugin enabled state.
        /// </summary>
        /// <param name="softControl">Softphone enabled/disabled control.</param>
        private void HandleSoftphoneControl(SoftphoneControl softControl)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SoftphoneControl LCS message received - pluginId = {{@Id}}, isEnabled = {{@Enabled}}", softControl.Id, softControl.Enabled);
                }
                // A malformed id throws here, and the outer catch logs it without changing any
                // plugin.
                var pluginId = Guid.Parse(softControl.Id);
                var enable = softControl.Enabled;
                var changed = pluginManager.EnablePlugin(pluginId, enable);
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"Enabling plugin: {{@pluginId}}: with state: {{@isEnabled}}. Status changed: {{@isChanged}}.", pluginId, enable, changed);
                }

            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, $"HandleSoftphoneControl failed");
                }
            }
        }

        /// <summary>
        /// Finds LCS device by provided name or deviceId.
        /// Returns null if there is no matching LCS device.
        /// </summary>
        /// <param name="deviceName">Device format name.</param>
        /// <param name="deviceId">Device id, matched against the serial number of audio devices.</param>
        /// <param name="connectionType">Type of device connectivity to look for: Audio, Bluetooth or any.</param>
        /// <returns>Matching LCS device, or null.</returns>
        private Device? FetchCorrespondingLcsDevice(string deviceName, string deviceId, SupportedDeviceConnectionType connectionType = SupportedDeviceConnectionType.All)
        {
            var lcsDevices = lcsDeviceRepository.GetDevices();
            // With an empty list nothing can match, so callers treat this the same as a device
            // that is not present.
            if (!lcsDevices.Any())
            {
                logger.LogWarning($"FetchCorrespondingLcsDevice() Can't check for Valnenex devices. LCS device list is empty.");
                return null;
            }

            // Bluetooth means an LCS device with no Audio connection but with a Bluetooth address.
            // It is matched by name only.
            if (connectionType == SupportedDeviceConnectionType.Bluetooth)
            {
                var lcsBluetoothDevice = lcsDevices.FirstOrDefault(
                    lcsDevice => (lcsDevice.State == DeviceState.Online) && lcsDevice.Attached &&
                        (!lcsDevice.ConnectionDetails.Any(cd => cd.Type == DeviceConnection.Audio))
                        && !string.IsNullOrEmpty(lcsDevice.BluetoothAddress) && !string.IsNullOrEmpty(lcsDevice.SystemName) &&
                        string.Equals(lcsDevice.SystemName, deviceName, StringComparison.OrdinalIgnoreCase));
                return lcsBluetoothDevice;
            }
            else if (connectionType == SupportedDeviceConnectionType.USB)
            {
                // For Audio, either the SystemName or the serial number may match. The comparisons
                // ignore case, and empty serials or names never match.
                var activeLcsDevice = lcsDevices.FirstOrDefault(
                    lcsDevice => (lcsDevice.State == DeviceState.Online) && lcsDevice.Attached &&
                        lcsDevice.ConnectionDetails.Any(cd => cd.Type == DeviceConnection.Audio) &&
                    !string.IsNullOrEmpty(lcsDevice.SerialNumber) && !string.IsNullOrEmpty(lcsDevice.SystemName) &&
                    (string.Equals(lcsDevice.SystemName, deviceName, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(lcsDevice.SerialNumber, deviceId, StringComparison.OrdinalIgnoreCase)));
                return activeLcsDevice;
            }
            // The All case ignores connection details and the id and matches by SystemName alone.
            var lcsDevice = lcsDevices.FirstOrDefault(
                        lcsDevice =>
                        lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                        !string.IsNullOrEmpty(lcsDevice.SystemName) &&
                        string.Equals(lcsDevice.SystemName, deviceName, StringComparison.OrdinalIgnoreCase));

            return lcsDevice;
        }


        /// <summary>
        /// Checks if the device selected in the softphone is one of Valnenex devices.
        /// 
        /// Updates the Plugin > ActiveAudioDevice map with the selected device by plugin and sets active audio device.
        /// </summary>
        /// <param name="selectedActiveDevice">The device selected by user as preferred active audio device for the Plugin.</param>
        private void HandleActiveDeviceSelectedEvent(ActiveDeviceSelected selectedActiveDevice)
        {
            lock (pluginsDeviceSelectionLock)
            {
                logger.LogInformation($"HandleActiveDeviceSelectedEvent(): " +
                    $" PluginId: {selectedActiveDevice.PluginId} Device: {selectedActiveDevice.DeviceName}");

                // If the selected device is an Audio-connected LCS device, every plugin follows it
                // and the selecting plugin gets no separate handling.
                if (SetUsbDeviceForAllPlugins(selectedActiveDevice.DeviceName, selectedActiveDevice.DeviceId))
                {
                    return;
                }

                // Limit device usage to the plugin that has selected it.
                logger.LogInformation($"Try to activate device {{deviceName}} only for the plugin that selected it.", selectedActiveDevice.DeviceName);
                // This path stores the selection even when no LCS device matches. If activation
                // fails, the entry stays pending for later refreshes.
                UpdatePluginActiveDevice(selectedActiveDevice.PluginId, selectedActiveDevice.DeviceName, selectedActiveDevice.DeviceId);
            }
        }

        /// <summary>
        /// Checks if active device by name is one of LCS devices.
        /// Activates same device for all supported plugins.
        /// </summary>
        /// <param name="deviceName">Device name to match by</param>
        private bool SetUsbDeviceForAllPlugins(string deviceName, string deviceId)
        {
            // Only an Audio-connected LCS device matched by SystemName or serial number is spread
            // to all plugins. Other selections return false, and the caller limits them to the
            // selecting plugin.
            var lcsDevice = FetchCorrespondingLcsDevice(deviceName, deviceId, SupportedDeviceConnectionType.USB);
            if (lcsDevice == null)
            {
                return false;
            }

            logger.LogInformation($"SetUsbDeviceForAllPlugins(): Device {{deviceName}} is LCS USB device. Make it active device for all supported plugins.", lcsDevice.SystemName);

            // Reset active devices. Would be re-assigned below for all plugins based on this new active device.
            pluginManager.GetPluginList().Select(p => p.PluginGuid).ToList()
                .ForEach(pluginGuid =>
                {
                    pluginManager.ResetActiveDevice(pluginGuid);
                });

            // The LCS SystemName replaces the softphone-supplied name, so each per-plugin handler
            // matches against the name the LCS reports. deviceId is passed on unchanged.
            deviceName = lcsDevice.SystemName;
            pluginManager.GetPluginList().Select(p => p.PluginGuid).ToList()
                .ForEach(pluginGuid => {
                    UpdatePluginActiveDevice(pluginGuid, deviceName, deviceId);
                });
            return true;
        }

        /// <summary>
        /// Finds corresponding plugin's system device and sets it active.
        /// Marks now activated device in custom ActiveAudioDevice class.
        /// </summary>
        /// <param name="pluginGuid"></param>
        /// <param name="deviceName"></param>
        private void UpdatePluginActiveDevice(Guid pluginGuid, string deviceName, string deviceId)
        {
            // The system device is looked up by id first and then by name. It may be null, and the
            // handlers that read SystemDevice must tolerate that.
            var systemDevice = GetActiveSystemDevice(deviceId, deviceName);
            // The entry is stored before the handler runs because every Set…ActiveDevice handler
            // reads it back from plugin2ActiveDevice. Most handlers then replace it with one built
            // from the enumerated system device.
            plugin2ActiveDevice[pluginGuid] = new ActiveAudioDevice { PluginId = pluginGuid, DeviceId = deviceId, DeviceName = deviceName, SystemDevice = systemDevice };
            
            // The handler table is filled at the end of the constructor, after the message client
            // has started. A device message handled before that point finds it null, and only the
            // warning below is logged.
            if (pluginActiveDeviceHandlers != null && pluginActiveDeviceHandlers.TryGetValue(pluginGuid, out var activeDeviceHandler))
            {
                activeDeviceHandler.Invoke();
                return;
            }

            logger.LogWarning($"UpdatePluginActiveDevice() Unsupported pluginId: {{PluginGuid}}. Can't set active device.", pluginGuid);
        }

        /// <summary>
        /// Event handler - received plugin status changed event.
        /// Sends status update to LCS.
        /// </summary>
        /// <param name="pluginStatus"></param>
        private void HandlePluginStatusChangedEvent(PluginStatusChanged pluginStatus)
        {
            try
            {
                var pluginId = pluginStatus.PluginId;
                var isConnected = pluginStatus.IsConnected;
                var isEnabled = pluginStatus.IsEnabled;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"HandlePluginStatusChangedEvent: PluginId : {{@pluginId}}, IsConnected : {{@isConnected}}, IsEnabled :{{@isEnabled}}", pluginId, isConnected, isEnabled);
                }

                var registerStatus = new SoftphoneStatus()
                {
                    Id = pluginId.ToString(),
                    Enabled = isEnabled,
                    Connected = isConnected,
                };
                messageClient.Send(registerStatus);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("HandlePluginStatusChangedEvent() exception: {@ex}", ex);
                }
            }
        }


        /// <summary>
        /// Checks if active softphone device is one of Valnenex devices.
        /// Finds LCS device info, based on device properties (e.g. BT mac address)
        /// that can be used by softphone sdk to select audio/bluetooth devices.
        /// 
        /// Sets zoom active device. Zoom sdk should support all four devices types:
        /// audio, bluetooth, camera, bluetooth button.
        /// </summary>
        /// <returns>True if zoom active device is successfully set, false otherwise.</returns>
        private bool SetZoomActiveDevice()
        {
            // Without an entry there is nothing to reset, so this returns without calling
            // ResetActiveDevice.
            if (!plugin2ActiveDevice.ContainsKey(PluginGuid.ZOOM))
            {
                logger.LogError($"SetZoomActiveDevice() Can't set Zoom active device, there is no device selected.");
                return false;
            }

            var lcsDevices = lcsDeviceRepository.GetDevices();
            if (!lcsDevices.Any())
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SetZoomActiveDevice() Can't check for Valnenex devices. LCS device list is empty.");
                }

                pluginManager.ResetActiveDevice(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
                return false;
            }

            // Retrieve the device path
            var activeDevicePath = GetActiveDevicePath(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
            if (string.IsNullOrWhiteSpace(activeDevicePath)) {
                logger.LogError($"SetZoomActiveDevice() Failed to get LCS device path for Zoom active device. Cant't set Zoom active device.");
                return false;
            }

            // Find LCS device info based on device path.
            var activeLcsDevice = lcsDevices.FirstOrDefault(device => device.Path.Equals(activeDevicePath, StringComparison.OrdinalIgnoreCase));

            if (activeLcsDevice == null)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SetZoomActiveDevice() Can't set Zoom active device. Unsupported device: " + plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName);
                }
                pluginManager.ResetActiveDevice(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
                return false;
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"SetZoomActiveDevice() Matched {plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName} by path: {activeDevicePath}.");
            }

            // Get system representation of LCS Zoom active device.
            var zoomSystemDevice = GetPluginActiveSystemDevice(PluginGuid.ZOOM);
            if (zoomSystemDevice == null)
            {
                logger.LogError($"SetZoomActiveDevice() Failed to get system representation of Zoom active device. Device not connected?");
                pluginManager.ResetActiveDevice(plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);
                return false;
            }

            // The LCS serial number, Bluetooth address and name are copied onto the system device
            // so the plugin can select the headset by any of them.
            zoomSystemDevice.SetDeviceSerialNumber(activeLcsDevice.SerialNumber);
            zoomSystemDevice.SetDeviceBluetoothAddress(activeLcsDevice.BluetoothAddress);
            zoomSystemDevice.SetSdkAttachedDeviceName(activeLcsDevice.SystemName);

            // Activated records whether the plugin accepted the device. False keeps the entry
            // pending for a later refresh.
            plugin2ActiveDevice[PluginGuid.ZOOM].Activated = pluginManager.SetActiveDevice(zoomSystemDevice, plugin2ActiveDevice[PluginGuid.ZOOM].PluginId);

            if (plugin2ActiveDevice[PluginGuid.ZOOM].Activated)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SetZoomActiveDevice() Device activated: {plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName}, pluginId: {plugin2ActiveDevice[PluginGuid.ZOOM].PluginId}");
                }
                return true;
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"SetZoomActiveDevice() Set Zoom Active Device failed for device: DeviceName: {plugin2ActiveDevice[PluginGuid.ZOOM].DeviceName}, pluginId: {plugin2ActiveDevice[PluginGuid.ZOOM].PluginId}");
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if active softphone device is one of Valnenex devices.
        /// Sets active Webex device with BT mac address for bluetooth audio and pushbutton,
        /// or device name for audio input and output.
        /// We don't set webcam because we want to keep existing camera.
        /// </summary>
        /// <returns>True if device is set successfully, false otherwise</returns>
        private bool SetWebexActiveDevice()
        {
            try
            {
                if (!plugin2ActiveDevice.ContainsKey(PluginGuid.WEBEX))
                {
                    // Nothing to set 
                    logger.LogError($"SetWebexActiveDevice() Can't set Webex active device, there is no device selected in Webex app.");
                    return false;
                }

                var lcsDevices = lcsDeviceRepository.GetDevices();
                // Serial number is tried first against the stored DeviceId. Then a name check
                // follows in which the stored name only has to contain the LCS SystemName.
                Device? firstLcsWebexDeviceInLcsList = lcsDevices.FirstOrDefault(
                    lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                        !string.IsNullOrEmpty(lcsDevice.SerialNumber) && string.Equals(lcsDevice.SerialNumber, plugin2ActiveDevice[PluginGuid.WEBEX].DeviceId, StringComparison.OrdinalIgnoreCase));

                if (firstLcsWebexDeviceInLcsList == null)
                {
                    firstLcsWebexDeviceInLcsList = lcsDevices.FirstOrDefault(
                        lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                            !string.IsNullOrEmpty(lcsDevice.SystemName) && plugin2ActiveDevice[PluginGuid.WEBEX].DeviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));

                    if (firstLcsWebexDeviceInLcsList == null)
                    {
                        logger.LogWarning($"SetWebexActiveDevice() there is no attached online Webex device in LCS device list");
                        pluginManager.ResetActiveDevice(PluginGuid.WEBEX);
                        return false;
                    }
                }

                logger.LogInformation($"SetWebexActiveDevice() found Webex device in LCS list " + firstLcsWebexDeviceInLcsList.SystemName);

                // Matching LCS device to the system audio input audio output devices.
                // For now we are not working with web cam. We keep what user selects in Webex app.
                var devList = deviceWatcher.GetCaptureDeviceList();
                var enumeratedActiveSystemAudioDevice = devList.FirstOrDefault(
                        systemDevice => string.Equals(systemDevice.GetDeviceInterfaceFriendlyName(), firstLcsWebexDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if (enumeratedActiveSystemAudioDevice == null)
                {
                    logger.LogWarning($"SetWebexActiveDevice() there is no matching Webex device in system device list");
                    string[] deviceNames = devList.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
                    logger.LogInformation("Discovered system devices: [{0}].", string.Join(", ", deviceNames));

                    pluginManager.ResetActiveDevice(PluginGuid.WEBEX);
                    return false;
                }

                enumeratedActiveSystemAudioDevice.SetDeviceSerialNumber(firstLcsWebexDeviceInLcsList.SerialNumber);
                enumeratedActiveSystemAudioDevice.SetDeviceBluetoothAddress(firstLcsWebexDeviceInLcsList.BluetoothAddress);
                enumeratedActiveSystemAudioDevice.SetSdkAttachedDeviceName(firstLcsWebexDeviceInLcsList.SystemName);

                // The entry is rebuilt from the enumerated system device, so DeviceId and
                // DeviceName now hold system values rather than the softphone's selection.
                // CreatedAt is also renewed.
                plugin2ActiveDevice[PluginGuid.WEBEX] = new ActiveAudioDevice
                {
                    PluginId = PluginGuid.WEBEX,
                    DeviceId = enumeratedActiveSystemAudioDevice.GetId(),
                    DeviceName = enumeratedActiveSystemAudioDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = enumeratedActiveSystemAudioDevice,
                    Activated = false
                };

                plugin2ActiveDevice[PluginGuid.WEBEX].Activated = pluginManager.SetActiveDevice(plugin2ActiveDevice[PluginGuid.WEBEX].SystemDevice, PluginGuid.WEBEX);
                if (plugin2ActiveDevice[PluginGuid.WEBEX].Activated)
                {
                    logger.LogInformation($"Webex device activated:{plugin2ActiveDevice[PluginGuid.WEBEX].DeviceName}," +
                        $"pluginId: {PluginGuid.WEBEX}");
                    return true;
                }
                logger.LogError($"Webex device failed to activate:{plugin2ActiveDevice[PluginGuid.WEBEX].DeviceName}," +
                    $"pluginId: {PluginGuid.WEBEX}");

                return false;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"SetWebexActiveDevice() exception thrown while setting Webex active device");
                return false;
            }
        }

        /// <summary>
        /// Checks if active softphone device is one of Valnenex devices.
        /// Sets active Jabber device with BT mac address for bluetooth audio,
        /// or device name for audio input and output devices.
        /// Camera is not set to keep existing active mute/unmute state.
        /// </summary>
        /// <returns>True if device is set successfully, false otherwise</returns>
        private bool SetJabberActiveDevice()
        {
            try
            {
                if (!plugin2ActiveDevice.ContainsKey(PluginGuid.JABBER))
                {
                    // Nothing to set 
                    logger.LogError($"SetJabberActiveDevice() Can't set Jabber active device, there is no device selected in Jabber app.");
                    return false;
                }

                var lcsDevices = lcsDeviceRepository.GetDevices();
                // The stored name only has to contain the LCS SystemName. A longer system name
                // such as "Headset (2)" still matches the LCS name "Headset".
                var firstLcsJabberDeviceInLcsList = lcsDevices.FirstOrDefault(
                    lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                        !string.IsNullOrEmpty(lcsDevice.SystemName) && plugin2ActiveDevice[PluginGuid.JABBER].DeviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));

                if (firstLcsJabberDeviceInLcsList == null)
                {
                    logger.LogWarning($"SetJabberActiveDevice() there is no attached online Jabber device in LCS device list");
                    pluginManager.ResetActiveDevice(PluginGuid.JABBER);
                    return false;
                }

                logger.LogInformation($"SetJabberActiveDevice() found Jabber device in LCS list " + firstLcsJabberDeviceInLcsList.SystemName);

                // Matching LCS device to the system audio input audio output devices.
                // For now we are not working with web cam.
                var devList = deviceWatcher.GetCaptureDeviceList();
                var enumeratedActiveSystemAudioDevice = devList.FirstOrDefault(
                        systemDevice => string.Equals(systemDevice.GetDeviceInterfaceFriendlyName(), firstLcsJabberDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if (enumeratedActiveSystemAudioDevice == null)
                {
                    logger.LogWarning($"SetJabberActiveDevice() there is no matching Jabber device in system device list");
                    string[] deviceNames = devList.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
                    logger.LogInformation("Discovered system devices: [{0}].", string.Join(", ", deviceNames));

                    pluginManager.ResetActiveDevice(PluginGuid.JABBER);
                    return false;
                }

                enumeratedActiveSystemAudioDevice.SetDeviceSerialNumber(firstLcsJabberDeviceInLcsList.SerialNumber);
                enumeratedActiveSystemAudioDevice.SetDeviceBluetoothAddress(firstLcsJabberDeviceInLcsList.BluetoothAddress);
                enumeratedActiveSystemAudioDevice.SetSdkAttachedDeviceName(firstLcsJabberDeviceInLcsList.SystemName);

                plugin2ActiveDevice[PluginGuid.JABBER] = new ActiveAudioDevice
                {
                    PluginId = PluginGuid.JABBER,
                    DeviceId = enumeratedActiveSystemAudioDevice.GetId(),
                    DeviceName = enumeratedActiveSystemAudioDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = enumeratedActiveSystemAudioDevice,
                    Activated = false
                };

                // Set active audio device with pluginId to speed-up the call in case of multiple active plugins.
                plugin2ActiveDevice[PluginGuid.JABBER].Activated = pluginManager.SetActiveDevice(plugin2ActiveDevice[PluginGuid.JABBER].SystemDevice, PluginGuid.JABBER);
                if (plugin2ActiveDevice[PluginGuid.JABBER].Activated)
                {
                    logger.LogInformation($"Jabber device activated:{plugin2ActiveDevice[PluginGuid.JABBER].DeviceName}," +
                        $"pluginId: {PluginGuid.JABBER}");
                    return true;
                }
                logger.LogError($"Jabber device failed to activate:{plugin2ActiveDevice[PluginGuid.JABBER].DeviceName}," +
                    $"pluginId: {PluginGuid.JABBER}");

                return false;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"SetJabberActiveDevice() exception thrown while setting Jabber active device");
                return false;
            }
        }

        /// <summary>
        /// Checks if active softphone device is one of Valnenex devices.
        /// On Windows OS sets teams device with by-name string. On Mac - with BT mac address
        /// </summary>
        /// <returns>True if device is set, false otherwise</returns>
        private bool SetTeamsActiveDevice()
        {
            try
            {
                if (!plugin2ActiveDevice.ContainsKey(PluginGuid.TEAMS))
                {
                    // Nothing to set 
                    logger.LogError($"SetTeamsActiveDevice() Can't set Teams active device, there is no device selected.");
                    return false;
                }

                var lcsDevices = lcsDeviceRepository.GetDevices();

                // An exact name match is required against the LCS list, but the system-device
                // match below uses Contains, because enumerated names can carry an added number.
                var firstLcsTeamsDeviceInLcsList = lcsDevices.FirstOrDefault(
                    lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                        !string.IsNullOrEmpty(lcsDevice.SystemName) && string.Equals(lcsDevice.SystemName, plugin2ActiveDevice[PluginGuid.TEAMS].DeviceName, StringComparison.OrdinalIgnoreCase));

                if (firstLcsTeamsDeviceInLcsList == null)
                {
                    logger.LogWarning($"SetTeamsActiveDevice() there is no attached online Teams device in LCS device list");
                    pluginManager.ResetActiveDevice(PluginGuid.TEAMS);
                    return false;
                }

                logger.LogInformation($"SetTeamsActiveDevice() found Teams device in LCS list " + firstLcsTeamsDeviceInLcsList.SystemName);

                // Matching LCS device to the system audio input audio output devices.
                // For now we are not working with web cam. 
                var devList = deviceWatcher.GetCaptureDeviceList();

                // Teams device name in DeviceWatcher and in LCS could differ by content {number}.
                var enumeratedActiveSystemAudioDevice = devList.FirstOrDefault(
                        systemDevice => systemDevice.GetDeviceInterfaceFriendlyName().Contains(firstLcsTeamsDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if ( enumeratedActiveSystemAudioDevice == null)
                {
                    logger.LogWarning($"SetTeamsActiveDevice() there is no matching Teams device in system device list");
                    string[] deviceNames = devList.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
                    logger.LogInformation("Discovered system devices: [{0}].", string.Join(", ", deviceNames));

                    pluginManager.ResetActiveDevice(PluginGuid.TEAMS);
                    return false;
                }

                enumeratedActiveSystemAudioDevice.SetDeviceSerialNumber(firstLcsTeamsDeviceInLcsList.SerialNumber);
                enumeratedActiveSystemAudioDevice.SetDeviceBluetoothAddress(firstLcsTeamsDeviceInLcsList.BluetoothAddress);
                enumeratedActiveSystemAudioDevice.SetSdkAttachedDeviceName(firstLcsTeamsDeviceInLcsList.SystemName);

                plugin2ActiveDevice[PluginGuid.TEAMS] = new ActiveAudioDevice
                {
                    PluginId = PluginGuid.TEAMS,
                    DeviceId = enumeratedActiveSystemAudioDevice.GetId(),
                    DeviceName = enumeratedActiveSystemAudioDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = enumeratedActiveSystemAudioDevice,
                    Activated = false
                };
                plugin2ActiveDevice[PluginGuid.TEAMS].Activated = pluginManager.SetActiveDevice(plugin2ActiveDevice[PluginGuid.TEAMS].SystemDevice, PluginGuid.TEAMS);
                if (plugin2ActiveDevice[PluginGuid.TEAMS].Activated)
                {
                    logger.LogInformation($"Teams device activated:{plugin2ActiveDevice[PluginGuid.TEAMS].DeviceName}," +
                        $"pluginId: {PluginGuid.TEAMS}");
                    return true;
                }
                logger.LogError($"Teams device failed to activate:{plugin2ActiveDevice[PluginGuid.TEAMS].DeviceName}," +
                    $"pluginId: {PluginGuid.TEAMS}");

                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"SetTeamsActiveDevice() exception thrown while fetching Jabber active device.");
                return false;
            }
        }

        /// <summary>
        /// Checks if active softphone device is one of Valnenex devices.
        /// On Windows OS sets AvayaWorkplace device with by-name string. On Mac - with BT mac address.
        /// </summary>
        /// <returns>True if device is set, false otherwise</returns>
        private bool SetAvayaWorkplaceActiveDevice()
        {
            try
            {
                if (!plugin2ActiveDevice.ContainsKey(PluginGuid.AVAYA_WORKPLACE))
                {
                    // Nothing to set 
                    logger.LogError($"SetAvayaWorkplaceActiveDevice() Can't set Avaya Workplace active device, there is no device selected.");
                    return false;
                }

                var lcsDevices = lcsDeviceRepository.GetDevices();

                // The LCS match uses Contains on the stored name, while the system-device match
                // below requires an exact name.
                var firstLcsAvayaWorkplaceDeviceInLcsList = lcsDevices.FirstOrDefault(
                    lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                        !string.IsNullOrEmpty(lcsDevice.SystemName) && plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE].DeviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));

                if (firstLcsAvayaWorkplaceDeviceInLcsList == null)
                {
                    logger.LogWarning($"SetAvayaWorkplaceActiveDevice() there is no attached online Avaya Workplace device in LCS device list");
                    pluginManager.ResetActiveDevice(PluginGuid.AVAYA_WORKPLACE);
                    return false;
                }

                logger.LogInformation($"SetAvayaWorkplaceActiveDevice() found Avaya Workplace device in LCS list " + firstLcsAvayaWorkplaceDeviceInLcsList.SystemName);

                // Matching LCS device to the system audio input audio output devices.
                // For now we are not working with web cam. 
                var devList = deviceWatcher.GetCaptureDeviceList();

                // AvayaWorkplace device name in DeviceWatcher and in LCS could differ
                var enumeratedActiveSystemAudioDevice = devList.FirstOrDefault(
                        systemDevice => string.Equals(systemDevice.GetDeviceInterfaceFriendlyName(), firstLcsAvayaWorkplaceDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if (enumeratedActiveSystemAudioDevice == null)
                {
                    logger.LogWarning($"SetAvayaWorkplaceActiveDevice() there is no matching Avaya Workplace device in system device list");
                    string[] deviceNames = devList.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
                    logger.LogInformation("Discovered system devices: [{0}].", string.Join(", ", deviceNames));

                    pluginManager.ResetActiveDevice(PluginGuid.AVAYA_WORKPLACE);
                    return false;
                }

                enumeratedActiveSystemAudioDevice.SetDeviceSerialNumber(firstLcsAvayaWorkplaceDeviceInLcsList.SerialNumber);
                enumeratedActiveSystemAudioDevice.SetDeviceBluetoothAddress(firstLcsAvayaWorkplaceDeviceInLcsList.BluetoothAddress);
                enumeratedActiveSystemAudioDevice.SetSdkAttachedDeviceName(firstLcsAvayaWorkplaceDeviceInLcsList.SystemName);

                plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE] = new ActiveAudioDevice
                {
                    PluginId = PluginGuid.AVAYA_WORKPLACE,
                    DeviceId = enumeratedActiveSystemAudioDevice.GetId(),
                    DeviceName = enumeratedActiveSystemAudioDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = enumeratedActiveSystemAudioDevice,
                    Activated = false
                };
                plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE].Activated = pluginManager.SetActiveDevice(plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE].SystemDevice, PluginGuid.AVAYA_WORKPLACE);
                if (plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE].Activated)
                {
                    logger.LogInformation($"Avaya Workplace device activated:{plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE].DeviceName}," +
                        $"pluginId: {PluginGuid.AVAYA_WORKPLACE}");
                    return true;
                }
                logger.LogError($"Avaya Workplace device failed to activate:{plugin2ActiveDevice[PluginGuid.AVAYA_WORKPLACE].DeviceName}," +
                    $"pluginId: {PluginGuid.AVAYA_WORKPLACE}");

                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"SetAvayaWorkplaceActiveDevice() exception thrown while fetching Avaya Workplace active device.");
                return false;
            }
        }

        /// <summary>
        /// Checks if active softphone device is one of Valnenex devices.
        /// On Windows OS sets AvayaOneX device with by-name string. On Mac - with BT mac address.
        /// </summary>
        /// <returns>True if device is set, false otherwise</returns>
        private bool SetAvayaOneXActiveDevice()
        {
            try
            {
                if (!plugin2ActiveDevice.ContainsKey(PluginGuid.AVAYA_ONE_X_AGENT))
                {
                    // Nothing to set 
                    logger.LogError($"SetAvayaOneXActiveDevice() Can't set Avaya OneX active device, there is no device selected.");
                    return false;
                }

                var lcsDevices = lcsDeviceRepository.GetDevices();

                var firstLcsAvayaOneXDeviceInLcsList = lcsDevices.FirstOrDefault(
                    lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                        !string.IsNullOrEmpty(lcsDevice.SystemName) && plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT].DeviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));

                if (firstLcsAvayaOneXDeviceInLcsList == null)
                {
                    logger.LogWarning($"SetAvayaOneXActiveDevice() there is no attached online Avaya OneX device in LCS device list");
                    pluginManager.ResetActiveDevice(PluginGuid.AVAYA_ONE_X_AGENT);
                    return false;
                }

                logger.LogInformation($"SetAvayaOneXActiveDevice() found Avaya OneX device in LCS list " + firstLcsAvayaOneXDeviceInLcsList.SystemName);

                // Matching LCS device to the system audio input audio output devices.
                // For now we are not working with web cam. 
                var devList = deviceWatcher.GetCaptureDeviceList();

                // AvayaOneX device name in DeviceWatcher and in LCS could differ
                var enumeratedActiveSystemAudioDevice = devList.FirstOrDefault(
                        systemDevice => string.Equals(systemDevice.GetDeviceInterfaceFriendlyName(), firstLcsAvayaOneXDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if (enumeratedActiveSystemAudioDevice == null)
                {
                    logger.LogWarning($"SetAvayaOneXActiveDevice() there is no matching Avaya OneX device in system device list");
                    string[] deviceNames = devList.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
                    logger.LogInformation("Discovered system devices: [{0}].", string.Join(", ", deviceNames));

                    pluginManager.ResetActiveDevice(PluginGuid.AVAYA_ONE_X_AGENT);
                    return false;
                }

                enumeratedActiveSystemAudioDevice.SetDeviceSerialNumber(firstLcsAvayaOneXDeviceInLcsList.SerialNumber);
                enumeratedActiveSystemAudioDevice.SetDeviceBluetoothAddress(firstLcsAvayaOneXDeviceInLcsList.BluetoothAddress);
                enumeratedActiveSystemAudioDevice.SetSdkAttachedDeviceName(firstLcsAvayaOneXDeviceInLcsList.SystemName);

                plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT] = new ActiveAudioDevice
                {
                    PluginId = PluginGuid.AVAYA_ONE_X_AGENT,
                    DeviceId = enumeratedActiveSystemAudioDevice.GetId(),
                    DeviceName = enumeratedActiveSystemAudioDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = enumeratedActiveSystemAudioDevice,
                    Activated = false
                };
                plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT].Activated = pluginManager.SetActiveDevice(plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT].SystemDevice, PluginGuid.AVAYA_ONE_X_AGENT);
                if (plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT].Activated)
                {
                    logger.LogInformation($"Avaya OneX device activated:{plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT].DeviceName}," +
                        $"pluginId: {PluginGuid.AVAYA_ONE_X_AGENT}");
                    return true;
                }
                logger.LogError($"Avaya OneX device failed to activate:{plugin2ActiveDevice[PluginGuid.AVAYA_ONE_X_AGENT].DeviceName}," +
                    $"pluginId: {PluginGuid.AVAYA_ONE_X_AGENT}");

                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"SetAvayaOneXActiveDevice() exception thrown while fetching Avaya OneX active device.");
                return false;
            }
        }

        /// <summary>
        /// Handles Active Device Request from softphone plugin.
        /// </summary>
        /// <param name="activeDeviceRequested">Device request for a plugin.</param>
        private void HandleActiveDeviceRequestedEvent(ActiveDeviceRequested activeDeviceRequested)
        {
            lock (pluginsDeviceSelectionLock)
            {
                // A plugin with no entry gets a default device of the connection type it asked
                // for, instead of its earlier selection.
                if (!plugin2ActiveDevice.ContainsKey(activeDeviceRequested.PluginId))
                {
                    logger.LogWarning($"HandleActiveDeviceRequestedEvent: No active device selected for pluginId: {{pluginId}}. Try to discover default device", activeDeviceRequested.PluginId);
                    SetDefaultLcsDeviceActive(activeDeviceRequested.PluginId, activeDeviceRequested.ConnectionType);
                    return;
                }

                // An existing entry is re-applied as stored, without checking the LCS list again.
                // Activation succeeds or fails on the plugin side.
                plugin2ActiveDevice[activeDeviceRequested.PluginId].Activated =
                    pluginManager.SetActiveDevice(plugin2ActiveDevice[activeDeviceRequested.PluginId].SystemDevice, activeDeviceRequested.PluginId);

                if (plugin2ActiveDevice[activeDeviceRequested.PluginId].Activated)
                {
                    logger.LogInformation($"Device activated: {{devName}} for pluginId: {{plugId}}.",
                        plugin2ActiveDevice[activeDeviceRequested.PluginId].DeviceName, activeDeviceRequested.PluginId);
                }
                else
                {
                    logger.LogError($"Device failed to activated: {{devName}} for pluginId: {{plugId}}.",
                        plugin2ActiveDevice[activeDeviceRequested.PluginId].DeviceName, activeDeviceRequested.PluginId);
                }
            }
        }

        private bool SetDefaultLcsDeviceActive(Guid pluginId, SupportedDeviceConnectionType connectionType)
        {
            try
            {
                var lcsDevices = lcsDeviceRepository.GetDevices();

                if (!lcsDevices.Any())
                {
                    logger.LogWarning($"SetDefaultLcsDeviceActive() there are no devices in LCS device list.");
                    pluginManager.ResetActiveDevice(pluginId);
                    return false;
                }

                // First online Online device appropriate to the requested connection type.
                Device? firstLcsDeviceInLcsList = null;
                if (connectionType == SupportedDeviceConnectionType.Bluetooth)
                {
                    firstLcsDeviceInLcsList = lcsDevices.FirstOrDefault(
                        lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                            (!lcsDevice.ConnectionDetails.Any(cd => cd.Type == DeviceConnection.Audio))
                            && !string.IsNullOrEmpty(lcsDevice.BluetoothAddress)); 
                }
                else if (connectionType == SupportedDeviceConnectionType.USB)
                {
                    firstLcsDeviceInLcsList = lcsDevices.FirstOrDefault(
                        lcsDevice => lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                            (lcsDevice.ConnectionDetails.Any(cd => cd.Type == DeviceConnection.Audio))
                        && !string.IsNullOrEmpty(lcsDevice.SerialNumber));
                }
                else
                {
                    firstLcsDeviceInLcsList = lcsDevices.FirstOrDefault(lcsDevice =>
                            lcsDevice.State == DeviceState.Online && lcsDevice.Attached &&
                            !string.IsNullOrEmpty(lcsDevice.SystemName));
                }

                if (firstLcsDeviceInLcsList == null)
                {
                    logger.LogWarning($"SetDefaultLcsDeviceActive() there is no appropriate attached online device in LCS device list.");
                    pluginManager.ResetActiveDevice(pluginId);
                    return false;
                }

                logger.LogInformation($"SetDefaultLcsDeviceActive() found appropriate device in LCS list {{devName}}.", firstLcsDeviceInLcsList.SystemName);

                // Matching LCS device to the system audio input audio output devices.
                // For now we are not working with web cam. 
                var devList = deviceWatcher.GetCaptureDeviceList();
                // Only the capture-device list is searched, and names must match exactly. A device
                // that LCS reports but Windows names differently is reset, not activated.
                var enumeratedActiveSystemDevice = devList.FirstOrDefault(
                        systemDevice => string.Equals(systemDevice.GetDeviceInterfaceFriendlyName(), firstLcsDeviceInLcsList.SystemName, StringComparison.OrdinalIgnoreCase));
                if (enumeratedActiveSystemDevice == null)
                {
                    logger.LogWarning($"SetDefaultLcsDeviceActive() there is no matching device in system device list.");
                    string[] deviceNames = devList.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
                    logger.LogInformation("Discovered system devices: [{0}].", string.Join(", ", deviceNames));

                    pluginManager.ResetActiveDevice(pluginId);
                    return false;
                }

                enumeratedActiveSystemDevice.SetDeviceSerialNumber(firstLcsDeviceInLcsList.SerialNumber);
                enumeratedActiveSystemDevice.SetDeviceBluetoothAddress(firstLcsDeviceInLcsList.BluetoothAddress);
                enumeratedActiveSystemDevice.SetSdkAttachedDeviceName(firstLcsDeviceInLcsList.SystemName);
                // Only this default path also copies the LCS path onto the system device.
                enumeratedActiveSystemDevice.SetDeviceSystemPath(firstLcsDeviceInLcsList.Path);

                // Activated is not set in the initializer, so the entry starts unactivated until
                // SetActiveDevice answers.
                plugin2ActiveDevice[pluginId] = new ActiveAudioDevice
                {
                    PluginId = pluginId,
                    DeviceId = enumeratedActiveSystemDevice.GetId(),
                    DeviceName = enumeratedActiveSystemDevice.GetDeviceInterfaceFriendlyName(),
                    SystemDevice = enumeratedActiveSystemDevice,
                };
                plugin2ActiveDevice[pluginId].Activated = pluginManager.SetActiveDevice(plugin2ActiveDevice[pluginId].SystemDevice, pluginId);
                if (plugin2ActiveDevice[pluginId].Activated)
                {
                    logger.LogInformation($"Device activated: {{devName}} for pluginId: {{plugId}}.",
                        plugin2ActiveDevice[pluginId].DeviceName, pluginId);
                    return true;
                }
                else
                {
                    logger.LogError($"Device failed to activated: {{devName}} for pluginId: {{plugId}}.",
                        plugin2ActiveDevice[pluginId].DeviceName, pluginId);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"SetDefaultLcsDeviceActive() exception thrown while fetching Jabber active device.");
                return false;
            }
        }

        /// <summary>
        /// Retrieves a system representation of active device for the plugin.
        /// </summary>
        /// <param name="pluginId">Guid of the plugin for which to retrieve the system device.</param>
        /// <returns>IDevice object representing a system device for the plugin.</returns>
        private IDevice? GetPluginActiveSystemDevice(Guid pluginId)
        {
            if (!plugin2ActiveDevice.ContainsKey(pluginId))
            {
                logger.LogError($"Plugin {pluginId} does not have an active device.");
                return null;
            }

            var pluginDevice = plugin2ActiveDevice[pluginId].SystemDevice;
            if (pluginDevice == null)
            {
                logger.LogError($"Active device for plugin {pluginId} is null.");
                return null;
            }

            return pluginDevice;
        }

        /// <summary>
        /// Finds system device by device id or name.
        /// System device should be connected.
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <param name="deviceName">Device name</param>
        /// <returns>IDevice as system device.</returns>
        private IDevice? GetActiveSystemDevice(string deviceId, string deviceName)
        {
            try
            {
                var deviceList = deviceWatcher.GetCaptureDeviceList();
                // The stored id only has to be contained in the system id, so a partial id still
                // matches. An empty deviceId matches the first device in the list.
                var systemDevice = deviceList.FirstOrDefault(device => device.GetId().Contains(deviceId, StringComparison.OrdinalIgnoreCase));

                if (systemDevice != null)
                {
                    return systemDevice;
                }

                // The name fallback needs an exact match that ignores case.
                systemDevice = deviceList.FirstOrDefault(device => device.GetDeviceInterfaceFriendlyName().Equals(deviceName, StringComparison.OrdinalIgnoreCase));
                if ( systemDevice != null)
                {
                    return systemDevice;
                }

                // Can't determine.
                logger.LogError($"GetActiveSystemDevice() Failed to find active system device by deviceId: {{deviceId}} or deviceName: {{deviceName}}", 
                    deviceId, deviceName);
                // This is null here, so callers keep an entry without a system device.
                return systemDevice;
            } catch(Exception ex)
            {
                logger.LogError("GetActiveSystemDevice() exception: {@ex}", ex);
                return null;
            }
        }

        /// <summary>
        /// Retrieves device ID which can be used as a unique identifier of the active device for the plugin.
        /// Searching LCS device using BT mac address of plugin's System device, then falls back to match
        /// by name.
        /// </summary>
        /// <param name="pluginGuid">Guid of a plugin which active device id is requested.</param>
        /// <returns>Path or device id of active plugin device.</returns>
        private string GetActiveDevicePath(Guid pluginGuid)
        {
            if (!plugin2ActiveDevice.ContainsKey(pluginGuid))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"No active device selected for plugin {pluginGuid}. Nothing to match with LCS devices.");
                }
                return string.Empty;
            }

            // Try to get path by BT mac address from system representation of active device.
            var devicePath = GetActiveDevicePathByBthMacAddress(pluginGuid);
           
            // If path is found - use it.
            if (!string.IsNullOrWhiteSpace(devicePath))
            {
                return devicePath;
            }

            // If path is empty - try to match by device name.
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"Failed to extract device BT MAC address. Falling back to matching by name.");
            }

            // Match by name of active system device of plugin and LCS devices.
            return GetActiveDevicePathByDeviceName(pluginGuid);          
        }

        /// <summary>
        /// Retrieves device ID which can be used as a unique identifier of the active device for the plugin.
        /// Try to match BT mac address of active device to the LCS devices. Return first matching.
        /// </summary>
        /// <param name="pluginGuid">Guid of a plugin which active device id is requested.</param>
        /// <returns>Path or device id of active plugin device.</returns>
        private string GetActiveDevicePathByBthMacAddress(Guid pluginGuid)
        {
            // pluginGuid is checked for sure, but just in case.
            var pluginDevice = GetPluginActiveSystemDevice(pluginGuid);
            if (pluginDevice == null)
            {
                logger.LogError($"Active device for plugin {pluginGuid} is null. Can't determine it's deviceId.");
                return string.Empty;
            }

            // Extract the mac address.
            var systemDeviceBTMacAddress = pluginDevice.GetBtMacAddress();

            // If there is no mac address
            if (string.IsNullOrWhiteSpace(systemDeviceBTMacAddress))
            {
                logger.LogWarning($"Failed to match selected device for plugin {pluginGuid}: BT mac address is empty");
                return string.Empty;
            }

            // Attempt to find the matching device path in Lcs
            var lcsDevices = lcsDeviceRepository.GetDevices();

            // Contains is used so that address formats of different length still match. Devices
            // with a null address are skipped.
            var matchingDevices = lcsDevices.Where(device => device.BluetoothAddress != null && device.BluetoothAddress.Contains(systemDeviceBTMacAddress, StringComparison.OrdinalIgnoreCase));
            if (!matchingDevices.Any())
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"Failed to match active device by BT mac address for plugin {pluginGuid}.");
                }
                return string.Empty;
            }
            if (matchingDevices.Count() > 1)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"{matchingDevices.Count()} LCS devices match active system device for plugin {pluginGuid}. First one matching will be used.");
                }
            }
            // When several devices match, the first in repository order is used.
            return matchingDevices.First().Path;
        }

        /// <summary>
        /// Retrieves device ID which can be used as a unique identifier of the active device for the plugin.
        /// Compare active system device name with the Lcs device, try to determine it by name.
        /// </summary>
        /// <param name="pluginGuid">Guid of a plugin which active device id is requested.</param>
        /// <returns>Path or device id of active plugin device.</returns>
        private string GetActiveDevicePathByDeviceName(Guid pluginGuid)
        {
            if (!plugin2ActiveDevice.ContainsKey(pluginGuid))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Active device for plugin {pluginGuid} is null. Can't determine it's name.");
                }
                return string.Empty;
            }

            // Search for the matching device in the Lcs device list
            var lcsDevices = lcsDeviceRepository.GetDevices();

            var matchingDevices = new List<Device>();
            foreach (var device in lcsDevices)
            {
                // Both names must be non-empty. The stored name only has to contain the LCS name.
                if ( !string.IsNullOrEmpty(device.SystemName) && !string.IsNullOrEmpty(plugin2ActiveDevice[pluginGuid].DeviceName)
                        && (plugin2ActiveDevice[pluginGuid].DeviceName.Contains(device.SystemName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogInformation($"Matched system device {{SysDev}} for plugin {{PluginId}} by name with LCS device: {{LcsDevName}}, {{LcsDevId}}, {{LcsDevSerialNumber}}.",
                            plugin2ActiveDevice[pluginGuid].DeviceName, pluginGuid, device.SystemName, device.DeviceId, device.SerialNumber);
                    }
                    matchingDevices.Add(device);
                }
            }

            if (matchingDevices.Count == 0)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"Failed to match active device by name for plugin {pluginGuid}. DeviceId can't be determined, using device Guid instead.");
                }
                // With no name match the stored DeviceId is returned instead of an LCS path, so
                // callers get a non-empty value.
                return plugin2ActiveDevice[pluginGuid].DeviceId.ToString();
            }

            if (matchingDevices.Count > 1)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"{matchingDevices.Count} devices match active device for plugin {pluginGuid}. First one matching will be used.");
                }
            }

            return matchingDevices.First().Path;
        }

        /// <summary>
        /// Device selected for a plugin, with its system representation and activation state.
        /// </summary>
        private class ActiveAudioDevice
        {
            public IDevice? SystemDevice { get; init; }

            /// <summary>
            /// False means the plugin did not accept the device yet, or the device disconnected.
            /// Such an entry is retried by the refresh.
            /// </summary>
            public bool Activated { get; set; }

            public Guid PluginId { get; init; } = Guid.Empty;

            public string DeviceName { get; init; } = string.Empty;

            public string DeviceId { get; init; } = string.Empty;

            /// <summary>
            /// The time is taken when the entry is built, in UTC. It orders pending selections,
            /// newest first.
            /// </summary>
            public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
        }
    }
}
