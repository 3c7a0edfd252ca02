/*
 * Tracks how often each device's firmware update has been postponed and until when, persists that
 * map through IObjectDatabase, and uses it to decide when an update must stop waiting. Policy
 * changes reset counts, postpone requests raise them and arm rechecks, and ExecuteOverduePostpones
 * forces scheduling once a positive limit is used up and the wait has ended. Before a forced
 * attempt the entry is copied into PendingDfuPostponeData and the device is flagged in
 * DevicesWithActiveDfu, which HandleDfuSucceeded or HandleDfuFailed clear later. While that flag
 * is set, postpone requests are ignored, and all background work runs through TasksTracker.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation
{
    internal sealed class PostponeDfuManager
    {
        /// <summary>
        /// Sentinel in AllowedNumberOfPostpones meaning no cap; both limit checks also treat 0 as
        /// no cap, so only a positive value can force an update.
        /// </summary>
        private const int UnlimitedPostpones = -1;

        private readonly ILogger logger;
        private readonly IObjectDatabase database;
        private readonly ITaskHelper taskHelper;
        /// <summary>
        /// Length of one postpone window, used both for the new finish time and for the recheck
        /// delay.
        /// </summary>
        private readonly double postponeDfuInHours;
        private readonly string databaseKeyDirectory;
        private readonly string postponeDfuKeyName;
        private readonly TasksTracker tasksTracker;

        public PostponeDfuManager(ILogger logger, IObjectDatabase database, ITaskHelper taskHelper, IOptions<DfuOptions> dfuOptions, string postponeDfuKeyName, string databaseKeyDirectory, TasksTracker tasksTracker)
        {
            this.logger = logger;
            this.database = database;
            this.taskHelper = taskHelper;
            this.postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
            this.databaseKeyDirectory = databaseKeyDirectory;
            this.postponeDfuKeyName = postponeDfuKeyName;
            this.tasksTracker = tasksTracker;

            // Loaded once here; when Read returns null the map starts empty and the first Save
            // creates the record.
            PostponeDataPairs = database.Read<ConcurrentDictionary<string, PostponeUpdateData>>(postponeDfuKeyName, databaseKeyDirectory) ?? [];

            // Initialize state tracking for DFU failure handling
            PendingDfuPostponeData = new ConcurrentDictionary<string, PostponeUpdateData>();
            // Save never writes either tracking map, so both start empty on each construction.
            DevicesWithActiveDfu = new ConcurrentDictionary<string, bool>();
        }

        /// <summary>
        /// Per-device postpone state keyed by device ID; the code here replaces entries with new
        /// PostponeUpdateData objects instead of changing them, and this is the only map Save
        /// persists.
        /// </summary>
        public ConcurrentDictionary<string, PostponeUpdateData> PostponeDataPairs { get; }

        /// <summary>
        /// Stores postpone data saved before DFU attempts for restoration on failure.
        /// Maps device ID to postpone state that was saved before scheduling DFU.
        /// </summary>
        public ConcurrentDictionary<string, PostponeUpdateData> PendingDfuPostponeData { get; }

        /// <summary>
        /// Tracks which devices have active DFU attempts in progress.
        /// Used to prevent concurrent DFU attempts for the same device.
        /// </summary>
        public ConcurrentDictionary<string, bool> DevicesWithActiveDfu { get; }

        public void Save()
        {
            // Writes the whole map, not just the changed entry, under the key and directory given
            // at construction.
            database.Save(PostponeDataPairs, postponeDfuKeyName, databaseKeyDirectory);
        }

        /// <summary>
        /// Re-arms waits for postpones still running, for example after a restart: each entry whose
        /// finish time is now or later gets a background wait for the remaining time plus one
        /// second, then startDfuCheckNow runs for that device. With a finish at 10:00:00 and now at
        /// 09:30:00 the wait is 30 minutes 1 second. Entries with no finish time or one already
        /// past are only logged.
        /// </summary>
        public void RestartWaitingForUnfinishedPostpones(Action<string> startDfuCheckNow, CancellationToken cancellationToken)
        {
            foreach (var (deviceId, postponeOnPolicy) in PostponeDataPairs)
            {
                if (postponeOnPolicy.DateWhenPostponeFinishes != null && postponeOnPolicy.DateWhenPostponeFinishes >= DateTime.UtcNow)
                {
                    // The extra second puts the recheck strictly after the finish time instead of
                    // at it.
                    var recheckAfter = postponeOnPolicy.DateWhenPostponeFinishes.Value - DateTime.UtcNow + TimeSpan.FromSeconds(1);
                    tasksTracker.Run(async () =>
                    {
                        try
                        {
                            // If the token is cancelled during the delay, startDfuCheckNow is not
                            // called and the cancellation is only logged.
                            await taskHelper.Delay(recheckAfter, cancellationToken);
                            startDfuCheckNow(deviceId);
                        }
                        catch (OperationCanceledException)
                        {
                            logger.LogTrace("Canceling restarting unfinished postpones, shuting down");
                        }
                    });
                    continue;
                }

                logger.LogTrace("[{DeviceId:l}] has no ongoing postpones", deviceId);
            }
        }

        /// <summary>
        /// Handles successful DFU completion by cleaning up tracking data.
        /// Should be called when DFU has been scheduled (not postponed) and completes successfully.
        /// </summary>
        /// <param name="deviceId">The device ID that completed DFU successfully</param>
        public void HandleDfuSucceeded(string deviceId)
        {
            // Remove from pending DFU tracking as DFU completed successfully
            PendingDfuPostponeData.TryRemove(deviceId, out _);
            DevicesWithActiveDfu.TryRemove(deviceId, out _);

            // PostponeDataPairs is neither changed nor saved here, so the entry keeps its count
            // and finish time.
            logger.LogDebug("[{DeviceId}] DFU succeeded - cleared pending postpone state and active DFU flag", deviceId);
        }

        /// <summary>
        /// Handles DFU failure by restoring postpone data to pre-DFU state.
        /// Should be called when DFU fails after being scheduled (not during postpone).
        /// </summary>
        /// <param name="deviceId">The device ID for which DFU failed</param>
        public void HandleDfuFailed(string deviceId)
        {
            // Remove from active DFU tracking
            DevicesWithActiveDfu.TryRemove(deviceId, out _);

            // Restore postpone data from pre-DFU save
            if (PendingDfuPostponeData.TryRemove(deviceId, out var savedState))
            {
                // Restore the postpone state to what it was before DFU attempt
                PostponeDataPairs.AddOrUpdate(
                    deviceId,
                    _ => savedState,
                    (_, _) => savedState
                );

                // Persist the restored state to database
                Save();

                // The restored object is the copy made in ExecuteOverduePostpones, so the entry
                // again has its limit used up and a past finish time and is picked up by a later
                // ExecuteOverduePostpones run.
                logger.LogInformation("[{DeviceId}] DFU failed - restored postpone state (NumberOfPostpones={NumberOfPostpones}, DateWhenPostponeFinishes={DateWhenPostponeFinishes})",
                    deviceId, savedState.NumberOfPostpones, savedState.DateWhenPostponeFinishes);
            }
            else
            {
                // No copy means none was stored for the device or an earlier success or failure
                // call already took it; the active flag above is still cleared.
                logger.LogDebug("[{DeviceId}] DFU failed but no pending postpone state to restore", deviceId);
            }
        }

        /// <summary>
        /// Checks if DFU is currently active for the specified device.
        /// </summary>
        /// <param name="deviceId">The device ID to check</param>
        /// <returns>True if DFU is active for the device, false otherwise</returns>
        public bool IsDfuActiveForDevice(string deviceId)
        {
            return DevicesWithActiveDfu.ContainsKey(deviceId);
        }

        /// <summary>
        /// Clears the postpone status for a specific device by resetting the postpone count
        /// and finish date. This allows the device to be requested for postpone again after
        /// operations like hard reset or event hub restart.
        /// </summary>
        /// <param name="deviceId">The device ID for which to clear postpone status</param>
        public void ClearPostponeStatusForDevice(string deviceId)
        {
            // Devices with no entry are left alone and nothing is saved.
            if (!PostponeDataPairs.TryGetValue(deviceId, out var postponeData))
            {
                logger.LogDebug("[{DeviceId}] ClearPostponeStatusForDevice called but no existing postpone data found", deviceId);
                return;
            }

            logger.LogInformation("[{DeviceId}] Clearing postpone status (was: NumberOfPostpones={NumberOfPostpones}, AllowedPostpones={AllowedNumberOfPostpones}, DateWhenPostponeFinishes={DateWhenPostponeFinishes})",
                deviceId, postponeData.NumberOfPostpones, postponeData.AllowedNumberOfPostpones, postponeData.DateWhenPostponeFinishes);

            // Only the count and finish time reset; policy fields carry over, and
            // SteppedVersionsList is copied into a new list so the new entry does not share it
            // with the old one.
            var cleared = new PostponeUpdateData
            {
                NumberOfPostpones = 0,
                DateWhenPostponeFinishes = null,
                AllowedNumberOfPostpones = postponeData.AllowedNumberOfPostpones,
                UseLatest = postponeData.UseLatest,
                Version = postponeData.Version,
                ArchiveUrl = postponeData.ArchiveUrl,
                SilentUpdateProcessed = postponeData.SilentUpdateProcessed,
                ReleaseNotesUrl = postponeData.ReleaseNotesUrl,
                IsExplicitTarget = postponeData.IsExplicitTarget,
                SteppedVersionsList = postponeData.SteppedVersionsList.ToList(),
                IgnorePolicyDfuAndUseReleaseChannel = postponeData.IgnorePolicyDfuAndUseReleaseChannel
            };

            PostponeDataPairs[deviceId] = cleared;
            Save();
        }

        /// <summary>
        /// Compares only the five fields UpdatePostponeData stores from a policy; null incoming
        /// strings count as empty to match the ?? string.Empty used when storing, so a null Version
        /// against a stored "" is a match. IgnorePolicyDfuAndUseReleaseChannel is not compared, so
        /// a change in that flag alone keeps the existing entry.
        /// </summary>
        public static bool IsSamePolicy(PoliciesUpdatePostponeChanged incomingPolicy, PostponeUpdateData currentPolicy)
        {
            return currentPolicy.ReleaseNotesUrl == (incomingPolicy.ReleaseNotesUrl ?? string.Empty)
                && currentPolicy.UseLatest == incomingPolicy.UseLatest
                && currentPolicy.AllowedNumberOfPostpones == incomingPolicy.AllowUpdatePostponeTimes
                && currentPolicy.ArchiveUrl == (incomingPolicy.ArchiveUrl ?? string.Empty)
                && currentPolicy.Version == (incomingPolicy.Version ?? string.Empty);
        }

        /// <summary>
        /// A new device or any change in the compared fields yields a fresh entry with zero
        /// postpones and no finish time, while an identical policy keeps the existing entry and its
        /// running count. For example, raising AllowUpdatePostponeTimes from 3 to 5 after two
        /// postpones restarts the count at 0 of 5.
        /// </summary>
        public void UpdatePostponeData(PoliciesUpdatePostponeChanged policyChanged)
        {
            // Rejected before the map is touched, so the stored entry and its count stay as they
            // were.
            if (policyChanged.UseLatest == false && string.IsNullOrWhiteSpace(policyChanged.Version))
            {
                logger.LogWarning("[{DeviceId}] Ignoring policy update: explicit version required when UseLatest == false", policyChanged.DeviceId);
                return;
            }

            // Set inside the factories so that Save runs only when a new object went into the map;
            // an identical policy causes no write.
            var updated = false;

            PostponeDataPairs.AddOrUpdate(
                policyChanged.DeviceId,
                addValueFactory: _ =>
                {
                    updated = true;
                    return new PostponeUpdateData
                    {
                        NumberOfPostpones = 0,
                        DateWhenPostponeFinishes = null,
                        AllowedNumberOfPostpones = policyChanged.AllowUpdatePostponeTimes,
                        UseLatest = policyChanged.UseLatest,
                        Version = policyChanged.Version ?? string.Empty,
                        ArchiveUrl = policyChanged.ArchiveUrl ?? string.Empty,
                        ReleaseNotesUrl = policyChanged.ReleaseNotesUrl ?? string.Empty,
                        IgnorePolicyDfuAndUseReleaseChannel = policyChanged.IgnorePolicyDfuAndUseReleaseChannel
                    };
                },
                updateValueFactory: (_, existing) =>
                {
                    bool isSamePolicy = IsSamePolicy(policyChanged, existing);
                    if (isSamePolicy)
                    {
                        return existing;
                    }
                    else
                    {
                        updated = true;
                        return new PostponeUpdateData
                        {
                            NumberOfPostpones = 0,
                            DateWhenPostponeFinishes = null,
                            AllowedNumberOfPostpones = policyChanged.AllowUpdatePostponeTimes,
                            UseLatest = policyChanged.UseLatest,
                            Version = policyChanged.Version ?? string.Empty,
                            ArchiveUrl = policyChanged.ArchiveUrl ?? string.Empty,
                            ReleaseNotesUrl = policyChanged.ReleaseNotesUrl ?? string.Empty,
                            IgnorePolicyDfuAndUseReleaseChannel = policyChanged.IgnorePolicyDfuAndUseReleaseChannel
                        };
                    }
                }
            );

            if (updated)
            {
                Save();
            }
        }

        /// <summary>
        /// Passes both versions through VersionsHelper.TrimPrecedingLetterVFromVersionString and
        /// treats a Compare result of 0 as already on the requested firmware; an older or newer
        /// device version returns false.
        /// </summary>
        private bool HasDeviceAlreadyRequestedFirmwareAndLog(DeviceData currentDeviceData, PostponeUpdateData postponeDataForCurrentDevice)
        {
            var currentFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion);
            var postponeFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(postponeDataForCurrentDevice.Version);

            if (VersionsHelper.Compare(currentFirmwareVersion, postponeFirmwareVersion) == 0)
            {
                logger.LogInformation("[{DeviceId}] Device already has the firmware version {CurrentVersion} requested for update - skipping DFU scheduling", currentDeviceData.DeviceId, currentDeviceData.FirmwareVersion);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records one postpone request and decides the next step. The count goes up by one (a
        /// first request creates an entry with count 1 and no UseLatest), and the finish time moves
        /// to now plus the postpone window. If a positive limit is now exceeded, the update is
        /// scheduled at once; otherwise a delayed recheck is armed, the map is saved and an
        /// immediate check also runs. With 3 allowed, the fourth request makes the count 4 &gt; 3
        /// and triggers scheduling.
        /// </summary>
        public void HandlePostponedDfuRequested(
            PostponeDFURequested requested,
            Func<string, Task> startDfuCheckNow,
            Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync,
            CancellationToken gracefulShutdownToken)
        {
            var currentStatus = PostponeDataPairs.TryGetValue(requested.DeviceId, out var existingData)
                ? $"NumberOfPostpones={existingData.NumberOfPostpones}, AllowedPostpones={existingData.AllowedNumberOfPostpones}, DateWhenPostponeFinishes={existingData.DateWhenPostponeFinishes}"
                : "no existing postpone data";

            logger.LogDebug("[{DeviceId}] HandlePostponedDfuRequested called (current state: {CurrentState}, ActiveDfu={IsActiveDfu})",
                requested.DeviceId, currentStatus, IsDfuActiveForDevice(requested.DeviceId));

            // Check if DFU is already in progress - reject postpone request to prevent concurrent DFU attempts
            if (IsDfuActiveForDevice(requested.DeviceId))
            {
                logger.LogInformation("[{DeviceId}] Ignoring postpone request - DFU is currently in progress for this device", requested.DeviceId);
                return;
            }

            // One timestamp shared by both factories, so the stored finish time does not depend on
            // which factory runs.
            var nowPlus = DateTime.UtcNow.AddHours(postponeDfuInHours);
            // The update factory builds a new object and copies SteppedVersionsList so that the
            // new entry does not share the old list.
            var updatedEntry = PostponeDataPairs.AddOrUpdate(
                requested.DeviceId,
                addValueFactory: _ => new PostponeUpdateData
                {
                    NumberOfPostpones = 1,
                    DateWhenPostponeFinishes = nowPlus,
                    UseLatest = null
                },
                updateValueFactory: (_, existing) => new PostponeUpdateData
                {
                    NumberOfPostpones = existing.NumberOfPostpones + 1,
                    DateWhenPostponeFinishes = nowPlus,
                    AllowedNumberOfPostpones = existing.AllowedNumberOfPostpones,
                    UseLatest = existing.UseLatest,
                    Version = existing.Version,
                    ArchiveUrl = existing.ArchiveUrl,
                    SilentUpdateProcessed = existing.SilentUpdateProcessed,
                    ReleaseNotesUrl = existing.ReleaseNotesUrl,
                    IsExplicitTarget = existing.IsExplicitTarget,
                    SteppedVersionsList = existing.SteppedVersionsList.ToList(),
                    IgnorePolicyDfuAndUseReleaseChannel = existing.IgnorePolicyDfuAndUseReleaseChannel
                }
            );

            logger.LogInformation("[{DeviceId}] Postpone recorded (NumberOfPostpones={NumberOfPostpones}, AllowedPostpones={AllowedPostpones}, DateWhenPostponeFinishes={DateWhenPostponeFinishes})",
                requested.DeviceId, updatedEntry.NumberOfPostpones, updatedEntry.AllowedNumberOfPostpones, updatedEntry.DateWhenPostponeFinishes);

            // Both -1 and 0 skip this branch. The strict > means the request after the last
            // allowed one triggers scheduling, whereas ExecuteOverduePostpones uses <= once the
            // window has ended.
            if (updatedEntry.AllowedNumberOfPostpones != UnlimitedPostpones
                && updatedEntry.AllowedNumberOfPostpones != 0
                && updatedEntry.NumberOfPostpones > updatedEntry.AllowedNumberOfPostpones)
            {
                logger.LogInformation("[{DeviceId}] Postpone limit reached ({NumberOfPostpones}/{AllowedPostpones}), scheduling DFU",
                    requested.DeviceId, updatedEntry.NumberOfPostpones, updatedEntry.AllowedNumberOfPostpones);

                // Unlike ExecuteOverduePostpones, this path stores no pending copy, sets no active
                // flag and does not call Save; a null UseLatest falls back to true, and the last
                // argument is true here but false there.
                tasksTracker.Add(Task.Run(
                    async () => await tryScheduleDfuAsync(
                        updatedEntry.UseLatest ?? true,
                        requested.DeviceId,
                        updatedEntry.Version,
                        updatedEntry.ArchiveUrl,
                        true,
                        false,
                        true
                    ), gracefulShutdownToken
                ));
            }
            else
            {
                // A recorded postpone leads to two checks: one after the window ends and one right
                // away.
                ScheduleRecheckAfterPostpone(requested.DeviceId, startDfuCheckNow, gracefulShutdownToken);
                // Saving keeps the new count and finish time across a restart, where
                // RestartWaitingForUnfinishedPostpones re-arms the wait.
                Save();

                tasksTracker.Add(Task.Run(async () =>
                {
                    await startDfuCheckNow(requested.DeviceId);
                }, gracefulShutdownToken));
            }
        }

        private void ScheduleRecheckAfterPostpone(string deviceId, Func<string, Task> startDfuCheckNow, CancellationToken gracefulShutdownToken)
        {
            // Measured from now, not from the stored finish time; a 2-hour window gives a delay of
            // 2:00:01.
            var recheckAfter = TimeSpan.FromHours(postponeDfuInHours).Add(TimeSpan.FromSeconds(1));

            tasksTracker.Add(Task.Run(async () =>
            {
                await taskHelper.Delay(recheckAfter, gracefulShutdownToken);
                await startDfuCheckNow(deviceId);
            }, gracefulShutdownToken));
        }

        /// <summary>
        /// Forces updates for devices whose positive limit is used up and whose finish time has
        /// passed, for example 3 allowed, 3 recorded and a finish time before now. Candidates are
        /// snapshotted synchronously and limited to devices present in devicesData. They are then
        /// handled one at a time in a single background task, which awaits each requirement check
        /// and schedule call before moving to the next device.
        /// </summary>
        public void ExecuteOverduePostpones(
            ConcurrentDictionary<string, DeviceData> devicesData,
            Func<DeviceData, List<DFUWarning>, Task> checkRequirementsForOverdueAsync,
            Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync,
            CancellationToken gracefulShutdownToken)
        {
            // One reference time for the whole filter.
            var now = DateTime.UtcNow;

            // Overdue postponed DFU updates
            // Get devices wiith overdue number of postpones and dates. Only for them we will execute DFU silently
            var devicesPostponeDataForDfu = PostponeDataPairs
                .Where(x =>
                    x.Value.AllowedNumberOfPostpones != UnlimitedPostpones &&
                    x.Value.AllowedNumberOfPostpones != 0 &&
                    x.Value.AllowedNumberOfPostpones <= x.Value.NumberOfPostpones
                    && x.Value.DateWhenPostponeFinishes != null && x.Value.DateWhenPostponeFinishes <= now)
                    .ToList();

            var devicesIdsForDfu = devicesPostponeDataForDfu.Select(x => x.Key).ToList();
            // Postpone entries whose device is absent from devicesData are skipped on this run and
            // stay in the map.
            var devicesDataForDfu = devicesData.Where(x => devicesIdsForDfu.Contains(x.Key)).Select(x => x.Value).ToList();

            if (devicesDataForDfu.Count == 0)
            {
                logger.LogInformation("No device with expired postpone DFU.");
                return;
            }

            tasksTracker.Add(Task.Run(async () =>
            {
                foreach (var currentDeviceData in devicesDataForDfu)
                {
                    // Checked once per device, so cancellation stops before the next device and
                    // does not interrupt one already in progress.
                    if (gracefulShutdownToken.IsCancellationRequested)
                    {
                        logger.LogInformation("Cancellation requested – aborting overdue DFU processing loop.");
                        return;
                    }

                    // Reads the snapshot taken before the task started, not the live map; the
                    // default pair yields null when no key matches.
                    var postponeDataForCurrentDevice = devicesPostponeDataForDfu.FirstOrDefault(x => x.Key == currentDeviceData.DeviceId).Value;
                    if (postponeDataForCurrentDevice == null || HasDeviceAlreadyRequestedFirmwareAndLog(currentDeviceData, postponeDataForCurrentDevice))
                    {
                        // We don't want to update the device if it already has the requested firmware version
                        continue;
                    }

                    // A fresh list per device, so warnings from one device cannot block another.
                    var listOfStatusesForCurrentDevice = new List<DFUWarning>();

                    await checkRequirementsForOverdueAsync(currentDeviceData, listOfStatusesForCurrentDevice);
                    // Any warning in DFUWarningUtilities.WarningsBlockingDFU skips the device for
                    // this run; its entry is unchanged, so it qualifies again next time.
                    if (listOfStatusesForCurrentDevice.Intersect(DFUWarningUtilities.WarningsBlockingDFU).Any())
                    {
                        logger.LogWarning("[{DeviceId}] Device is not ready for executing overdue postpone DFU, current statuses: {Statuses}", currentDeviceData.DeviceId, string.Join(", ", listOfStatusesForCurrentDevice));
                        continue;
                    }

                    logger.LogInformation("[{DeviceId}] Device reached postpone limit. Scheduling DFU {Version}", currentDeviceData.DeviceId, postponeDataForCurrentDevice.Version);

                    // PHASE 1: Save current postpone state before attempting DFU (for restoration on failure)
                    var preServerCommsState = new PostponeUpdateData
                    {
                        NumberOfPostpones = postponeDataForCurrentDevice.NumberOfPostpones,
                        DateWhenPostponeFinishes = postponeDataForCurrentDevice.DateWhenPostponeFinishes,
                        AllowedNumberOfPostpones = postponeDataForCurrentDevice.AllowedNumberOfPostpones,
                        UseLatest = postponeDataForCurrentDevice.UseLatest,
                        Version = postponeDataForCurrentDevice.Version,
                        ArchiveUrl = postponeDataForCurrentDevice.ArchiveUrl,
                        SilentUpdateProcessed = postponeDataForCurrentDevice.SilentUpdateProcessed,
                        ReleaseNotesUrl = postponeDataForCurrentDevice.ReleaseNotesUrl,
                        IsExplicitTarget = postponeDataForCurrentDevice.IsExplicitTarget,
                        SteppedVersionsList = postponeDataForCurrentDevice.SteppedVersionsList.ToList(),
                        IgnorePolicyDfuAndUseReleaseChannel = postponeDataForCurrentDevice.IgnorePolicyDfuAndUseReleaseChannel
                    };
                    // The copy holds its own SteppedVersionsList, so HandleDfuFailed can restore
                    // exactly this state even if the live entry is replaced in the meantime.
                    PendingDfuPostponeData[currentDeviceData.DeviceId] = preServerCommsState;
                    // While this flag is set, HandlePostponedDfuRequested ignores postpone
                    // requests for the device; HandleDfuSucceeded, HandleDfuFailed or the
                    // failed-schedule branch below clear it.
                    DevicesWithActiveDfu[currentDeviceData.DeviceId] = true;

                    logger.LogDebug("[{DeviceId}] Saved pending postpone state before DFU scheduling (NumberOfPostpones={NumberOfPostpones}, Version={Version})",
                        currentDeviceData.DeviceId, preServerCommsState.NumberOfPostpones, preServerCommsState.Version);

                    // PHASE 2: Schedule DFU with bypassPostpone=false
                    var scheduleSuccess = await tryScheduleDfuAsync(
                        postponeDataForCurrentDevice.UseLatest ?? true,
                        currentDeviceData.DeviceId,
                        postponeDataForCurrentDevice.Version,
                        postponeDataForCurrentDevice.ArchiveUrl,
                        true,
                        false,
                        false
                    );

                    if (scheduleSuccess)
                    {
                        logger.LogDebug("[{DeviceId}] DFU scheduled - postpone state will be cleared on DFU success", currentDeviceData.DeviceId);
                        // State management will be handled by HandleDfuSucceeded/HandleDfuFailed
                    }
                    else
                    {
                        // DFU scheduling failed - clean up tracking immediately
                        PendingDfuPostponeData.TryRemove(currentDeviceData.DeviceId, out _);
                        // The live entry is left as it was, so the device still meets the filter
                        // and is retried on a later run.
                        DevicesWithActiveDfu.TryRemove(currentDeviceData.DeviceId, out _);
                        logger.LogWarning("[{DeviceId}] Failed to schedule DFU after postpone limit reached (version: {Version})", currentDeviceData.DeviceId, postponeDataForCurrentDevice.Version);
                    }
                }
            }, gracefulShutdownToken));
        }

    }
}
