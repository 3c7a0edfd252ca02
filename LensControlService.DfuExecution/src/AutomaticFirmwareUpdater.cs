using System.Collections.Concurrent;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution;

/// <summary>
/// The room's maintenance window. Deferred DFU requests are kept per device (and stored, so they
/// survive a restart); every CheckInterval, while the time of day is within [StartTime, EndTime]
/// (a window may pass midnight) and updates are neither blocked by a call nor disabled, each one
/// is raised through ExecuteDfuRequestedNow, and the installed software components and the
/// service itself are updated once a day. A request for the newest firmware (RecheckEveryDay)
/// stays and runs again the next day; the others run once.
/// </summary>
public sealed class AutomaticFirmwareUpdater : IDisposable
{
    private const string ScheduledRequestsFileName = "dfuScheduledRequests";
    private const string DfuDisabledDevicesKey = "DfuDisabledDevices";

    private readonly ILogger<AutomaticFirmwareUpdater> logger;
    private readonly ISoftwareComponentUpdater softwareComponentUpdater;
    private readonly ILensControlServiceUpdater lensControlServiceUpdater;
    private readonly IKeyValueDatabase keyValueDatabase;
    private readonly IObjectDatabase objectDatabase;
    private readonly string directory;
    private readonly ConcurrentDictionary<string, ScheduledRequest> scheduledRequests;
    private readonly HashSet<string> dfuDisabledDevices;
    private CancellationTokenSource? running;
    private DateTime lastSoftwareUpdateDay = DateTime.MinValue;

    public AutomaticFirmwareUpdater(ILogger<AutomaticFirmwareUpdater> logger,
                                    ISubscription subscription,
                                    IFirmwareVersionGetter firmwareVersionGetter,
                                    ISoftwareComponentUpdater softwareComponentUpdater,
                                    ILensControlServiceUpdater lensControlServiceUpdater,
                                    IKeyValueDatabase keyValueDatabase,
                                    IObjectDatabase objectDatabase,
                                    IConfiguration configuration,
                                    ConstantsOptions constantsOptions)
    {
        this.logger = logger;
        this.softwareComponentUpdater = softwareComponentUpdater;
        this.lensControlServiceUpdater = lensControlServiceUpdater;
        this.keyValueDatabase = keyValueDatabase;
        this.objectDatabase = objectDatabase;
        this.directory = constantsOptions.DfuProgramDataPath;

        // The window in effect until stored settings are applied.
        var defaults = configuration.GetSection("DfuAutomaticUpdate");
        this.StartTime = TimeSpan.Parse(defaults["StartTime"] ?? "02:00:00");
        this.EndTime = TimeSpan.Parse(defaults["EndTime"] ?? "04:00:00");
        this.CheckInterval = DfuExecutionHelperMethods.ConvertSecondsToTime(defaults["CheckInterval"] ?? "3600");

        this.scheduledRequests = new(objectDatabase.Read<Dictionary<string, ScheduledRequest>>(ScheduledRequestsFileName, this.directory),
                                     StringComparer.OrdinalIgnoreCase);
        this.dfuDisabledDevices = new(keyValueDatabase.Read(DfuDisabledDevicesKey).Split(',', StringSplitOptions.RemoveEmptyEntries),
                                      StringComparer.OrdinalIgnoreCase);
    }

    public event EventHandler<ScheduleDfuEventArgs>? ExecuteDfuRequestedNow;

    /// <summary> Set while a call is in progress. </summary>
    public bool BlockUpdates { get; set; }

    /// <summary> Disables the room's automatic software and firmware updates. </summary>
    public bool DisableUpdate { get; set; }

    public TimeSpan StartTime { get; set; }

    public TimeSpan EndTime { get; set; }

    public TimeSpan CheckInterval { get; set; }

    public void Start(CancellationToken cancellationToken)
    {
        this.running = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = this.running.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(this.CheckInterval, token).ContinueWith(_ => { }, TaskScheduler.Default);
                if (!token.IsCancellationRequested)
                {
                    this.TryFirmwareUpdateNow();
                }
            }
        }, token);
    }

    public void Stop()
    {
        this.running?.Cancel();
    }

    /// <summary> Runs what is due, if now is within the window and updates are allowed. </summary>
    public void TryFirmwareUpdateNow()
    {
        var now = DateTime.Now;
        if (this.BlockUpdates || this.DisableUpdate || !IsWithinWindow(now.TimeOfDay, this.StartTime, this.EndTime))
        {
            this.logger.LogDebug("Maintenance window {StartTime}-{EndTime}: nothing runs at {Now} (blocked {Blocked}, disabled {Disabled})",
                                 this.StartTime, this.EndTime, now.TimeOfDay, this.BlockUpdates, this.DisableUpdate);
            return;
        }

        foreach (var (deviceId, scheduled) in this.scheduledRequests)
        {
            if (this.dfuDisabledDevices.Contains(deviceId) || scheduled.LastRun.Date == now.Date)
            {
                continue;
            }

            if (scheduled.Request.RecheckEveryDay)
            {
                scheduled.LastRun = now;
            }
            else
            {
                this.scheduledRequests.TryRemove(deviceId, out _);
            }

            this.logger.LogInformation("[Device Update] Maintenance window: executing the deferred DFU of {DeviceId}", deviceId);
            this.ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(scheduled.Request with { IsTimeToExecuteDfu = true }));
        }

        this.Save();

        if (this.lastSoftwareUpdateDay != now.Date)
        {
            this.lastSoftwareUpdateDay = now.Date;
            var token = this.running?.Token ?? CancellationToken.None;
            _ = Task.Run(async () =>
            {
                await this.softwareComponentUpdater.TryUpdateAllSoftwareComponentsAsync(token);
                await this.lensControlServiceUpdater.TryUpdateLensControlServiceAsync(token);
            }, token).ContinueWith(task => this.logger.LogError(task.Exception, "Maintenance window: software update failed"),
                                   TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Defers a DFU request to the window; a later request for the device replaces it. A language
    /// request keeps the installed version, so it is deferred even for that version.
    /// </summary>
    public void TryScheduleDeviceForFirmwareUpdate(ScheduleDfuRequested request, DeviceData? deviceData)
    {
        if (deviceData is not null && this.IsInstalled(deviceData.FirmwareVersion, request))
        {
            this.logger.LogInformation("[Device Update] {DeviceId} already runs {Version}, nothing to defer", request.DeviceId, request.FirmwareVersion);
            return;
        }

        this.scheduledRequests[request.DeviceId] = new ScheduledRequest { Request = request };
        this.Save();
        this.logger.LogInformation("[Device Update] DFU of {DeviceId} deferred to the maintenance window {StartTime}-{EndTime}",
                                   request.DeviceId, this.StartTime, this.EndTime);
    }

    /// <summary> A device's firmware changed: a deferred update (not a language) to that version is done. </summary>
    public void AddOrUpdateDeviceFirmwareVersion(string deviceId, DeviceData deviceData)
    {
        if (this.scheduledRequests.TryGetValue(deviceId, out var scheduled) &&
            this.IsInstalled(deviceData.FirmwareVersion, scheduled.Request))
        {
            this.scheduledRequests.TryRemove(deviceId, out _);
            this.Save();
        }
    }

    /// <summary> Drops a device's deferred update and keeps the window from updating it. </summary>
    public void AddOrUpdateDfuDisabledStatusForDevice(RemoveAllDfuScheduleRequested request, DeviceData? deviceData)
    {
        var deviceId = deviceData?.DeviceId ?? request.DeviceId;
        this.scheduledRequests.TryRemove(deviceId, out _);
        this.dfuDisabledDevices.Add(deviceId);
        this.Save();
        this.keyValueDatabase.Save(DfuDisabledDevicesKey, string.Join(',', this.dfuDisabledDevices));
    }

    /// <summary> Whether a time of day is within the window; a window whose end is before its start passes midnight. </summary>
    internal static bool IsWithinWindow(TimeSpan timeOfDay, TimeSpan start, TimeSpan end) =>
        start <= end ? timeOfDay >= start && timeOfDay <= end : timeOfDay >= start || timeOfDay <= end;

    public void Dispose()
    {
        this.running?.Cancel();
        this.running?.Dispose();
    }

    private bool IsInstalled(string currentVersion, ScheduleDfuRequested request) =>
        string.IsNullOrEmpty(request.LanguageId) &&
        !string.IsNullOrEmpty(currentVersion) && !string.IsNullOrEmpty(request.FirmwareVersion) &&
        VersionsHelper.Compare(currentVersion, request.FirmwareVersion) == 0;

    private void Save() => this.objectDatabase.Save(new Dictionary<string, ScheduledRequest>(this.scheduledRequests), ScheduledRequestsFileName, this.directory);

    /// <summary> A deferred request and when the window last ran it. </summary>
    public sealed class ScheduledRequest
    {
        public ScheduleDfuRequested Request { get; set; } = new();
        public DateTime LastRun { get; set; }
    }
}
