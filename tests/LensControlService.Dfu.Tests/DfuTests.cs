/*
 * Drives firmware (DFU) and desktop-app update jobs as a client would, through `Service`: it
 * starts `DevicesHost` with the DFU, database, installer and cloud parts on a free loopback port
 * and connects a `WebSocketMessageClient` that subscribes to the DFU message types. Every incoming
 * message of those types lands in `inbox`, and `Next` takes the first one of a type that matches,
 * leaving the rest for later calls. Tests edit the devices file through `Host` or `DeviceEntry` to
 * attach, detach or change devices mid-job. The last tests call `PostponeDfuManager` and
 * `AutomaticFirmwareUpdater` directly, checking postpone limits, the maintenance window and
 * deferred language requests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using LensControlService.CloudStandIn;
using LensControlService.Database;
using LensControlService.Devices.Tests;
using LensControlService.DfuExecution;
using LensControlService.DfuValidation;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.InstallerStandIn;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.MessagingAbstractions.ServiceToService;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Dfu;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static LensControlService.Devices.Tests.DevicesHost;

namespace LensControlService.Dfu.Tests;

/// <summary>
/// The firmware and software update jobs as a client drives them through the client API, over the
/// stand-ins of the devices, the cloud, the DFU executors and the installer; then their rules.
/// </summary>
public class DfuTests
{
    /// <summary>
    /// Component id of the desktop app in software-update messages and in the postpone data file.
    /// </summary>
    private const string LensDesktop = "lens-desktop-mac";

    [Fact]
    public async Task AnOlderFirmwareHasAnUpdateTheNewestIsTheLatestAndTheDeviceFirmwareIsListed()
    {
        // Each test starts its own service over a new temporary folder and devices file.
        await using var service = await Service.StartAsync();

        // The headset, at 2.1.0, is offered 2.2.0; the camera's status reports 1.4.2 as its latest
        // version.
        service.Send(new GetAvailableNewerDFU { DeviceId = Headset });
        Assert.Equal("2.2.0", (await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.UpdateAvailable))).Version);
        Assert.Equal("1.4.2", (await service.Next<DeviceDFUStatus>(s => s.DeviceId == Camera && s.Statuses.Contains(DFUWarning.LatestVersion))).Version);

        service.Send(new AvailableDeviceFirmware { DeviceId = Headset });
        // Replies with an empty list are skipped until one lists firmware.
        var firmware = await service.Next<AvailableDeviceFirmware>(f => f.FirmwareList.Count > 0);
        // Firmware is listed newest first, and the newest version is also named separately.
        Assert.Equal(["2.2.0", "2.1.0"], firmware.FirmwareList.Select(f => f.Version));
        Assert.Equal("2.2.0", firmware.NewestFirmwareVersion);
    }

    [Fact]
    public async Task AScheduledDfuReportsItsProgressAndSuccessAndTheDeviceThenReportsTheNewVersion()
    {
        await using var service = await Service.StartAsync();
        // The job is scheduled only once the headset is known to have an update.
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.UpdateAvailable));

        service.Send(new ScheduleDfu { DeviceId = Headset, DfuType = DfuExecutionType.Latest });
        // Progress reports pass 60 before the outcome.
        await service.Next<DfuExecutionStatus>(s => s.Status == DfuStatus.InProgress && s.Progress == 60);
        Assert.Equal(DfuStatus.Executed, (await service.NextOutcome()).Status);
        // After success, the device reports 2.2.0 as its latest version.
        Assert.Equal("2.2.0", (await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.LatestVersion))).Version);
    }

    [Fact]
    public async Task ARunningDfuIsCanceledAndADeviceDetachedMidwayFailsIt()
    {
        await using var service = await Service.StartAsync();

        service.Send(new ScheduleDfu { DeviceId = Headset, DfuType = DfuExecutionType.Explicit, FirmwareVersion = "2.2.0" });
        // Cancels by the request id carried in the running job's status.
        var running = await service.Next<DfuExecutionStatus>(s => s.Status == DfuStatus.InProgress && s.Progress == 20);
        service.Send(new CancelDfu { DfuRequestId = running.DfuRequestId });
        Assert.Equal(DfuStatus.Canceled, (await service.NextOutcome()).Status);
        // The canceled job left the devices file at 2.1.0.
        Assert.Equal("2.1.0", (string?)service.DeviceEntry(0)["FirmwareVersion"]);

        service.Send(new ScheduleDfu { DeviceId = Headset, DfuType = DfuExecutionType.Explicit, FirmwareVersion = "2.2.0" });
        await service.Next<DfuExecutionStatus>(s => s.Status == DfuStatus.InProgress && s.Progress == 20);
        // Removing the headset from the devices file while the second job runs makes that job
        // fail.
        service.Host.EditDevices(file => file["Devices"]!.AsArray().RemoveAt(0));
        Assert.Equal(DfuStatus.Failed, (await service.NextOutcome()).Status);
    }

    [Fact]
    public async Task ADfuWaitsUntilNoDeviceIsInACall()
    {
        await using var service = await Service.StartAsync();
        // The headset is in a call while the camera's call has stopped.
        service.Host.Publish(new DeviceCallConnectionStatusChanged { Source = Headset, CallStatus = DefinedCallStatus.Connected });
        service.Host.Publish(new DeviceCallConnectionStatusChanged { Source = Camera, CallStatus = DefinedCallStatus.Stopped });
        // Answered from the same event queue as the call statuses, so they are taken in before the DFU request.
        var allDay = new DfuAutomaticUpdateSettings { StartTime = "00:00:00", EndTime = "23:59:59", CheckInterval = "600" };
        service.Send(allDay);
        // The echoed settings mark that the call statuses before them were taken in.
        await service.Next<DfuAutomaticUpdateSettings>(s => s.StartTime == allDay.StartTime);

        service.Send(new ScheduleDfu { DeviceId = Headset, DfuType = DfuExecutionType.Explicit, FirmwareVersion = "2.2.0" });
        // No execution status arrives within 3 s, so the job is held while a device is in a call.
        await Assert.ThrowsAsync<TimeoutException>(() => service.Next<DfuExecutionStatus>(seconds: 3));

        // Once the call stops and the settings are sent again, the held job runs to `Executed`.
        service.Host.Publish(new DeviceCallConnectionStatusChanged { Source = Headset, CallStatus = DefinedCallStatus.Stopped });
        service.Send(allDay);
        Assert.Equal(DfuStatus.Executed, (await service.NextOutcome()).Status);
    }

    [Fact]
    public async Task APostponedDfuIsForcedPastTheAllowedPostpones()
    {
        // The cloud's policy for the headset allows two postpones.
        await using var service = await Service.StartAsync();
        // The headset is first reported as one that can be postponed.
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.CanPostpone));

        // The first postpone is acknowledged as `Postponed`.
        service.Send(new PostponeDFU { DeviceId = Headset });
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.Postponed));
        // The second postpone still fits the allowance of two; the third passes it and forces the
        // update, which ends `Executed`.
        service.Send(new PostponeDFU { DeviceId = Headset });
        service.Send(new PostponeDFU { DeviceId = Headset });
        Assert.Equal(DfuStatus.Executed, (await service.NextOutcome()).Status);
        // The devices file now holds 2.2.0 for the headset.
        Assert.Equal("2.2.0", (string?)service.DeviceEntry(0)["FirmwareVersion"]);
    }

    [Fact]
    public async Task MaintenanceWindowSettingsAreReportedBackAndKept()
    {
        // One folder serves both service runs, so what the first saves is there for the second.
        var folder = Directory.CreateTempSubdirectory("lcs-dfu").FullName;
        await using (var service = await Service.StartAsync(folder))
        {
            service.Send(new DfuAutomaticUpdateSettings { StartTime = "22:30:00", EndTime = "03:00:00", CheckInterval = "600" });
            // The new window is echoed back with its check interval.
            Assert.Equal("600", (await service.Next<DfuAutomaticUpdateSettings>(s => s.StartTime == "22:30:00")).CheckInterval);
        }

        // After a restart over the same folder, the saved settings are reported without being
        // asked for.
        await using var restarted = await Service.StartAsync(folder);
        var settings = await restarted.Next<DfuAutomaticUpdateSettings>();
        Assert.Equal(("22:30:00", "03:00:00", "600"), (settings.StartTime, settings.EndTime, settings.CheckInterval));
    }

    [Fact]
    public async Task TheDesktopAppsUpdateIsCheckedInstalledAndPostponed()
    {
        await using var service = await Service.StartAsync();

        service.Send(new AvailableSoftwareUpdate { Component = LensDesktop });
        // The app is offered 1.6.0 with `DFUAvailable`.
        var available = await service.Next<AvailableSoftwareUpdate>();
        Assert.Equal("1.6.0", available.AvailableVersion);
        Assert.Contains(DFUWarning.DFUAvailable, available.Statuses);

        service.Send(new SoftwareUpdateExecution { Component = LensDesktop, TargetVersion = "1.6.0" });
        // Waits past the `InProgress` reports for the install's final status.
        Assert.Equal(SoftwareUpdateStatus.Success, (await service.Next<SoftwareUpdateExecutionStatus>(s => s.Status != SoftwareUpdateStatus.InProgress)).Status);
        service.Send(new AvailableSoftwareUpdate { Component = LensDesktop });
        // The check that the app's cloud policy started may answer too, with the version before.
        var installed = await service.Next<AvailableSoftwareUpdate>(update => update.CurrentVersion == "1.6.0");
        // At 1.6.0 nothing newer is available.
        Assert.DoesNotContain(DFUWarning.DFUAvailable, installed.Statuses);

        service.Send(new PostponeSoftwareUpdate { Component = LensDesktop });
        // A postpone is reported back as `DFUPostponed`.
        await service.Next<AvailableSoftwareUpdate>(update => update.Statuses.Contains(DFUWarning.DFUPostponed));

        // A policy without postpones then starts a silent update, which the update just made holds
        // back; it still ends.
        service.Host.Publish(new PoliciesUpdatePostponeChanged { LensDeviceId = "0000LD000001", AllowUpdatePostponeTimes = 0, UseLatest = false, Version = "1.6.0" });
        // The silent update starts, then ends with `Error`.
        await service.Next<SoftwareUpdateExecutionStatus>(s => s.Status == SoftwareUpdateStatus.InProgress);
        Assert.Equal(SoftwareUpdateStatus.Error, (await service.Next<SoftwareUpdateExecutionStatus>(s => s.Status != SoftwareUpdateStatus.InProgress)).Status);
    }

    [Fact]
    public async Task TheDesktopUiKeepsThePostponesWhenThereIsNoVersionToForce()
    {
        // All postpones of the app's cloud policy, which names no version, are used and over.
        var folder = Directory.CreateTempSubdirectory("lcs-dfu").FullName;
        // Saved before start, the app's postpone data shows 2 of 2 postpones used, with the
        // postpone period ending an hour ago.
        File.WriteAllText(Path.Combine(folder, "PostponeLDUpdateData"), JsonSerializer.Serialize(new Dictionary<string, PostponeUpdateData>
            { [LensDesktop] = new() { AllowedNumberOfPostpones = 2, NumberOfPostpones = 2, DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(-1) } }));
        // Runs under the Lens Desktop configuration flavor.
        await using var service = await Service.StartAsync(folder, flavor: ConfigurationFlavor.LensDesktop);

        // A client named "Lens Desktop UI" is registered.
        service.Host.Publish(new Events.ClientRegistered { Name = "Lens Desktop UI" });
        service.Send(new AvailableSoftwareUpdate { Component = LensDesktop });
        // No `DFURequired` status arrives within 3 s.
        await Assert.ThrowsAsync<TimeoutException>(() => service.Next<AvailableSoftwareUpdate>(update => update.Statuses.Contains(DFUWarning.DFURequired), 3));
    }

    [Fact]
    public async Task TheCloudRegistersTheDesktopAppWhosePolicyWithoutPostponesInstallsItsUpdateSilently()
    {
        var folder = Directory.CreateTempSubdirectory("lcs-dfu").FullName;
        // A copy of the shipped catalog in which the desktop app's policy allows no postpones.
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud-catalog.json")))!;
        catalog["Products"]!.AsArray().Single(product => (string?)product!["LensProductId"] == LensDesktop)!["Policy"]!["AllowUpdatePostponeTimes"] = 0;
        File.WriteAllText(Path.Combine(folder, "catalog.json"), catalog.ToJsonString());

        // The cloud parts read the edited catalog in place of the shipped one.
        await using var service = await Service.StartAsync(folder, cloud: new() { [CloudCatalogStandIn.DataFileSetting] = Path.Combine(folder, "catalog.json") });
        var system = service.Host.Services.GetRequiredService<ISystemDatabase>();
        // Polls up to 100 times at 100 ms, about 10 s, for the silent install to record 1.6.0.
        for (var wait = 0; wait < 100 && system.GetProductVersion() != "1.6.0"; wait++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("1.6.0", system.GetProductVersion());
    }

    [Fact]
    public async Task TwoDevicesOfAProductAndADeviceWithoutAnExecutorAreNotReady()
    {
        await using var service = await Service.StartAsync(devices: file =>
        {
            // A copy of the first device with a new id and serial number, and with `DfuProtocol`
            // set to "None".
            var twin = file["Devices"]![0]!.DeepClone();
            twin["DeviceId"] = "usb-headset-2";
            twin["Data"]!["SerialNumber"] = "H20A0000999";
            twin["Data"]!["DfuProtocol"] = "None";
            file["Devices"]!.AsArray().Add(twin);
        });

        // Two devices of one product mark the original with `MultipleDevicesError`.
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.MultipleDevicesError));
        // The copy, under the id the service derives for it, is reported as supported by no
        // executor.
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == "047F430B_H20A0000999" && s.Statuses.Contains(DFUWarning.DeviceNotSupportedByAnyExecutor));
    }

    [Fact]
    public async Task ABatteryBelowHalfHoldsTheUpdateUntilItReachesHalf()
    {
        // A read-only int setting for battery level, starting at 49.
        var battery = JsonNode.Parse("""{ "Name": "Battery Level", "Value": 49, "meta": { "Type": "int", "ReadOnly": true } }""")!;
        await using var service = await Service.StartAsync(devices: file => file["Devices"]![0]!["Settings"]!.AsArray().Add(battery));
        // At 49 the headset's status carries `BatteryLowError`.
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.BatteryLowError));

        // Raising the last added setting to 50 clears the error and the update is offered again;
        // 50 passes and 49 holds.
        service.Host.EditDevices(file => file["Devices"]![0]!["Settings"]!.AsArray().Last()!["Value"] = 50);
        await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.UpdateAvailable) && !s.Statuses.Contains(DFUWarning.BatteryLowError));
    }

    [Fact]
    public async Task AnUpdateThatNeedsAnIntermediateFirmwareStepsThroughIt()
    {
        // 2.3.0 installs only over 2.2.0, so the headset at 2.1.0 steps through 2.2.0.
        var folder = Directory.CreateTempSubdirectory("lcs-dfu").FullName;
        // The shipped cloud files are copied into the test's own folder so the new firmware file
        // can sit beside them.
        var files = Directory.CreateDirectory(Path.Combine(folder, "cloud-files")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "cloud-files")))
        {
            File.Copy(file, Path.Combine(files, Path.GetFileName(file)));
        }

        File.WriteAllText(Path.Combine(files, "headset-h20-2.3.0.fw"), """{ "Product": "0x430B", "Version": "2.3.0", "Components": { "setId": "2.3.0", "usb": "230", "headset": "2.3.0" } }""");
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud-catalog.json")))!;
        var headset = catalog["Products"]![0]!;
        // The new release declares `RequiresVersion` 2.2.0.
        headset["Releases"]!.AsArray().Add(JsonNode.Parse("""{ "Id": "h20-fw-2.3.0", "Version": "2.3.0", "File": "headset-h20-2.3.0.fw", "RequiresVersion": "2.2.0" }"""));
        headset["FirmwareReleases"]!.AsArray().Add(JsonNode.Parse("""{ "Version": "2.3.0", "Components": [ { "Name": "usb", "Version": "230" }, { "Name": "headset", "Version": "2.3.0" } ] }"""));
        File.WriteAllText(Path.Combine(folder, "catalog.json"), catalog.ToJsonString());

        await using var service = await Service.StartAsync(folder, cloud: new()
        {
            [CloudCatalogStandIn.DataFileSetting] = Path.Combine(folder, "catalog.json"),
            [CloudFileServer.FilesFolderSetting] = files,
        });
        // 2.3.0 is offered as the update even though the headset cannot take it directly.
        Assert.Equal("2.3.0", (await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.UpdateAvailable))).Version);

        service.Send(new ScheduleDfu { DeviceId = Headset, DfuType = DfuExecutionType.Latest });
        // Two outcomes: 2.1.0 to 2.2.0, then 2.2.0 to 2.3.0.
        Assert.Equal(DfuStatus.Executed, (await service.NextOutcome()).Status);
        Assert.Equal(DfuStatus.Executed, (await service.NextOutcome()).Status);
        // The headset ends at 2.3.0 as its latest version.
        Assert.Equal("2.3.0", (await service.Next<DeviceDFUStatus>(s => s.DeviceId == Headset && s.Statuses.Contains(DFUWarning.LatestVersion))).Version);
    }

    /// <summary>
    /// Rows: an allowance of -1 or 0 never forces; an allowance of 2 forces only on the third
    /// postpone, not the second.
    /// </summary>
    [Theory]
    [InlineData(-1, 5, false)]
    [InlineData(0, 3, false)]
    [InlineData(2, 2, false)]
    [InlineData(2, 3, true)]
    public async Task PostponesForceTheUpdateOnlyPastALimitedAllowance(int allowed, int postpones, bool forced)
    {
        var folder = Directory.CreateTempSubdirectory("lcs-dfu").FullName;
        // The database writes under the temporary folder.
        var database = new JsonObjectDatabase(NullLogger<JsonObjectDatabase>.Instance,
            Options.Create(new ConstantsOptions { ProgramDataPath = folder }), new FileSystem());
        // Postpones last 4 hours, and the data is kept under "PostponeDFUData".
        var manager = new PostponeDfuManager(NullLogger.Instance, database, new TaskHelper(),
            Options.Create(new DfuOptions { PostponeDfuInHours = 4 }), "PostponeDFUData", folder, new TasksTracker());
        // The policy sets the allowance before any postpone.
        manager.UpdatePostponeData(new PoliciesUpdatePostponeChanged { DeviceId = Headset, AllowUpdatePostponeTimes = allowed });
        var scheduled = new TaskCompletionSource<string>();

        for (var postpone = 0; postpone < postpones; postpone++)
        {
            // The schedule callback completes `scheduled` with the device id, so a forced update
            // is observable.
            manager.HandlePostponedDfuRequested(new PostponeDFURequested { DeviceId = Headset }, _ => Task.CompletedTask,
                (_, deviceId, _, _, _, _, _) => Task.FromResult(scheduled.TrySetResult(deviceId)), CancellationToken.None);
        }

        // Forced exactly when the schedule callback ran within 1 s.
        Assert.Equal(forced, await Task.WhenAny(scheduled.Task, Task.Delay(1000)) == scheduled.Task);
        // Every postpone is counted, including one that forced the update.
        Assert.Equal(postpones, manager.PostponeDataPairs[Headset].NumberOfPostpones);
    }

    [Theory]
    [InlineData("02:00:00", "04:00:00", "03:00:00", true)]
    [InlineData("02:00:00", "04:00:00", "04:00:01", false)]
    [InlineData("22:30:00", "03:00:00", "23:00:00", true)]
    [InlineData("22:30:00", "03:00:00", "02:59:00", true)]
    [InlineData("22:30:00", "03:00:00", "12:00:00", false)]
    public void TheMaintenanceWindowMayPassMidnight(string start, string end, string now, bool within)
    {
        // A start before the end is a plain range: 02:00–04:00 holds 03:00 but not 04:00:01. A
        // start after the end wraps midnight: 22:30–03:00 holds 23:00 and 02:59 but not 12:00.
        Assert.Equal(within, AutomaticFirmwareUpdater.IsWithinWindow(TimeSpan.Parse(now), TimeSpan.Parse(start), TimeSpan.Parse(end)));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("1034", true)]
    public void OnlyALanguageRequestForTheInstalledVersionIsDeferredAndRunsInTheWindow(string languageId, bool runs)
    {
        var folder = Directory.CreateTempSubdirectory("lcs-dfu").FullName;
        // Every data path points at the temporary folder.
        var constants = new ConstantsOptions { ProgramDataPath = folder, ServiceProgramDataPath = folder, DfuProgramDataPath = folder };
        // The window spans the whole day, so `TryFirmwareUpdateNow` does not depend on the time
        // the test runs.
        var updater = new AutomaticFirmwareUpdater(NullLogger<AutomaticFirmwareUpdater>.Instance, null!, null!, null!, null!,
            new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance, Options.Create(constants), new FileSystem()),
            new JsonObjectDatabase(NullLogger<JsonObjectDatabase>.Instance, Options.Create(constants), new FileSystem()),
            new ConfigurationBuilder().Build(), constants) { StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromDays(1) };
        var executed = new List<ScheduleDfuRequested>();
        // Collects every request the updater runs now.
        updater.ExecuteDfuRequestedNow += (_, e) => executed.Add(e.ScheduledDfuData);
        // The headset is already at the requested 2.1.0, so only a language request has anything
        // to do.
        var headset = new DeviceData { DeviceId = Headset, FirmwareVersion = "2.1.0" };

        // Schedule the request, record the headset's installed version, then run the updater.
        updater.TryScheduleDeviceForFirmwareUpdate(new ScheduleDfuRequested { DeviceId = Headset, FirmwareVersion = "2.1.0", LanguageId = languageId }, headset);
        updater.AddOrUpdateDeviceFirmwareVersion(Headset, headset);
        updater.TryFirmwareUpdateNow();

        // An empty language id runs nothing; "1034" runs once, with its language id kept.
        Assert.Equal(runs ? [languageId] : [], executed.Select(request => request.LanguageId));
    }

    /// <summary> The DFU parts over the devices part, and a client of the client API. </summary>
    private sealed class Service : IAsyncDisposable
    {
        /// <summary>
        /// Filled by the client's handlers. All access holds the lock so that take-and-remove in
        /// `Next` is one step against new arrivals.
        /// </summary>
        private readonly ConcurrentQueue<JsonMessage> inbox = new();
        /// <summary>
        /// Set in `StartAsync` before any other member is used.
        /// </summary>
        private WebSocketMessageClient client = null!;

        public DevicesHost Host { get; private set; } = null!;

        public static async Task<Service> StartAsync(string? folder = null, Action<JsonNode>? devices = null, Dictionary<string, string?>? cloud = null,
            string? flavor = null)
        {
            // Without a folder, each start gets a new temporary one.
            folder ??= Directory.CreateTempSubdirectory("lcs-dfu").FullName;
            // Port 0 lets the OS pick a free port. The listener is stopped again so the service
            // can bind that port and the client can connect to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var service = new Service();
            (service.Host, _) = await DevicesHost.StartAsync(folder, devices, port, services =>
            {
                services.Configure<ConstantsOptions>(constants =>
                    {
                        // DFU data goes under the run's folder; packages are looked up in the
                        // test's base directory.
                        constants.DfuProgramDataPath = Path.Combine(folder, "DFU");
                        constants.NugetRootPath = AppContext.BaseDirectory;
                    })
                    .Configure<DfuOptions>(dfu =>
                    {
                        // No initial delay for silent updates, 4-hour postpones, and at most a 1 s
                        // wait for policies, retried every 0.2 s, so jobs start within a test's
                        // time.
                        dfu.SilentUpdateInitialDelayInSeconds = 0;
                        (dfu.PostponeDfuInHours, dfu.PostponeSoftwareUpdateInHours) = (4, 4);
                        (dfu.AwaitForPoliciesMaxLengthInSeconds, dfu.AwaitForPoliciesRetryIntervalInSeconds) = (1, 0.2);
                    })
                    .UseProgramDataDatabase()
                    .UseMacSystemDatabase()
                    .UseDfuExecution()
                    .UseDfuValidation()
                    .UseLensDesktopInstallerStandIn()
                    .UseCloudPolicyStandIn();
                // The configuration flavor changes only when a test asks for one.
                if (flavor is not null)
                {
                    services.Configure<ServiceOptions>(options => options.ConfigurationFlavor = flavor);
                }

                if (cloud is not null)
                {
                    // Another catalog and its files in place of the shipped ones.
                    var configuration = new ConfigurationBuilder().AddInMemoryCollection(cloud).Build();
                    // Both services take the in-memory configuration, with their other
                    // dependencies resolved from the provider.
                    services.AddSingleton(provider => ActivatorUtilities.CreateInstance<CloudFileServer>(provider, configuration))
                        .AddSingleton(provider => ActivatorUtilities.CreateInstance<CloudCatalogStandIn>(provider, configuration));
                }
            });

            // The client connects to the port picked above.
            service.client = new WebSocketMessageClient(NullLogger<WebSocketMessageClient>.Instance, new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { [WebSocketMessageClient.PortSetting] = port.ToString() })
                .Build());
            // One registration subscribes to all seven message types.
            var register = new RegisterClient { Name = "DFU tests" };
            service.Receive<DeviceDFUStatus>(register);
            service.Receive<DfuExecutionStatus>(register);
            service.Receive<AvailableDeviceFirmware>(register);
            service.Receive<DfuAutomaticUpdateSettings>(register);
            service.Receive<AvailableSoftwareUpdate>(register);
            service.Receive<SoftwareUpdateExecutionStatus>(register);
            service.Receive<LensServiceApi.Messages.ClientRegistered>(register);
            // The registration is sent on every connect, marked as a client registration.
            service.client.Connected += () => service.client.Send(register, registerClient: true);
            service.client.Start();
            // Tests send only once the service has confirmed the registration.
            await service.Next<LensServiceApi.Messages.ClientRegistered>();
            return service;
        }

        public void Send(JsonMessage message) => client.Send(message);

        /// <summary> The first message of type T that matches and was not taken before, taken. </summary>
        public async Task<T> Next<T>(Func<T, bool>? match = null, int seconds = 20) where T : JsonMessage
        {
            // `seconds` × 20 polls, 50 ms apart, wait about `seconds` seconds.
            for (var wait = 0; wait < seconds * 20; wait++)
            {
                lock (inbox)
                {
                    // A null `match` takes the first message of type `T`.
                    if (inbox.OfType<T>().FirstOrDefault(m => match?.Invoke(m) ?? true) is { } found)
                    {
                        // `ConcurrentQueue` has no removal by item, so the queue is rebuilt
                        // without the found message, in its order, leaving every other message for
                        // a later `Next`.
                        var rest = inbox.Where(m => !ReferenceEquals(m, found)).ToList();
                        inbox.Clear();
                        rest.ForEach(inbox.Enqueue);
                        return found;
                    }
                }

                await Task.Delay(50);
            }

            // Tests that expect nothing to arrive assert on this `TimeoutException`.
            throw new TimeoutException(typeof(T).Name);
        }

        /// <summary> The next DFU's outcome: Executed, Failed or Canceled. </summary>
        public Task<DfuExecutionStatus> NextOutcome() =>
            Next<DfuExecutionStatus>(s => s.Status is DfuStatus.Executed or DfuStatus.Failed or DfuStatus.Canceled);

        /// <summary>
        /// Reads the devices file afresh from disk on each call.
        /// </summary>
        public JsonNode DeviceEntry(int index) => JsonNode.Parse(File.ReadAllText(Host.DevicesFile))!["Devices"]![index]!;

        public async ValueTask DisposeAsync()
        {
            // The client is closed before the host it is connected to.
            client.Dispose();
            await Host.DisposeAsync();
        }

        private void Receive<T>(RegisterClient register) where T : JsonMessage
        {
            // Adds `T` to the registration and queues every `T` the client receives.
            register.SubscribeTo<T>();
            client.RegisterMessageHandler<T>(message =>
            {
                lock (inbox)
                {
                    inbox.Enqueue(message);
                }
            });
        }
    }
}
