/*
 * Tracks attached devices and works out, for each one, whether a firmware update (DFU) is
 * available and allowed, then publishes per-device status responses and, when policy demands it,
 * requests for a DFU to be scheduled. Bus events about devices, settings, calls, battery, clients
 * and policies feed the shared dictionary of device data, and most of them end in
 * TryStartDfuCheckNow. That call starts at most one worker per device, and the worker runs
 * CheckDfuAvailabilityAsync repeatedly until the stored data stops changing. Each check runs
 * requirements, publishes interim statuses, waits for policies, applies postpone rules and
 * compares versions. Postpone counts and deadlines live in a PostponeDfuManager that this service
 * shares its callbacks and dictionary with.
 */
using LensControlService.DfuExecution;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.Interfaces;
// The client API has a message of the same name; the service handles the bus event.
using ClientRegistered = LensControlService.Events.ClientRegistered;

namespace LensControlService.DfuValidation;

/// <summary>
/// All per-device state is kept in concurrent dictionaries keyed by device id, because handlers and
/// the tracked background tasks touch it at the same time.
/// </summary>
public sealed class DfuAvailabilityBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Holds the latest accepted data for each device; a device is in here only while attached,
    /// known and not updating, and its presence is what lets TryStartDfuCheckNow and the worker
    /// loop run.
    /// </summary>
    private ConcurrentDictionary<string, DeviceData> DfuAvailabilityDevicesData { get; set; } =
        new ConcurrentDictionary<string, DeviceData>();

    /// <summary>
    /// Latest battery-sufficiency flag per device; CheckBatteryAsync waits until an entry exists
    /// for the device before judging the battery.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; set; } =
        new ConcurrentDictionary<string, bool>();

    /// <summary>
    /// Reads the manager's dictionary on every access, so entries added here, as in the
    /// first-policy branch, are the ones the manager later saves and checks.
    /// </summary>
    private ConcurrentDictionary<string, PostponeUpdateData> DeviceIdDfuPostponesDataPairs
        => postponeManager.PostponeDataPairs;

    private const string ServiceName = "DfuAvailabilityBackgroundService";
    private const string PolicyReceivedEventName = "Policy received";

    private readonly double postponeDfuInHours;

    /// <summary>
    /// Last known in-call flag per device from the device setting, passed with the global
    /// currentlyInCall flag to the warnings processor.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceInCallStatus = new();
    private readonly IDfuAvailabilityWarningsProcessor dfuAvailabilityWarningsProcessor;
    private readonly IOptions<DfuOptions> dfuOptions;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IObjectDatabase database;
    private readonly ITaskHelper taskHelper;
    private readonly IServiceProvider serviceProvider;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;

    // The file the postpones are stored in, beside the Lens Desktop update's "PostponeLDUpdateData".
    private readonly string postponeDFUKeyName = "PostponeDFUData";
    private readonly string databaseKeyDirectory;

    /// <summary>
    /// True while one of the accepted desktop UI clients is registered; it decides whether
    /// attaching a device also runs overdue postpones. Writes happen under ldRegistrationActions.
    /// </summary>
    private bool ldRunning;
    /// <summary>
    /// Set once an application registration arrives in either accepted configuration flavor; the
    /// policy branch of HandleGetFirmwareVersionAsync throws while it is still false.
    /// </summary>
    private bool ld2ConnectedIot;
    /// <summary>
    /// Lock object that serializes changes to ldRunning with the overdue-postpone processing
    /// started on client registration or device attach.
    /// </summary>
    private readonly LDRegistrationLock ldRegistrationActions = new();

    /// <summary>
    /// Per-device flag marking that CheckDfuAvailabilityAsync is in progress; set under
    /// checkingForCurrentlyRunningVersionLock and reset to false in that method's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceIdCurrentlyRunningCheckForVersion = new();
    /// <summary>
    /// Per-device gate for policy arrival: the worker adds an unset handle, a policy sets it, and
    /// AwaitForPoliciesAsync waits on it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManualResetEventSlim> deviceIdPolicyReceived = new();

    /// <summary>
    /// Global call flag from InCallUpdated, used for every device in the in-call warning checks.
    /// </summary>
    private bool currentlyInCall;

    private readonly PostponeDfuManager postponeManager;
    private readonly bool cloudConnectivityDisabled;

    /// <summary>
    /// Per-device marker that a RunDfuCheckWorkerAsync loop is alive; TryAdd failing means a worker
    /// already exists and the new one quits at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> dfuWorkerState = new();
    /// <summary>
    /// Guards the compare-then-store in TryAddDeviceToNewerDfuCheck and the worker's exit test, so
    /// new data stored between them is never missed.
    /// </summary>
    private readonly object dfuCheckLock = new();

    /// <summary>
    /// Makes reading and setting the running flag in IsSoftwareCheckCurrentlyRunningForDevice one
    /// step, so two checks for the same device cannot both start.
    /// </summary>
    private readonly object checkingForCurrentlyRunningVersionLock = new();

    public DfuAvailabilityBackgroundService(
        ILogger<DfuAvailabilityBackgroundService> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<DfuOptions> dfuOptions,
        IOptions<LensOptions> lensOptions,
        IOptions<ServiceOptions> serviceOptions,
        IBus eventBus,
        IFirmwareVersionGetter newestFirmwareVersionGetter,
        IDfuAvailabilityWarningsProcessor automaticNewerDFUWarningsProcessor,
        IObjectDatabase objectDatabase,
        ITaskHelper taskHelper,
        IServiceProvider serviceProvider)
        : base(logger, ServiceName, eventBus, ShutdownTimeouts.DefaultBackgroundService)
    {
        // Every bus event this service reacts to is registered here; GetAvailableNewerDFURequest
        // and PoliciesUpdatePostponeChanged use RegisterNonBlocking, all others RegisterBlocking.
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingEvent)
            .RegisterNonBlocking<GetAvailableNewerDFURequest>(HandleGetAvailableNewerDFUAsync)
            .RegisterBlocking<DisplayManagerFirmwareUpdateAvailable>(HandleDisplayFirmwareUpdateAvailable)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
            .RegisterBlocking<PostponeDFURequested>(HandlePostponedDFURequested)
            .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<ClientUnregistered>(HandleClientUnregistered)
            .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
            .RegisterBlocking<DfuStepSucceeded>(HandleDfuStepSucceededAsync)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationRegistered)
            .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged);

        // Directory passed to the postpone manager together with the postpone key name to locate
        // its stored data.
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;

        firmwareVersionGetter = newestFirmwareVersionGetter;
        this.logger = logger;
        this.dfuOptions = dfuOptions;
        this.serviceOptions = serviceOptions;
        database = objectDatabase;
        this.taskHelper = taskHelper;
        this.serviceProvider = serviceProvider;
        dfuAvailabilityWarningsProcessor = automaticNewerDFUWarningsProcessor;

        postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
        cloudConnectivityDisabled = lensOptions.Value.DisableCloudConnectivity;

        // The manager receives the base class's task tracker, so its background work shares the
        // tracking of this service's own tasks.
        postponeManager = new PostponeDfuManager(
            logger,
            objectDatabase,
            taskHelper,
            dfuOptions,
            postponeDFUKeyName,
            databaseKeyDirectory,
            tasksTracker);
    }

    /// <summary>
    /// Upserts the battery flag; a later value replaces the earlier one, and the first value for a
    /// device also releases any CheckBatteryAsync poll waiting on it.
    /// </summary>
    private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
    {
        if (DeviceIdDfuBatterySufficiencyPairs.ContainsKey(changed.DeviceId))
            DeviceIdDfuBatterySufficiencyPairs[changed.DeviceId] = changed.Sufficient;
        else
            DeviceIdDfuBatterySufficiencyPairs.TryAdd(changed.DeviceId, changed.Sufficient);

        // A battery change can alter the warnings, so a fresh check is requested; it does nothing
        // if the device is not tracked.
        TryStartDfuCheckNow(changed.DeviceId);
    }

    /// <summary>
    /// Reacts only when the service runs in one particular configuration flavor and the leaving
    /// client has the matching UI name; all other unregistrations are ignored.
    /// </summary>
    private void HandleClientUnregistered(ClientUnregistered unregistered)
    {
        if (serviceOptions.Value.ConfigurationFlavor != "Lens Desktop")
            return;

        if (unregistered.Name != "Lens Desktop UI")
            return;

        logger.LogInformation("Client unregistered.");
        // Only the flag is cleared; postpone waits already started are not touched here.
        lock (ldRegistrationActions)
            ldRunning = false;
    }

    /// <summary>
    /// Either accepted configuration flavor marks the application as connected, which the policy
    /// branch of the firmware check requires.
    /// </summary>
    private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
    {
        if (serviceOptions.Value.ConfigurationFlavor == "Lens Desktop")
            ld2ConnectedIot = true;

        if (serviceOptions.Value.ConfigurationFlavor == "Valnenex Studio")
            ld2ConnectedIot = true;

        //Trigger the DFU check to run whenever onboarded 
        foreach (KeyValuePair<string, DeviceData> pair in DfuAvailabilityDevicesData)
        {
            // Every tracked device is rechecked, because checks that ran before this registration
            // may have failed in the policy branch.
            TryStartDfuCheckNow(pair.Key);
        }
    }

    private void HandleClientRegistered(ClientRegistered registered)
    {
        // Two UI client names are accepted here, without the flavor test used on unregistration.
        if (registered.Name != "Lens Desktop UI" && registered.Name != "Valnenex Studio Desktop UI")
            return;

        logger.LogInformation("Client registered. Addressing any expired postpone DFUs.");

        // Holding the lock makes setting ldRunning and starting the overdue work one step relative
        // to device attaches.
        lock (ldRegistrationActions)
        {
            ldRunning = true;

            // Postpones whose deadline passed while no UI was registered are handled now, using
            // the overdue requirement check and the scheduling method as callbacks.
            postponeManager.ExecuteOverduePostpones(
                DfuAvailabilityDevicesData,
                CheckDfuRequirementsForOverduePostponeDevicesAsync,
                TryScheduleDfuAsync,
                gracefulShutdownToken);

            // Postpones that have not yet expired get their waits restarted, each ending in a
            // fresh DFU check for its device.
            postponeManager.RestartWaitingForUnfinishedPostpones(TryStartDfuCheckNow, gracefulShutdownToken);
        }
    }

    private void HandlePostponedDFURequested(PostponeDFURequested requested)
    {
        // The manager records the postpone; the async wrapper adapts the synchronous
        // TryStartDfuCheckNow to the callback shape the manager expects.
        postponeManager.HandlePostponedDfuRequested(
            requested,
            async deviceId =>
            {
                TryStartDfuCheckNow(deviceId);
                await Task.CompletedTask;
            },
            TryScheduleDfuAsync,
            gracefulShutdownToken);
    }

    private void TryClearPostponeStatusForDevice(string deviceId)
    {
        postponeManager.ClearPostponeStatusForDevice(deviceId);
    }

    private void TrySavePostponeDFUData()
    {
        postponeManager.Save();
    }

    /// <summary>
    /// Stores the device first so the overdue processing below sees it in
    /// DfuAvailabilityDevicesData.
    /// </summary>
    private void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        AttachOrUpdateDevice(deviceAttached.Properties);
        
        lock (ldRegistrationActions)
        {
            // Overdue postpones are only run here while a UI client is registered; otherwise
            // client registration does it later.
            if (ldRunning)
                //Though the UI app is running we may have missed events coming in, so process any expired postpone
                //and start new postpone dfu when needed
                postponeManager.ExecuteOverduePostpones(
                    DfuAvailabilityDevicesData,
                    CheckDfuRequirementsForOverduePostponeDevicesAsync,
                    TryScheduleDfuAsync,
                    gracefulShutdownToken);
        }
    }

    /// <summary>
    /// Convenience overload for callers that do not need the stored entry.
    /// </summary>
    private bool IsDfuCheckNeeded(DeviceData deviceData) => IsDfuCheckNeeded(deviceData, out _);

    /// <summary>
    /// A check is needed when the device is not stored yet, when its firmware version string
    /// differs from the stored one, or when either earbud state differs. Example: stored "1.2.0"
    /// and incoming "1.3.0" gives true; identical version and earbud states give false.
    /// </summary>
    private bool IsDfuCheckNeeded(DeviceData deviceData, out DeviceData existingDevice)
    {
        if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out existingDevice))
            return true;

        // Plain string comparison, so "v1.2" and "1.2" count as different.
        bool firmwareVersionChanged = deviceData.FirmwareVersion != existingDevice.FirmwareVersion;

        return !IsSameMultiComponentState(deviceData.MultiComponentState, existingDevice.MultiComponentState)
            || firmwareVersionChanged;
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        // The comparison must run before AttachOrUpdateDevice, because that call stores the new
        // data and the comparison afterwards would always report no change.
        bool checkNeeded = IsDfuCheckNeeded(deviceUpdated.Properties, out var existingDevice);

        AttachOrUpdateDevice(deviceUpdated.Properties);

        // TryAddDeviceToNewerDfuCheck may already have started a worker; a second start is
        // absorbed by the dfuWorkerState check in RunDfuCheckWorkerAsync.
        if (checkNeeded)
            TryStartDfuCheckNow(deviceUpdated.Properties.DeviceId);
        else
            logger.LogDebug("[{DeviceId}] Device updated, MultiComponentState is: {MultiComponentState}, existing firmware version: {ExistingFirmwareVersion}, updated firmware version: {FirmwareVersion}",
                deviceUpdated.Properties.DeviceId,
                deviceUpdated.Properties.MultiComponentState,
                existingDevice?.FirmwareVersion,
                deviceUpdated.Properties.FirmwareVersion);
    }

    /// <summary>
    /// Updates the global call flag, then for every tracked device publishes in-call statuses at
    /// once and runs a full availability check.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated updated)
    {
        currentlyInCall = updated.IsInCall;

        // The dictionary is iterated while other threads may change it; the TryGetValue calls skip
        // devices removed in between.
        foreach (var (deviceId, _) in DfuAvailabilityDevicesData)
        {
            if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out var deviceData))
            {
                // Each device gets its own tracked task, cancelled with the graceful shutdown
                // token.
                tasksTracker.Add(Task.Run(async () =>
                {
                    try
                    {
                        var statuses = new List<DFUWarning>();
                        // Re-reads the entry inside the task so the published status uses the
                        // newest stored data rather than the value seen during iteration.
                        if (DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var newDeviceData))
                        {
                            dfuAvailabilityWarningsProcessor.CheckDeviceInCall(newDeviceData, statuses, deviceInCallStatus, currentlyInCall);

                            subscription.Publish(new DeviceDFUStatusResponse()
                            {
                                DeviceId = newDeviceData.DeviceId,
                                Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(newDeviceData.FirmwareVersion),
                                Statuses = statuses.ToImmutableList()
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the quick in-call publish is covered by this catch; the full check
                        // below runs even when it failed.
                        logger.LogError(ex, "[{DeviceId}] Error updating call status after in-call change", deviceData.DeviceId);
                    }

                    // Called directly, not through the worker, so it is skipped if a check is
                    // already running for the device.
                    await CheckDfuAvailabilityAsync(deviceData);
                }, gracefulShutdownToken));
            }
        }
    }

    /// <summary>
    /// Two missing states count as equal, exactly one missing counts as different, and otherwise
    /// only the left and right earbud values are compared.
    /// </summary>
    private bool IsSameMultiComponentState(MultiComponentState? first, MultiComponentState? second)
    {
        if (first == null && second == null)
            return true;

        if (first == null || second == null)
            return false;

        return first.LeftEarbud == second.LeftEarbud &&
               first.RightEarbud == second.RightEarbud;
    }

    /// <summary>
    /// Enumeration only stores devices; any checks come from the workers
    /// TryAddDeviceToNewerDfuCheck starts for new or changed devices.
    /// </summary>
    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var deviceData in devicesEnumerated.DevicesProperties)
        {
            AttachOrUpdateDevice(deviceData);
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Removes the device from the processor's cache and from the dictionary, which also ends
        // any worker loop for it on its next pass.
        dfuAvailabilityWarningsProcessor.RemoveDeviceFromCache(deviceDetached.Properties);
        RemoveDeviceFromNewerDFUCheck(deviceDetached.Properties.DeviceId);

        // The processor decides which remaining devices must be rechecked after a detach; each
        // gets a check.
        foreach (var deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Detach))
        {
            TryStartDfuCheckNow(deviceId);
        }
    }

    /// <summary>
    /// The processor cache is updated for every device, while the availability dictionary only
    /// takes devices that pass the state filter in TryAddDeviceToNewerDfuCheck.
    /// </summary>
    private void AttachOrUpdateDevice(DeviceData deviceData)
    {
        dfuAvailabilityWarningsProcessor.AddDeviceToCache(deviceData);
        TryAddDeviceToNewerDfuCheck(deviceData);
    }

    private async Task HandleGetAvailableNewerDFUAsync(GetAvailableNewerDFURequest request)
    {
        // Awaiting the tracked task only covers starting the worker, not the check itself.
        await tasksTracker.Add(Task.Run(() =>
        {
            TryStartDfuCheckNow(request.DeviceId);
        }, gracefulShutdownToken));
    }

    private void HandleDeviceSettingEvent(DeviceSettingValueRead device)
    {
        UpdateDeviceSetting(device.DeviceId, device.Setting);
    }

    private async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // A message whose device id equals the application device id is ignored entirely, with no
        // postpone data or publish.
        if (postponeDfuRequested.DeviceId == postponeDfuRequested.ApplicationDeviceId)
            return;

        // Existing postpone data means the policy changed or repeated; missing data means this is
        // the device's first policy.
        if (DeviceIdDfuPostponesDataPairs.TryGetValue(postponeDfuRequested.DeviceId, out var currentPostponeData))
        {
            // A policy equal to the stored one changes nothing, so neither a recheck nor a
            // settings publish happens.
            if (PostponeDfuManager.IsSamePolicy(postponeDfuRequested, currentPostponeData))
            {
                logger.LogDebug("Received same policy for device {DeviceId}, ignoring", postponeDfuRequested.DeviceId);
                return;
            }

            // The count is read before UpdatePostponeData so the limit test uses the postpones
            // already used under the old data.
            var currentPostponeCount = currentPostponeData.NumberOfPostpones;
            postponeManager.UpdatePostponeData(postponeDfuRequested);

            // Schedules at once when postpones already used exceed the new limit, with -1 and 0
            // excluded. Example: limit 2 and 3 postpones used gives 3 > 2, so a DFU is scheduled;
            // limit 0 is left to TryScheduleSilentDfuAsync.
            if (postponeDfuRequested.AllowUpdatePostponeTimes != -1 &&
                currentPostponeCount > postponeDfuRequested.AllowUpdatePostponeTimes &&
                postponeDfuRequested.AllowUpdatePostponeTimes != 0)
            {
                logger.LogInformation("[{DeviceId}] Postpone limit already reached when policy arrived, scheduling DFU",
                    postponeDfuRequested.DeviceId);

                // UseLatest missing is treated as true, so the DFU targets the newest firmware
                // unless the policy says otherwise.
                await tasksTracker.Add(TryScheduleDfuAsync(
                    postponeDfuRequested.UseLatest ?? true,
                    postponeDfuRequested.DeviceId,
                    postponeDfuRequested.Version,
                    postponeDfuRequested.ArchiveUrl,
                    silentUpdate: false,
                    checkDfuAvailability: true));
            }

            TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
            // Releasing the policy gate lets a check waiting in AwaitForPoliciesAsync continue.
            TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
        }
        else
        {
            // First policy: starts with no postpones used and no postpone deadline, copying the
            // limit and target from the policy.
            DeviceIdDfuPostponesDataPairs.TryAdd(
                postponeDfuRequested.DeviceId,
                new PostponeUpdateData()
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = null,
                    AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes,
                    UseLatest = postponeDfuRequested.UseLatest,
                    Version = postponeDfuRequested.Version,
                    ArchiveUrl = postponeDfuRequested.ArchiveUrl,
                    IgnorePolicyDfuAndUseReleaseChannel = postponeDfuRequested.IgnorePolicyDfuAndUseReleaseChannel
                });

            // Persists the new entry straight away so it is in the stored postpone data.
            TrySavePostponeDFUData();

            // Here the gate is released before the check starts, so the new check does not wait
            // for policies.
            TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
            TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
        }

        // The postpone limit is published as a string under the Lens device id, not the bus device
        // id.
        subscription.Publish(new DeviceSoftwareSettingsUpdated
        {
            AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString(),
            DeviceId = postponeDfuRequested.LensDeviceId
        });

        // Runs on both the changed and the new-policy paths and decides on its own whether an
        // immediate DFU is needed.
        await tasksTracker.Add(TryScheduleSilentDfuAsync(postponeDfuRequested));
    }

    private async Task TryScheduleSilentDfuAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // An immediate DFU is needed when the policy allows no postpones, or when the Lens device
        // id matches one fixed id, compared ignoring case.
        var shouldScheduleDfu = postponeDfuRequested.AllowUpdatePostponeTimes == 0 ||
            postponeDfuRequested.LensDeviceId.Equals("e2dd76fbc516421588c81c32a941c506", StringComparison.OrdinalIgnoreCase);

        if (shouldScheduleDfu)
        {
            // Matches on either id, because the policy may identify the device by its bus id or by
            // its Lens id.
            var deviceData = DfuAvailabilityDevicesData.Values.FirstOrDefault(d =>
                d.DeviceId == postponeDfuRequested.DeviceId ||
                d.LensDeviceId == postponeDfuRequested.LensDeviceId);

            if (deviceData == null)
            {
                logger.LogDebug("Cannot schedule DFU for device {DeviceId} - device data not found",
                    postponeDfuRequested.DeviceId);
                return;
            }

            // When both versions are known and compare equal after trimming a leading "v", nothing
            // is scheduled. Example: device "v2.1.0" and policy "2.1.0" compare equal.
            if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion))
            {
                var currentVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion);
                var targetVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(postponeDfuRequested.Version);

                if (VersionsHelper.Compare(currentVersion, targetVersion) == 0)
                {
                    logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} - skipping silent DFU scheduling",
                        deviceData.DeviceId, deviceData.FirmwareVersion);
                    return;
                }
            }

            // UseLatest true schedules a Latest-type DFU; false or missing needs an explicit
            // version.
            if (postponeDfuRequested.UseLatest == true)
            {
                if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(deviceData.FirmwareVersion))
                {
                    var currentVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion);
                    var targetVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(postponeDfuRequested.Version);

                    if (VersionsHelper.Compare(currentVersion, targetVersion) == 0)
                    {
                        logger.LogInformation("Device {DeviceId} already has version {CurrentVersion} which is same as {TargetVersion} - skipping silent DFU scheduling",
                            deviceData.DeviceId, deviceData.FirmwareVersion, postponeDfuRequested.Version);
                        return;
                    }
                }

                // With no target version, the newest version is fetched from the firmware getter
                // with an empty current version, and the DFU is skipped if the device is already
                // at or above it.
                if (string.IsNullOrEmpty(postponeDfuRequested.Version) &&
                    !string.IsNullOrEmpty(deviceData.FirmwareVersion) &&
                    !string.IsNullOrEmpty(deviceData.LensProductId))
                {
                    logger.LogDebug("Fetching latest available firmware for device {DeviceId} with LensProductId {LensProductId}",
                        deviceData.DeviceId, deviceData.LensProductId);

                    try
                    {
                        var newestFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                            deviceData.LensProductId,
                            string.Empty);

                        if (newestFirmwareInfo?.Version is null || string.IsNullOrEmpty(newestFirmwareInfo.Version))
                        {
                            logger.LogWarning("Could not get latest firmware version for device {DeviceId} - aborting silent update", deviceData.DeviceId);
                            return;
                        }

                        var currentVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion);
                        var latestVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(newestFirmwareInfo.Version);

                        // A result of 0 or more means the device is not behind. Example: device
                        // "3.0" against latest "2.9" compares above 0 and is skipped.
                        if (VersionsHelper.Compare(currentVersion, latestVersion) >= 0)
                        {
                            logger.LogInformation("Device {DeviceId} already has the latest firmware version {CurrentVersion} (latest: {LatestVersion}) - skipping silent DFU scheduling",
                                deviceData.DeviceId, deviceData.FirmwareVersion, newestFirmwareInfo.Version);
                            return;
                        }

                        logger.LogInformation("Device {DeviceId} has firmware version {CurrentVersion}, latest available is {LatestVersion} - will schedule update",
                            deviceData.DeviceId, deviceData.FirmwareVersion, newestFirmwareInfo.Version);
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup does not stop the update; scheduling continues without
                        // the version comparison.
                        logger.LogError(ex, "Error checking latest firmware version for device {DeviceId} - proceeding with update as fallback", deviceData.DeviceId);
                    }
                }

                var logMessage = postponeDfuRequested.AllowUpdatePostponeTimes == 0
                    ? $"Scheduling silent DFU to newest available firmware for device {postponeDfuRequested.DeviceId}"
                    : $"Scheduling DFU to newest available firmware for device {postponeDfuRequested.DeviceId}";
                logger.LogDebug(logMessage);

                // Version and archive are left empty so the executor picks the newest firmware;
                // the update is silent only when no postpones are allowed, and requirements are
                // checked first.
                tasksTracker.Add(TryScheduleDfuAsync(
                    true,
                    postponeDfuRequested.DeviceId,
                    version: string.Empty,
                    archiveUrl: string.Empty,
                    policyRequested: true,
                    silentUpdate: postponeDfuRequested.AllowUpdatePostponeTimes == 0,
                    checkDfuAvailability: true));
            }
            else
            {
                // The explicit path cannot go on without a version; the archive URL is passed as
                // given, possibly empty.
                var firmwareVersion = postponeDfuRequested.Version;
                if (string.IsNullOrEmpty(firmwareVersion))
                {
                    logger.LogWarning("Cannot schedule DFU for device {DeviceId} - no firmware version specified",
                        postponeDfuRequested.DeviceId);
                    return;
                }

                var logMessage = postponeDfuRequested.AllowUpdatePostponeTimes == 0
                    ? $"Scheduling silent DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}"
                    : $"Scheduling DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}";
                logger.LogDebug(logMessage);

                // Explicit DFU to the policy's version and archive, with the same silent rule and
                // requirement check as the Latest path.
                tasksTracker.Add(TryScheduleDfuAsync(
                    false,
                    postponeDfuRequested.DeviceId,
                    firmwareVersion,
                    postponeDfuRequested.ArchiveUrl,
                    policyRequested: true,
                    silentUpdate: postponeDfuRequested.AllowUpdatePostponeTimes == 0,
                    checkDfuAvailability: true));
            }
        }
        else
        {
            logger.LogDebug("Not scheduling immediate DFU for device {DeviceId} - policy allows postponing",
                postponeDfuRequested.DeviceId);
        }
    }

    private void HandleDfuStatusChanged(DfuStatusChanged changed)
    {
        logger.LogDebug("[{DeviceId}] DfuStatusChanged received: ScheduleStatus={ScheduleStatus}",
            changed.DeviceId, changed.ScheduleStatus);

        // On success the postpone state is cleared, so a later release starts a fresh postpone
        // count. The DFU execution reports a device DFU's success as Executed.
        if (changed.ScheduleStatus is DfuStatus.Successful or DfuStatus.Executed)
        {
            // DFU succeeded - clear the postpone status
            logger.LogInformation("[{DeviceId}] DFU succeeded - clearing postpone status", changed.DeviceId);
            postponeManager.HandleDfuSucceeded(changed.DeviceId);
            TryClearPostponeStatusForDevice(changed.DeviceId);
        }
        else if (changed.ScheduleStatus == DfuStatus.Declined || changed.ScheduleStatus == DfuStatus.Canceled)
        {
            // Declined or cancelled runs hand control back to the manager, which the log reports
            // as postpone state restored.
            postponeManager.HandleDfuFailed(changed.DeviceId);
            logger.LogWarning("[{DeviceId}] DFU failed (ScheduleStatus={ScheduleStatus}) - postpone state restored",
                changed.DeviceId, changed.ScheduleStatus);
        }
        else if (changed.ScheduleStatus is not (DfuStatus.Scheduled or DfuStatus.NotScheduled or DfuStatus.Unknown))
        {
            // Every other status except Scheduled, NotScheduled and Unknown is logged as a failure
            // without touching postpone state.
            logger.LogWarning("[{DeviceId}] DFU failed (ScheduleStatus={ScheduleStatus})",
                changed.DeviceId, changed.ScheduleStatus);
        }
    }

    /// <summary>
    /// Polls every half second until a battery value exists for the device, so the wait ends only
    /// when HandleDfuBatterySufficiencyChanged supplies one or the token is cancelled, which
    /// throws.
    /// </summary>
    private async Task<bool> CheckBatteryAsync(string deviceId, List<DFUWarning> statuses, CancellationToken cancellationToken)
    {
        double timeoutSeconds = 0.5;

        while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId))
        {
            await Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cancellationToken);
        }

        // The processor adds its battery warning to statuses; a false result is logged and
        // returned, and callers other than DfuRequirementsMetAsync ignore it.
        if (!dfuAvailabilityWarningsProcessor.CheckBattery(DeviceIdDfuBatterySufficiencyPairs, deviceId, statuses))
        {
            logger.LogDebug("[{DeviceId}] Device has no enough battery for DFU", deviceId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the existing handle, or creates one already set, so a policy that arrives before any
    /// check never makes a later check wait.
    /// </summary>
    private void TrySetPolicyReceivedForDevice(string deviceId)
    {
        if (deviceIdPolicyReceived.TryGetValue(deviceId, out var handle))
            handle.Set();
        else
            deviceIdPolicyReceived.TryAdd(deviceId, new ManualResetEventSlim(initialState: true));
    }

    /// <summary>
    /// Publishing a response with only the device id tells listeners the device no longer has
    /// availability data, with no version or statuses.
    /// </summary>
    private void RemoveDeviceFromNewerDFUCheck(string deviceId)
    {
        DfuAvailabilityDevicesData.TryRemove(deviceId, out _);
        subscription.Publish(new DeviceDFUStatusResponse()
        {
            DeviceId = deviceId
        });
    }

    /// <summary>
    /// Devices in Unknown or Updating state, or not attached, are neither stored nor checked, and
    /// their earlier stored data stays unchanged.
    /// </summary>
    private void TryAddDeviceToNewerDfuCheck(DeviceData deviceData)
    {
        if (deviceData.State == DeviceState.Unknown || !deviceData.Attached || deviceData.State == DeviceState.Updating)
            return;

        lock (dfuCheckLock)
        {
            // The need test must run before the store below, since afterwards it would compare the
            // data with itself.
            bool dfuCheckNeeded = IsDfuCheckNeeded(deviceData);

            //Update the received data
            DfuAvailabilityDevicesData[deviceData.DeviceId] = deviceData;

            // The worker is started while the lock is held; duplicates for the same device end at
            // once on the dfuWorkerState check.
            if (dfuCheckNeeded)
                tasksTracker.Add(RunDfuCheckWorkerAsync(deviceData.DeviceId));
        }
    }

    /// <summary>
    /// Keeps at most one loop per device. Each pass checks the stored data, then under dfuCheckLock
    /// compares the data it checked with what is now stored; if newer data arrived the loop runs
    /// again, otherwise it exits.
    /// </summary>
    private async Task RunDfuCheckWorkerAsync(string deviceId)
    {
        if (!dfuWorkerState.TryAdd(deviceId, true))
        {
            logger.LogTrace("[{DeviceId}] is currently checking for version, ignoring", deviceId);
            return;
        }

        try
        {
            // The loop also ends when the device leaves the dictionary, for example on detach or
            // when it is found unsupported.
            while (DfuAvailabilityDevicesData.TryGetValue(deviceId, out var deviceData))
            {
                //Require policies to arrive
                deviceIdPolicyReceived.TryAdd(deviceData.DeviceId, new ManualResetEventSlim(false));
                await CheckDfuAvailabilityAsync(deviceData);

                lock (dfuCheckLock)
                {
                    if (!IsDfuCheckNeeded(deviceData))
                    {
                        logger.LogDebug("[{DeviceId}] No new data for DFU check, exiting worker", deviceId);
                        return;
                    }
                    else
                        logger.LogDebug("[{DeviceId}] new data for DFU check, continuing worker", deviceId);
                }
            }
        }
        finally
        {
            // Removing the marker in finally lets a later TryStartDfuCheckNow start a new worker
            // even after an exception.
            dfuWorkerState.TryRemove(deviceId, out _);
        }
    }

    /// <summary>
    /// Only the in-call status setting is handled; its value counts as in-call only when its string
    /// form is exactly "True".
    /// </summary>
    private void UpdateDeviceSetting(string deviceId, Setting setting)
    {
        if (setting.Name != "Call Status Check InCall") return;
        
        // A change of the stored flag starts a check, while a repeated identical value does not.
        if (deviceInCallStatus.ContainsKey(deviceId))
        {
            var previousInCallStatus = deviceInCallStatus[deviceId];

            var inCall = setting?.Value?.ToString() == "True";
            deviceInCallStatus[deviceId] = inCall;

            if (previousInCallStatus != inCall)
            {
                logger.LogDebug("[{DeviceId}] Call Status Check InCall have changed from {PreviousValue} to {CurrentValue}", deviceId,
                    previousInCallStatus, inCall);
                TryStartDfuCheckNow(deviceId);
            }
        }
        else
        {
            // The first value seen for a device always starts a check, whatever it is.
            deviceInCallStatus.TryAdd(deviceId, setting?.Value?.ToString() == "True");
            TryStartDfuCheckNow(deviceId);
        }
    }

    /// <summary>
    /// Steps in order: skip if a check is already running, confirm the device is still tracked,
    /// check requirements, publish interim statuses, require a firmware version, wait for policies,
    /// apply postpone status, then compare firmware versions. The running flag is reset in the
    /// finally block.
    /// </summary>
    private async Task CheckDfuAvailabilityAsync(DeviceData deviceData)
    {
        // The early return happens before the try, so a skipped call does not reset the flag owned
        // by the check that is running.
        lock (checkingForCurrentlyRunningVersionLock)
        {
            if (IsSoftwareCheckCurrentlyRunningForDevice(deviceData))
                return;
        }

        var statuses = new List<DFUWarning>();

        try
        {
            try
            {
                logger.LogDebug("[{DeviceId}] Starting DFU availability check.", deviceData.DeviceId);

                if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var currentDeviceData))
                {
                    logger.LogWarning($"[{deviceData.DeviceId}] Device is not in dictionary anymore, stopping automatic newer DFU mechanism");
                    return;
                }

                try
                {
                    // CheckDfuRequirements can wait on the battery poll, which throws
                    // TaskCanceledException on shutdown.
                    if (!await CheckDfuRequirements(currentDeviceData, statuses))
                    {
                        logger.LogDebug("[{DeviceId}] DFU requirements check failed, stopping DFU availability check", deviceData.DeviceId);
                        return;
                    }
                }
                catch (TaskCanceledException)
                {
                    logger.LogDebug("[{DeviceId}] DFU availability check was cancelled", deviceData.DeviceId);
                    return;
                }

                // Publishes the requirement warnings at once, before the slower policy wait and
                // version lookup.
                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion),
                    Statuses = statuses.ToImmutableList()
                });

                // Without a firmware version there is nothing to compare, so the check stops after
                // the interim publish.
                if (string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion))
                {
                    logger.LogDebug("[{DeviceId}] Firmware version is not available, stopping DFU availability check", deviceData.DeviceId);
                    statuses.Clear();
                    return;
                }

                // Returns false only on cancellation; a timeout still lets the check proceed.
                if (!await AwaitForPoliciesAsync(deviceData))
                {
                    logger.LogDebug("[{DeviceId}] Policies not received, stopping DFU availability check", deviceData.DeviceId);
                    return;
                }

                // Postpone warnings are added before the version check so they appear in its final
                // published statuses.
                dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(
                    currentDeviceData,
                    statuses,
                    DeviceIdDfuPostponesDataPairs);

                // The version lookup is tracked and awaited, so the running flag stays set until
                // it finishes.
                await tasksTracker.Add(HandleGetFirmwareVersionAsync(currentDeviceData, statuses));

                statuses.Clear();
                logger.LogDebug("[{DeviceId}] Finished DFU availability check", deviceData.DeviceId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{DeviceId}] Dfu availability mechanism exited unexpectedly", deviceData.DeviceId);
            }
        }
        finally
        {
            // Resets the running flag so the next check for this device may proceed; the entry is
            // created if missing.
            if (!deviceIdCurrentlyRunningCheckForVersion.ContainsKey(deviceData.DeviceId))
                deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, false);

            deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = false;
        }
    }

    /// <summary>
    /// A display-manager result is published as UpdateAvailable with the display manager's version,
    /// only for devices still tracked.
    /// </summary>
    private void HandleDisplayFirmwareUpdateAvailable(DisplayManagerFirmwareUpdateAvailable req)
    {
        logger.LogInformation($"[{req.DeviceId}] Display device firmware update available: {req.FirmwareVersion}");

        try
        {
            if (!DfuAvailabilityDevicesData.TryGetValue(req.DeviceId, out var deviceData))
            {
                logger.LogWarning($"[{req.DeviceId}] Display device is not available");
                return;
            }
            var statuses = new List<DFUWarning>() { DFUWarning.UpdateAvailable };
            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = deviceData.DeviceId,
                Version = req.FirmwareVersion,
                Statuses = [.. statuses]
            });
            statuses.Clear();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Display device firmware availability mechanism exited unexpectedly");
            // The exception is logged and rethrown to the bus handler.
            throw;
        }
    }

    /// <summary>
    /// Returns false when the device is not supported (monitors skip this test) or is waiting for a
    /// restart, which stops the availability check. Otherwise the battery, in-call, status and
    /// requirement warnings are added and true is returned, even with warnings present.
    /// </summary>
    private async Task<bool> CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (currentDeviceData.DeviceType != DeviceType.Monitor)
        {
            if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
            {
                // An unsupported device is dropped from tracking, then published again with its
                // version and the unsupported warnings.
                RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = currentDeviceData.DeviceId,
                    Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion),
                    Statuses = [.. statuses]
                });

                return false;
            }
        }

        // The battery result is ignored here; its warning lands in statuses.
        await tasksTracker.Add(CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken));

        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(
            currentDeviceData,
            statuses,
            deviceInCallStatus,
            currentlyInCall);

        // A device pending restart gets two publishes, first its current version, then the stepped
        // version from the getter, falling back to the current version when that is blank.
        if (currentDeviceData.State == DeviceState.RestartPending)
        {
            var version = string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion)
                ? "Unknown"
                : VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion);

            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = version,
                Statuses = [.. statuses]
            });

            var steppedFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                currentDeviceData.LensProductId, version);

            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = string.IsNullOrWhiteSpace(steppedFirmwareInfo.Version) ? version : steppedFirmwareInfo.Version,
                Statuses = [.. statuses]
            });

            return false;
        }

        // When the processor reports true the device is dropped from tracking, yet the requirement
        // checks below still run and the method returns true.
        if(dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses))
            RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);

        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        // The processor may ask for other devices to be rechecked after an attach; each gets a
        // check.
        foreach (var deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Attach))
        {
            TryStartDfuCheckNow(deviceId);
        }

        return true;
    }

    /// <summary>
    /// A strict all-clear test used before scheduling: false when unsupported or the battery is
    /// short, and otherwise true only if no warning was added. Example: a single in-call warning
    /// gives false.
    /// </summary>
    public async Task<bool> DfuRequirementsMetAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
            return false;

        var batteryOk = await CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken);
        if (!batteryOk)
            return false;

        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(
            currentDeviceData,
            statuses,
            deviceInCallStatus,
            currentlyInCall);

        dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);
        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        return statuses.Count == 0;
    }

    /// <summary>
    /// Variant for overdue postpones: an unsupported device gets a DeviceNotSupported warning added
    /// and published; otherwise postpone, battery, call, status and requirement warnings are
    /// collected for the caller to judge.
    /// </summary>
    private async Task CheckDfuRequirementsForOverduePostponeDevicesAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            statuses.Add(DFUWarning.DeviceNotSupported);

            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion),
                Statuses = [.. statuses]
            });

            return;
        }

        dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(
            currentDeviceData,
            statuses,
            DeviceIdDfuPostponesDataPairs);

        await tasksTracker.Add(CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken));

        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(
            currentDeviceData,
            statuses,
            deviceInCallStatus,
            currentlyInCall);

        dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);
        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);
    }

    /// <summary>
    /// Two paths: with no policy data, or a policy whose UseLatest is unset, the newest version
    /// comes from GetFirmwareInfoAsync; otherwise the policy decides between newest and its own
    /// fixed version. Both end in one status publish, and monitors always get a display-manager
    /// check request afterwards.
    /// </summary>
    private async Task HandleGetFirmwareVersionAsync(DeviceData deviceData, List<DFUWarning> statuses)
    {
        var currentFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion);

        try
        {
            // Adds the cloud-disabled warning when connectivity is off; the lookups below still
            // run.
            dfuAvailabilityWarningsProcessor.CheckCloudDisabled(deviceData, statuses, cloudConnectivityDisabled);

            if (!DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId)
                || DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest is null)
            {
                var currentFirmwareVersionInfo = await GetFirmwareInfoAsync(deviceData);
                var latestFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentFirmwareVersionInfo?.Version);

                try
                {
                    // A blank newest version is reported as LatestVersion, not as an error.
                    if (string.IsNullOrWhiteSpace(latestFirmwareVersion))
                    {
                        logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, it's equal to newest version");
                        statuses.Add(DFUWarning.LatestVersion);
                    }
                    else
                    {
                        // The sign of the comparison selects the warning. Example: newest "2.0"
                        // against current "1.5" is greater than 0, so an update request is
                        // published and UpdateAvailable added; equal gives LatestVersion; lower
                        // goes to HandleTargetedFirmwareLower.
                        var compareResult =
                            VersionsHelper.Compare(latestFirmwareVersion, currentFirmwareVersion);
                        if (compareResult < 0)
                        {
                            dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, latestFirmwareVersion, statuses);
                        }
                        else if (compareResult == 0)
                        {
                            statuses.Add(DFUWarning.LatestVersion);
                        }
                        else
                        {
                            subscription.Publish(new FirmwareUpdateRequestChanged()
                            {
                                DeviceId = deviceData.DeviceId,
                                ArchiveUrl = currentFirmwareVersionInfo?.Url,
                                Version = currentFirmwareVersionInfo?.Version,
                                SteppedVersionsList = currentFirmwareVersionInfo?.SteppedVersionList
                            });

                            statuses.Add(DFUWarning.UpdateAvailable);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}",
                        deviceData.DeviceId, deviceData.FirmwareVersion, currentFirmwareVersionInfo.Version);
                    statuses.Add(DFUWarning.FirmwareUnknown);
                }

                // The reported version is the last stepped version when a stepped list is present,
                // else the newest version, else the current one. Example: stepped list "1.3",
                // "1.4" reports "1.4".
                string versionFromSteppedUpgradesInfo = !string.IsNullOrEmpty(currentFirmwareVersionInfo?.Version) 
                        ? currentFirmwareVersionInfo?.Version 
                        : currentFirmwareVersion;

                if (currentFirmwareVersionInfo?.SteppedVersionList != null && currentFirmwareVersionInfo.SteppedVersionList.Any())
                {
                    versionFromSteppedUpgradesInfo = currentFirmwareVersionInfo.SteppedVersionList.Last();
                }

                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = deviceData.DeviceId,
                    Version = versionFromSteppedUpgradesInfo,
                    ReleaseNoteUrl = currentFirmwareVersionInfo?.ReleaseNotes,
                    Statuses = [.. statuses]
                });
            }
            else if (DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId))
            {
                // With a policy allowing zero postpones, the exhausted-postpones warning is
                // removed, since no postponing was ever offered.
                if (DeviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId, out var postponeData) && postponeData.AllowedNumberOfPostpones == 0)
                {
                    statuses.Remove(DFUWarning.ServerPostponesExhausted);
                }

                // Marks the result as set by server policy before the connection test, so the
                // warning is in place even if the code below throws.
                statuses.Add(DFUWarning.ModifiedByServer);

                // The throw is caught by the outer catch, so nothing is published for this check,
                // though the monitor request in finally still goes out.
                if (!ld2ConnectedIot)
                    throw new Exception("Lens Desktop not registered, cannot fetch policy versions");

                logger.LogDebug("[{DeviceId}] Policies exists", deviceData.DeviceId);

                string? version;
                string? releaseNotesUrl;
                // UseLatest true queries the getter for the newest version; false uses the version
                // and release notes stored from the policy.
                if (DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest is not null 
                    && DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest!.Value)
                {
                    var currentFirmwareVersionInfo = await GetFirmwareInfoAsync(deviceData);
                    version = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentFirmwareVersionInfo?.Version);
                    releaseNotesUrl = currentFirmwareVersionInfo?.ReleaseNotes;
                }
                else
                {
                    version = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].Version;
                    releaseNotesUrl = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].ReleaseNotesUrl;
                }

                try
                {
                    // A missing version is passed as empty, which HandleVersionsWithPolicies
                    // reports as firmware not available.
                    HandleVersionsWithPolicies(deviceData, statuses, currentFirmwareVersion, 
                        version ?? string.Empty);
                }
                catch (Exception e)
                {
                    logger.LogError(e,
                        "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}",
                        deviceData.DeviceId, deviceData.FirmwareVersion, version);
                    statuses.Add(DFUWarning.FirmwareUnknown);
                }

                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = deviceData.DeviceId,
                    Version = string.IsNullOrWhiteSpace(version) ? currentFirmwareVersion : version,
                    ReleaseNoteUrl = releaseNotesUrl,
                    Statuses = [.. statuses]
                });
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Error checking for firmware", deviceData.DeviceId);
        }
        finally
        {
            // Runs even after errors, so monitors always ask the display manager; its answer
            // arrives as DisplayManagerFirmwareUpdateAvailable.
            if (deviceData.DeviceType == DeviceType.Monitor)
            {
                logger.LogInformation("[{DeviceId}] Device is MONITOR. Checking update with display manager.",
                    deviceData.DeviceId);
                subscription.Publish(new DisplayFirmwareUpdateCheckRequested()
                {
                    DeviceId = deviceData.DeviceId
                });
            }
        }
    }

    /// <summary>
    /// Returns true without waiting when cloud connectivity is off or the device has no gate.
    /// Otherwise it waits up to the configured maximum, retrying at the configured interval, and
    /// returns false only when cancelled.
    /// </summary>
    private async Task<bool> AwaitForPoliciesAsync(DeviceData deviceData)
    {
        if (cloudConnectivityDisabled)
            return true;

        if (!deviceIdPolicyReceived.TryGetValue(deviceData.DeviceId, out var eventHandle))
            return true;

        try
        {
            var awaitData = new AwaitForEventData(
                eventHandle,
                $"{PolicyReceivedEventName} {deviceData.DeviceId}",
                dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds,
                dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);

            // The awaiter is resolved from the service provider on each call.
            return await serviceProvider.GetRequiredService<IEventAwaiter>()
                    .AwaitForEventAsync(awaitData, gracefulShutdownToken);
        }
        catch (TimeoutException)
        {
            // After a timeout the gate is set, so later checks for this device stop waiting for a
            // policy that may never come.
            eventHandle.Set();

            logger.LogInformation("[{DeviceId}] Waiting for policies timeouted, will continue, policies received: {PolicyReceived}",
                deviceData.DeviceId, eventHandle.IsSet);
            return true;
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Waiting for policies canceled, exiting");
            return false;
        }
    }

    /// <summary>
    /// Returns true when a check is already marked running; otherwise marks it running and returns
    /// false, so the caller owns the flag and must reset it.
    /// </summary>
    private bool IsSoftwareCheckCurrentlyRunningForDevice(DeviceData deviceData)
    {
        if (!deviceIdCurrentlyRunningCheckForVersion.TryGetValue(deviceData.DeviceId, out var isCurrentlyRunning))
        {
            deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, true);
            return false;
        }

        if (isCurrentlyRunning)
        {
            logger.LogTrace("[{DeviceId:l}] is currently checking for version, ignoring", deviceData.DeviceId);
            return true;
        }

        deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = true;

        return false;
    }

    /// <summary>
    /// Compares the policy target with the current version: blank target means not available, lower
    /// target goes to HandleTargetedFirmwareLower, equal reports it and clears postpones, higher
    /// adds UpdateAvailable.
    /// </summary>
    private void HandleVersionsWithPolicies(DeviceData deviceData, List<DFUWarning> statuses,
        string currentFirmwareVersion, string newestFirmware)
    {
        if (string.IsNullOrWhiteSpace(newestFirmware))
        {
            dfuAvailabilityWarningsProcessor.HandleFirmwareNotAvailable(deviceData.DeviceId, statuses);
        }
        else
        {
            var compareResult = VersionsHelper.Compare(newestFirmware, currentFirmwareVersion);
            if (compareResult < 0)
                dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, newestFirmware, statuses);
            else
            {
                if (compareResult == 0)
                {
                    dfuAvailabilityWarningsProcessor.HandleFirmwareVersionEqual(deviceData, newestFirmware, statuses);

                    // Reaching the target version ends the postpone cycle for the device.
                    TryClearPostponeStatusForDevice(deviceData.DeviceId);
                }
                else
                {
                    statuses.Add(DFUWarning.UpdateAvailable);
                }
            }
        }
    }


    /// <summary>
    /// Starts a worker only for tracked devices; RunDfuCheckWorkerAsync drops duplicates.
    /// </summary>
    private void TryStartDfuCheckNow(string deviceId)
    {
        if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out _))
        {
            tasksTracker.Add(RunDfuCheckWorkerAsync(deviceId));
        }
    }

    /// <summary>
    /// With checkDfuAvailability set, the device must be tracked and pass DfuRequirementsMetAsync,
    /// or false is returned without a request. Otherwise a ScheduleDfuRequested is published and
    /// true is returned, which confirms only the publish.
    /// </summary>
    private async Task<bool> TryScheduleDfuAsync(bool useLatest, string deviceId, string version = "", string archiveUrl = "", bool policyRequested = true, bool silentUpdate = false, bool checkDfuAvailability = false)
    {
        if (checkDfuAvailability)
        {
            if (!DfuAvailabilityDevicesData.TryGetValue(deviceId, out var deviceData))
            {
                logger.LogWarning("[{DeviceId}] Device not in dictionary while checking if we can schedule DFU", deviceId);
                return false;
            }

            var statuses = new List<DFUWarning>();
            var dfuRequirementsMet = await DfuRequirementsMetAsync(deviceData, statuses);

            if (!dfuRequirementsMet)
            {
                logger.LogWarning("[{DeviceId}] Can't schedule DFU for device, statuses: {Statuses}", deviceId, string.Join(", ", statuses));
                return false;
            }
        }

        // Latest requests carry no version or URL and ask for a daily recheck; explicit requests
        // carry the given version and archive URL.
        if (useLatest)
        {
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.Latest,
                DeviceId = deviceId,
                PolicyRequested = policyRequested,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate
            });
        }
        else
        {
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.Explicit,
                DeviceId = deviceId,
                FirmwareVersion = version,
                FirmwareUrl = archiveUrl,
                PolicyRequested = policyRequested,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate
            });
        }

        return true;
    }

    /// <summary>
    /// Returns the first matching provider's info, built from a new empty SteppedFirmwareInfo, or
    /// null when no predicate matches; list order decides ties.
    /// </summary>
    private SteppedFirmwareInfo? ApplyFirmwareProvider(DeviceData deviceData, IEnumerable<(Func<DeviceData, bool> Predicate, Func<SteppedFirmwareInfo, SteppedFirmwareInfo> Provider)> firmwareProviders)
    {
        foreach(var (predicate, provider) in firmwareProviders) 
        {
            if (predicate(deviceData))
            {
                return provider(new SteppedFirmwareInfo());
            }
        }

        return null;
    }

    /// <summary>
    /// Device-specific fixed firmware info is preferred; only when none applies is the getter
    /// queried with the product id and current firmware version.
    /// </summary>
    private async Task<SteppedFirmwareInfo?> GetFirmwareInfoAsync(DeviceData deviceData)
    {
        var firmwareProviders = GetFirmwareProviders();

        var providedFirmware = ApplyFirmwareProvider(deviceData, firmwareProviders);

        //if there is no provided firmware we need to query normally
        providedFirmware ??= await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId, deviceData.FirmwareVersion);

        return providedFirmware;
    }

    /// <summary>
    /// Three fixed providers, each pairing a device and firmware test with a builder of that
    /// device's firmware info.
    /// </summary>
    private IEnumerable<(Func<DeviceData, bool> Predicate, Func<SteppedFirmwareInfo, SteppedFirmwareInfo> Provider)> GetFirmwareProviders()
    {
        return new List<(Func<DeviceData, bool>, Func<SteppedFirmwareInfo, SteppedFirmwareInfo>)>
        {
            (Utilities.Device.HP960Firmware821Provider.IsHp960CameraWithFirmware821, Utilities.Device.HP960Firmware821Provider.GetFirmwareInfoForHp960CameraWithFirmware821),
            (Utilities.Device.HP420Firmware2011Provider.IsHp420CameraWithFirmware2011, Utilities.Device.HP420Firmware2011Provider.GetFirmwareInfoForHp420CameraWithFirmware2011),
            (Utilities.Device.HP620Firmware821Provider.IsHp620CameraWithFirmware821, Utilities.Device.HP620Firmware821Provider.GetFirmwareInfoForHp620CameraWithFirmware821)
        };
    }

    /// <summary>
    /// Continues a stepped upgrade after one step succeeds: no target or no further steps, or a
    /// product id on the ignore list, ends the sequence with SteppedUpgradesTerminated.
    /// </summary>
    private async void HandleDfuStepSucceededAsync(DfuStepSucceeded checkForSteppedInfo)
    {
        string newSteppedTargetFirmware = checkForSteppedInfo.TargetVersion;

        if (string.IsNullOrEmpty(newSteppedTargetFirmware))
        {
            subscription.Publish(new SteppedUpgradesTerminated() { DeviceId = checkForSteppedInfo.DeviceId });
            return;
        }

        // Looks up stepped info for the path from the current version to the target for this
        // product id.
        var firmwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(
            checkForSteppedInfo.Pid,
            checkForSteppedInfo.CurrentVersion,
            newSteppedTargetFirmware,
            false);

        if (firmwareInfo is not null && firmwareInfo.SteppedVersionList?.Count > 0 && !ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(checkForSteppedInfo.Pid))
        {
            // Schedules an explicit DFU to the first version in the stepped list, passing the
            // event's explicit-version flag as policyRequested, without a requirement check.
            _ = tasksTracker.Add(TryScheduleDfuAsync(
                false,
                checkForSteppedInfo.DeviceId,
                firmwareInfo?.SteppedVersionList?.FirstOrDefault(""),
                firmwareInfo?.Url,
                checkForSteppedInfo.IsExplicitVersion));
        }
        else
        {
            subscription.Publish(new SteppedUpgradesTerminated() { DeviceId = checkForSteppedInfo.DeviceId });
        }
    }
}
