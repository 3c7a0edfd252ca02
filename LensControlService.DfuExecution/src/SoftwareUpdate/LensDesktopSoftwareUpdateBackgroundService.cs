using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.DfuExecution.SoftwareUpdate;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.MessagingAbstractions.ServiceToService;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
// The client API has a message of the same name; the service handles the bus event.
using ClientRegistered = LensControlService.Events.ClientRegistered;

namespace LensControlService.DfuExecution.SoftwareUpdate;

public sealed class LensDesktopSoftwareUpdateBackgroundService : EventHandlingBackgroundService
{
    private bool isDisposed;
    private const int TimeoutInMinutesForDownload = 20;
    private const int MinimumMinutesBetweenUpdateAttempts = 15;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ISystemDatabase systemDatabase;
    private readonly IObjectDatabase objectDatabase;
    private readonly ISoftwareUpdateHandler softwareUpdateHandler;
    private readonly IEventAwaiter policyAwaiter;
    private readonly ISilentUpdateBlockingState silentUpdateBlockingState;
    private readonly DfuOptions dfuOptions;
    private readonly string databaseKeyDirectory;
    private readonly double postponeSoftwareUpdateInHours;
    private readonly string lensControlServicePid;
    private readonly bool isRoom;
    private const string PolicyReceivedEventName = "Policy received";
    private readonly AwaitForEventData awaitForEventData;
    private readonly string postponeSoftwareUpdateKeyName = "PostponeLDUpdateData";
    private readonly ManualResetEventSlim policyReceived = new ManualResetEventSlim(false);
    private readonly ManualResetEventSlim softwareVersionCheckAlreadyRunning = new ManualResetEventSlim(false);
    private ConcurrentDictionary<string, PostponeUpdateData> ComponentIdPostponeDataPairs { get; set; }
    private readonly string lastLensDesktopUpdateTimeKey = "LastLensDesktopUpdateTimeData";
    private ConcurrentDictionary<string, string> ApplicationRegisteredLensCloudIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        
    public LensDesktopSoftwareUpdateBackgroundService(
        ILogger<LensDesktopSoftwareUpdateBackgroundService> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<ServiceOptions> serviceOptions,
        IOptions<DfuOptions> dfuOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        IBus eventBus,
        ISystemDatabase systemDatabase,
        IObjectDatabase objectDatabase,
        ISoftwareUpdateHandler softwareUpdateHandler,
        IClientContextProvider clientContextProvider,
        ISilentUpdateBlockingState silentUpdateBlockingState,
        IServiceProvider serviceProvider): base(logger, nameof(LensDesktopSoftwareUpdateBackgroundService), eventBus)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.systemDatabase = systemDatabase;
        this.serviceOptions = serviceOptions;
        this.objectDatabase = objectDatabase;
        this.softwareUpdateHandler = softwareUpdateHandler;
        policyAwaiter = serviceProvider.GetRequiredService<IEventAwaiter>();
        this.silentUpdateBlockingState = silentUpdateBlockingState;
        this.dfuOptions = dfuOptions.Value;
        
        silentUpdateBlockingState.BlockingStateChanged += OnBlockingStateChanged;
        
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;

        subscription
            .RegisterNonBlocking<SoftwareUpdateExecutionRequested>(HandleSoftwareUpdateExecutionAsync)
            .RegisterNonBlocking<AvailableSoftwareUpdateCheckRequested>(HandleGetAvailableSoftwareUpdateRequestAsync)
            .RegisterBlocking<PostponeSoftwareUpdateRequested>(HandlePostponeSoftwareUpdateRequested)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationDeviceRegistered)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChanged)
            .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged);


        postponeSoftwareUpdateInHours = this.dfuOptions.PostponeSoftwareUpdateInHours;
        lensControlServicePid = clientContextProvider.Pid;
        isRoom = clientContextProvider.IsRoom;

        awaitForEventData = new AwaitForEventData(policyReceived, PolicyReceivedEventName, dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds, dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);

        ComponentIdPostponeDataPairs = objectDatabase.Read<ConcurrentDictionary<string, PostponeUpdateData>>(postponeSoftwareUpdateKeyName, databaseKeyDirectory) ?? [];
    }

    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                silentUpdateBlockingState.BlockingStateChanged -= OnBlockingStateChanged;
                
                // Dispose managed resources
                policyReceived?.Dispose();
                softwareVersionCheckAlreadyRunning?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    private void OnBlockingStateChanged()
    {
        // Only components whose policy allows zero postpones get silent updates, so a blocking
        // change matters only when one exists. The event fires on every change, and
        // CheckAndExecuteSilentUpdates checks the call and DFU state again before doing anything.
        if (ComponentIdPostponeDataPairs.Any(p => p.Value.AllowedNumberOfPostpones == 0))
        {
            logger.LogInformation("Blocking state cleared - checking for pending silent updates");
            tasksTracker.Run(CheckAndExecuteSilentUpdates);
        }
    }

    private void HandleDfuStatusChanged(DfuStatusChanged status)
    {
        // Any active device DFU phase, or a running DFU file download, blocks silent software
        // updates.
        if (status.ScheduleStatus is DfuStatus.InProgress or DfuStatus.FirmwareDownload or DfuStatus.WaitingForReconnection || status.DfuFileDownloadStatus is DownloadStatus.Downloading)
        {
            silentUpdateBlockingState.SetDeviceDfuInProgress(true);
            logger.LogInformation("Device DFU started for device {DeviceId}. Software updates will be postponed until completion", status.DeviceId);
        }
        // The DFU execution ends a device DFU with Executed, Failed or Canceled.
        else if (status.ScheduleStatus is DfuStatus.Done or DfuStatus.Error or DfuStatus.Stopped or DfuStatus.Executed or DfuStatus.Failed or DfuStatus.Canceled)
        {
            silentUpdateBlockingState.SetDeviceDfuInProgress(false);
            logger.LogInformation("Device DFU completed for device {DeviceId} with status {Status}. Software updates can now proceed", status.DeviceId, status.ScheduleStatus);
        }
    }

    private void HandleInCallUpdated(InCallUpdated inCallUpdate)
    {
        silentUpdateBlockingState.SetInCallStatus(inCallUpdate.IsInCall);
        
        if (inCallUpdate.IsInCall)
        {
            logger.LogInformation("Call started - software updates will be postponed until call ends");
        }
        else
        {
            logger.LogInformation("Call ended - software updates can now proceed");
        }
    }

    private void HandleClientRegistered(ClientRegistered clientRegistered)
    {
        if (ShouldIgnoreClientRegistered(clientRegistered))
        {
            return;
        }

        // FirstOrDefault on an empty dictionary yields a pair with a null Value.
        // ShouldNotExecuteUpdateRequest treats null as "do not run". Without a stored version (the
        // policy asks for the latest) the update would be refused, so the postpones stay as they are.
        var postponeDataPair = ComponentIdPostponeDataPairs.FirstOrDefault();
        if (ShouldNotExecuteUpdateRequest(postponeDataPair.Value) || string.IsNullOrWhiteSpace(postponeDataPair.Value.Version))
        {
            return;
        }
        tasksTracker.Add(HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested
        {
            Component = postponeDataPair.Key,
            TargetVersion = postponeDataPair.Value.Version,
        })); 
        
        // The count is reset and the postpone end is set to now, so the user starts from zero
        // postpones after this forced update. The change is persisted right away.
        ComponentIdPostponeDataPairs[postponeDataPair.Key].NumberOfPostpones = 0;
        ComponentIdPostponeDataPairs[postponeDataPair.Key].DateWhenPostponeFinishes = DateTime.UtcNow;
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Returns true (ignore) unless this is the Lens Desktop flavor and one of the two desktop UI
    /// clients registered while postpone data exists.
    /// </summary>
    private bool ShouldIgnoreClientRegistered(ClientRegistered clientRegistered)
    {
        if (serviceOptions.Value.ConfigurationFlavor is not "Lens Desktop")
        {
            return true;
        }

        if (clientRegistered.Name is "Lens Desktop UI" ||
            clientRegistered.Name is "Valnenex Studio Desktop UI")
        {
            return !ComponentIdPostponeDataPairs.Any();
        }

        return true;
    }

    /// <summary>
    /// Returns false, meaning "run the update", only when all postpones are used up and the
    /// postpone period has already ended. An AllowedNumberOfPostpones of -1 means unlimited
    /// postpones, so an update is never forced. For example, with 3 allowed and 3 used, the update
    /// runs once DateWhenPostponeFinishes is in the past.
    /// </summary>
    private static bool ShouldNotExecuteUpdateRequest(PostponeUpdateData? postponeUpdateData)
    {
        if (postponeUpdateData != null &&
            postponeUpdateData.AllowedNumberOfPostpones != -1 &&
            postponeUpdateData.NumberOfPostpones >= postponeUpdateData.AllowedNumberOfPostpones)
        {
            // A null DateWhenPostponeFinishes compares as false here, which lets the update run.
            return postponeUpdateData.DateWhenPostponeFinishes > DateTime.UtcNow;
        }

        return true;
    }

    private void HandleApplicationDeviceRegistered(ApplicationDeviceRegistered registered)
    {
        // Only the first registration of an application id stores its component and sends the
        // default postpone times. Duplicates are ignored.
        if (!ApplicationRegisteredLensCloudIds.ContainsKey(registered.ApplicationId))
        {
            ApplicationRegisteredLensCloudIds.TryAdd(registered.ApplicationId, registered.Component);
            // Room setups get no default postpone settings.
            if (!isRoom)
            {
                logger.LogInformation("Sending Default Values For Postpone Times for Application");
                subscription.Publish(new ApplicationSettingsUpdated { PostponeUpdateTimes = PostponeDefaults.AllowPostponeTimesForApplication });
            }
        }
    }

    private void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged changed)
    {
        // Policies for application ids that never registered are dropped. The stored component id
        // is used as the key for everything below.
        if (!ApplicationRegisteredLensCloudIds.TryGetValue(changed.LensDeviceId, out string? identifier))
        {
            return;
        }

        var newAllowedNumberOfPostpones = changed.AllowUpdatePostponeTimes;
        // Zero allowed postpones means the update must be installed silently, with no user choice.
        bool postponeDisabled = changed.AllowUpdatePostponeTimes == 0;

        if (ComponentIdPostponeDataPairs.ContainsKey(identifier))
        {
            UpdatePostponeData(identifier, changed);
            
            // Releases any check waiting on policyAwaiter, because a policy is now known.
            policyReceived.Set();
            
            if (postponeDisabled)
            {
                // This call returns early during a call or a device DFU. OnBlockingStateChanged
                // and the startup check retry it later.
                tasksTracker.Add(InitiateSilentUpdateAsync(identifier, changed.Version));
            }
            else
            {
                tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested { Component = identifier }));
            }
        }
        else
        {
            // A component seen for the first time starts with no postpones used and no running
            // postpone period.
            ComponentIdPostponeDataPairs.TryAdd(identifier, new PostponeUpdateData
            {
                NumberOfPostpones = 0,
                DateWhenPostponeFinishes = null,
                AllowedNumberOfPostpones = newAllowedNumberOfPostpones,
                UseLatest = changed.UseLatest,
                Version = changed.Version,
                ArchiveUrl = changed.ArchiveUrl,
                SilentUpdateProcessed = false,
                ReleaseNotesUrl = changed.ReleaseNotesUrl,
            });
            
            TrySavePostponeDFUData();
            
            policyReceived.Set();
            
            if (postponeDisabled)
            {
                tasksTracker.Add(InitiateSilentUpdateAsync(identifier, changed.Version));
            }
            else
            {
                tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested { Component = identifier }));
            }
        }
        
        // Only this service's own component forwards the allowed postpone count to the UI
        // settings.
        if (identifier == lensControlServicePid)
        {
            subscription.Publish(new ApplicationSettingsUpdated { PostponeUpdateTimes = newAllowedNumberOfPostpones });
        }

        if (postponeDisabled)
        {
            // In addition to the local silent update, a silent DFU is scheduled for the same
            // component. UseLatest true asks for the newest firmware, and otherwise the policy's
            // fixed version and archive URL are used.
            TryExecuteSilentUpdate(changed, identifier);
        }
        else
        {
            logger.LogDebug("Not scheduling immediate LD update for device {Componentid} - policy allows postponing", identifier);
        }
    }

    private void RecheckAfterPostponeFinishes(PostponeSoftwareUpdateRequested requested)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            // The extra second moves the recheck just past DateWhenPostponeFinishes. IsPostponed
            // uses >=, so it is no longer true at that point. For example, a 4 hour postpone
            // rechecks after 4:00:01.
            var timeSpanExtraToWaitForPostponeCheck = 1;
            TimeSpan timeOfPostponePlusExtra = TimeSpan.FromHours(postponeSoftwareUpdateInHours);
            timeOfPostponePlusExtra = timeOfPostponePlusExtra.Add(TimeSpan.FromSeconds(timeSpanExtraToWaitForPostponeCheck));
                
            // Cancelled on graceful shutdown, so no recheck runs after stop.
            await Task.Delay(timeOfPostponePlusExtra, gracefulShutdownToken);
                
            tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
            {
                Component = requested.Component
            }));
        }, gracefulShutdownToken));
    }

    private void TryExecuteSilentUpdate(PoliciesUpdatePostponeChanged changed, string componentId)
    {
        if (changed.UseLatest == true)
        {
            logger.LogDebug("Scheduling silent LD update to newest available firmware for device {Componentid}", componentId);
                
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.FirmwareDownload,
                DeviceId = componentId,
                PolicyRequested = true,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            });
        }
        else
        {
            var version = changed.Version;
            logger.LogDebug("Scheduling silent LD update to firmware {Firmwareversion} for device {Componentid}", version, componentId);
                
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.DfuFile,
                DeviceId = componentId,
                FirmwareVersion = version,
                FirmwareUrl = changed.ArchiveUrl,
                PolicyRequested = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            });
        }
    }

    private void UpdatePostponeData(string identifier, PoliciesUpdatePostponeChanged incoming)
    {
        var newAllowedNumberOfPostpones = incoming.AllowUpdatePostponeTimes;

        // ArchiveUrl is not part of the comparison, so a change of URL alone keeps the used
        // postpone count.
        var anythingChanged = ComponentIdPostponeDataPairs[identifier].AllowedNumberOfPostpones != newAllowedNumberOfPostpones ||
                              ComponentIdPostponeDataPairs[identifier].UseLatest != incoming.UseLatest ||
                              ComponentIdPostponeDataPairs[identifier].Version != incoming.Version;

        ComponentIdPostponeDataPairs[identifier].AllowedNumberOfPostpones = newAllowedNumberOfPostpones;
        ComponentIdPostponeDataPairs[identifier].UseLatest = incoming.UseLatest;
        ComponentIdPostponeDataPairs[identifier].Version = incoming.Version;
        ComponentIdPostponeDataPairs[identifier].ArchiveUrl = incoming.ArchiveUrl;

        // A changed policy gives the user a fresh set of postpones and allows a new silent update
        // attempt.
        if (anythingChanged)
        {
            ComponentIdPostponeDataPairs[identifier].NumberOfPostpones = 0;
            ComponentIdPostponeDataPairs[identifier].SilentUpdateProcessed = false;
        }

        TrySavePostponeDFUData();
    }

    internal async Task InitiateSilentUpdateAsync(string componentId, string targetVersion)
    {
        if (silentUpdateBlockingState.IsInCall)
        {
            logger.LogInformation("System is in an active call. Postponing silent update for component {ComponentId} to version {TargetVersion}", 
                componentId, targetVersion);
            return;
        }
        if (silentUpdateBlockingState.IsDeviceDfuInProgress)
        {
            logger.LogInformation("System has a device DFU in progress. Postponing silent update for component {ComponentId} to version {TargetVersion}", 
                componentId, targetVersion);
            return;
        }
        
        logger.LogInformation("Initiating silent update for component {ComponentId} to version {TargetVersion}", 
            componentId, targetVersion);
        
        subscription.Publish(new LensDesktopUpdateStatusEvent
        {
            UpdateInProgress = true,
            Version = targetVersion,
            Success = false
        });

        try
        {
            // An empty target version with UseLatest null or true means "newest available", looked
            // up as the next stepped version after the stored one. With UseLatest false and no
            // version, the empty value reaches ExecuteUpdateIfNewer, which refuses it.
            if (string.IsNullOrEmpty(targetVersion) && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData))
            {
                if (!postponeData.UseLatest.HasValue || postponeData.UseLatest.Value)
                {
                    try
                    {
                        var newestVersionData = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, postponeData.Version);
                        // A null lookup result is turned into an exception so it takes the same
                        // failure path as a lookup error.
                        targetVersion = newestVersionData?.Version ?? throw new Exception("Newest version data is null");
                    }
                    catch (Exception exception)
                    {
                        logger.LogError(exception, "Error fetching newest version for silent update");
                        subscription.Publish(new LensDesktopUpdateStatusEvent
                        {
                            UpdateInProgress = false,
                            Version = targetVersion,
                            Success = false
                        });
                        return;
                    }
                }
            }

            // ExecuteUpdateIfNewer publishes no update status events, so the finished one is
            // published here, whether the update ran, was not needed or was skipped.
            var success = await ExecuteUpdateIfNewer(componentId, targetVersion, true);
            
            // A successful run marks the component processed and restarts its postpone state. This
            // prevents CheckAndExecuteSilentUpdates from repeating it.
            if (success && ComponentIdPostponeDataPairs.ContainsKey(componentId))
            {
                ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                ComponentIdPostponeDataPairs[componentId].NumberOfPostpones = 0;
                ComponentIdPostponeDataPairs[componentId].DateWhenPostponeFinishes = DateTime.UtcNow;
                TrySavePostponeDFUData();
            }

            subscription.Publish(new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = targetVersion,
                Success = success
            });
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Error during silent update execution");
            
            subscription.Publish(new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = targetVersion,
                Success = false
            });
        }
    }

    private void TrySavePostponeDFUData()
    {
        objectDatabase.Save(ComponentIdPostponeDataPairs, postponeSoftwareUpdateKeyName, databaseKeyDirectory);
    }
    
    /// <summary>
    /// Each request either uses up one postpone or, once the limit is reached, forces the update
    /// instead of postponing.
    /// </summary>
    private void HandlePostponeSoftwareUpdateRequested(PostponeSoftwareUpdateRequested requested)
    {
        if (ComponentIdPostponeDataPairs.TryGetValue(requested.Component, out var postponeUpdateDataValue))
        {
            // Limit reached. The version lookup and the update run off the blocking handler. Only
            // the forced path returns early, and it skips the save and check at the end.
            if (postponeUpdateDataValue.AllowedNumberOfPostpones != -1 && postponeUpdateDataValue.NumberOfPostpones >= postponeUpdateDataValue.AllowedNumberOfPostpones)
            {
                tasksTracker.Add(Task.Run(async () =>
                {
                    var useLatest = postponeUpdateDataValue.UseLatest;
                    string targetVersion = string.Empty;
                    // A null UseLatest, meaning no policy, also means the newest version.
                    if (useLatest == null || useLatest == true)
                    {
                        try
                        {
                            var newestVersionData = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(requested.Component, postponeUpdateDataValue.Version);
                            if (newestVersionData == null)
                            {
                                throw new Exception("Newest version data is null");
                            }
                            targetVersion = newestVersionData.Version;
                        }
                        catch (Exception exception)
                        {
                            logger.LogError(exception, "Error fetching newest version for LD");
                        }
                    }
                    else
                    {
                        targetVersion = postponeUpdateDataValue.Version;
                    }

                    try
                    {
                        if (string.IsNullOrWhiteSpace(targetVersion))
                        {
                            throw new Exception("Target version for updating LD is empty");
                        }

                        tasksTracker.Add(HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested
                        {
                            Component = requested.Component,
                            TargetVersion = targetVersion,
                        })); 
                        // The postpone state is reset only after the update task has been queued,
                        // not after it finishes.
                        ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones = 0;
                        ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes = DateTime.UtcNow;
                        TrySavePostponeDFUData();
                    }
                    catch (Exception exception)
                    {
                        logger.LogError(exception,"Error updating LD, no version available");
                        // With no usable version, the user gets a fresh availability check instead
                        // of an update.
                        tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested { Component = requested.Component }));
                    }
                }, gracefulShutdownToken));
                return;
            }

            ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones++;
            // For example, with 4 postpone hours, a postpone at 10:00 UTC runs until 14:00 UTC.
            ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(postponeSoftwareUpdateInHours);
            
            RecheckAfterPostponeFinishes(requested);
        }
        else
        {
            // A component without policy data gets a default of zero allowed postpones. Only
            // NumberOfPostpones and the end date are meaningful until a policy arrives.
            ComponentIdPostponeDataPairs.TryAdd(requested.Component, new PostponeUpdateData()
            {
                NumberOfPostpones = 1,
                DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(postponeSoftwareUpdateInHours),
                UseLatest = null,
                SilentUpdateProcessed = false,
                
            });
            RecheckAfterPostponeFinishes(requested);
        }
        TrySavePostponeDFUData();
        
        tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested { Component = requested.Component }));
    }
    
    private async Task HandleGetAvailableSoftwareUpdateRequestAsync(AvailableSoftwareUpdateCheckRequested request)
    {
        // Only one availability check runs at a time. A duplicate returns before the try block, so
        // it never resets the flag that the running check owns.
        if (IsSoftwareCheckCurrentlyRunning())
        {
            return;
        }

        try
        {
            try
            {
                // Waits up to the configured maximum for a policy, so that postpone limits are
                // known before statuses are reported.
                var policyReceivedSuccessfully = await policyAwaiter.AwaitForEventAsync(awaitForEventData, gracefulShutdownToken);
                if (!policyReceivedSuccessfully)
                {
                    return;
                }
            }
            catch (TimeoutException)
            {
                // After a timeout the event is set, so later checks no longer wait for policies
                // that are not coming.
                policyReceived.Set();
                logger.LogInformation("Waiting for LD policies timeouted, will continue, policies received: {PolicyReceived}", policyReceived.IsSet);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Waiting for policies canceled, exiting");
                return;
            }

            var currentVersion = systemDatabase.GetProductVersion();
            List<DFUWarning> statuses = new();
            if (ComponentIdPostponeDataPairs.TryGetValue(request.Component, out var value))
            {
                // A running postpone period is reported instead of "required". "Required" is shown
                // only while postponing is still allowed.
                if (IsPostponed(value))
                {
                    statuses.Add(DFUWarning.DFUPostponed);
                }
                else if (CanBePostponed(value))
                {
                    statuses.Add(DFUWarning.DFURequired);
                }
                await TryGetFirmwareVersionAsync(request, currentVersion, statuses,  value);
            }
            else
            {
                // Without policy data the update is always reported as required.
                statuses.Add(DFUWarning.DFURequired);
                await TryGetFirmwareVersionAsync(request, currentVersion, statuses);
            }
        }
        finally
        {
            // Always clears the running flag, including on early returns after the flag was taken,
            // so later checks can run.
            softwareVersionCheckAlreadyRunning.Reset();
        }
    }
    
    /// <summary>
    /// A missing or unreadable record counts as "never updated", which disables the 15 minute
    /// throttle.
    /// </summary>
    private DateTime? GetLastUpdateTime()
    {
        try
        {
            var lastUpdateData = objectDatabase.Read<LastLensDesktopUpdateTimeData>(lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
            return lastUpdateData?.UpdateDateTime;
        }
        catch
        {
            return null;
        }
    }

    private void StoreLastUpdateTime(DateTime time)
    {
        try
        {
            objectDatabase.Save(new LastLensDesktopUpdateTimeData { UpdateDateTime = time }, lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to store last update time");
        }
    }

    /// <summary>
    /// Sets the flag as a side effect. A false result means the caller now owns the check and must
    /// reset the flag.
    /// </summary>
    private bool IsSoftwareCheckCurrentlyRunning()
    {
        if (softwareVersionCheckAlreadyRunning.IsSet)
        {
            logger.LogDebug("Software check currently running, ignoring another one");
            return true;
        }

        softwareVersionCheckAlreadyRunning.Set();
        return false;
    }

    /// <summary>
    /// -1 allowed means unlimited postpones.
    /// </summary>
    private static bool CanBePostponed(PostponeUpdateData value) => 
        value.AllowedNumberOfPostpones == -1 || value.NumberOfPostpones < value.AllowedNumberOfPostpones;

    /// <summary>
    /// The end instant itself still counts as postponed.
    /// </summary>
    private static bool IsPostponed(PostponeUpdateData value) => 
        value.DateWhenPostponeFinishes is not null && value.DateWhenPostponeFinishes >= DateTime.UtcNow;

    private async Task TryGetFirmwareVersionAsync(AvailableSoftwareUpdateCheckRequested request, string currentVersion,
        List<DFUWarning> statuses, PostponeUpdateData? postponeUpdateDataValue = null)
    {
        // No policy version preference, so the newest stepped version after the installed one is
        // offered. The cloud schedule warning is not added.
        if (postponeUpdateDataValue is null || postponeUpdateDataValue.UseLatest is null)
        {
            await TryGetNewestFirmwareVersionAsync(request, currentVersion, statuses);
            return;
        }
        
        statuses.Add(DFUWarning.OverridingCloudDFUSchedule);
        
        if (postponeUpdateDataValue.UseLatest.Value)
        {
            await TryGetNewestFirmwareVersionAsync(request, currentVersion, statuses);
        }
        else
        {
            try
            {
                // A fixed policy version is offered as is, without asking the version getter.
                TrySendNotificationForVersion(postponeUpdateDataValue.Version, currentVersion, request.Component, statuses);
            }
            catch
            {
                // If this fails, the statuses are still published, without an available version.
                subscription.Publish(new NewestSoftwareVersionRetrieved
                {
                    CurrentVersion = currentVersion,
                    Component = request.Component,
                    Statuses = statuses.ToImmutableList()
                });
            }
        }
    }
    
    private async Task TryGetNewestFirmwareVersionAsync(AvailableSoftwareUpdateCheckRequested request,
        string currentVersion, List<DFUWarning> statuses)
    {
        try
        {
            // A failure or null result falls through to the catch, which publishes the statuses
            // without an available version.
            var newerVersion = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(request.Component, currentVersion);
            TrySendNotificationForVersion(newerVersion.Version, currentVersion, request.Component, statuses);
        }
        catch
        {
            subscription.Publish(new NewestSoftwareVersionRetrieved
            {
                CurrentVersion = currentVersion,
                Component = request.Component,
                Statuses = statuses.ToImmutableList()
            });
        }
    }
    
    private void TrySendNotificationForVersion(string? availableVersion, string currentVersion, string component, List<DFUWarning> statuses)
    {
        // Compare returns 1 only when the available version is newer than the installed one. An
        // equal or older version gives no "available" warning, but the result is still published.
        if (VersionsHelper.Compare(availableVersion, currentVersion) == 1 && 
            !string.IsNullOrEmpty(availableVersion))
        {
            statuses.Add(DFUWarning.DFUAvailable);
        }
        
        subscription.Publish(new NewestSoftwareVersionRetrieved
        {
            AvailableVersion = availableVersion,
            CurrentVersion = currentVersion,
            Component = component,
            Statuses = statuses.ToImmutableList()
        });
    }
    
    private async Task HandleSoftwareUpdateExecutionAsync(SoftwareUpdateExecutionRequested request)
    {
        try
        {
            // Update status events are published by the callers of ExecuteUpdateIfNewer, as here.
            // That method catches its own errors and returns false.
            var success = await ExecuteUpdateIfNewer(request.Component, request.TargetVersion);
                
            subscription.Publish(new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = request.TargetVersion,
                Success = success
            });
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Error during software update execution for component {Component}", 
                request.Component);
                
            subscription.Publish(new LensDesktopUpdateStatusEvent
            {
                UpdateInProgress = false,
                Version = request.TargetVersion,
                Success = false
            });
        }
    }
    
    private void PublishErrorStatus(string component)
    {
        subscription.Publish(new SoftwareUpdateExecutionStatusChanged
        {
            Component = component,
            Status = SoftwareUpdateStatus.Error
        });
    }
    
    /// <summary>
    /// Silent updates are checked once after the startup delay. After that, only blocking state
    /// changes and policy events trigger them.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), stoppingToken);
            
            try
            {
                logger.LogInformation("Initial delay completed, performing one-time startup check for software updates");
                CheckAndExecuteSilentUpdates();
                
                logger.LogInformation("Initial software update check completed. Subsequent checks will be triggered by events (call ended, DFU completed)");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                logger.LogInformation("Initial software update check cancelled");
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error during initial software update check");
            }
        }, stoppingToken));

        await base.ExecuteAsync(stoppingToken);
    }

    /// <summary>
    /// Safe to call repeatedly. Components already marked processed are skipped until their
    /// postpone period expires.
    /// </summary>
    internal void CheckAndExecuteSilentUpdates()
    {
        // Skip if we're in a call or have a device DFU in progress
        if (silentUpdateBlockingState.IsInCall)
        {
            logger.LogInformation("System is in an active call. Postponing all silent software updates");
            return;
        }
            
        if (silentUpdateBlockingState.IsDeviceDfuInProgress)
        {
            logger.LogInformation("System has a device DFU in progress. Postponing all silent software updates");
            return;
        }
        
        // Look for components with a postpone count of 0
        foreach(var (key, value) in ComponentIdPostponeDataPairs)
        {
            // Once a postpone period has ended, the silent update may run again, even if it was
            // marked processed.
            if (value.DateWhenPostponeFinishes.HasValue)
            {
                if (value.DateWhenPostponeFinishes.Value <= DateTime.UtcNow)
                {
                    logger.LogDebug("Resetting SilentUpdateProcessed flag for {ComponentId} because postpone period expired", key);
                    value.SilentUpdateProcessed = false;
                }
            }
            // Only components whose policy forbids postponing are updated silently.
            if (value.AllowedNumberOfPostpones == 0)
            {
                logger.LogInformation("Silent update check found component {ComponentId} with postpone count set to 0", key);
                logger.LogDebug("Silent update processed flag: {SilentUpdateProcessed}", value.SilentUpdateProcessed);
                
                if (value.SilentUpdateProcessed == false)
                {
                    logger.LogDebug("Initiating silent update for {ComponentId} as SilentUpdateProcessed is false", key);
                    InitiateSilentUpdateWithoutWaiting(key, value.Version);
                }
                else
                {
                    logger.LogDebug("Skipping silent update for {ComponentId} as SilentUpdateProcessed is {SilentUpdateProcessed}", key, value.SilentUpdateProcessed);
                }
            }
        }
    }
    
    /// <summary>
    /// Initiates a silent update without waiting for blocked events (call state, DFU)
    /// </summary>
    internal void InitiateSilentUpdateWithoutWaiting(string componentId, string targetVersion)
    {
        subscription.Publish(new LensDesktopUpdateStatusEvent
        {
            UpdateInProgress = true,
            Version = targetVersion,
            Success = false
        });
        
        logger.LogInformation("Initiating non-blocking silent update for component {ComponentId} to version {TargetVersion}", 
            componentId, targetVersion);
            
        // The copy is changed by the version lookup, and the original is kept for the failure
        // events.
        var targetVersionCopy = targetVersion;
        
        tasksTracker.Add(Task.Run(async () =>
        {
            try
            {
                if (string.IsNullOrEmpty(targetVersionCopy) && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData))
                 {
                    if (!postponeData.UseLatest.HasValue || postponeData.UseLatest.Value)
                    {
                        try
                        {
                            var newestVersionData = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, postponeData.Version);
                            targetVersionCopy = newestVersionData?.Version ?? throw new Exception("Newest version data is null");
                        }
                        catch (Exception exception)
                        {
                            logger.LogError(exception, "Error fetching newest version for silent update for component {ComponentId}", componentId);
                            subscription.Publish(new LensDesktopUpdateStatusEvent
                            {
                                UpdateInProgress = false,
                                Version = targetVersion,
                                Success = false
                            });
                            return;
                        }
                    }
                }

                // The blocking state is not checked before this point. ExecuteUpdateIfNewer checks
                // the call and DFU state and returns false while either is active.
                var success = await ExecuteUpdateIfNewer(componentId, targetVersionCopy, true);
                
                if (success && ComponentIdPostponeDataPairs.ContainsKey(componentId))
                {
                    logger.LogInformation("Silent update of {ComponentId} to version {TargetVersion} completed successfully - marking as processed", 
                        componentId, targetVersionCopy);
                        
                    ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                    ComponentIdPostponeDataPairs[componentId].NumberOfPostpones = 0;
                    ComponentIdPostponeDataPairs[componentId].DateWhenPostponeFinishes = DateTime.UtcNow;
                    TrySavePostponeDFUData();
                }
                
                subscription.Publish(new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = false,
                    Version = targetVersionCopy,
                    Success = success
                });
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error during non-blocking silent update execution for component {ComponentId}", componentId);
                
                subscription.Publish(new LensDesktopUpdateStatusEvent
                {
                    UpdateInProgress = false,
                    Version = targetVersion,
                    Success = false
                });
            }
        }, gracefulShutdownToken));
    }

    /// <summary>
    /// Returns true when the update ran or was not needed, because the installed version is already
    /// the same or newer. Returns false when it was skipped or failed. Failures are logged and
    /// published, never thrown.
    /// </summary>
    private async Task<bool> ExecuteUpdateIfNewer(string componentId, string targetVersion, bool isSilentUpdate = false)
    {
        try
        {
            // Every attempt waits the configured initial delay first, including user-requested
            // updates. Shutdown cancels the wait, and the catch turns that into an error result.
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), gracefulShutdownToken);
            
            if (string.IsNullOrWhiteSpace(targetVersion))
            {
                logger.LogWarning("Cannot update {ComponentId} - target version is empty", componentId);
                return false;
            }
            
            var lastUpdateTime = GetLastUpdateTime();
            // At most one update may start in any 15 minute window. For example, with the last
            // start at 10:00, an attempt at 10:06 is skipped with 09:00 remaining.
            var timeSinceLastUpdate = TimeSpan.FromMinutes(MinimumMinutesBetweenUpdateAttempts);
            
            if (lastUpdateTime.HasValue)
            {
                var elapsedTime = DateTime.UtcNow - lastUpdateTime.Value;
                if (elapsedTime < timeSinceLastUpdate)
                {
                    var timeRemaining = timeSinceLastUpdate - elapsedTime;
                    logger.LogInformation("Update skipped for {ComponentId} - previous update was {ElapsedTime:mm\\:ss} minutes:seconds ago. " +
                                         "Will allow updates after {TimeRemaining:mm\\:ss} more minutes:seconds", 
                                         componentId, elapsedTime, timeRemaining);
                    return false;
                }
            }
            
            var currentVersion = systemDatabase.GetProductVersion();
            logger.LogInformation("Checking if update is needed for {ComponentId}: current={CurrentVersion}, target={TargetVersion}", 
                componentId, currentVersion, targetVersion);
            
            // With an unknown installed version, the update always proceeds.
            if (!string.IsNullOrEmpty(currentVersion))
            {
                if (VersionsHelper.Compare(targetVersion, currentVersion) <= 0)
                {
                    logger.LogInformation("Update for {ComponentId} skipped - current version {CurrentVersion} is already same or newer than target {TargetVersion}", 
                        componentId, currentVersion, targetVersion);
                    
                    // A silent update that is not needed still counts as processed, so it is not
                    // retried on every check.
                    if (isSilentUpdate && ComponentIdPostponeDataPairs.ContainsKey(componentId))
                    {
                        ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                        TrySavePostponeDFUData();
                        logger.LogInformation("Marked silent update as processed for {ComponentId} - version {CurrentVersion} is already installed", 
                            componentId, currentVersion);
                    }
                    
                    return true;
                }
            }

            if (isSilentUpdate)
            {
                // This check runs after the delay and the version check, so a call or DFU that
                // started in the meantime still stops the silent update.
                if (silentUpdateBlockingState.IsInCall || silentUpdateBlockingState.IsDeviceDfuInProgress)
                {
                    var reason = silentUpdateBlockingState.IsInCall ? "an active call" : "a device DFU in progress";
                    logger.LogInformation("[Device Update][Silent] System has {Reason}. Postponing silent update for component {ComponentId}", reason, componentId);
                    return false;
                }
            }
            
            // The time is stored before the update starts, so a failed or hanging update also
            // holds back the next attempt for 15 minutes.
            StoreLastUpdateTime(DateTime.UtcNow);
            
            if (isSilentUpdate && ComponentIdPostponeDataPairs.ContainsKey(componentId))
            {
                // The component is marked processed before the update runs, so a restart or
                // repeated check during installation does not start it again.
                ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                TrySavePostponeDFUData();
                logger.LogInformation("[Device Update][Silent] Pre-marked silent update as processed for {ComponentId} before starting update", componentId);
            }
            
            // The download may take up to 20 minutes, and a graceful shutdown cancels it.
            await softwareUpdateHandler.ExecuteSoftwareUpdateAsync(
                componentId, 
                targetVersion, 
                TimeoutInMinutesForDownload, 
                gracefulShutdownToken);
                
            return true;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Error executing update for component {ComponentId} to version {TargetVersion}", 
                componentId, targetVersion);
            
            PublishErrorStatus(componentId);

            return false;
        }
    }

    /// <summary>
    /// Persisted record of when the last update attempt started, used by the 15 minute throttle.
    /// </summary>
    private class LastLensDesktopUpdateTimeData
    {
        public DateTime UpdateDateTime { get; set; }
    }
}
