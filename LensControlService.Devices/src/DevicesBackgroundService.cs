/*
 * Bridges the device library and device repository to the event bus: inbound bus requests are
 * answered by looking up an attached device and calling it, while repository and library callbacks
 * are turned into outgoing bus events. Startup subscribes to the repository and library events and
 * then loads the library as a tracked background task, which publishes the library version before
 * it starts processing notifications. Attach, update and enumeration all start a tracked
 * background read of settings metadata. DFU status changes move a device through prepare, release
 * and stuck states, republish its properties and may finish a detach that was held back during the
 * update. Shutdown removes the same callbacks and disposes the repository.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.Events.Devices;
using LensControlService.Events.Devices.FirmwareUpdates;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LogExtensions;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using DfuStatusChanged = LensControlService.Events.DfuStatusChanged;
using ErrorOccurred = LensControlService.Events.ErrorOccurred;

namespace LensControlService.Devices;

/// <summary>
/// Every handler that returns a Task is registered non-blocking and every void handler is
/// registered blocking. Errors are mostly logged inside each handler rather than thrown to the bus.
/// </summary>
public sealed class DevicesBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Source of the library version, the notification loop, logging configuration, call-control
    /// events and call-control requests that are not tied to one device.
    /// </summary>
    private readonly IDeviceLibrary deviceLibrary;
    /// <summary>
    /// Raises the device lifecycle callbacks handled here and resolves device ids to attached
    /// devices for every request handler.
    /// </summary>
    private readonly IDevicesRepository devicesRepository;
    // No setting is excluded from single reads.
    private readonly FrozenSet<string> excludedDeviceSettings = FrozenSet<string>.Empty;

    public DevicesBackgroundService(ILogger<DevicesBackgroundService> logger, IBus eventBus, IDeviceLibrary deviceLibrary, IDevicesRepository devicesRepository)
        : base(logger, nameof(DevicesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
    {
        this.logger = logger;
        this.deviceLibrary = deviceLibrary;
        this.devicesRepository = devicesRepository;
        // Each registration maps one bus event type to one handler. Adding a new request means
        // registering it here, with the async or void form of the handler deciding which
        // registration method fits.
        subscription.RegisterNonBlocking<DeviceSettingsRequested>(HandleGetDeviceSettingsAsync);
        subscription.RegisterNonBlocking<DisplayFirmwareUpdateCheckRequested>(HandleDisplayFirmwareUpdateCheckAsync);
        subscription.RegisterNonBlocking<DisplayFirmwareUpdateExecutionRequested>(HandleDisplayFirmwareUpdateRequestAsync);
        subscription.RegisterNonBlocking<DeviceSettingUpdateRequested>(HandleUpdateDeviceSettingAsync);
        subscription.RegisterBlocking<DeviceRebootRequested>(HandleDeviceRebootRequested);
        subscription.RegisterBlocking<DeviceResetRequested>(HandleDeviceResetRequested);
        subscription.RegisterNonBlocking<DeviceSettingValueRequested>(HandleGetDeviceSettingAsync);
        subscription.RegisterBlocking<DeviceLibraryLogRequested>(HandleGetLoggingConfiguration);
        subscription.RegisterBlocking<DeviceLibrarySetLogRequested>(HandleSetLoggingConfiguration);
        subscription.RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged);
        subscription.RegisterNonBlocking<DeviceListCleanupRequested>(HandleRequestDeviceListCleanupAsync);
        subscription.RegisterBlocking<DeviceRemovalRequested>(HandleDeviceRemoval);
        subscription.RegisterBlocking<DeviceStuckInDfu>(HandleDeviceStuckInDfu);
        subscription.RegisterBlocking<SetPrimaryDeviceRequested>(HandleSetPrimaryDeviceRequested);
        subscription.RegisterBlocking<GetPrimaryDeviceRequested>(HandleGetPrimaryDeviceRequested);
        subscription.RegisterBlocking<LensControlService.Events.Events.CallControl.AERSSettingsReceived>(HandleSendAERSSettings);

        subscription.RegisterNonBlocking<DeviceStatusUpdate>(HandleDeviceStatusUpdateAsync);
        subscription.RegisterNonBlocking<LensControlService.Events.Events.DeviceSettingPossibleValuesUpdateRequested>(HandleDeviceSettingPossibleValuesUpdateRequestedAsync);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // These subscriptions are made in InitializeAsync rather than the constructor and undone
        // in Shutdown. Each one here has a matching removal there, so keep the two lists paired
        // when adding a callback.
        devicesRepository.DevicesEnumerated += HandleDevicesEnumerated;
        devicesRepository.DeviceAttached += HandleDeviceAttached;
        devicesRepository.DeviceUpdated += HandleDeviceUpdated;
        devicesRepository.DeviceDetached += HandleDeviceDetached;
        devicesRepository.DeviceManagedDfuStatusChanged += HandleDeviceManagedDfuStatusChanged;
        devicesRepository.DeviceSettingChanged += HandleDeviceSettingChanged;
        devicesRepository.HistoricalDeviceRemoved += HandleHistoricalDeviceRemoved;
        deviceLibrary.CallControlEventReceived += HandleCallControl;

        // The library load is added to the tracked tasks and not awaited, so InitializeAsync
        // returns while the notification loop keeps running in the background.
        tasksTracker.Add(LoadDeviceLibraryAsync(gracefulShutdownToken));

        // Awaits an already completed task so the async override has an await while the real work
        // runs in the tracked task.
        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Callbacks are detached before the repository is disposed, so no repository or library
        // event reaches this service's handlers afterwards.
        deviceLibrary.CallControlEventReceived -= HandleCallControl;
        devicesRepository.DevicesEnumerated -= HandleDevicesEnumerated;
        devicesRepository.DeviceAttached -= HandleDeviceAttached;
        devicesRepository.DeviceUpdated -= HandleDeviceUpdated;
        devicesRepository.DeviceDetached -= HandleDeviceDetached;
        devicesRepository.DeviceManagedDfuStatusChanged -= HandleDeviceManagedDfuStatusChanged;
        devicesRepository.DeviceSettingChanged -= HandleDeviceSettingChanged;
        devicesRepository.HistoricalDeviceRemoved -= HandleHistoricalDeviceRemoved;
        devicesRepository.Dispose();
    }

    /// <summary>
    /// Turns a call-control notification payload from JSON into the given event type and publishes
    /// it. A payload that deserializes to null publishes nothing; malformed JSON makes the
    /// deserializer throw out of this method.
    /// </summary>
    private void PublishCallControlEvent<T>(string notificationParams) where T : IEvent
    {
        var result = JsonSerializer.Deserialize<T>(notificationParams, DefaultJsonOptions.Deserialize);
        if (result != null)
        {
            subscription.Publish(result);
        }
    }

    /// <summary>
    /// Picks the event type from the notification name. A name not listed in the switch is ignored
    /// without logging.
    /// </summary>
    private void HandleCallControl(
        BusCallControlCommands notificationName, string notificationParams)
    {
        switch (notificationName)
        {
            case BusCallControlCommands.softphoneMetadataInfoNotificationName:
                PublishCallControlEvent<PrimaryDeviceUpdated>(notificationParams);
                break;
            case BusCallControlCommands.twaEventsNotificationName:
                PublishCallControlEvent<TwaEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.acousticEventsNotificationName:
                PublishCallControlEvent<AcousticIncidentOccurred>(notificationParams);
                break;
            case BusCallControlCommands.callStateMetadataNotificationName:
                PublishCallControlEvent<CallStateUpdated>(notificationParams);
                break;
            case BusCallControlCommands.linkQualityEventsNotificationName:
                PublishCallControlEvent<LinkQualityEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.conversationEventsNotificationName:
                PublishCallControlEvent<ConversationAnalyticsEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.softphoneStateNotificationName:
                PublishCallControlEvent<SoftphoneInCallUpdated>(notificationParams);
                break;
        }
    }

    /// <summary>
    /// Runs when the repository reports a new device: logs it, announces it on the bus, then starts
    /// the background metadata read. A failure at any step is logged and not rethrown to the
    /// repository.
    /// </summary>
    private void HandleDeviceAttached(IAttachedDevice device)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            // The full property set is serialized only for debug logs; the information log above
            // carries just the product name.
            logger.LogDebug("[{DeviceId}] Attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));
            subscription.Publish(new DeviceAttached { Properties = device.Properties });

            // Called after DeviceAttached is published, so subscribers learn of the device before
            // its metadata event can arrive.
            StartReadingDeviceSettings(device);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Attaching device failed", device.DeviceId);
        }
    }

    /// <summary>
    /// Mirrors the attach path without the try/catch: republishes the properties and reads the
    /// settings metadata again, since an update may change which settings the device exposes.
    /// </summary>
    private void HandleDeviceUpdated(IAttachedDevice device)
    {
        logger.LogInformation("[{DeviceId}] Updated \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
        logger.LogDebug("[{DeviceId}] Updated {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));
        PublishDeviceUpdated(device);

        StartReadingDeviceSettings(device);
    }

    /// <summary>
    /// Translates a DFU notification driven by the device into display-manager events. Avail
    /// reports an offered version, Initiate and Complete report progress with the success flag, and
    /// any other state is only logged as a warning.
    /// </summary>
    public void HandleDeviceManagedDfuStatusChanged(IAttachedDevice device, DeviceManagedDFUStatus dfuStatus)
    {
        logger.LogInformation("[{DeviceId}] device dfu status {DfuStatus}", device.DeviceId, dfuStatus);

        switch (dfuStatus.State)
        {
            case DeviceDFUState.Avail:
                {
                    // A missing version is published as an empty string rather than null, so
                    // consumers always receive a string.
                    var firmwareVersion = dfuStatus.Version ?? string.Empty;
                    logger.LogDebug("[{LogDeviceId:l}] Firmware update available: {Version}", device.DeviceId, firmwareVersion);

                    subscription.Publish(new DisplayManagerFirmwareUpdateAvailable
                    {
                        DeviceId = device.DeviceId,
                        FirmwareVersion = firmwareVersion
                    });
                }
                break;

            // Initiate and Complete share one event shape; State tells them apart, and Success is
            // passed through as reported.
            case DeviceDFUState.Initiate:
            case DeviceDFUState.Complete:
                logger.LogInformation("[{LogDeviceId:l}] Firmware update type {Type}, Success:{Status}.", device.DeviceId, dfuStatus.State, dfuStatus.Success);
                subscription.Publish(new DisplayManagerFirmwareUpdateStatus
                {
                    DeviceId = device.DeviceId,
                    State = dfuStatus.State,
                    Success = dfuStatus.Success,
                    FirmwareVersion = dfuStatus.Version ?? string.Empty
                });
                break;
            default:
                logger.LogWarning("[{LogDeviceId:l}] Received unrecognized dfu status notification of type: {Type}.", device.DeviceId, dfuStatus.State);
                break;
        }

    }

    /// <summary>
    /// A setting change pushed by the device is published as the same DeviceSettingValueRead event
    /// that an explicit single-setting read produces, so consumers need not tell the two sources
    /// apart.
    /// </summary>
    private void HandleDeviceSettingChanged(IAttachedDevice device, Setting setting)
    {
        logger.LogDebug("[{DeviceId}] Setting \"{SettingName}\" changed to \"{Setting}\"", device.DeviceId, setting.Name, setting);

        subscription.Publish(new DeviceSettingValueRead
        {
            DeviceId = device.DeviceId,
            Setting = setting
        });
    }

    /// <summary>
    /// On detach, cached setting-name maps belonging to this device are dropped before
    /// DeviceDetached is published, so a device that comes back with the same id starts without
    /// stale entries.
    /// </summary>
    private void HandleDeviceDetached(IAttachedDevice device)
    {
        try
        {
            logger.LogInformation("[{DeviceId}] Detached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            // The matching keys are copied to a list first, so the removals happen after the cache
            // has been enumerated. TryRemove tolerates a key that is already gone.
            DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache.Where(x => x.Key.DeviceId == device.DeviceId).Select(x => x.Key).ToList().ForEach(x =>
            {
                DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache.TryRemove(x, out _);
            });
            subscription.Publish(new DeviceDetached { Properties = device.Properties });
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Detaching device failed", device.DeviceId);
        }
    }

    /// <summary>
    /// A historical device has no attached instance, so only its id is published.
    /// </summary>
    private void HandleHistoricalDeviceRemoved(IDevice device)
    {
        logger.LogInformation("[{DeviceId}] Removed historical device", device.DeviceId);
        subscription.Publish(new HistoricalDeviceRemoved { DeviceId = device.DeviceId });
    }

    /// <summary>
    /// Drives an attached device through a DFU schedule step. For Preparing, the device is put into
    /// its pre-DFU state and republished, then PrepareForDfu runs. For terminal statuses the device
    /// is released, and a detach held back during the update is finalized. For StuckInDfu, a device
    /// still in the Dfu state is marked recovered and republished.
    /// </summary>
    public void HandleDfuStatusChanged(DfuStatusChanged dfuStatusChanged)
    {
        try
        {
            // The ArgumentException catch below treats a throw here as the device not being found.
            var device = devicesRepository.GetAttachedDevice(dfuStatusChanged.DeviceId);
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Preparing)
            {
                // Runs before ProcessDfuStatus, so subscribers see the pre-DFU properties before
                // PrepareForDfu is attempted.
                device.PrepareBeforeDfu();
                PublishDeviceUpdated(device);
            }

            // Returns true only when the device was released. Preparing, StuckInDfu, a low-battery
            // FailedToStart and any unlisted status leave it false.
            var processed = ProcessDfuStatus(device, dfuStatusChanged);
            // StuckInDfu falls through ProcessDfuStatus without a case, so it is handled only here
            // and publishes at most once. A device that has already left the Dfu state is not
            // touched.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.StuckInDfu && device.State == DeviceState.Dfu)
            {
                device.StuckInDfuRecoveredToDfu();
                PublishDeviceUpdated(device);
            }

            // Every status except StuckInDfu republishes the device here, but Bluetooth DFU
            // devices are skipped. A Preparing step on a non-Bluetooth device therefore publishes
            // DeviceUpdated twice, before and after PrepareForDfu.
            if (dfuStatusChanged.ScheduleStatus != DfuStatus.StuckInDfu)
                PublishDeviceUpdatedIfNotBluetooth(device);

            // A detach that the device held back during the update is completed only after a
            // release. For example, Success on a device whose detach was blocked releases it,
            // publishes its update, then finalizes the detach. A low-battery FailedToStart keeps
            // the device and its pending detach as they are.
            if (processed && device.DetachWasBlocked)
            {
                devicesRepository.FinalizeDetachDevice(device);
            }

        }
        catch (ArgumentException e)
        {
            logger.LogError(e, "[{DeviceId}] Not found during DFU status change", dfuStatusChanged.DeviceId);

            // Without an attached device there is nothing to prepare, so the requester still
            // receives PreparingForDfuFailed and an error for the request id.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Preparing)
            {
                HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, dfuStatusChanged.DeviceId, e);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to handle DFU status change", dfuStatusChanged.DeviceId);
        }
    }

    /// <summary>
    /// Maps a schedule status to the prepare or release action and reports whether a release
    /// happened. Exceptions from either action propagate to HandleDfuStatusChanged.
    /// </summary>
    private bool ProcessDfuStatus(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        bool processed = false;
        switch (dfuStatusChanged.ScheduleStatus)
        {
            case DfuStatus.Preparing:
                HandlePreparingDevice(device, dfuStatusChanged);
                break;
            case DfuStatus.Success:
            case DfuStatus.DeviceIsAlreadyUpdated:
            case DfuStatus.Failed:
            // The DFU execution ends a DFU with Executed, Failed or Canceled.
            case DfuStatus.Executed:
            case DfuStatus.Canceled:
                HandleReleasingDevice(device, dfuStatusChanged);
                processed = true;
                break;
            case DfuStatus.FailedToStart:
                // A FailedToStart caused by a low battery does not release the device. Any other
                // start failure is treated like the end states above.
                if (dfuStatusChanged.FailedToStartStatus != DfuFailedToStartEvents.BatteryLow)
                {
                    HandleReleasingDevice(device, dfuStatusChanged);
                    processed = true;
                }
                break;
        }

        return processed;
    }

    /// <summary>
    /// Puts the device back into its normal state after DFU. A failure is logged and rethrown, so
    /// the caller skips the republish and detach finalization that follow.
    /// </summary>
    private void HandleReleasingDevice(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        try
        {
            device.ReleaseFromDfu();
            logger.LogInformation(
                "[{DeviceId}] Released from DFU, switched state back to \"Online\" while awaiting restart",
                dfuStatusChanged.DeviceId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to release from DFU", dfuStatusChanged.DeviceId);
            throw;
        }
    }

    /// <summary>
    /// Publishes two events: one tied to the DFU request id so the scheduler can mark it failed,
    /// and a general error carrying the innermost available message. The error code is always
    /// DeviceAlreadyInDfu, whatever the actual cause.
    /// </summary>
    private void HandlePreparingDeviceFailed(Guid dfuRequestId, string deviceId, Exception ex)
    {
        subscription.Publish(new PreparingForDfuFailed { DfuRequestId = dfuRequestId, DeviceId = deviceId });
        subscription.Publish(new ErrorOccurred
        {
            Source = ErrorSource.DeviceLibraryIntegrationInterface,
            Code = ErrorCode.DeviceAlreadyInDfu,
            Message = ex.InnerException?.Message ?? ex.Message
        });
    }

    /// <summary>
    /// On failure the two failure events are published before the exception is rethrown, so they
    /// are sent even though the outer handler then logs the exception again.
    /// </summary>
    private void HandlePreparingDevice(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        try
        {
            device.PrepareForDfu();
            logger.LogInformation("[{DeviceId}] Prepared for DFU", dfuStatusChanged.DeviceId);
        }
        catch (Exception e)
        {
            HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, device.DeviceId, e);
            logger.LogError(e, "[{DeviceId}] Failed to prepare for DFU, switching DFU status to \"Failed\"",
                dfuStatusChanged.DeviceId);
            throw;
        }
    }
    /// <summary>
    /// Bluetooth DFU devices are left out of this republish; the other update paths in this class
    /// publish without this check.
    /// </summary>
    private void PublishDeviceUpdatedIfNotBluetooth(IAttachedDevice device)
    {
        if (device.Properties.DfuProtocol != DeviceDfuProtocol.Bluetooth)
        {
            PublishDeviceUpdated(device);
        }
    }
    #region Library

    /// <summary>
    /// Runs once as a tracked task. Initialize must come before the version query, and the version
    /// must be known before notifications are processed, so DeviceLibraryLoaded is published before
    /// any library notification is handled.
    /// </summary>
    private async Task LoadDeviceLibraryAsync(CancellationToken cancellationToken)
    {
        // A shutdown requested before the task starts skips initialization entirely.
        if (cancellationToken.IsCancellationRequested)
            return;

        try
        {
            deviceLibrary.Initialize();
            var version = await deviceLibrary.GetVersionAsync(cancellationToken);
            // An empty or whitespace version counts as a failed load and goes through the same
            // wrapping as any other exception below.
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new Exception("Library version is empty");
            }
            subscription.Publish(new DeviceLibraryLoaded { Version = version });
            logger.LogInformation("Loaded device library: {Version}", version);

            logger.LogInformation("Starting processing notifications");
            // The library notifications are handled from this call, so the tracked task stays open
            // for as long as the call does.
            await deviceLibrary.ProcessNotificationsAsync(cancellationToken);
        }
        catch (Exception e)
        {
            // Every failure, including an empty version or cancellation inside the awaited calls,
            // becomes this wrapped exception and faults the tracked task.
            throw new Exception("Could not load device library", e);
        }
    }

    #endregion

    #region Devices

    /// <summary>
    /// Handles the repository's initial device listing. Historical devices are only logged,
    /// attached devices also get a metadata read started, and the combined property list is then
    /// published.
    /// </summary>
    private void HandleDevicesEnumerated(IEnumerable<IAttachedDevice> devices)
    {
        foreach (var historicalDevice in devicesRepository.GetHistoricalDevices())
        {
            logger.LogInformation("[{DeviceId}] Found historical \"{DeviceProductName}\"", historicalDevice.DeviceId, historicalDevice.Properties.ProductName);
            logger.LogDebug("[{DeviceId}] Found historical {DeviceProperties}", historicalDevice.DeviceId, JsonSerializer.Serialize(historicalDevice.Properties, DefaultJsonOptions.SerializeForLogs));
        }

        foreach (var device in devices)
        {
            logger.LogInformation("[{DeviceId}] Found attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            logger.LogDebug("[{DeviceId}] Found attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

            StartReadingDeviceSettings(device);
        }

        // Publishing is started without being awaited or tracked, so the repository callback
        // returns while the property list is still being gathered.
        _ = PublishDevicesEnumeratedAsync();
    }

    /// <summary>
    /// Builds DevicesEnumerated from the repository's full property list, attached and historical,
    /// at the moment of the call rather than from the list passed to the enumeration callback.
    /// </summary>
    private async Task PublishDevicesEnumeratedAsync()
    {
        var devicesProperties = await devicesRepository.GetAllDevicesPropertiesAsync(gracefulShutdownToken).ConfigureAwait(false);
        var enumerated = new DevicesEnumerated
        {
            DevicesProperties = devicesProperties
        };
        logger.LogDebug("Devices have been listed: {DevicesEnumerated}", JsonSerializer.Serialize(enumerated, DefaultJsonOptions.SerializeForLogs));
        subscription.Publish(enumerated);
    }


    /// <summary>
    /// Produces one DeviceSettingsRead for a device. Devices that support bulk reading are read in
    /// a single call. Otherwise each setting named in the metadata is read one by one, and a failed
    /// read drops only that setting. For example, 10 metadata entries with 2 failing reads publish
    /// 8 settings and log a count of 8.
    /// </summary>
    private async Task HandleGetDeviceSettingsAsync(DeviceSettingsRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Reading all settings", incomingEvent.DeviceId);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            ImmutableList<Setting> settings;
            // Each branch has its own performance logger, disposed at the end of that branch, so
            // the trace covers the read but not the publish.
            if (device.SupportsBulkSettingsReading)
            {
                using var performanceLogger = new PerformanceLogger(logger, "Get all settings for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId);
                settings = (await device.GetSettingsAsync(gracefulShutdownToken).ConfigureAwait(false)).ToImmutableList();
            }
            else
            {
                using var performanceLogger = new PerformanceLogger(logger, "Get all settings without bulk reading for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId);

                var settingsMetadata = await device.GetSettingsMetadataAsync(gracefulShutdownToken).ConfigureAwait(false);
                var settingsValues = new List<Setting>();
                foreach (var settingMetadata in settingsMetadata)
                {
                    try
                    {
                        var value = await device.GetSettingAsync(settingMetadata.Name, gracefulShutdownToken).ConfigureAwait(false);
                        settingsValues.Add(value);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "[{DeviceId}] Failed to read setting during all settings reading. Failed to read {Name}", incomingEvent.DeviceId, settingMetadata.Name);
                    }
                }
                settings = settingsValues.ToImmutableList();
            }
            // The event carries the serial number and the lens-side id as well as the device id,
            // taken from the device after the read.
            subscription.Publish(new DeviceSettingsRead
            {
                DeviceId = incomingEvent.DeviceId,
                SerialNumber = device.SerialNumber,
                Settings = settings,
                LensDeviceId = device.LensDeviceId
            });
            logger.LogInformation("[{DeviceId}] Read {SettingsCount} settings values", device.DeviceId, settings.Count);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to read all settings", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Reads settings metadata, not values, on the thread pool. The task is tracked so shutdown can
    /// account for it, and errors are logged inside the task rather than surfaced to the caller.
    /// </summary>
    private void StartReadingDeviceSettings(IAttachedDevice device)
    {
        tasksTracker.Add(Task.Run(
            async () =>
            {
                logger.LogInformation("[{DeviceId}] Start reading settings metadata", device.DeviceId);
                try
                {
                    var settingsMetadata = await device.GetSettingsMetadataAsync(gracefulShutdownToken).ConfigureAwait(false);
                    // The metadata is copied into an immutable list so later changes to the
                    // returned collection cannot alter the published event.
                    subscription.Publish(new DeviceSettingsMetadataRead
                    {
                        DeviceId = device.DeviceId,
                        SettingsMetadata = settingsMetadata.ToImmutableList()
                    });
                    logger.LogInformation("[{DeviceId}] Read {SettingsMetadataCount} settings metadata", device.DeviceId,
                        settingsMetadata.Count);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "[{DeviceId}] Failed to read settings metadata", device.DeviceId);
                }
            }));
    }

    /// <summary>
    /// Only Display devices are checked; requests for any other device type are ignored without a
    /// log entry. An empty version from the device means no update, and nothing is published in
    /// that case.
    /// </summary>
    private async Task HandleDisplayFirmwareUpdateCheckAsync(DisplayFirmwareUpdateCheckRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Handling Firmware update check", incomingEvent.DeviceId);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            if (device.DeviceType == DeviceType.Display)
            {
                var firmwareVersion = string.Empty;
                using (new PerformanceLogger(logger, "Check firmware update for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId))
                {
                    firmwareVersion = await device.CheckFirmwareUpdateAsync(gracefulShutdownToken).ConfigureAwait(false);
                }

                if (!string.IsNullOrEmpty(firmwareVersion))
                {
                    subscription.Publish(new DisplayManagerFirmwareUpdateAvailable
                    {
                        DeviceId = device.DeviceId,
                        FirmwareVersion = firmwareVersion
                    });
                    logger.LogInformation("[{DeviceId}] Read firmware update version: {Version}", device.DeviceId, firmwareVersion);
                }
                else
                {
                    logger.LogInformation("[{DeviceId}] No firmware update available", device.DeviceId);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to read firmware update", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Triggers the update on a Display device and logs whether the request was accepted. Progress
    /// is reported later through the device-managed DFU notifications handled above, not by this
    /// method.
    /// </summary>
    private async Task HandleDisplayFirmwareUpdateRequestAsync(DisplayFirmwareUpdateExecutionRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] handle firmware update request", incomingEvent.DeviceId);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            if (device.DeviceType == DeviceType.Display)
            {
                bool isSuccess;
                using (new PerformanceLogger(logger, "Send firmware update for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId))
                {
                    isSuccess = await device.RequestFirmwareUpdateAsync(gracefulShutdownToken).ConfigureAwait(false);
                }

                if (isSuccess)
                {
                    logger.LogInformation("[{DeviceId}] Firmware update has triggered", device.DeviceId);
                }
                else
                {
                    logger.LogWarning("[{DeviceId}] Firmware update request failed", device.DeviceId);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to request firmware update", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Writes one setting and always answers with DeviceSettingUpdated: Status true after a
    /// successful write, Status false with an error description on any failure, including an
    /// unknown device.
    /// </summary>
    private async Task HandleUpdateDeviceSettingAsync(DeviceSettingUpdateRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Updating setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            // When the request carries no plain value, no compound value and auto mode is off, the
            // current value is read from the device and written back unchanged. Otherwise the
            // request's plain value is used as given, even if it is null because only a compound
            // value was sent.
            var settingValue = incomingEvent.SettingValue == null && incomingEvent.SettingValueCompound == null && !incomingEvent.AutoMode
                ? device.GetSettingAsync(incomingEvent.SettingName, gracefulShutdownToken).Result.Value
                : incomingEvent.SettingValue;
            await device
                .SetSettingAsync(incomingEvent.SettingName, settingValue, incomingEvent.SettingValueCompound,
                    incomingEvent.AutoMode, gracefulShutdownToken).ConfigureAwait(false);

            subscription.Publish(new DeviceSettingUpdated
            {
                DeviceId = incomingEvent.DeviceId,
                SettingName = incomingEvent.SettingName,
                Status = true
            });
            logger.LogDebug("[{DeviceId}] Updated {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to update setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
            subscription.Publish(new DeviceSettingUpdated
            {
                DeviceId = incomingEvent.DeviceId,
                SettingName = incomingEvent.SettingName,
                ErrorDesc = e.InnerException?.Message ?? e.Message,
                Status = false
            });
        }
    }

    /// <summary>
    /// A reboot failure or an unknown device is only logged, and no event is published either way.
    /// </summary>
    private void HandleDeviceRebootRequested(DeviceRebootRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Rebooting device", incomingEvent.DeviceId);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.Reboot();
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to reboot", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// A reset follows the same pattern as reboot: failures and unknown devices are only logged.
    /// </summary>
    private void HandleDeviceResetRequested(DeviceResetRequested incomingEvent)
    {
        logger.LogInformation("[{DeviceId}] Resetting device", incomingEvent.DeviceId);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.Reset();
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to reset", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Names in the exclusion set are dropped before logging and before any device lookup, so an
    /// excluded name produces neither a value event nor an error.
    /// </summary>
    private async Task HandleGetDeviceSettingAsync(DeviceSettingValueRequested incomingEvent)
    {
        if (excludedDeviceSettings.Contains(incomingEvent.SettingName))
        {
            return;
        }

        logger.LogInformation("[{DeviceId}] Getting {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);

        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            var settingValue = await device.GetSettingAsync(incomingEvent.SettingName, gracefulShutdownToken).ConfigureAwait(false);

            subscription.Publish(new DeviceSettingValueRead
            {
                DeviceId = incomingEvent.DeviceId,
                Setting = settingValue
            });
            logger.LogDebug("[{DeviceId}] Read {SettingName} setting value of \"{Value}\"", incomingEvent.DeviceId, incomingEvent.SettingName, settingValue.ToString());
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to read {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
            // Unlike the setting-update path, the message here uses the outer exception's text and
            // is prefixed with the setting name.
            subscription.Publish(new ErrorOccurred
            {
                Source = ErrorSource.DeviceSettings,
                Message = $"Failed to read \"{incomingEvent.SettingName}\" setting: {e.Message}",
                Code = ErrorCode.DeviceSettingsReadingFailed
            });
        }
    }

    /// <summary>
    /// Reads the library's current log path and level and publishes them.
    /// </summary>
    private void HandleGetLoggingConfiguration(DeviceLibraryLogRequested incomingEvent)
    {
        logger.LogInformation("Reading device library logging configuration");

        try
        {
            var logging = deviceLibrary.GetLoggingConfiguration();

            subscription.Publish(new DeviceLibraryLogRetrieved { Path = logging.Path, LogLevel = logging.LogLevel });
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to read device library logging configuration");
        }
    }

    /// <summary>
    /// Applies the requested path and level; there is no success event, and a failure is only
    /// logged.
    /// </summary>
    private void HandleSetLoggingConfiguration(DeviceLibrarySetLogRequested incomingEvent)
    {
        logger.LogInformation("Writing device library logging configuration");

        try
        {
            deviceLibrary.SetLoggingConfiguration(incomingEvent.Path, incomingEvent.LogLevel);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to write device library logging configuration");
        }
    }

    /// <summary>
    /// Removes all historical devices, then publishes the remaining property list as
    /// DeviceListCleaned. Errors here are not caught inside the method.
    /// </summary>
    private async Task HandleRequestDeviceListCleanupAsync(DeviceListCleanupRequested incomingEvent)
    {
        devicesRepository.RemoveHistoricalDevices();
        var subscription = this.subscription;
        var enumerated = new DeviceListCleaned();
        enumerated.DevicesProperties = await devicesRepository.GetAllDevicesPropertiesAsync(gracefulShutdownToken).ConfigureAwait(false);
        subscription.Publish(enumerated);
    }

    private void HandleDeviceRemoval(DeviceRemovalRequested incomingEvent)
    {
        // DeviceDeleted is published before the repository call and whether or not a device was
        // removed. The refreshed device list is published only when a device actually was removed.
        subscription.Publish(new DeviceDeleted
        {
            DeviceId = incomingEvent.DeviceId
        });
        var deleted = devicesRepository.RemoveHistoricalDevice(incomingEvent.DeviceId);
        if (deleted)
        {
            _ = PublishDevicesEnumeratedAsync();
        }
    }

    /// <summary>
    /// Marks the device stuck in DFU and republishes its properties, including Bluetooth devices.
    /// This differs from the StuckInDfu schedule status, which recovers a device back to the Dfu
    /// state.
    /// </summary>
    private void HandleDeviceStuckInDfu(DeviceStuckInDfu incomingEvent)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.StuckInDfu();
            PublishDeviceUpdated(device);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to pass stuck in dfu status", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Passes the statuses used to decide which settings are disabled on to the device. There is no
    /// try/catch here, so an unknown device or a failed call propagates to the caller.
    /// </summary>
    private async Task HandleDeviceStatusUpdateAsync(DeviceStatusUpdate deviceStatusUpdate)
    {
        logger.LogInformation("[{DeviceId}] Passing current statuses to the device", deviceStatusUpdate.DeviceId);
        await devicesRepository.GetAttachedDevice(deviceStatusUpdate.DeviceId).UpdateStatusesForDisablingSettingsAsync(deviceStatusUpdate.Statuses).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by every path that republishes a device; it carries the device's properties as they
    /// are at the moment of the call.
    /// </summary>
    private void PublishDeviceUpdated(IAttachedDevice device)
    {
        subscription.Publish(new DeviceUpdated { Properties = device.Properties });
    }

    /// <summary>
    /// Sends the primary-device query to the library and does not wait for the returned task. The
    /// answer comes back as a call-control notification, published as PrimaryDeviceUpdated by
    /// HandleCallControl.
    /// </summary>
    private void HandleGetPrimaryDeviceRequested(GetPrimaryDeviceRequested c)
    {
        deviceLibrary.SendCallControlRequestGetPrimaryDeviceAsync(gracefulShutdownToken);
    }

    /// <summary>
    /// Device lookup errors are caught here. The returned task is not awaited, so only exceptions
    /// thrown before it is returned reach this catch.
    /// </summary>
    private void HandleSetPrimaryDeviceRequested(SetPrimaryDeviceRequested incomingRequest)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(incomingRequest.DeviceId);
            device.SetAsPrimaryCallControlDeviceAsync(gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed set Primary device ", incomingRequest.DeviceId);
        }
    }

    /// <summary>
    /// The device is looked up before the log entry, so an unknown id logs only the failure and not
    /// the update attempt.
    /// </summary>
    private async Task HandleDeviceSettingPossibleValuesUpdateRequestedAsync(LensControlService.Events.Events.DeviceSettingPossibleValuesUpdateRequested requested)
    {
        try
        {
            var device = devicesRepository.GetAttachedDevice(requested.DeviceId);
            logger.LogInformation("[{DeviceId}] Updating possible values for setting {SettingName}", requested.DeviceId, requested.SettingName);
            await device.ModifySettingPossibleValuesAsync(requested.SettingName, requested.PossibleValues, gracefulShutdownToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Failed to update possible values for setting {SettingName}", requested.DeviceId, requested.SettingName);
        }
    }

    #endregion

    /// <summary>
    /// The event's DevicePath is sent as the library's DeviceId, and the call is started without
    /// waiting for it to finish.
    /// </summary>
    public void HandleSendAERSSettings(LensControlService.Events.Events.CallControl.AERSSettingsReceived settings)
    {
        deviceLibrary.SendAERSEventSettingAsync(
            new BusAERSEventSetting { DeviceId = settings.DevicePath, Settings = settings.Settings }, gracefulShutdownToken);
    }
}
