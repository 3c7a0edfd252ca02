#nullable enable
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.DfuExecution;

/// <summary>
/// Manages silent firmware updates for cradle-connected devices, ensuring updates happen only when safe conditions are met.
/// Uses event-driven architecture: checks once at startup and on events and policy updates only (no polling).
/// </summary>
public sealed class SilentUpdateManager : ISilentUpdateManager, IDisposable
{
    /// <summary>
    /// Each policy gets at most three scheduled attempts for one target version. The count resets
    /// to zero only when a new version is registered for the same key. Success paths also set the
    /// count to this value so the policy is never scheduled again.
    /// </summary>
    private const int SilentUpdateMaxAttemptsPerVersion = 3;

    private readonly ILogger<SilentUpdateManager> logger;
    private readonly DfuOptions dfuOptions;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly Func<string, DeviceData?> getDevice;
    private readonly Func<IReadOnlyList<DeviceData>> getAllDevices;
    private readonly Action<ScheduleDfuRequested> scheduleDfu;
    private readonly ISubscription subscription;
    private readonly ISilentUpdateBlockingState blockingState;
    /// <summary>
    /// One policy object can be stored under several keys (lens device id, device id) that all
    /// point to the same instance. That is why a change made through one key shows up under the
    /// others, and why removal has to try every key. Keys compare case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, SilentUpdatePolicyInfo> deviceSilentUpdatePolicies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards only automaticUpdaterBlocking. The blocking state object's own flags are read outside
    /// this lock.
    /// </summary>
    private readonly object statusLock = new();
    
    // Tracks whether each device has enough battery to execute a DFU
    public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; } = new();

    /// <summary>
    /// Gets whether updates are currently blocked due to a call in progress or Lens Desktop update
    /// </summary>
    public bool IsBlocked
    {
        get
        {
            lock (statusLock)
            {
                // Updates are blocked if a call or desktop update is reported by the blocking
                // state, or if the updater flag is set. Either source alone is enough.
                return blockingState.IsBlocked || automaticUpdaterBlocking;
            }
        }
    }

    /// <summary>
    /// A flag that can be set to indicate if the automatic updater should be blocked
    /// </summary>
    public bool AutomaticUpdaterBlocking
    {
        get
        {
            lock (statusLock)
            {
                return automaticUpdaterBlocking;
            }
        }
        set
        {
            lock (statusLock)
            {
                automaticUpdaterBlocking = value;
            }
        }
    }

    private bool automaticUpdaterBlocking;
    private bool isDisposed;



    /// <summary>
    /// Initializes a new instance of the <see cref="SilentUpdateManager"/> class.
    /// </summary>
    /// <param name="logger">Logger</param>
    /// <param name="dfuOptions">DFU configuration options</param>
    /// <param name="firmwareVersionGetter">Interface for retrieving available firmware versions</param>
    /// <param name="getDevice">Function to get device data by ID</param>
    /// <param name="getAllDevices">Function to get all cradle-connected devices</param>
    /// <param name="scheduleDfu">Action to schedule firmware updates</param>
    /// <param name="subscription">Event subscription mechanism</param>
    /// <param name="blockingState">State tracking for call and update status</param>
    public SilentUpdateManager(
        ILogger<SilentUpdateManager> logger,
        IOptions<DfuOptions> dfuOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        Func<string, DeviceData?> getDevice,
        Func<IReadOnlyList<DeviceData>> getAllDevices,
        Action<ScheduleDfuRequested> scheduleDfu,
        ISubscription subscription,
        ISilentUpdateBlockingState blockingState)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.dfuOptions = dfuOptions?.Value ?? throw new ArgumentNullException(nameof(dfuOptions));
        this.firmwareVersionGetter = firmwareVersionGetter ?? throw new ArgumentNullException(nameof(firmwareVersionGetter));
        this.getDevice = getDevice ?? throw new ArgumentNullException(nameof(getDevice));
        this.getAllDevices = getAllDevices ?? throw new ArgumentNullException(nameof(getAllDevices));
        this.scheduleDfu = scheduleDfu ?? throw new ArgumentNullException(nameof(scheduleDfu));
        this.subscription = subscription ?? throw new ArgumentNullException(nameof(subscription));
        this.blockingState = blockingState ?? throw new ArgumentNullException(nameof(blockingState));

        // The initial delay is only logged here. The wait itself happens in
        // PerformInitialCheckAsync.
        logger.LogDebug("Initialized with initial delay: {DelayInSeconds} seconds (event-driven mode, no polling)",
            this.dfuOptions.SilentUpdateInitialDelayInSeconds);
    }
    public void Dispose()
    {
        if (isDisposed)
            return;

        isDisposed = true;
        // Cleared so that a disposed instance reports no policies and no battery data. The
        // isDisposed flag is not checked by the other methods.
        deviceSilentUpdatePolicies.Clear();
        DeviceIdDfuBatterySufficiencyPairs.Clear();
    }

    #region Public API Methods

    public IReadOnlyDictionary<string, SilentUpdatePolicyInfo> GetPolicies()
    {
        // Returns a snapshot copy so callers can enumerate it while policies change concurrently.
        // The copy uses the default comparer, so lookups on it are case-sensitive.
        return new Dictionary<string, SilentUpdatePolicyInfo>(deviceSilentUpdatePolicies);
    }


    /// <summary>
    /// Performs the initial check after a delay (called during service startup)
    /// </summary>
    public async Task PerformInitialCheckAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Starting initial check, waiting {DelayInSeconds} seconds before first check", dfuOptions.SilentUpdateInitialDelayInSeconds);

        // Wait for the initial delay period
        await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), cancellationToken);

        // The delay sits outside this try block, so cancelling during the delay throws to the
        // caller instead of logging "Initial check cancelled".
        try
        {
            logger.LogDebug("Initial delay completed, performing one-time startup check for all registered devices");
            await CheckForPendingUpdatesAsync();
            logger.LogInformation("Initial check completed. Subsequent checks will be triggered by events (call ended, DFU completed, policy changes)");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            logger.LogInformation("Initial check cancelled");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error during initial check");
        }
    }

    /// <summary>
    /// Checks if any devices have pending updates based on registered policies
    /// </summary>
    public async Task CheckForPendingUpdatesAsync()
    {
        // Because one policy can sit under several keys, this count can be larger than the number
        // of devices.
        logger.LogDebug("Checking for pending updates, policy count: {PolicyCount}", deviceSilentUpdatePolicies.Count);

        // Don't check if we're blocked
        if (IsBlockedWithLogging("pending updates check"))
        {
            return;
        }

        // Track the number of updates to attempt and number skipped
        int updatesAttempted = 0;
        int updatesSkipped = 0;
        int devicesUpToDate = 0;
        int devicesMissing = 0;

        // Get current devices fresh on each check to respect dynamic device removal
        var currentDevices = getAllDevices();
        // Each device is indexed under both of its ids, so a policy keyed by either id finds it.
        // If two devices share an id string, the later one in the list wins.
        var deviceLookupMap = new Dictionary<string, DeviceData?>(StringComparer.OrdinalIgnoreCase);

        // Build a lookup map for faster device finding
        foreach (var device in currentDevices)
        {
            if (!string.IsNullOrEmpty(device.DeviceId))
                deviceLookupMap[device.DeviceId] = device;

            if (!string.IsNullOrEmpty(device.LensDeviceId))
                deviceLookupMap[device.LensDeviceId] = device;
        }

        // Check each device with policies
        foreach (var (deviceId, policyInfo) in deviceSilentUpdatePolicies)
        {
            logger.LogDebug("Checking policy for device {DeviceId}: TargetVersion={TargetVersion}, AttemptCount={AttemptCount}, LastAttempt={LastAttempt}, Pending={Pending}",
                deviceId, policyInfo.TargetVersion, policyInfo.AttemptCount, policyInfo.LastAttempt, policyInfo.SilentUpdatePending);

            // First check if we've hit the max attempts
            if (policyInfo.AttemptCount >= SilentUpdateMaxAttemptsPerVersion)
            {
                logger.LogInformation("Update for device {DeviceId} to version {Version} has reached max attempts {MaxAttempts} - skipping",
                    deviceId, policyInfo.TargetVersion, SilentUpdateMaxAttemptsPerVersion);
                // Mark it as not pending anymore since we're not going to try anymore
                policyInfo.SilentUpdatePending = false;
                updatesSkipped++;
                continue;
            }

            // Find the device with matching ID using our lookup map
            DeviceData? deviceData = null;
            if (deviceLookupMap.TryGetValue(deviceId, out var data))
                deviceData = data;

            // Skip if device not found (might have been removed)
            if (deviceData == null)
            {
                logger.LogDebug("Skipping check for device {DeviceId} - device not found", deviceId);
                // The policy is kept, so it can still be attempted if the device reconnects.
                devicesMissing++;
                continue;
            }

            // Check if device already has the target firmware version
            if (!string.IsNullOrEmpty(deviceData.FirmwareVersion) &&
                !string.IsNullOrEmpty(policyInfo.TargetVersion) &&
                IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, policyInfo.TargetVersion))
            {
                logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} (target: {TargetVersion}) - marking update as completed",
                    deviceId, deviceData.FirmwareVersion, policyInfo.TargetVersion);

                // Mark as completed and prevent further attempts
                policyInfo.SilentUpdatePending = false;
                // Setting the count to the maximum serves as the completed marker, and the next
                // check retires the policy through the max-attempts branch.
                policyInfo.AttemptCount = SilentUpdateMaxAttemptsPerVersion; // Prevent future attempts for this version
                devicesUpToDate++;
                continue; // Skip executing the update
            }

            // Skip if update is not pending or we tried too recently
            if (!policyInfo.SilentUpdatePending || DateTime.UtcNow - policyInfo.LastAttempt < TimeSpan.FromMinutes(10))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    if (!policyInfo.SilentUpdatePending)
                        logger.LogDebug("Skipping update for device {DeviceId} - update not pending", deviceId);
                    else
                        logger.LogDebug("Skipping update for device {DeviceId} - attempted too recently (last attempt: {LastAttempt})",
                            deviceId, policyInfo.LastAttempt);
                }
                updatesSkipped++;
                continue;
            }

            // Try to execute the update
            logger.LogInformation("Attempting update for device {DeviceId} - conditions met", deviceId);
            // The pending flag is cleared inside when a DFU is scheduled. Only MarkPolicyAsBlocked
            // or a new policy sets it back to true, so a failed DFU is not retried on its own.
            await TryExecuteUpdateAsync(deviceData);
            updatesAttempted++;
        }

        // Log a summary if we processed devices
        logger.LogInformation("Check completed: {UpdatesAttempted} updates attempted, {UpdatesSkipped} skipped, {DevicesUpToDate} up-to-date, {DevicesMissing} devices not found",
            updatesAttempted, updatesSkipped, devicesUpToDate, devicesMissing);
    }

    public async Task HandlePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate)
    {
        logger.LogDebug("Received firmware update policy for device {LensDeviceId}: AllowPostponeTimes={AllowUpdatePostponeTimes}, Version={Version}",
            policyUpdate.LensDeviceId, policyUpdate.AllowUpdatePostponeTimes, policyUpdate.Version);

        // Determine policy type - single source of truth
        bool isSilentUpdatePolicy = policyUpdate.AllowUpdatePostponeTimes == 0;
        // UseLatest applies only when no explicit version was given. An explicit version always
        // takes precedence.
        bool isUseLatestPolicy = policyUpdate.UseLatest == true && string.IsNullOrEmpty(policyUpdate.Version);
        
        logger.LogDebug("Policy for device {LensDeviceId} will be treated as {UpdateType} update (AllowPostponeTimes={AllowPostponeTimes}, UseLatest={UseLatest})",
            policyUpdate.LensDeviceId, 
            isSilentUpdatePolicy ? "silent" : "postponable",
            policyUpdate.AllowUpdatePostponeTimes, 
            policyUpdate.UseLatest);

        // Route based on AllowUpdatePostponeTimes
        if (!isSilentUpdatePolicy)
        {
            HandleNonSilentPolicy(policyUpdate);
            return;
        }

        await HandleSilentPolicyAsync(policyUpdate, isUseLatestPolicy);
    }

    public void SetInCallStatus(bool isInCall)
    {
        blockingState.SetInCallStatus(isInCall);
    }

    public void SetLensDesktopUpdateStatus(bool updateInProgress, string? version = null, bool? success = null)
    {
        blockingState.SetLensDesktopUpdateInProgress(updateInProgress);

        // Log the status change
        if (updateInProgress)
        {
            logger.LogDebug("Lens Desktop update to version {Version} has started", version);
        }
        else if (success.HasValue)
        {
            var statusMessage = success.Value ? "successfully" : "unsuccessfully";
            logger.LogDebug("Lens Desktop update to version {Version} completed {Result}", version, statusMessage);
        }
    }

    public void UpdateBatterySufficiency(
    string? deviceId,
    bool hasSufficientBattery)
    {
        if (string.IsNullOrEmpty(deviceId)) return;

        // The latest reported value replaces any earlier one. HasEnoughBatteryAsync waits on the
        // presence of this key.
        DeviceIdDfuBatterySufficiencyPairs.AddOrUpdate(deviceId, hasSufficientBattery, (_, _) => hasSufficientBattery);
    }

    /// <summary>
    /// Removes policies for a device when it's removed or otherwise invalidated
    /// </summary>
    public void RemovePoliciesForDevice(string deviceId, string lensDeviceId)
    {
        // Remove policies with the device ID key
        if (!string.IsNullOrEmpty(deviceId))
        {
            // Each key is removed on its own. Another key still pointing at the same policy object
            // keeps it alive.
            deviceSilentUpdatePolicies.TryRemove(deviceId, out _);
        }

        // Also remove policies with the LensDeviceId key
        if (!string.IsNullOrEmpty(lensDeviceId))
        {
            deviceSilentUpdatePolicies.TryRemove(lensDeviceId, out _);
        }
    }

    #endregion

    #region Status Check Methods

    /// <summary>
    /// Gets the current call status
    /// </summary>
    public bool GetInCallStatus() => blockingState.IsInCall;

    /// <summary>
    /// Gets the call status for testing purposes
    /// </summary>
    public bool GetInCallStatusForTesting() => GetInCallStatus();

    /// <summary>
    /// Gets the Lens Desktop update status
    /// </summary>
    public bool GetLensDesktopUpdateStatus() => blockingState.IsLensDesktopUpdateInProgress;

    /// <summary>
    /// Tries to get policy information for a device.
    /// </summary>
    /// <param name="deviceId">Device identifier</param>
    /// <param name="policyInfo">Output policy information</param>
    /// <returns>True if a policy was found</returns>
    public bool TryGetPolicy(string deviceId, out SilentUpdatePolicyInfo? policyInfo)
    {
        if (deviceSilentUpdatePolicies.TryGetValue(deviceId, out var info))
        {
            policyInfo = info;
            return true;
        }

        policyInfo = null;
        return false;
    }
    /// <summary>
    /// Marks a policy as blocked (batch update in progress) without removing it.
    /// The policy will be retried on the next check cycle.
    /// </summary>
    /// <param name="deviceId">Device identifier</param>
    /// <param name="reason">Reason for blocking (for logging)</param>
    public void MarkPolicyAsBlocked(string deviceId, string reason)
    {
        if (deviceSilentUpdatePolicies.TryGetValue(deviceId, out var policy))
        {
            // This only sets the pending flag. LastAttempt is left as is, so the 10-minute spacing
            // still applies before the next try.
            policy.SilentUpdatePending = true; // Keep pending so it retries later
            logger.LogInformation(
                "Silent update for device {DeviceId} blocked: {Reason}. Will retry when conditions allow.",
                deviceId,
                reason);
        }
    }

    #endregion


    #region DFU Completion Handling

    public void HandleDfuCompletion(string deviceId, DfuStatus status, string firmwareVersion, DfuFailedToStartEvents? failedStatus)
    {
        // Check if this was a success with the policy-requested version
        if (status == DfuStatus.UpdateCompleted)
        {
            // getDevice resolves each key, and the policy is matched against the device's
            // DeviceId, not the key. Because only the first match is updated and the policy is
            // shared, every alias sees the change.
            foreach (var policy in deviceSilentUpdatePolicies)
            {
                var (key, policyInfo) = policy;
                var lensDeviceId = key;

                var device = getDevice(key);
                // Only an exact string match with the target counts as success. A completion at
                // some other version leaves the policy pending state and count unchanged.
                if (device != null && device.DeviceId == deviceId && policyInfo.TargetVersion == firmwareVersion)
                {
                    logger.LogInformation("Silent update for device {DeviceId} to version {Version} completed successfully",
                        lensDeviceId, policyInfo.TargetVersion);
                    policyInfo.SilentUpdatePending = false;

                    // Set the attempt count to max to prevent future attempts for this version
                    policyInfo.AttemptCount = SilentUpdateMaxAttemptsPerVersion;
                    break;
                }
            }
        }
        // Check for "device already has the requested version" error
        else if (status == DfuStatus.Failed &&
                 failedStatus == DfuFailedToStartEvents.RequestedVersionIsAlreadyInstalled)
        {
            // Here the completed version is ignored. Any policy for the device is retired, because
            // the DFU reported that the requested version is already present.
            foreach (var policy in deviceSilentUpdatePolicies.ToList())
            {
                var (key, policyInfo) = policy;
                var lensDeviceId = key;

                var device = getDevice(key);
                if (device != null && device.DeviceId == deviceId)
                {
                    logger.LogInformation("Silent update for device {DeviceId} not needed - device already has target version {Version}",
                        lensDeviceId, policyInfo.TargetVersion);
                    policyInfo.SilentUpdatePending = false;

                    // Set the attempt count to max to prevent future attempts for this version
                    policyInfo.AttemptCount = SilentUpdateMaxAttemptsPerVersion;
                    break;
                }
            }
        }
    }

    #endregion

    #region Private methods


    /// <summary>
    /// Checks if system is blocked and logs appropriate message
    /// </summary>
    private bool IsBlockedWithLogging(string operationContext)
    {
        // These values are read before any are checked, so one call gives a single view of the
        // blocking sources. A call takes precedence over the other reasons in the message.
        bool isInCall = blockingState.IsInCall;
        bool isLensDesktopUpdateInProgress = blockingState.IsLensDesktopUpdateInProgress;
        bool isAutomaticUpdaterBlocking;

        lock (statusLock)
        {
            isAutomaticUpdaterBlocking = automaticUpdaterBlocking;
        }

        if (isInCall)
        {
            logger.LogInformation("System is in an active call. Postponing {Operation}", operationContext);
            return true;
        }

        // The updater flag is logged as a call, matching GetBlockingReason, which groups it with
        // calls.
        if (isAutomaticUpdaterBlocking)
        {
            logger.LogInformation("System is in an active call (updater status). Postponing {Operation}", operationContext);
            return true;
        }

        if (isLensDesktopUpdateInProgress)
        {
            logger.LogInformation("Lens Desktop update is in progress. Postponing {Operation}", operationContext);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Executes an update on a device when conditions are met
    /// </summary>
    /// <param name="deviceUpdateInfo">Device update information</param>
    /// <param name="forceImmediate">If true, the attempt is not counted against the attempt limit</param>
    private async Task TryExecuteUpdateAsync(DeviceData? deviceUpdateInfo, bool forceImmediate = false)
    {
        if (deviceUpdateInfo == null)
        {
            logger.LogWarning("Cannot perform update - device data is null");
            return;
        }

        logger.LogDebug("Attempting to execute update for device {DeviceId}, ForceImmediate: {ForceImmediate}",
            deviceUpdateInfo.DeviceId, forceImmediate);

        try
        {
            // Blocking is checked again here because time may have passed since the caller
            // checked, for example during a battery wait on an earlier device.
            if (IsBlockedWithLogging($"update for device {deviceUpdateInfo.DeviceId}")) return;

            // Check battery status
            if (!await HasEnoughBatteryAsync(deviceUpdateInfo.DeviceId))
            {
                logger.LogDebug("[{DeviceId}] Don't have enough battery to execute DFU", deviceUpdateInfo.DeviceId);
                return;
            }

            // Find the policy for this device
            SilentUpdatePolicyInfo? policyInfo = null;

            // First try exact DeviceId match
            if (!deviceSilentUpdatePolicies.TryGetValue(deviceUpdateInfo.DeviceId, out policyInfo) &&
                !string.IsNullOrEmpty(deviceUpdateInfo.LensDeviceId) &&
                !deviceSilentUpdatePolicies.TryGetValue(deviceUpdateInfo.LensDeviceId, out policyInfo))
            {
                // Try fuzzy matching if exact match failed
                string? matchingKey = deviceSilentUpdatePolicies.Keys.FirstOrDefault(k =>
                    string.Equals(k, deviceUpdateInfo.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(deviceUpdateInfo.LensDeviceId) &&
                     string.Equals(k, deviceUpdateInfo.LensDeviceId, StringComparison.OrdinalIgnoreCase)));

                if (matchingKey != null)
                {
                    policyInfo = deviceSilentUpdatePolicies[matchingKey];
                }
            }

            if (policyInfo == null)
            {
                logger.LogWarning("Update failed - no policy found for device {DeviceId} (LensDeviceId: {LensDeviceId})", deviceUpdateInfo.DeviceId, deviceUpdateInfo.LensDeviceId);
                return;
            }

            // Check max attempts first
            if (policyInfo.AttemptCount >= SilentUpdateMaxAttemptsPerVersion)
            {
                logger.LogInformation("Update for device {DeviceId} has already been attempted {AttemptCount} times and won't be tried again",
                    deviceUpdateInfo.DeviceId, policyInfo.AttemptCount);

                // Mark it as not pending anymore since we're not going to try anymore
                policyInfo.SilentUpdatePending = false;
                return;
            }

            // Re-verify device still exists before attempting update (concurrency protection)
            var currentDeviceState = getDevice(deviceUpdateInfo.DeviceId);
            if (currentDeviceState == null)
            {
                logger.LogWarning("Cannot perform update - device {DeviceId} no longer found", deviceUpdateInfo.DeviceId);
                return;
            }

            // Check if device already has the target firmware version
            if (!string.IsNullOrEmpty(currentDeviceState.FirmwareVersion) &&
                !string.IsNullOrEmpty(policyInfo.TargetVersion) &&
                IsTargetVersionAlreadyInstalled(currentDeviceState.FirmwareVersion, policyInfo.TargetVersion))
            {
                logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} (target: {TargetVersion}) - marking update as completed",
                    deviceUpdateInfo.DeviceId, currentDeviceState.FirmwareVersion, policyInfo.TargetVersion);

                // Mark as completed and prevent further attempts
                policyInfo.SilentUpdatePending = false;
                policyInfo.AttemptCount = SilentUpdateMaxAttemptsPerVersion; // Prevent future attempts for this version
                return; // Skip executing the update
            }

            // Update attempt tracking
            policyInfo.LastAttempt = DateTime.UtcNow;

            // Only increment attempt count if not forced (forced updates don't count against attempt limit)
            if (!forceImmediate)
            {
                // With the maximum of 3, the third scheduled attempt brings the count to 3 and the
                // next check retires the policy.
                policyInfo.AttemptCount++;
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                if (forceImmediate)
                {
                    logger.LogInformation("Immediate update for device {DeviceId} to version {Version}, attempt {AttemptCount} of {MaxAttempts}",
                        deviceUpdateInfo.DeviceId, policyInfo.TargetVersion, policyInfo.AttemptCount, SilentUpdateMaxAttemptsPerVersion);
                }
                else
                {
                    logger.LogInformation("Update attempt {AttemptCount} of {MaxAttempts} for device {DeviceId} to version {Version}",
                        policyInfo.AttemptCount, SilentUpdateMaxAttemptsPerVersion, deviceUpdateInfo.DeviceId, policyInfo.TargetVersion);
                }
            }

            // Create DFU schedule request
            var scheduleDfuRequest = new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DeviceId = deviceUpdateInfo.DeviceId,
                FirmwareVersion = policyInfo.TargetVersion,
                IsTimeToExecuteDfu = true,
                PolicyRequested = true,
                SilentUpdate = true,
            };

            logger.LogDebug("Scheduling DFU execution for device {DeviceId}, RequestId={RequestId}, version={TargetVersion}",
                deviceUpdateInfo.DeviceId, scheduleDfuRequest.Id, policyInfo.TargetVersion);

            // Schedule DFU through callback
            scheduleDfu(scheduleDfuRequest);

            // Mark policy as not pending - wait for DfuCompletedEvent or DfuFailedToStartEvent
            policyInfo.SilentUpdatePending = false;

            logger.LogInformation("Update scheduled for device {DeviceId}, policy marked as not pending", deviceUpdateInfo.DeviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error trying to execute update for device {DeviceId} (LensDeviceId: {LensDeviceId})",
                deviceUpdateInfo.DeviceId, deviceUpdateInfo.LensDeviceId);
        }
    }

    public async Task<bool> HasEnoughBatteryAsync(string? deviceId)
    {
        double awaitBatteryUpdateRetryInSeconds = 0.5;
        TimeSpan maxWaitTime = TimeSpan.FromSeconds(10); // Maximum wait time
        DateTime startTime = DateTime.UtcNow;

        // This is polled every 0.5 s for at most 10 s, so there are about 20 polls. A null or
        // empty id never gets a battery entry, because UpdateBatterySufficiency ignores it. Null
        // throws from ContainsKey.
        while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId!))
        {
            // Check if we've exceeded the maximum wait time
            if (DateTime.UtcNow - startTime > maxWaitTime)
            {
                logger.LogWarning("Timeout waiting for battery status for device {DeviceId}, assuming sufficient", deviceId);
                // With no battery report at all, the update is allowed rather than blocked.
                return true; // Default to allowing update if timeout
            }

            await Task.Delay(TimeSpan.FromSeconds(awaitBatteryUpdateRetryInSeconds));
        }

        // The key was present at the loop test and Dispose is the only code shown that removes
        // entries, so this read relies on no Clear happening in between.
        return DeviceIdDfuBatterySufficiencyPairs[deviceId!];
    }


    /// <summary>
    /// Checks if the target firmware version is already installed on the device
    /// </summary>
    /// <param name="currentVersion">Current device firmware version</param>
    /// <param name="targetVersion">Target firmware version from policy</param>
    /// <returns>True if the target version is already installed</returns>
    public bool IsTargetVersionAlreadyInstalled(string currentVersion, string targetVersion)
    {
        try
        {
            // Trim "v" prefix from both versions for comparison
            var trimmedCurrent = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentVersion);
            var trimmedTarget = VersionsHelper.TrimPrecedingLetterVFromVersionString(targetVersion);

            // Compare versions - only an exact match means the update is not needed
            var comparison = VersionsHelper.Compare(trimmedCurrent, trimmedTarget);

            // Only equality counts as installed. A device that is newer than the target still gets
            // the target, so downgrades go ahead.
            if (comparison == 0)
            {
                logger.LogDebug("Device has exactly the requested firmware version: {CurrentVersion} matches {TargetVersion}",
                    currentVersion, targetVersion);
                return true;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                string direction = comparison > 0 ? "downgrade" : "upgrade";
                logger.LogDebug("Device firmware {Direction} will be allowed: current {CurrentVersion} to target {TargetVersion}",
                    direction, currentVersion, targetVersion);
            }

            return false;
        }
        catch (ArgumentException ex)
        {
            // If versions can't be compared (e.g., invalid format), assume update is needed
            logger.LogWarning(ex, "Failed to compare versions ({CurrentVersion} vs {TargetVersion}) - assuming different versions",
                currentVersion, targetVersion);
            // Versions that cannot be parsed are treated as different, which lets the update
            // proceed.
            return false;
        }
    }

    #endregion

    #region Policy Update Helpers
    
    private void HandleNonSilentPolicy(PoliciesUpdatePostponeChanged policyUpdate)
    {
        logger.LogInformation("Received postponable update policy for device {DeviceId}/{LensDeviceId}: Version={Version}, AllowUpdatePostponeTimes={AllowUpdatePostponeTimes}",
            policyUpdate.DeviceId, policyUpdate.LensDeviceId, policyUpdate.Version, policyUpdate.AllowUpdatePostponeTimes);

        // Remove any existing silent update policies for this device — try lens device id and device id
        deviceSilentUpdatePolicies.TryRemove(policyUpdate.LensDeviceId, out _);
        var device = getDevice(policyUpdate.DeviceId);
        if (device != null)
        {
            deviceSilentUpdatePolicies.TryRemove(device.DeviceId, out _);
            if (device.LensDeviceId != null)
                deviceSilentUpdatePolicies.TryRemove(device.LensDeviceId, out _);
        }

        // Publish event to allow other components (like automatic updates) to decide whether to postpone
        subscription.Publish(new PostponableFirmwareUpdateAvailable
        {
            DeviceId = policyUpdate.DeviceId,
            LensDeviceId = policyUpdate.LensDeviceId,
            Version = policyUpdate.Version,
            AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
        });

        logger.LogDebug("Published postponable firmware update notification for device {DeviceId}/{LensDeviceId}",
            policyUpdate.DeviceId, policyUpdate.LensDeviceId);
    }
    
    private async Task HandleSilentPolicyAsync(PoliciesUpdatePostponeChanged policyUpdate, bool isUseLatestPolicy)
    {
        // Find the device
        var deviceData = FindDeviceData(policyUpdate);
        if (deviceData == null)
        {
            logger.LogWarning("Cannot apply update policy - device not found using any matching: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                policyUpdate.DeviceId, policyUpdate.LensDeviceId);
            return;
        }

        // Determine target version
        string? targetVersion = policyUpdate.Version;
        if (isUseLatestPolicy)
        {
            targetVersion = await ResolveLatestVersionAsync(deviceData);
            // A failed or empty lookup of the latest version leaves any existing policy untouched.
            // An empty explicit version removes it instead.
            if (string.IsNullOrEmpty(targetVersion)) return;
        }

        if (string.IsNullOrEmpty(targetVersion))
        {
            logger.LogWarning("Cannot apply update policy with empty version for device {DeviceId}",
                deviceData.DeviceId);
            RemovePoliciesForDevice(deviceData.DeviceId, deviceData.LensDeviceId);
            return;
        }

        // Check if device already has the target version
        if (!string.IsNullOrEmpty(deviceData.FirmwareVersion) &&
            IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, targetVersion))
        {
            logger.LogInformation("Device {DeviceId} already has the {PolicyType} firmware version {CurrentVersion} (target: {TargetVersion}) - ignoring update policy",
                deviceData.DeviceId, isUseLatestPolicy ? "latest available" : "requested", deviceData.FirmwareVersion, targetVersion);
            // Existing policies are removed because the device already has the target, so a
            // leftover older policy cannot trigger a downgrade later.
            RemovePoliciesForDevice(deviceData.DeviceId, deviceData.LensDeviceId);
            return;
        }

        // Register the policy
        var policyKey = policyUpdate.LensDeviceId;
        var existingPolicy = deviceSilentUpdatePolicies.GetValueOrDefault(policyKey);

        // Reset attempt count when version changes, regardless of pending status
        // This ensures new versions always get attempted even if previous version failed max attempts
        bool isNewVersion = existingPolicy == null || 
            !string.Equals(existingPolicy.TargetVersion, targetVersion, StringComparison.OrdinalIgnoreCase);

        var policy = new SilentUpdatePolicyInfo
        {
            TargetVersion = targetVersion,
            SilentUpdatePending = true,
            LastAttempt = DateTime.MinValue,
            AttemptCount = isNewVersion ? 0 : (existingPolicy?.AttemptCount ?? 0),
            DeviceId = deviceData.DeviceId,
            LensDeviceId = deviceData.LensDeviceId,
            AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
        };

        RegisterPolicy(policyKey, deviceData, policy);

        logger.LogInformation("Registered device {LensDeviceId} for update to {PolicyType} version {Version} (Attempt count: {AttemptCount})",
            policyKey, isUseLatestPolicy ? "latest" : "specific", targetVersion, policy.AttemptCount);

        // Trigger immediate update if conditions are met
        await TryExecuteImmediateUpdateAsync(deviceData, policy);
    }

    private DeviceData? FindDeviceData(PoliciesUpdatePostponeChanged policyUpdate)
    {
        var deviceData = getDevice(policyUpdate.DeviceId);
        if (deviceData == null && !string.Equals(policyUpdate.DeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            deviceData = getDevice(policyUpdate.LensDeviceId);
            if (deviceData != null && logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Found device using LensDeviceId instead of DeviceId: {LensDeviceId}",
                    policyUpdate.LensDeviceId);
            }
        }

        if (deviceData == null)
        {
            // Log available devices to help diagnose issues
            var allDevices = getAllDevices();
            logger.LogWarning("Received update policy for device that couldn't be found directly: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                policyUpdate.DeviceId, policyUpdate.LensDeviceId);

            if (allDevices.Any())
            {
                logger.LogDebug("Available devices: {DeviceList}",
                    string.Join(", ", allDevices.Select(d => $"{d.DeviceId}/{d.LensDeviceId}")));

                // Try fuzzy matching as a last resort
                var possibleMatch = allDevices.FirstOrDefault(d =>
                    string.Equals(d.LensDeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(d.LensDeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(d.DeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(d.DeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase));

                if (possibleMatch != null)
                {
                    deviceData = possibleMatch;
                    logger.LogInformation("Found device with fuzzy matching: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                        possibleMatch.DeviceId, possibleMatch.LensDeviceId);
                }
            }
            else
            {
                logger.LogWarning("No devices are currently tracked by the DFU scheduler");
            }
        }

        return deviceData;
    }

    private async Task<string?> ResolveLatestVersionAsync(DeviceData deviceData)
    {
        logger.LogInformation("Processing 'use_latest=true' policy for device {DeviceId} (LensProductId: {LensProductId})",
            deviceData.DeviceId, deviceData.LensProductId);

        try
        {
            var targetVersion = (await firmwareVersionGetter.GetAvailableFirmwareVersions(deviceData.LensProductId)).Item2;
            if (string.IsNullOrEmpty(targetVersion))
            {
                logger.LogWarning("No firmware versions available for device {DeviceId} with product ID {LensProductId}",
                    deviceData.DeviceId, deviceData.LensProductId);
                return null;
            }

            logger.LogInformation("Latest available firmware for device {DeviceId} is version {LatestVersion}",
                deviceData.DeviceId, targetVersion);

            return targetVersion;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get latest available firmware version for device {DeviceId} with product ID {LensProductId}",
                deviceData.DeviceId, deviceData.LensProductId);
            return null;
        }
    }

    private void RegisterPolicy(string policyKey, DeviceData deviceData, SilentUpdatePolicyInfo policy)
    {
        // Store with multiple keys for better lookup flexibility
        deviceSilentUpdatePolicies[policyKey] = policy;

        // Also add with DeviceId as a key if it's different from policyKey
        if (!string.Equals(deviceData.DeviceId, policyKey, StringComparison.OrdinalIgnoreCase))
        {
            deviceSilentUpdatePolicies[deviceData.DeviceId] = policy;
        }

        // And also add with LensDeviceId if it's different from policyKey
        if (deviceData.LensDeviceId != null && !string.Equals(deviceData.LensDeviceId, policyKey, StringComparison.OrdinalIgnoreCase))
        {
            deviceSilentUpdatePolicies[deviceData.LensDeviceId] = policy;
        }
    }

    private async Task TryExecuteImmediateUpdateAsync(DeviceData deviceData, SilentUpdatePolicyInfo policy)
    {
        // If conditions are met, try to execute update immediately
        if (await HasEnoughBatteryAsync(deviceData.DeviceId) && !IsBlocked && policy.AttemptCount < SilentUpdateMaxAttemptsPerVersion)
        {
            logger.LogInformation("Immediately executing update for device {DeviceId} as all conditions are met", deviceData.DeviceId);

            var scheduleDfuRequest = new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DeviceId = deviceData.DeviceId,
                FirmwareVersion = policy.TargetVersion,
                IsTimeToExecuteDfu = true,
                PolicyRequested = true,
                SilentUpdate = true,
            };

            // Update attempt tracking
            policy.LastAttempt = DateTime.UtcNow;
            // An immediate attempt counts toward the limit, so this path can use up one of the
            // three attempts.
            policy.AttemptCount++;

            logger.LogInformation("Scheduling immediate update attempt {AttemptCount} of {MaxAttempts} for device {DeviceId} to version {Version}",
                policy.AttemptCount, SilentUpdateMaxAttemptsPerVersion, deviceData.DeviceId, policy.TargetVersion);

            // Schedule DFU immediately
            scheduleDfu(scheduleDfuRequest);

            policy.SilentUpdatePending = false;
        }
        else
        {
            string reason = GetBlockingReason(policy);
            logger.LogInformation("Update for device {DeviceId} postponed: {Reason}", deviceData.DeviceId, reason);

            // If attempts are left, the policy stays pending and the next event-driven check
            // retries it.
            if (policy.AttemptCount >= SilentUpdateMaxAttemptsPerVersion)
            {
                policy.SilentUpdatePending = false;
            }
        }
    }

    /// <summary>
    /// This mirrors IsBlockedWithLogging's precedence. When nothing else applies, battery is
    /// assumed to be the cause.
    /// </summary>
    private string GetBlockingReason(SilentUpdatePolicyInfo policy)
    {
        bool isInCall = blockingState.IsInCall;
        bool isLensDesktopUpdateInProgress = blockingState.IsLensDesktopUpdateInProgress;
        bool isAutomaticUpdaterBlocking;

        lock (statusLock)
        {
            isAutomaticUpdaterBlocking = automaticUpdaterBlocking;
        }

        if (isInCall || isAutomaticUpdaterBlocking)
            return "call in progress";
        if (isLensDesktopUpdateInProgress)
            return "Lens Desktop update in progress";
        if (policy.AttemptCount >= SilentUpdateMaxAttemptsPerVersion)
            return "maximum attempts reached";
        return "insufficient battery or unknown";
    }

    #endregion

    #region Testing-only Methods

    /// <summary>
    /// Sets policy for testing purposes
    /// </summary>
    internal void SetPolicyForTesting(string deviceId, SilentUpdatePolicyInfo policy)
    {
        // This sets only the given key, without the alias keys that RegisterPolicy adds.
        deviceSilentUpdatePolicies[deviceId] = policy;
    }

    /// <summary>
    /// Gets Lens Desktop update status for testing
    /// </summary>
    internal bool GetLensDesktopUpdateStatusForTesting() => blockingState.IsLensDesktopUpdateInProgress;

    #endregion
}
