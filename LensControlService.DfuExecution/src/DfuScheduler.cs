/*
 * Tracks attached devices and firmware-update (DFU) requests, and decides when each request starts
 * running. ScheduleDfu stores a request and then does one of two things. If the device is already
 * in a DFU state, it runs the request at once. Otherwise it publishes Scheduled and Preparing and
 * waits for AddDevice to see the device enter DFU mode. ExecuteDfu runs the request through a
 * DfuRequestHandler on a background task, writes the final status into the stepped-upgrade state
 * and then drops the request. Subscription events fill the firmware-target, postpone-policy and
 * stepped-upgrade maps, which CheckForSteppedUpgrades later reads to publish DfuStepSucceeded.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution;

/// <summary>
/// Shared by event handlers, callers and background DFU tasks, so all per-device and per-request
/// state lives in concurrent dictionaries.
/// </summary>
internal class DfuScheduler : IDisposable
{
    private readonly IServiceProvider serviceProvider;
    private readonly ISubscription subscription;
    private readonly ILogger<DfuScheduler> logger;
    private readonly ConstantsOptions constantsOptions;
    /// <summary>
    /// Once cancelled it cannot be reset, so after CancelAll every DFU started later gets an
    /// already-cancelled linked token.
    /// </summary>
    private readonly CancellationTokenSource cancelAllDfus = new();
    /// <summary>
    /// Keyed by request id; holds a request from scheduling until it fails to prepare or its
    /// background task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DfuData> dfuRequestIdToDfuData = new();
    /// <summary>
    /// Device ids match here ignoring case, while the two public dictionaries below use the default
    /// case-sensitive comparer.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> deviceIdToDeviceData = new(StringComparer.OrdinalIgnoreCase);
    private bool disposed;

    /// <summary>
    /// Latest firmware target per device, built from FirmwareUpdateRequestChanged events;
    /// ExecuteDfu takes the archive URL from it and UpdateSteppedUpgradeObjects takes the stepped
    /// versions list.
    /// </summary>
    public ConcurrentDictionary<string, FirmwareUpdateRequestedData> DeviceIdToFirmwareUpdateDataPairs { get; private set; } = new();

    /// <summary>
    /// Per-device stepped-upgrade state, added when a DFU starts, given its final status on
    /// termination, and removed on SteppedUpgradesTerminated.
    /// </summary>
    public ConcurrentDictionary<string, SteppedDfuExecutionState> DeviceIdToDfuExecuting { get; private set; } = new();

    public bool BlockDfu { get; set; }

    /// <summary>
    /// Keys are upper-cased with ToUpperInvariant by every reader and writer, so the flag matches
    /// whatever casing a device id arrives in.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdIgnorePolicyDfuAndUseReleaseChannel { get; set; } = new();

    public DfuScheduler(IServiceProvider serviceProvider, ISubscription subscription, ConstantsOptions constantsOptions)
    {
        this.serviceProvider = serviceProvider;
        this.subscription = subscription;
        this.constantsOptions = constantsOptions;
        logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DfuScheduler>();
        // Each handler is registered as blocking, so the subscription runs it when the event is
        // delivered.
        subscription.RegisterBlocking<FirmwareUpdateRequestChanged>(HandleFirmwareUpdateRequestChanged);
        subscription.RegisterBlocking<DeviceUpdatedFromProductCatalog>(CheckForSteppedUpgrades);
        subscription.RegisterBlocking<SteppedUpgradesTerminated>(HandleSteppedUpgradesTerminated);
        subscription.RegisterBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChanged);
    }

    public IReadOnlyList<DeviceData> GetAllDevices() => deviceIdToDeviceData.Values.ToList();

    /// <summary>
    /// Called only when an entry exists; it changes that entry's fields in place rather than
    /// replacing the object.
    /// </summary>
    private void HandleFirmwareUpdateRequestUpdated(FirmwareUpdateRequestChanged firmwareInfo)
    {
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].Version = firmwareInfo.Version;
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].ArchiveUrl = firmwareInfo.ArchiveUrl;
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].SteppedVersionsList = firmwareInfo.SteppedVersionsList;
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].IsExplicitVersion = firmwareInfo.IsExplicitTarget;
    }

    internal void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged policyUpdate)
    {
        // The newest event wins; a later event for the same device overwrites the flag with its
        // value.
        DeviceIdIgnorePolicyDfuAndUseReleaseChannel.AddOrUpdate(
            policyUpdate.DeviceId.ToUpperInvariant(),
            policyUpdate.IgnorePolicyDfuAndUseReleaseChannel,
            (key, oldValue) => policyUpdate.IgnorePolicyDfuAndUseReleaseChannel);
    }

    private void HandleFirmwareUpdateRequestChanged(FirmwareUpdateRequestChanged firmwareInfo)
    {
        // Either the existing entry is updated or a new one is added; both paths copy the same
        // four fields from the event.
        if (DeviceIdToFirmwareUpdateDataPairs.ContainsKey(firmwareInfo.DeviceId))
        {
            HandleFirmwareUpdateRequestUpdated(firmwareInfo);
        }
        else
        {
            DeviceIdToFirmwareUpdateDataPairs.TryAdd(
                firmwareInfo.DeviceId,
                new FirmwareUpdateRequestedData { Version = firmwareInfo.Version, ArchiveUrl = firmwareInfo.ArchiveUrl, SteppedVersionsList = firmwareInfo.SteppedVersionsList, IsExplicitVersion = firmwareInfo.IsExplicitTarget });
        }
    }

    public void ScheduleDfu(ScheduleDfuRequested dfuRequest)
    {
        var device = GetDevice(dfuRequest.DeviceId);
        // Base status shared by every outcome below; each publish copies it with `with`, so this
        // instance is never changed.
        var published = new DfuStatusChanged { DfuRequestId = dfuRequest.Id, DeviceId = dfuRequest.DeviceId, SteppedVersionsList = dfuRequest.SteppedVersionsList };
        if (device == null)
        {
            logger.LogWarning("[{DfurequestDeviceid}] Device could not be found.", dfuRequest.DeviceId);
            PublishDfuStatusChanged(published with { ScheduleStatus = DfuStatus.Failed, FailedToStartStatus = DfuFailedToStartEvents.DeviceNotFound, DfuFileDownloadStatus = DownloadStatus.Failed, SteppedVersionsList = dfuRequest.SteppedVersionsList });
            return;
        }

        var previousDfu = FindDfuData(dfuRequest.DeviceId);
        if (previousDfu != null)
        {
            // A silent request for a device that already has a request publishes nothing and never
            // fails; at most it changes the stored firmware version.
            if (dfuRequest.SilentUpdate)
            {
                logger.LogInformation("Update request for device {DeviceId} will use existing scheduled DFU",
                    dfuRequest.DeviceId);
                if (!string.IsNullOrEmpty(dfuRequest.FirmwareVersion))
                {
                    // For example, a stored version "1.2" and a new "1.3" give a stored request
                    // for "1.3"; an empty new version leaves "1.2".
                    if (string.IsNullOrEmpty(previousDfu.Request.FirmwareVersion) || dfuRequest.FirmwareVersion != previousDfu.Request.FirmwareVersion)
                    {
                        logger.LogInformation("Updating scheduled DFU for {DeviceId} with firmware version {FirmwareVersion}", dfuRequest.DeviceId, dfuRequest.FirmwareVersion);
                        // Request is a record, so the stored request is replaced by a copy rather
                        // than edited.
                        previousDfu.Request = previousDfu.Request with
                        {
                            FirmwareVersion = dfuRequest.FirmwareVersion
                        };
                    }
                }

                return;
            }

            logger.LogDebug("DFU for Device with id {DeviceId} is already scheduled", dfuRequest.DeviceId);
            PublishDfuStatusChanged(published with { ScheduleStatus = DfuStatus.Failed, FailedToStartStatus = DfuFailedToStartEvents.DeviceAlreadyScheduled, LensProductId = device.LensProductId, LensDeviceId = device.LensDeviceId, SteppedVersionsList = dfuRequest.SteppedVersionsList });
            return;
        }

        // The PID list is static on ConstantsOptions, not read from the injected options instance.
        var isPidInImplicitUpdatePolicyExceptionList = false;
        if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(device?.Pid))
        {
            isPidInImplicitUpdatePolicyExceptionList = true;

            logger.LogInformation("Device {DeviceId} with PID {Pid} should ignore implicit policy.", device?.DeviceId,
                device?.Pid);
        }

        // Both the postpone flag and the PID exception must hold; such a device gets a status of
        // Executed with the exclusion reason, and no request is stored.
        if (DeviceIdIgnorePolicyDfuAndUseReleaseChannel.TryGetValue(dfuRequest.DeviceId.ToUpperInvariant(), out var ignorePolicy) && ignorePolicy && isPidInImplicitUpdatePolicyExceptionList)
        {
            PublishDfuStatusChanged(published with { ScheduleStatus = DfuStatus.Executed, FailedToStartStatus = DfuFailedToStartEvents.DeviceExcludedFromImplicitPolicy, LensProductId = device.LensProductId, LensDeviceId = device.LensDeviceId, SteppedVersionsList = dfuRequest.SteppedVersionsList });
            return;
        }

        var dfuData = new DfuData
        {
            Request = dfuRequest,
            DeviceData = device,
            StatusChange = published
        };

        // The request must be stored before ExecuteDfu, which looks it up by device id and would
        // do nothing if it were missing.
        dfuRequestIdToDfuData[dfuRequest.Id] = dfuData;
        // A device already in DfuMode, FirmwareUpdating or Dfu starts at once; any other state
        // waits for AddDevice to report entry into DFU mode, which AttachedDevice makes on the
        // Preparing status (PreparingToDfu, then Dfu).
        if (device.State != DeviceState.DfuMode && device.State != DeviceState.FirmwareUpdating && device.State != DeviceState.Dfu)
        {
            // Kept on dfuData so the later Executing status in ExecuteDfu builds on these fields.
            dfuData.StatusChange = published with { ScheduleStatus = DfuStatus.Scheduled, LensProductId = device.LensProductId, LensDeviceId = device.LensDeviceId, SteppedVersionsList = dfuRequest.SteppedVersionsList };
            PublishDfuStatusChanged(dfuData.StatusChange);
            PublishDfuStatusChanged(dfuData.StatusChange with { ScheduleStatus = DfuStatus.Preparing });
        }
        else
        {
            ExecuteDfu(device.DeviceId);
        }
    }

    /// <summary>
    /// Ends a pending request whose preparation failed: it publishes Failed with
    /// PrepareForDfuFailed and drops the request, so a later entry into DFU mode starts nothing.
    /// </summary>
    public void PreparingForDfuFailedStatusUpdate(string deviceId)
    {
        var dfuExecution = FindDfuData(deviceId);
        if (dfuExecution == null)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("[{DeviceId}] Device not found. Can not change state to Failed", deviceId);
            }

            return;
        }

        var device = dfuExecution.DeviceData;

        dfuExecution.StatusChange = dfuExecution.StatusChange with { ScheduleStatus = DfuStatus.Failed, FailedToStartStatus = DfuFailedToStartEvents.PrepareForDfuFailed };
        PublishDfuStatusChanged(dfuExecution.StatusChange);
        dfuRequestIdToDfuData.TryRemove(dfuExecution.Request.Id, out _);
    }

    public void AddDevice(DeviceData deviceData)
    {
        // The previous state must be read before the new data overwrites the entry, because
        // DeviceEnteredDfuMode compares old and new.
        deviceIdToDeviceData.TryGetValue(deviceData.DeviceId, out var existingDevice);
        var previousState = existingDevice?.State;

        DeviceIdIgnorePolicyDfuAndUseReleaseChannel.TryGetValue(deviceData.DeviceId.ToUpperInvariant(), out var ignoreImplicitPolicy);

        var isPidInImplicitUpdatePolicyExceptionList = false;
        if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(deviceData?.Pid))
        {
            isPidInImplicitUpdatePolicyExceptionList = true;

            logger.LogInformation("Device {DeviceId} with PID {Pid} should ignore implicit policy.", deviceData?.DeviceId,
                deviceData?.Pid);
        }

        deviceIdToDeviceData[deviceData.DeviceId] = deviceData;
        // A device first seen has no previous state, so it never counts as entering DFU mode; a
        // pending request starts only on a later state change.
        if (DeviceEnteredDfuMode(previousState, deviceData.State) && !ignoreImplicitPolicy && !isPidInImplicitUpdatePolicyExceptionList)
        {
            ExecuteDfu(deviceData.DeviceId);
        }

        // A SteelDriveDfu device in DfuMode with no pending or running request is reported as
        // stuck.
        if (deviceData.State == DeviceState.DfuMode && deviceData.DfuProtocol == DeviceDfuProtocol.SteelDriveDfu && FindDfuData(deviceData.DeviceId) == null)
        {
            subscription?.Publish(new DeviceStuckInDfu
            {
                DeviceId = deviceData.DeviceId
            });
        }
    }

    public void RemoveDevice(string deviceId)
    {
        // Pending requests for the device stay in dfuRequestIdToDfuData.
        deviceIdToDeviceData.Remove(deviceId, out _);
    }

    public DeviceData? GetDevice(string deviceId)
    {
        if (deviceIdToDeviceData.TryGetValue(deviceId, out var deviceData))
        {
            return deviceData;
        }

        return null;
    }

    public void CancelAll()
    {
        cancelAllDfus.Cancel();
    }

    /// <summary>
    /// An unknown or already finished request id is ignored.
    /// </summary>
    public void Cancel(Guid dfuRequestId)
    {
        if (dfuRequestIdToDfuData.TryGetValue(dfuRequestId, out var dfuData))
        {
            dfuData.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// The pending or running request for a device, matched by device id ignoring case as
    /// deviceIdToDeviceData matches it; null if there is none.
    /// </summary>
    private DfuData? FindDfuData(string deviceId) =>
        dfuRequestIdToDfuData.Values.FirstOrDefault(dfu => string.Equals(dfu.Request.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

    private void ExecuteDfu(string deviceId)
    {
        var skipStep = false;
        // Does nothing if no request for this device exists.
        var dfuData = FindDfuData(deviceId);
        if (dfuData == null)
        {
            return;
        }
        // Uses the device data stored when the request was scheduled, not the latest data from
        // AddDevice.
        var device = dfuData.DeviceData;
        var dfuType = dfuData.Request.DfuType;
        // A language change skips the stepped-upgrade logic and does not take the archive URL
        // below.
        if (!string.IsNullOrWhiteSpace(dfuData.Request.LanguageId))
        {
            logger.LogInformation("Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}, skipping stepped upgrades", device.DeviceId, dfuData.Request.FirmwareVersion, dfuData.Request.LanguageId);
            skipStep = true;
        }

        dfuData.StatusChange = dfuData.StatusChange with { ScheduleStatus = DfuStatus.Executing, LensProductId = device.LensProductId, LensDeviceId = device.LensDeviceId };
        // An explicit FirmwareUrl in the request always takes precedence over the archive URL from
        // the firmware update request, which is only the archive of that request's version.
        if (string.IsNullOrEmpty(dfuData.Request.FirmwareUrl) && !skipStep &&
            DeviceIdToFirmwareUpdateDataPairs.TryGetValue(device.DeviceId, out var firmwareInfo) &&
            (string.IsNullOrEmpty(dfuData.Request.FirmwareVersion) || dfuData.Request.FirmwareVersion == firmwareInfo.Version))
        {
            // This writes the URL into the stored request object itself, so the handler created
            // below sees it.
            dfuData.Request.FirmwareUrl = firmwareInfo.ArchiveUrl;
        }
        PublishDfuStatusChanged(dfuData.StatusChange);

        // Not awaited, so ExecuteDfu returns once Executing is published and the DFU runs in the
        // background.
        Task.Run(async () =>
        {
            // The token is cancelled by either Cancel for this request or CancelAll.
            var dfuCancelToken = CancellationTokenSource.CreateLinkedTokenSource(dfuData.Cancellation.Token, cancelAllDfus.Token);
            logger.LogTrace("DFU Data is {@dfuData}", dfuData);
            var requestHandler = new DfuRequestHandler(serviceProvider, subscription, dfuData, dfuCancelToken, constantsOptions);
            // Must run before the handler finishes, because HandleDfuTerminated only updates an
            // entry that already exists.
            UpdateSteppedUpgradeObjects(deviceId, dfuData.StatusChange, dfuType, skipStep);
            
            DfuStatus terminationStatus = await requestHandler.ExecuteDfuRequest();
            HandleDfuTerminated(terminationStatus, deviceId);
            // The request is removed only after the termination status is recorded, so FindDfuData
            // keeps reporting the device as busy until then.
            dfuRequestIdToDfuData.TryRemove(dfuData.Request.Id, out _);
        });
    }

    private bool DeviceEnteredDfuMode(DeviceState? previousState, DeviceState currentState)
    {
        // BootMode or ApplicationUpdateMode to DfuMode, and PreparingToDfu to Dfu (the states that
        // AttachedDevice sets), count as entering DFU mode.
        if (previousState.HasValue && (previousState.Value == DeviceState.BootMode || previousState.Value == DeviceState.ApplicationUpdateMode) && currentState == DeviceState.DfuMode)
        {
            return true;
        }

        // A nullable comparison; it is false when there is no previous state.
        if (previousState == DeviceState.PreparingToDfu && currentState == DeviceState.Dfu)
        {
            return true;
        }

        return false;
    }

    private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
    {
        subscription?.Publish(currentStatus);
    }

    private void CheckForSteppedUpgrades(DeviceUpdatedFromProductCatalog deviceUpdated)
    {
        // Acts only when the product catalog confirmed the reported version against the cloud.
        if (string.IsNullOrEmpty(deviceUpdated.FirmwareVersion) || !deviceUpdated.DidMatchFirmwareVersionToCloud)
        {
            return;
        }

        var deviceId = deviceUpdated.DeviceId;

        bool retrievedFileCheckStatus = DeviceIdToDfuExecuting.TryGetValue(deviceId, out var deviceToCheck);
        DeviceIdToFirmwareUpdateDataPairs.TryGetValue(deviceId, out var firmware);
        if (!retrievedFileCheckStatus || deviceToCheck == null || firmware == null)
        {
            return;
        }

        // A step counts as succeeded only after a completed non-recovery, non-language DFU; the
        // event reports the last stepped version as the target, or "" if the list is empty.
        if (!deviceToCheck.IsLanguageUpdate && deviceToCheck.DFUStatus.ScheduleStatus == DfuStatus.Executed && deviceToCheck.DfuType != DfuExecutionType.RecoveryDfu)
        {
            subscription.Publish(new DfuStepSucceeded
            {
                DeviceId = deviceId,
                Pid = deviceUpdated.Pid,
                CurrentVersion = deviceUpdated.FirmwareVersion,
                TargetVersion = deviceToCheck.SteppedVersionsList.LastOrDefault(""),
                IsExplicitVersion = firmware.IsExplicitVersion == "true",
                DeviceData = deviceUpdated.DeviceData
            });
        }
    }

    public void HandleDfuTerminated(DfuStatus terminationStatus, string deviceId)
    {
        // If the device has no stepped-upgrade entry, the termination status is dropped.
        bool retrievedFileCheckStatus = DeviceIdToDfuExecuting.TryGetValue(deviceId, out var terminatedDevice);

        if (retrievedFileCheckStatus && terminatedDevice != null)
        {
            // The state is a record, so a copy with a new nested status replaces the stored one.
            terminatedDevice = terminatedDevice with
            {
                DFUStatus = terminatedDevice.DFUStatus with
                {
                    ScheduleStatus = terminationStatus
                }
            };

            DeviceIdToDfuExecuting[deviceId] = terminatedDevice;
        }
    }

    public void HandleSteppedUpgradesTerminated(SteppedUpgradesTerminated device)
    {
        DeviceIdToDfuExecuting.TryRemove(device.DeviceId, out _);
    }

    /// <summary>
    /// Creates the device's stepped-upgrade entry only when a firmware target exists for it, then
    /// sets the entry's status to the given one.
    /// </summary>
    public void UpdateSteppedUpgradeObjects(string deviceId, DfuStatusChanged dfuStatus, DfuExecutionType dfuType,
        bool isLanguageUpdate)
    {
        bool retrievedTarget = DeviceIdToFirmwareUpdateDataPairs.TryGetValue(deviceId, out var target);

        if (retrievedTarget)
        {
            // TryAdd keeps an existing entry, so type, language flag and stepped list from an
            // earlier DFU stay; only the status below is replaced.
            DeviceIdToDfuExecuting.TryAdd(deviceId, new SteppedDfuExecutionState
            {
                DeviceId = deviceId,
                DfuType = dfuType,
                IsLanguageUpdate = isLanguageUpdate,
                SteppedVersionsList = target.SteppedVersionsList
            });

            bool retrievedFileCheckStatus = DeviceIdToDfuExecuting.TryGetValue(deviceId, out var deviceToUpdate);
            if (retrievedFileCheckStatus && deviceToUpdate != null)
            {
                DeviceIdToDfuExecuting[deviceId] = deviceToUpdate with
                {
                    DFUStatus = dfuStatus
                };
            }
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A second call does nothing. The first call cancels all running DFUs before disposing their
    /// shared source, and it also disposes the subscription passed into the constructor.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            cancelAllDfus?.Cancel();
            cancelAllDfus?.Dispose();
            subscription?.Dispose();
        }

        disposed = true;
    }
}
