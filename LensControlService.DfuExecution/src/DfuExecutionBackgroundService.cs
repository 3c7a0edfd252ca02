/*
 * Coordinates device firmware updates by reacting to bus events. Device attach, update and detach
 * events feed a DfuScheduler and an AutomaticFirmwareUpdater. Call state and Lens Desktop update
 * status decide whether an update may run now. Incoming policies start silent or postponable
 * updates. The constructor builds three collaborators and wires them together: the
 * SilentUpdateManager reaches devices and scheduling only through delegates into the scheduler,
 * and the updater hands due requests back through its ExecuteDfuRequestedNow event. When a call or
 * a Lens Desktop update ends, the cloud returns or the machine wakes, pending silent updates are
 * rechecked on a tracked background task, if nothing still blocks them.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.Messages;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution;

/// <summary>
/// Owns the scheduler, the automatic updater and the silent update manager, and disposes all three.
/// Every bus handler runs against those three objects, so the state they keep is the state of the
/// whole service.
/// </summary>
public sealed class DfuExecutionBackgroundService : EventHandlingBackgroundService
{
    private readonly IFileSystem fileSystem;
    private readonly ILensControlServiceVersion version;
    private readonly IObjectDatabase database;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ConstantsOptions constantsOptions = new();
    private readonly IClientContextProvider clientContextProvider;
    private readonly ISilentUpdateBlockingState silentUpdateBlockingState;
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> requestIdFirmwareDownloadCancellationTokenPairs = [];
    /// <summary>
    /// Last call state reported per event Source, true only for the "connected" status. Entries are
    /// overwritten but never removed, so a source that never reports again keeps its last value.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceCallStatuses = [];
    /// <summary>
    /// System-wide in-call flag from InCallUpdated. HandleDeviceCallStatus ORs it with the
    /// per-source statuses, so one source saying "not connected" does not clear a system-wide call.
    /// </summary>
    private volatile bool systemInCall;
    private readonly DfuOptions dfuOptions;
    private bool isDisposed = false;
    /// <summary>
    /// Captured once from the client context in the constructor. It decides whether settings
    /// changes also publish ApplicationSettingsUpdated.
    /// </summary>
    private readonly bool isRoom;
    /// <summary>
    /// Name under which the automatic update settings are read and saved in DfuProgramDataPath. The
    /// read at startup and the save after each change use the same name and path, so a saved value
    /// comes back on the next start.
    /// </summary>
    private const string DfuAutomaticUpdateSettingsFileName = "dfuAutomaticUpdateSettings";
    private const string CallConnectedStatus = "connected";
    private readonly AutomaticFirmwareUpdater automaticFirmwareUpdater;
    private readonly DfuScheduler dfuScheduler;
    private readonly SilentUpdateManager silentUpdateManager;

    /// <summary>
    /// Per-device flag from the latest policy, keyed by the upper-cased DeviceId.
    /// HandleDfuRequestEventAsync upper-cases the request's id too, so the lookup ignores case.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdIgnorePolicyDfuAndUseReleaseChannel { get; set; } = [];

    /// <summary>
    /// Exposes the silent update manager's own dictionary rather than a snapshot, so callers see
    /// its current battery sufficiency entries.
    /// </summary>
    public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs => 
        this.silentUpdateManager.DeviceIdDfuBatterySufficiencyPairs;

    internal ISilentUpdateManager SilentUpdateManagerForTesting => this.silentUpdateManager;

    public DfuExecutionBackgroundService(ILogger<DfuExecutionBackgroundService> logger,
                                         ILoggerFactory loggerFactory,
                                         IOptions<ConstantsOptions> constantsOptions,
                                         IOptions<DfuOptions> dfuOptions,
                                         IConfiguration configuration,
                                         IBus eventBus,
                                         IServiceProvider serviceProvider,
                                         IObjectDatabase database,
                                         IFirmwareVersionGetter firmwareVersionGetter,
                                         ISoftwareComponentUpdater softwareComponentUpdater,
                                         ILensControlServiceUpdater lensControlServiceUpdater,
                                         IKeyValueDatabase kvDatabase,
                                         IClientContextProvider clientContextProvider,
                                         ILensControlServiceVersion version,
                                         IFileSystem fileSystem,
                                         ISilentUpdateBlockingState silentUpdateBlockingState)
        : base(logger, nameof(DfuExecutionBackgroundService), eventBus)
    {
        this.logger = logger;
        this.constantsOptions = constantsOptions.Value;
        this.dfuOptions = dfuOptions.Value;
        this.fileSystem = fileSystem;
        this.database = database;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.clientContextProvider = clientContextProvider;
        this.version = version;
        this.silentUpdateBlockingState = silentUpdateBlockingState;

        // Async handlers (ScheduleDfuRequested and PoliciesUpdatePostponeChanged) go through
        // RegisterNonBlocking, and all other handlers through RegisterBlocking. The handlers use
        // the collaborators assigned further down in this constructor.
        this.subscription.RegisterBlocking<DeviceAttached>(this.HandleDeviceAttachedEvent)
                         .RegisterBlocking<DeviceDetached>(this.HandleDeviceDetached)
                         .RegisterBlocking<DeviceUpdated>(this.HandleDeviceUpdatedEvent)
                         .RegisterBlocking<DeviceCallConnectionStatusChanged>(this.HandleDeviceCallStatus)
                         .RegisterBlocking<InCallUpdated>(this.HandleInCallUpdated)
                         .RegisterBlocking<DisplayManagerFirmwareUpdateStatus>(this.HandleDisplayFirmwareUpdateStatusChanged)
                         .RegisterNonBlocking<ScheduleDfuRequested>(this.HandleDfuRequestEventAsync)
                         .RegisterBlocking<PreparingForDfuFailed>(this.HandlePreparingForDfuFailedEvent)
                         .RegisterBlocking<GetAvailableDeviceFirmwareRequested>(this.HandleGetAvailableDeviceFirmwareRequest)
                         .RegisterBlocking<DfuCancellationRequested>(this.HandleCancelDfu)
                         .RegisterBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated)
                         .RegisterBlocking<DfuAutomaticUpdateSettingsChangeRequested>(this.HandleDfuAutomaticUpdateSettingsChangeRequested)
                         .RegisterBlocking<RemoveAllDfuScheduleRequested>(this.HandleRemoveAllDfuSchedule)
                         .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(this.HandlePoliciesUpdatePostponeChangedAsync)
                         .RegisterBlocking<LensDesktopUpdateStatusEvent>(this.HandleLensDesktopUpdateStatusChange)
                         .RegisterBlocking<DfuBatterySufficiencyChanged>(this.HandleDfuBatterySufficiencyChanged)
                         .RegisterBlocking<CloudAvailable>(this.HandleCloudAvailable)
                         .RegisterBlocking<MachineHasResumedFromSleep>(this.HandleMachineResumedFromSleep);
        
        this.logger.LogDebug("Initial delay: {DelayInSeconds} seconds (event-driven mode, no polling)", 
            this.dfuOptions.SilentUpdateInitialDelayInSeconds);
        
        // Stored for SetAutomaticUpdateSettings. InitializeAsync, Shutdown and
        // HandlePostponablePolicyUpdateAsync ask the provider directly instead.
        this.isRoom = clientContextProvider.IsRoom;
        this.automaticFirmwareUpdater = new AutomaticFirmwareUpdater(loggerFactory.CreateLogger<AutomaticFirmwareUpdater>(),
                                                                    this.subscription,
                                                                    firmwareVersionGetter,
                                                                    softwareComponentUpdater,
                                                                    lensControlServiceUpdater,
                                                                    kvDatabase,
                                                                    database,
                                                                    configuration,
                                                                    this.constantsOptions);

        // Requests that the updater decides are due go straight to the scheduler through
        // OnExecuteScheduledDfuRequest. They skip the device, battery, call and policy checks in
        // HandleDfuRequestEventAsync.
        this.automaticFirmwareUpdater.ExecuteDfuRequestedNow += OnExecuteScheduledDfuRequest;

        this.dfuScheduler = new DfuScheduler(serviceProvider,
                                             this.subscription,
                                             this.constantsOptions);

        // The manager gets lambdas rather than the scheduler itself, so every device lookup or
        // schedule it makes reads this.dfuScheduler at call time.
        this.silentUpdateManager = new SilentUpdateManager(loggerFactory.CreateLogger<SilentUpdateManager>(),
                                                           dfuOptions,
                                                           firmwareVersionGetter,
                                                           (deviceId) => this.dfuScheduler.GetDevice(deviceId),
                                                           () => this.dfuScheduler.GetAllDevices(),
                                                           (request) => this.dfuScheduler.ScheduleDfu(request),
                                                           subscription,
                                                           silentUpdateBlockingState);
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes the three collaborators get disposed at most once. The base Dispose still
        // runs on every call.
        if (!this.isDisposed)
        {
            this.isDisposed = true;
            if (disposing)
            {
                this.automaticFirmwareUpdater?.Dispose();
                this.dfuScheduler?.Dispose();
                this.silentUpdateManager?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Settings are loaded before the updater starts, so the updater begins with the saved
        // window and interval instead of its defaults. Loading also saves the values again and
        // publishes them.
        this.ReadAutomaticUpdateSettingsFromDatabase();
        this.CleanMSIFiles();
        // Only a Room client runs the automatic updater loop, and Shutdown stops it under the same
        // check.
        if (this.clientContextProvider.IsRoom)
        {
            this.automaticFirmwareUpdater.Start(gracefulShutdownToken);
        }
        
        // Perform initial silent update check
        this.tasksTracker.Run(async () => 
            await this.silentUpdateManager.PerformInitialCheckAsync(gracefulShutdownToken));
        
        // The initial silent check is handed to tasksTracker, so initialization completes without
        // waiting for it.
        return Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        if (this.clientContextProvider.IsRoom) 
        {
            this.automaticFirmwareUpdater.Stop();
        }
    }

    /// <summary>
    /// Handles the system-wide call flag. The updater's blocking state is captured before it is
    /// overwritten so the handler can tell whether this event ends a blocked period.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated inCallUpdated)
    {
        var automaticUpdaterBlocking = this.automaticFirmwareUpdater.BlockUpdates;
        this.systemInCall = inCallUpdated.IsInCall;

        // Scheduler, updater and silent update manager all receive the same flag in one place, so
        // none of them acts on a stale call state. Per-source device statuses are not combined
        // here.
        this.dfuScheduler.BlockDfu = inCallUpdated.IsInCall;
        this.automaticFirmwareUpdater.BlockUpdates = inCallUpdated.IsInCall;

        this.silentUpdateManager.SetInCallStatus(inCallUpdated.IsInCall);
        this.silentUpdateManager.AutomaticUpdaterBlocking = this.automaticFirmwareUpdater.BlockUpdates;

        // Trigger pending updates when call ends
        if (!inCallUpdated.IsInCall && automaticUpdaterBlocking && !this.silentUpdateManager.IsBlocked)
        {
            logger.LogDebug("Call ended - checking for pending silent updates");
            this.tasksTracker.Run(this.silentUpdateManager.CheckForPendingUpdatesAsync);
        }
    }

    /// <summary>
    /// Turns display-manager progress for a monitor into DfuStatusChanged events, so monitors
    /// report through the same status path as devices updated by the scheduler.
    /// </summary>
    private void HandleDisplayFirmwareUpdateStatusChanged(DisplayManagerFirmwareUpdateStatus dfuStatus)
    {
        logger.LogInformation("[Device Update] [{DfustatusDeviceid}] Display firmware update status changed received. State: {DfustatusState}",
                              dfuStatus.DeviceId,
                              dfuStatus.State);

        try
        {
            var deviceData = this.dfuScheduler.GetDevice(dfuStatus.DeviceId);

            // The device must be known to the scheduler and be a monitor. Otherwise the status is
            // dropped and nothing is published.
            if (deviceData == null)
            {
                // Device not found, ignore this update
                return;
            }

            if (!this.IsDeviceMonitor(deviceData))
            {
                logger.LogWarning("[Device Update] Device {DeviceId} is not monitor", 
                                  dfuStatus.DeviceId);
                return;
            };

            switch (dfuStatus.State)
            {
                case DeviceDFUState.Installing:
                    logger.LogInformation(
                        "[Device Update] Display manager firmware update started for device {DeviceId} - version {FirmwareVersion}",
                        dfuStatus.DeviceId,
                        dfuStatus.FirmwareVersion);
                    
                    // Publish status for device update started
                    this.PublishDfuStatusChanged(new DfuStatusChanged
                    {
                        DfuRequestId = dfuStatus.Id,
                        DeviceId = dfuStatus.DeviceId,
                        ScheduleStatus = DfuStatus.Executing,
                        DfuFileDownloadStatus = DownloadStatus.Downloaded
                    });
                    break;

                case DeviceDFUState.Completed:
                    logger.LogInformation(
                        "[Device Update] Display manager firmware update completed for device {DeviceId} - version {FirmwareVersion}, success: {Success}",
                        dfuStatus.DeviceId,
                        dfuStatus.FirmwareVersion,
                        dfuStatus.Success);
                    
                    // Publish status for device update completed
                    this.PublishDfuStatusChanged(new DfuStatusChanged
                    {
                        DfuRequestId = dfuStatus.Id,
                        DeviceId = dfuStatus.DeviceId,
                        ScheduleStatus = dfuStatus.Success ? DfuStatus.Successful : DfuStatus.Unsuccessful,
                        DfuFileDownloadStatus = DownloadStatus.Downloaded,
                        FirmwareVersion = dfuStatus.FirmwareVersion
                    });
                    break;

                default:
                    logger.LogWarning("[Device Update] Unknown display manager firmware update type: {Type}", dfuStatus.State);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure while handling a status is logged and swallowed, so one bad status does
            // not escape the handler.
            logger.LogError(ex, "[Device Update] Error handling display firmware update status for device {DeviceId}",
                            dfuStatus.DeviceId);
        }
    }

    private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
    {
        this.silentUpdateManager.UpdateBatterySufficiency(changed.DeviceId, changed.Sufficient);
    }

    private void HandleLensDesktopUpdateStatusChange(LensDesktopUpdateStatusEvent updateStatusEvent)
    {
        // True when an update was in progress before this event. Comparing it with the new value
        // finds the end of an update.
        var previousStatus = this.silentUpdateManager.GetLensDesktopUpdateStatusForTesting();

        this.silentUpdateManager.SetLensDesktopUpdateStatus(updateStatusEvent.UpdateInProgress, updateStatusEvent.Version, updateStatusEvent.Success);

        // Trigger pending updates when update completes
        if (previousStatus && !updateStatusEvent.UpdateInProgress && !this.silentUpdateManager.IsBlocked)
        {
            logger.LogDebug("Lens Desktop update completed - checking for pending silent updates");
            this.tasksTracker.Run(this.silentUpdateManager.CheckForPendingUpdatesAsync);
        }
    }

    private void HandleCloudAvailable(CloudAvailable evt)
    {
        logger.LogDebug("Cloud became available - checking for pending silent updates");
        
        // Cloud and wake events trigger a recheck only when at least one policy is marked pending.
        // This avoids starting a background task when there is nothing to retry.
        if (!this.silentUpdateManager.IsBlocked)
        {
            var hasPending = this.silentUpdateManager.GetPolicies().Any(p => p.Value.SilentUpdatePending);
            if (hasPending)
            {
                this.tasksTracker.Run(this.silentUpdateManager.CheckForPendingUpdatesAsync);
            }
        }
    }

    private void HandleMachineResumedFromSleep(MachineHasResumedFromSleep evt)
    {
        logger.LogDebug("Machine resumed from sleep - checking for pending silent updates");
        
        if (!this.silentUpdateManager.IsBlocked)
        {
            // Same rule as HandleCloudAvailable: the manager must not be blocked and at least one
            // policy must still be pending before a recheck is started.
            var hasPending = this.silentUpdateManager.GetPolicies().Any(p => p.Value.SilentUpdatePending);
            if (hasPending)
            {
                this.tasksTracker.Run(this.silentUpdateManager.CheckForPendingUpdatesAsync);
            }
        }
    }

    private void ReadAutomaticUpdateSettingsFromDatabase()
    {
        // Whatever comes back here goes through the same path as a change request from the bus.
        // Parse failures and exceptions are handled there, not here.
        var settings = this.database.Read<DfuAutomaticUpdateSettingsChangeRequested>(DfuAutomaticUpdateSettingsFileName, this.constantsOptions.DfuProgramDataPath);
        this.SetAutomaticUpdateSettings(settings);
    }

    private void CleanMSIFiles()
    {
        // Only files directly matched by the "*.msi" pattern in DfuProgramDataPath are considered.
        var msiFiles = this.fileSystem.GetFiles(this.constantsOptions.DfuProgramDataPath, "*.msi");

        foreach (var file in msiFiles)
        {
            // Each file has its own try block, so one file that cannot be deleted is logged and
            // the rest are still processed.
            try
            {
                // Plain substring test of the full path against the running version string.
                // Example: with version "2.0.1", a path ending in "Setup_2.0.1.msi" is deleted and
                // other files are kept.
                if (file.Contains(version.Version))
                {
                    logger.LogInformation("File: {FilePath}, version matches current version ({FileVersion}). Deleting.", file, version.Version);
                    this.fileSystem.DeleteFile(file);
                    logger.LogInformation("Deleted file: {FilePath}", file);
                }
                else
                {
                    logger.LogInformation("File: {FilePath}, version does not match current version ({FileVersion}). Skipping.", file, version.Version);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to process file: {FilePath}", file);
            }
        }
    }

    private void HandleCancelDfu(DfuCancellationRequested obj)
    {
        // Cancelling an unknown or finished request id does nothing. The scheduler holds the
        // tokens of the requests.
        this.dfuScheduler.Cancel(obj.DfuRequestId);
    }

    /// <summary>
    /// Each enumerated device goes through the same path as an attach. Third-party devices are
    /// skipped one by one and the loop carries on.
    /// </summary>
    public void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var deviceData in devicesEnumerated.DevicesProperties)
        {
            this.AttachOrUpdateDevice(deviceData);
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // The device is dropped from the scheduler first. Its silent policy, if any, is looked up
        // by DeviceId only.
        var deviceId = deviceDetached.Properties.DeviceId;
        this.dfuScheduler.RemoveDevice(deviceId);
        
        // Check if this device has a pending silent update that should be retried upon reconnection
        if (this.silentUpdateManager.GetPolicies().TryGetValue(deviceId, out var policyInfo) && 
            policyInfo.AttemptCount < 3)
        {
            logger.LogInformation("Device {DeviceId} with pending update disconnected - will retry on reconnect", 
                                deviceId);
            
            // Mark as pending so it can be retried when the device reconnects
            policyInfo.SilentUpdatePending = true;
        }
    }

    public void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        this.AttachOrUpdateDevice(deviceAttached.Properties);
    }

    public void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        this.AttachOrUpdateDevice(deviceUpdated.Properties);
    }

    /// <summary>
    /// Shared by attach, update and enumeration. A device that is not third-party is added to the
    /// scheduler, its firmware version is given to the updater, and then its silent policy is
    /// checked for an interrupted attempt.
    /// </summary>
    private void AttachOrUpdateDevice(DeviceData deviceData)
    {
        // Third-party devices are not added to the scheduler or the updater at all.
        if (deviceData.IsThirdPartyDevice)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogInformation("[Device Update] {DeviceId}/{ProductName} is incapable of dfu, skipping scheduling of DFU.",
                                      deviceData.DeviceId,
                                      deviceData.ProductName);
            }

            return;
        }

        // The scheduler holds the device record that later DFU requests, status handlers and the
        // silent manager's lookups read.
        this.dfuScheduler.AddDevice(deviceData);
        this.automaticFirmwareUpdater.AddOrUpdateDeviceFirmwareVersion(deviceData.DeviceId, deviceData);
        
        // Check if this device has an interrupted update that needs to be resumed
        this.CheckForInterruptedSilentUpdates(deviceData);
    }

    /// <summary>
    /// Finds the device's silent policy by DeviceId first and then by LensDeviceId. The policy
    /// marks a retry only when an earlier attempt happened and the attempt limit of 3 has not been
    /// reached.
    /// </summary>
    private void CheckForInterruptedSilentUpdates(DeviceData deviceData)
    {
        // Check if this device has a policy with interrupted update
        // Try to find policy by device ID first
        SilentUpdatePolicyInfo? policyInfo = null;
        string matchedWith = string.Empty;
        string deviceIdUsedInPolicySilentUpdate = string.Empty;
        
        // Policies may be keyed by either id. The matched id and which kind matched are kept only
        // for the log line.
        var allPolicies = this.silentUpdateManager.GetPolicies();
        if (!string.IsNullOrEmpty(deviceData.DeviceId) && 
            allPolicies.TryGetValue(deviceData.DeviceId, out policyInfo))
        {
            matchedWith = "DeviceId";
            deviceIdUsedInPolicySilentUpdate = deviceData.DeviceId;
        }
        else if (!string.IsNullOrEmpty(deviceData.LensDeviceId) && 
                 allPolicies.TryGetValue(deviceData.LensDeviceId, out policyInfo))
        {
            matchedWith = "LensDeviceId";
            deviceIdUsedInPolicySilentUpdate = deviceData.LensDeviceId;
        }
        
        // Only attempt counts 1 and 2 qualify. 0 means never attempted, and 3 is also the value
        // HandleDfuRequestEventAsync writes when the target version is already installed. Example:
        // AttemptCount 2 marks pending, and 3 leaves the policy alone.
        if (policyInfo != null && !string.IsNullOrEmpty(deviceIdUsedInPolicySilentUpdate) &&
            policyInfo.AttemptCount > 0 && policyInfo.AttemptCount < 3)
        {
            // Device was involved in an update attempt that hasn't completed and reached max retries
            // Mark as pending so it will be retried when conditions are met
            policyInfo.SilentUpdatePending = true;
            logger.LogInformation(
                "Detected reconnected device {DeviceIdTypeUsedInPolicySilentUpdate}: {DeviceIdUsedInPolicySilentUpdate} with previous update attempts ({AttemptCount}/{MaxAttempts}) - marking for retry",
                matchedWith,
                deviceIdUsedInPolicySilentUpdate,
                policyInfo.AttemptCount,
                3);
        }
    }

    /// <summary>
    /// Applies a settings request, or the saved settings at startup. The updater's resulting values
    /// are then always saved and published, even when the request was rejected.
    /// </summary>
    private void SetAutomaticUpdateSettings(DfuAutomaticUpdateSettingsChangeRequested settings)
    {
        try
        {
            // Parse errors return early inside, and any exception is logged here. Either way the
            // save and publish below still run.
            this.TryUpdateAutomaticUpdateSettingsAndUpdateNow(settings);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Automatic update settings failed");
        }

        // The values saved and published come from the updater, not the request. After a rejected
        // request they still describe the settings actually in effect. CheckInterval is written
        // in seconds, the form it is read in.
        this.database.Save(new DfuAutomaticUpdateSettingsChangeRequested
                          {
                              StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                              EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                              CheckInterval = this.automaticFirmwareUpdater.CheckInterval.TotalSeconds.ToString(),
                              DisableMTRUpdate = this.automaticFirmwareUpdater.DisableUpdate,
                          }, DfuAutomaticUpdateSettingsFileName,
                          this.constantsOptions.DfuProgramDataPath);

        this.subscription.Publish(new DfuAutomaticUpdateSettingsChanged
                                 {
                                     StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                                     EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                                     CheckInterval = this.automaticFirmwareUpdater.CheckInterval.TotalSeconds.ToString(),
                                     DisableMTRUpdate = this.automaticFirmwareUpdater.DisableUpdate
                                 });

        // Room clients also publish the values as ApplicationSettingsUpdated, with
        // DisableMTRUpdate sent as DisableSoftwareUpdate.
        if (this.isRoom)
        {
            this.subscription.Publish(new ApplicationSettingsUpdated
                                     {
                                         StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                                         EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                                         CheckInterval = this.automaticFirmwareUpdater.CheckInterval.TotalSeconds.ToString(),
                                         DisableSoftwareUpdate = this.automaticFirmwareUpdater.DisableUpdate
                                     });
        }
    }

    /// <summary>
    /// Both times are parsed before any updater property is set, so a bad start or end leaves all
    /// four settings unchanged. Example: "02:00" parses to two hours, while "25:00" fails and
    /// nothing is changed.
    /// </summary>
    private void TryUpdateAutomaticUpdateSettingsAndUpdateNow(DfuAutomaticUpdateSettingsChangeRequested settings)
    {
        if (!TimeSpan.TryParse(settings.StartTime, out var startTime))
        {
            logger.LogError("Error parsing StartTime, value: {StartTime}", settings.StartTime);
            return;
        }

        if (!TimeSpan.TryParse(settings.EndTime, out var endTime))
        {
            logger.LogError("Error parsing EndTime, value: {EndTime}", settings.EndTime);
            return;
        }

        // CheckInterval arrives as a string of seconds, the form SetAutomaticUpdateSettings writes
        // back.
        var checkInterval = DfuExecutionHelperMethods.ConvertSecondsToTime(settings.CheckInterval);

        var disableSoftwareAndFirmwareUpdate = settings.DisableMTRUpdate;

        // Settings are assigned only after every value has been read. The immediate update attempt
        // then runs with the complete new set.
        this.automaticFirmwareUpdater.StartTime = startTime;
        this.automaticFirmwareUpdater.EndTime = endTime;
        this.automaticFirmwareUpdater.DisableUpdate = disableSoftwareAndFirmwareUpdate;
        this.automaticFirmwareUpdater.CheckInterval = checkInterval;

        // After new settings are applied the updater is asked to try an update right away, without
        // waiting for its next check.
        this.automaticFirmwareUpdater.TryFirmwareUpdateNow();
    }

    /// <summary>
    /// Settings requests from the bus share the startup path, so a rejected request still
    /// republishes the settings actually in effect.
    /// </summary>
    private void HandleDfuAutomaticUpdateSettingsChangeRequested(DfuAutomaticUpdateSettingsChangeRequested changeRequest)
    {
        SetAutomaticUpdateSettings(changeRequest);
    }

    /// <summary>
    /// Combines the system flag with per-source device call statuses. Work is done only when the
    /// combined value differs from what the silent update manager last received.
    /// </summary>
    private void HandleDeviceCallStatus(DeviceCallConnectionStatusChanged callUpdate)
    {
        var automaticUpdaterBlocking = this.automaticFirmwareUpdater.BlockUpdates;
        // The match is an exact, case-sensitive comparison with "connected"; any other status
        // counts as that device not being in a call. The system stays in a call while it or any
        // device still reports one.
        this.deviceCallStatuses[callUpdate.Source] = callUpdate.CallStatus == CallConnectedStatus;
        // Example: a source reports "connected" while systemInCall is false, so the combined value
        // is true. When that source later reports any other status and no other entry is true, the
        // combined value becomes false.
        var currentCallStatus = this.systemInCall || this.deviceCallStatuses.Values.Any(inCall => inCall);
        // The previous value is read back from the silent update manager. This keeps the
        // comparison in step with InCallUpdated, which also sets that value.
        var previousInCallStatus = this.silentUpdateManager.GetInCallStatusForTesting();

        logger.LogDebug("Device {DeviceId} call status changed to {CallStatus}", callUpdate.Source, callUpdate.CallStatus);

        if (currentCallStatus != previousInCallStatus)
        {
            // Same order as HandleInCallUpdated: the scheduler, the updater and the manager all
            // get the combined value before the pending-update check.
            this.dfuScheduler.BlockDfu = currentCallStatus;
            this.automaticFirmwareUpdater.BlockUpdates = currentCallStatus;

            this.silentUpdateManager.SetInCallStatus(currentCallStatus);
            this.silentUpdateManager.AutomaticUpdaterBlocking = this.automaticFirmwareUpdater.BlockUpdates;

            // Trigger pending updates when call ends
            if (!currentCallStatus && automaticUpdaterBlocking && !this.silentUpdateManager.IsBlocked)
            {
                logger.LogDebug("Device call ended - checking for pending silent updates");
                this.tasksTracker.Run(this.silentUpdateManager.CheckForPendingUpdatesAsync);
            }
        }
    }

    /// <summary>
    /// The scheduler updates the status of the device's prepared request when preparation fails.
    /// </summary>
    public void HandlePreparingForDfuFailedEvent(PreparingForDfuFailed dfuRequest)
    {
        this.dfuScheduler.PreparingForDfuFailedStatusUpdate(dfuRequest.DeviceId);
    }

    /// <summary>
    /// Checks run in a fixed order, and each one may end the request: the device exists, its
    /// battery is sufficient, its ignore flags, whether the target version is already installed,
    /// policy consistency for the silent flag, and then the execution gates. Only a request that is
    /// due and passes every gate reaches the scheduler or the display manager.
    /// </summary>
    public async Task HandleDfuRequestEventAsync(ScheduleDfuRequested dfuRequest)
    {
        var deviceData = this.dfuScheduler.GetDevice(dfuRequest.DeviceId);

        // Failures here and in the battery check publish an Unsuccessful status with a reason, so
        // the requester learns why nothing ran. After this check deviceData is non-null.
        if (!CheckDeviceExists(dfuRequest, deviceData))
        {
            return;
        }

        if (!await this.CheckHasEnoughBatteryAsync(dfuRequest, deviceData))
        {
            return;
        }

        var shouldIgnoreImplicitDfuPolicy = false;
        // The PID list is a static member of ConstantsOptions, so it is not read from the injected
        // options instance.
        if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(deviceData?.Pid))
        {
            shouldIgnoreImplicitDfuPolicy = true;
            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("[Device Update] Device {DeviceId} with PID {Pid} should ignore implicit policy.",
                                            deviceData?.DeviceId, deviceData?.Pid);
            }
        }

        // Drops the request silently only when the device's policy says to ignore policy DFU and
        // its PID is also in the implicit-policy list. Either condition alone lets the request
        // continue.
        if (this.DeviceIdIgnorePolicyDfuAndUseReleaseChannel.TryGetValue(dfuRequest.DeviceId.ToUpperInvariant(), out var shouldIgnorePolicyDfuAndUseReleaseChannel)
            && shouldIgnorePolicyDfuAndUseReleaseChannel
            && shouldIgnoreImplicitDfuPolicy)
        {
            return;
        }

        // Log and handle language change requests
        if (!string.IsNullOrWhiteSpace(dfuRequest.LanguageId))
        {
            logger.LogInformation(
                "[Device Update] Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}",
                deviceData?.DeviceId, 
                dfuRequest.FirmwareVersion,
                dfuRequest.LanguageId);
        }
        // Check if target version is already installed - skip DFU for firmware updates if so
        else if (!string.IsNullOrEmpty(dfuRequest.FirmwareVersion))
        {
            var currentVersion = deviceData?.FirmwareVersion;
            var targetVersion = dfuRequest.FirmwareVersion;
            
            // The version comparison is left to the silent update manager. Without a known current
            // version the request always continues.
            if (!string.IsNullOrEmpty(currentVersion) && 
                this.silentUpdateManager.IsTargetVersionAlreadyInstalled(currentVersion, targetVersion))
            {
                logger.LogInformation(
                    "[Device Update] Skipping DFU for device {DeviceId} - already on version {CurrentVersion} (target: {TargetVersion})",
                    deviceData?.DeviceId, currentVersion, targetVersion);
            
                // Mark policy as complete if this was a silent update
                if (dfuRequest.SilentUpdate && 
                    this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out var policy) && 
                    policy != null)
                {
                    policy.SilentUpdatePending = false;
                    policy.AttemptCount = 3; // Mark as max attempts (complete)
                }
                
                return;
            }
        }

        if(dfuRequest.PolicyRequested)
        {
            bool expectedSilentUpdateValue = false;
            int expectedAllowUpdatePostponeTimes = -1;

            // Validate SilentUpdate flag consistency with policy for policy-requested DFU
            SilentUpdatePolicyInfo? policyInfo = null;
            // The policy is looked up by DeviceId, then by LensDeviceId, the same order
            // CheckForInterruptedSilentUpdates uses.
            if (this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out policyInfo) ||
               (!string.IsNullOrEmpty(deviceData?.LensDeviceId) &&
                this.silentUpdateManager.TryGetPolicy(deviceData.LensDeviceId, out policyInfo)))
            {
                expectedAllowUpdatePostponeTimes = policyInfo.AllowUpdatePostponeTimes;
                // A policy that allows 0 postponements means a silent update. Example:
                // AllowUpdatePostponeTimes 2 with SilentUpdate true is rewritten to false, so the
                // gates below treat the request as postponable.
                expectedSilentUpdateValue = expectedAllowUpdatePostponeTimes == 0;

                if (dfuRequest.SilentUpdate != expectedSilentUpdateValue)
                {
                    logger.LogWarning(
                        "[Device Update] Policy consistency issue detected for device {DeviceId}: Request SilentUpdate={RequestSilent} but policy has AllowPostponeTimes={AllowUpdatePostponeTimes} (SilentUpdate should be {PolicySilent})",
                        dfuRequest.DeviceId, dfuRequest.SilentUpdate, expectedAllowUpdatePostponeTimes, expectedSilentUpdateValue);

                    // Correct the flag to match policy
                    dfuRequest = dfuRequest with { SilentUpdate = expectedSilentUpdateValue };
                }
            }
            else if (dfuRequest.SilentUpdate)
            {
                logger.LogWarning("Request marked as policy-requested silent update for device {DeviceId}, but no matching policy found", 
                    dfuRequest.DeviceId);
            }
        }

        // Update last attempt time for silent updates only
        if (dfuRequest.SilentUpdate && 
            this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out var info) && 
            info != null)
        {
            info.LastAttempt = DateTime.UtcNow;
        }

        // A request that is not due yet skips every gate below and goes to the automatic updater
        // for later scheduling.
        if (dfuRequest.IsTimeToExecuteDfu)
        {
            // A blocked silent update is not rescheduled here. The manager marks the policy
            // blocked, and the call-end, Lens Desktop, cloud and wake handlers retry it later.
            if ((this.silentUpdateManager.GetInCallStatus() || this.automaticFirmwareUpdater.BlockUpdates) && dfuRequest.SilentUpdate)
            {
                this.logger.LogInformation("System is in an active call. Postponing silent DFU for device {DeviceId}", dfuRequest.DeviceId);
                this.silentUpdateManager.MarkPolicyAsBlocked(dfuRequest.DeviceId, "in call");
                return;
            }

            // A Lens Desktop update in progress postpones only silent requests. A non-silent
            // request passes this gate.
            if (this.silentUpdateManager.GetLensDesktopUpdateStatus() && dfuRequest.SilentUpdate)
            {
                this.logger.LogInformation("Lens Desktop update is in progress. Postponing silent DFU for device {DeviceId}", dfuRequest.DeviceId);
                this.silentUpdateManager.MarkPolicyAsBlocked(dfuRequest.DeviceId, "Lens Desktop update in progress");
                return;
            }

            // A non-silent request blocked by a call is handed back to the automatic updater, so
            // it can run later instead of being dropped.
            if ((this.silentUpdateManager.GetInCallStatus() || this.automaticFirmwareUpdater.BlockUpdates) && !dfuRequest.SilentUpdate)
            {
                this.logger.LogInformation("[Device Update] System is in an active call. Postponing DFU for device {DeviceId}", dfuRequest.DeviceId);
                this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
                return;
            }

            // Check if device is a monitor - if so, route to display manager for firmware update instead of executing here
            if(IsDeviceMonitor(deviceData))
            {
                this.logger.LogWarning("[Device Update] Device {DeviceId} is a monitor and support DFU through display manager.", dfuRequest.DeviceId);
                this.subscription.Publish(new DisplayFirmwareUpdateExecutionRequested { DeviceId = deviceData?.DeviceId ?? string.Empty});
                return;
            }

            // Only a due request that passed every gate above reaches the scheduler from this
            // handler.
            this.dfuScheduler.ScheduleDfu(dfuRequest);
        }
        else
        {
            this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
        }
    }

    /// <summary>
    /// A missing device counts as not having enough battery. A failure publishes an Unsuccessful
    /// status with DeviceBatteryLowRatio and nothing downloaded.
    /// </summary>
    private async Task<bool> CheckHasEnoughBatteryAsync(ScheduleDfuRequested dfuRequest, DeviceData? deviceData)
    {
        bool hasEnoughBattery = false;

        if (deviceData != null)
        {
            // The manager is asked by the scheduler's DeviceId, which is not necessarily the exact
            // string in the request.
            hasEnoughBattery = await this.silentUpdateManager.HasEnoughBatteryAsync(deviceData.DeviceId);
        }

        if (!hasEnoughBattery)
        {
            logger.LogWarning("[Device Update] [{DeviceId}] Device don't have enough battery", dfuRequest.DeviceId);

            PublishDfuStatusChanged(new DfuStatusChanged
            {
                DfuRequestId = dfuRequest.Id,
                DeviceId = dfuRequest.DeviceId,
                ScheduleStatus = DfuStatus.Unsuccessful,
                FailedToStartStatus = DfuFailedToStartEvents.DeviceBatteryLowRatio,
                DfuFileDownloadStatus = DownloadStatus.NotDownloaded
            });
        }

        return hasEnoughBattery;
    }

    private bool CheckDeviceExists(ScheduleDfuRequested dfuRequest, DeviceData? deviceData)
    {
        // Publishes a DeviceNotFound failure for an unknown device, so the requester gets a status
        // for this request id.
        bool deviceExists = deviceData != null;

        if (!deviceExists)
        {
            logger.LogWarning("[Device Update] [{DeviceId}] Device could not be found", dfuRequest.DeviceId);

            PublishDfuStatusChanged(new DfuStatusChanged
            {
                DfuRequestId = dfuRequest.Id,
                DeviceId = dfuRequest.DeviceId,
                ScheduleStatus = DfuStatus.Unsuccessful,
                FailedToStartStatus = DfuFailedToStartEvents.DeviceNotFound,
                DfuFileDownloadStatus = DownloadStatus.NotDownloaded
            });
        }

        return deviceExists;
    }

    /// <summary>
    /// A null device is logged and treated as not a monitor, so callers fall through to the
    /// non-monitor path.
    /// </summary>
    private bool IsDeviceMonitor(DeviceData? deviceData)
    {
        if (deviceData is null)
        {
            logger.LogWarning("[Device Update] Device data is null, cannot determine if it is a monitor"); 
            return false;
        }

        // Check device type if it a monitor
        return deviceData.DeviceType == DeviceType.Monitor;
    }

    /// <summary>
    /// The device lookup runs on the bus handler. The firmware list fetch runs as a tracked task,
    /// so the handler returns without waiting for it.
    /// </summary>
    private void HandleGetAvailableDeviceFirmwareRequest(GetAvailableDeviceFirmwareRequested requestEvent)
    {
        var deviceData = this.dfuScheduler.GetDevice(requestEvent.Request.DeviceId);
        if (deviceData == null)
        {
            logger.LogWarning("[Device Update] Ignoring request to list all firmware for device. Device {DeviceId} not found!",
                              requestEvent.Request.DeviceId);
            return;
        }

        this.tasksTracker.Add(this.HandleGetAvailableDeviceFirmwareRequestAsync(deviceData.LensProductId, deviceData.DeviceId));
    }

    private async Task HandleGetAvailableDeviceFirmwareRequestAsync(string lensProductId, string deviceId)
    {
        // The firmware list is fetched by the device's Lens product id, and the response is
        // addressed to the device id.
        var (firmwareVersions, recommendedVersion) = await this.firmwareVersionGetter.GetAvailableFirmwareVersions(lensProductId);

        var availableFirmware = new GetAvailableDeviceFirmwareResponse
                               {
                                   Response = new AvailableDeviceFirmware
                                   {
                                       DeviceId = deviceId,
                                       FirmwareList = firmwareVersions.Select(v => new Firmware(v)).ToList(),
                                       NewestFirmwareVersion = recommendedVersion
                                   }
                               };

        this.subscription.Publish(availableFirmware);
    }

    /// <summary>
    /// Every DfuStatusChanged raised by this class goes through here. The silent update manager
    /// handles completion first, so its policy state is updated before the event is published.
    /// </summary>
    private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
    {
        // Use SilentUpdateManager to handle DFU completion logic
        silentUpdateManager.HandleDfuCompletion(
            currentStatus.DeviceId,
            currentStatus.ScheduleStatus,
            currentStatus.FirmwareVersion,
            currentStatus.FailedToStartStatus);

        // Publish the event
        this.subscription?.Publish(currentStatus);
    }

    /// <summary>
    /// Handler for the updater's ExecuteDfuRequestedNow event. It schedules directly and does no
    /// call or battery checks of its own.
    /// </summary>
    private void OnExecuteScheduledDfuRequest(object? sender, ScheduleDfuEventArgs e)
    {
        if (dfuScheduler != null)
        {
            this.logger.LogDebug("[Device Update] Executing scheduled dfu for device {DeviceId} now",
                                 e.ScheduledDfuData.DeviceId);

            dfuScheduler.ScheduleDfu(e.ScheduledDfuData);
        }
    }

    /// <summary>
    /// The request and the device record (which may be null) are given to the updater, which
    /// records the device's disabled status. Exceptions are logged rather than passed to the bus.
    /// </summary>
    private void HandleRemoveAllDfuSchedule(RemoveAllDfuScheduleRequested removeDfuSchedule)
    {
        try
        {
            var deviceData = dfuScheduler.GetDevice(removeDfuSchedule.DeviceId);
            automaticFirmwareUpdater.AddOrUpdateDfuDisabledStatusForDevice(removeDfuSchedule, deviceData);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[Device Update] Exception while processing disable dfu request for devices");
        }
    }

    /// <summary>
    /// Records the device's ignore flag, refreshes the manager's view of updater blocking, then
    /// takes the silent or the postponable path. AllowUpdatePostponeTimes of 0 means silent, and
    /// any other value means postponable.
    /// </summary>
    internal async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged policyUpdate)
    {
        logger.LogDebug("Received firmware update policy for device {LensDeviceId}: AllowPostponeTimes={AllowUpdatePostponeTimes}, Version={Version}",
                        policyUpdate.LensDeviceId,
                        policyUpdate.AllowUpdatePostponeTimes, 
                        policyUpdate.Version);
        bool isSilentUpdatePolicy = policyUpdate.AllowUpdatePostponeTimes == 0;

        // The key is upper-cased to match the lookup in HandleDfuRequestEventAsync. A later policy
        // for the same device replaces the earlier flag.
        this.DeviceIdIgnorePolicyDfuAndUseReleaseChannel
            .AddOrUpdate(policyUpdate.DeviceId.ToUpperInvariant(),
                         policyUpdate.IgnorePolicyDfuAndUseReleaseChannel,
                         (key, oldValue) => policyUpdate.IgnorePolicyDfuAndUseReleaseChannel);

        // Refreshed before the policy is handled, so the manager decides with the updater's
        // current blocking state.
        this.silentUpdateManager.AutomaticUpdaterBlocking = this.automaticFirmwareUpdater.BlockUpdates;

        if (isSilentUpdatePolicy)
        {
            await this.silentUpdateManager.HandlePolicyUpdateAsync(policyUpdate);
        }
        else
        {
            await HandlePostponablePolicyUpdateAsync(policyUpdate);
        }
    }

    /// <summary>
    /// Handles a policy that allows postponing. On Room clients a known device gets a not-yet-due,
    /// non-silent request queued with the automatic updater. On every client, silent policies for
    /// the device are removed and a notification event is published.
    /// </summary>
    private async Task HandlePostponablePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate)
    {
        if (this.clientContextProvider.IsRoom)
        {
            var deviceData = this.dfuScheduler.GetDevice(policyUpdate.DeviceId);
            if (deviceData is not null)
            {
                // IsTimeToExecuteDfu false and SilentUpdate false make this request wait for the
                // updater's maintenance window. PolicyRequested marks where it came from.
                var dfuRequest = new ScheduleDfuRequested
                {
                    Id = Guid.NewGuid(),
                    DeviceId = deviceData.DeviceId,
                    FirmwareVersion = policyUpdate.Version,
                    IsTimeToExecuteDfu = false,
                    PolicyRequested = true,
                    SilentUpdate = false
                };

                this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
                this.logger.LogDebug("Scheduled firmware update for device {DeviceId} to be executed during maintenance window for Room system", deviceData.DeviceId);
            }
        }

        logger.LogInformation("Received postponable update policy for device {DeviceId}/{LensDeviceId}: Version={Version}, AllowUpdatePostponeTimes={AllowUpdatePostponeTimes}",
                              policyUpdate.DeviceId,
                              policyUpdate.LensDeviceId,
                              policyUpdate.Version,
                              policyUpdate.AllowUpdatePostponeTimes);

        // Policies are removed under the ids carried by the policy and again under the scheduler's
        // record for the device, in case the two pairs of ids differ. This stops a silent retry
        // from running a version the operator may postpone.
        this.silentUpdateManager.RemovePoliciesForDevice(policyUpdate.DeviceId, policyUpdate.LensDeviceId);
        var deviceInformation = this.dfuScheduler.GetDevice(policyUpdate.DeviceId);
        if (deviceInformation is not null)
        {
            this.silentUpdateManager.RemovePoliciesForDevice(deviceInformation.DeviceId, deviceInformation.LensDeviceId);
        }

        // Publish event for UI shell to show postponable update notification to the operator
        this.subscription.Publish(new PostponableFirmwareUpdateAvailable
        {
            DeviceId = policyUpdate.DeviceId,
            LensDeviceId = policyUpdate.LensDeviceId,
            Version = policyUpdate.Version,
            AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
        });

        logger.LogDebug("Published postponable firmware update notification for device {DeviceId}/{LensDeviceId}",
                       policyUpdate.DeviceId,
                       policyUpdate.LensDeviceId);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the scheduler's device list, the same source the silent update manager reads through
    /// its delegate.
    /// </summary>
    public IReadOnlyList<DeviceData> GetAllDevices()
    {
        return this.dfuScheduler.GetAllDevices();
    }
    
    // Testing support methods
    internal ISilentUpdateManager GetSilentUpdateManagerForTesting()
    {
        return this.silentUpdateManager;
    }
}
