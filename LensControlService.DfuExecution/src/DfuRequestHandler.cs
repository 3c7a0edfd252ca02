/*
 * ExecuteDfuRequest runs one DFU in a fixed order: resolve the firmware, download it, look up the
 * executor, then run it. A failing step returns early through Publish. Publish is the only writer
 * of dfuData.StatusChange, and each call replaces it with an updated copy and publishes that copy.
 * The catch blocks therefore read back the last published download status. Services are fetched
 * from the provider only when a step needs them, so each DFU gets its own downloader and process
 * instance, which are registered as transient.
 */
using System.Diagnostics;
using LensControlService.Events;
using LensControlService.Executors;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution;

/// <summary>
/// Runs one DFU of a device that is in DFU mode: resolves the firmware (the request's archive, the
/// version it names, the newest release, or for a language change the installed version), downloads
/// it into the DFU folder, and flashes it with the executor bundled for the device's DFU protocol.
/// Progress is published as DfuStatusChanged: FirmwareDownload, InProgress (with the executor's
/// percentage), then Executed, Failed or Canceled, which is also the returned status. On Executed
/// the devices part releases the device, which restarts and attaches again with the new firmware.
/// </summary>
internal sealed class DfuRequestHandler
{
    private readonly IServiceProvider serviceProvider;
    private readonly ISubscription subscription;
    private readonly DfuData dfuData;
    /// <summary>
    /// The download and the executor wait both observe this source's token. The catch filter in
    /// ExecuteDfuRequest reports Canceled only when this token is cancelled.
    /// </summary>
    private readonly CancellationTokenSource cancellation;
    private readonly ConstantsOptions constantsOptions;
    private readonly ILogger<DfuRequestHandler> logger;

    public DfuRequestHandler(IServiceProvider serviceProvider, ISubscription subscription, DfuData dfuData,
                             CancellationTokenSource cancellation, ConstantsOptions constantsOptions)
    {
        this.serviceProvider = serviceProvider;
        this.subscription = subscription;
        this.dfuData = dfuData;
        this.cancellation = cancellation;
        this.constantsOptions = constantsOptions;
        this.logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DfuRequestHandler>();
    }

    public async Task<DfuStatus> ExecuteDfuRequest()
    {
        var request = this.dfuData.Request;
        var device = this.dfuData.DeviceData;
        var token = this.cancellation.Token;
        // A LanguageId that is empty or only whitespace counts as no language change.
        var isLanguageChange = !string.IsNullOrWhiteSpace(request.LanguageId);

        try
        {
            var firmware = await this.ResolveFirmwareAsync(request, device);
            // An empty URL means nothing was found, because the firmware getter reports a miss
            // with empty results rather than by throwing.
            if (string.IsNullOrEmpty(firmware.Url))
            {
                // Only the newest release can be missing because the device already runs it.
                var installed = request.DfuType == DfuExecutionType.Latest && string.IsNullOrEmpty(request.FirmwareVersion) && !isLanguageChange;
                this.logger.LogWarning("[{DeviceId}] No firmware to install (version {Version}, type {DfuType})", device.DeviceId, request.FirmwareVersion, request.DfuType);
                // Nothing has been downloaded yet. FailedToStartStatus is set only when the newest
                // release was asked for, so a missing named version or language archive fails with
                // it null.
                return this.Publish(DfuStatus.Failed, DownloadStatus.NotDownloaded,
                                    failedToStart: installed ? DfuFailedToStartEvents.RequestedVersionIsAlreadyInstalled : null);
            }

            // Passing the version here makes it stick: later Publish calls without a version keep
            // the previous one.
            this.Publish(DfuStatus.FirmwareDownload, DownloadStatus.Downloading, version: firmware.Version);
            var firmwareFile = await this.DownloadAsync(firmware.Url, token);

            // This path is taken both for a device whose protocol is None (no ExecutorData) and
            // for an executor that is not bundled. The firmware is already downloaded in either
            // case, so the status says Downloaded.
            var executorData = ExecutorData.ForProtocol(device.DfuProtocol);
            var executor = executorData is null ? null : this.serviceProvider.GetRequiredService<ILocalDfuRepository>().CheckGetBundledExecutor(executorData);
            if (executor is null)
            {
                this.logger.LogError("[{DeviceId}] No DFU executor is bundled for protocol {DfuProtocol}", device.DeviceId, device.DfuProtocol);
                return this.Publish(DfuStatus.Failed, DownloadStatus.Downloaded);
            }

            // Progress starts at 0 here. The executor's "progress N" lines then raise it.
            this.Publish(DfuStatus.InProgress, DownloadStatus.Downloaded);
            var results = await this.RunExecutorAsync(executor, firmwareFile, request.LanguageId, token);
            // Any nonzero exit code counts as a failed flash, and the collected standard error is
            // logged with it.
            if (results.exitCode != 0)
            {
                this.logger.LogError("[{DeviceId}] DFU executor failed with exit code {ExitCode}: {Error}", device.DeviceId, results.exitCode, results.stdError);
                return this.Publish(DfuStatus.Failed, DownloadStatus.Downloaded);
            }

            this.logger.LogInformation("[{DeviceId}] DFU done, firmware {Version} flashed", device.DeviceId, firmware.Version);
            // Executed is published with progress 100 whatever percentage the executor last
            // reported.
            return this.Publish(DfuStatus.Executed, DownloadStatus.Downloaded, progress: 100);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter sends an OperationCanceledException that did not come from this token to
            // the general catch, which reports it as Failed.
            this.logger.LogInformation("[{DeviceId}] DFU canceled", device.DeviceId);
            // The download status is the last one published. For example, a cancel during the
            // download reports Canceled with Downloading.
            return this.Publish(DfuStatus.Canceled, this.dfuData.StatusChange.DfuFileDownloadStatus);
        }
        catch (Exception exception)
        {
            this.logger.LogError(exception, "[{DeviceId}] DFU failed", device.DeviceId);
            // A failure mid-download is reported as a failed download. A failure before it (for
            // example while resolving) keeps NotDownloaded or the prior value, and a failure after
            // it keeps Downloaded.
            return this.Publish(DfuStatus.Failed, this.dfuData.StatusChange.DfuFileDownloadStatus is DownloadStatus.Downloading
                ? DownloadStatus.Failed
                : this.dfuData.StatusChange.DfuFileDownloadStatus);
        }
    }

    private async Task<SteppedFirmwareInfo> ResolveFirmwareAsync(ScheduleDfuRequested request, DeviceData device)
    {
        // An explicit archive URL wins over any lookup, and its version is taken as given,
        // possibly empty.
        if (!string.IsNullOrEmpty(request.FirmwareUrl))
        {
            return new SteppedFirmwareInfo { Version = request.FirmwareVersion, Url = request.FirmwareUrl };
        }

        var firmwareVersionGetter = this.serviceProvider.GetRequiredService<IFirmwareVersionGetter>();
        // A language is installed from the archive of the firmware the device runs.
        var version = string.IsNullOrWhiteSpace(request.LanguageId) ? request.FirmwareVersion : device.FirmwareVersion;
        // If the version is empty, the device's current version is passed to the stepped lookup.
        // This happens with no version and no language, or with a language on a device whose
        // version is empty. Otherwise the exact version is looked up, as both the version and the
        // target.
        return string.IsNullOrEmpty(version)
            ? await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(device.LensProductId, device.FirmwareVersion)
            : await firmwareVersionGetter.GetFirmwareInfoByVersion(device.LensProductId, version, version, isDirectVersionLookup: true);
    }

    private async Task<string> DownloadAsync(string url, CancellationToken token)
    {
        var directory = this.constantsOptions.DfuProgramDataPath;
        await this.serviceProvider.GetRequiredService<IWebFileDownloader>().DownloadAsync(url, directory, token);
        // The path is the DFU folder plus the last segment of the URL path. For example, a URL
        // path ending in /fw/abc.bin gives abc.bin in that folder, and a query string is not part
        // of LocalPath.
        return Path.Combine(directory, Path.GetFileName(new Uri(url).LocalPath));
    }

    /// <summary>
    /// Runs the executor on the device and the firmware file, publishing the percentages it writes
    /// ("progress N" lines). A cancellation stops it.
    /// </summary>
    private async Task<ProcessResults> RunExecutorAsync(string executor, string firmwareFile, string languageId, CancellationToken token)
    {
        var process = this.serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = executor;
        process.StartInfo.ArgumentList.Add("--device");
        process.StartInfo.ArgumentList.Add(this.dfuData.DeviceData.PrimaryConnectionBusDeviceId);
        process.StartInfo.ArgumentList.Add("--firmware");
        process.StartInfo.ArgumentList.Add(firmwareFile);
        // An empty or non-numeric LanguageId adds no --language argument. A number is cast to
        // LanguageCode and passed as its language string.
        if (int.TryParse(languageId, out var language))
        {
            process.StartInfo.ArgumentList.Add("--language");
            process.StartInfo.ArgumentList.Add(((LanguageCode)language).ToLanguageString());
        }

        // Output must be redirected, with no shell, for BeginOutputReadLine and BeginErrorReadLine
        // to work.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        var results = new ProcessResults();
        // Only a line of exactly two space-separated tokens counts as progress. For example,
        // "progress 42" publishes 42, while "progress 42%" or "progress: 42" is only appended to
        // the output.
        process.OutputDataReceived += (_, line) =>
        {
            results.stdOutput += line.Data + Environment.NewLine;
            if (line.Data?.Split(' ') is ["progress", var percent] && int.TryParse(percent, out var progress))
            {
                this.Publish(DfuStatus.InProgress, DownloadStatus.Downloaded, progress: progress);
            }
        };
        process.ErrorDataReceived += (_, line) => results.stdError += line.Data + Environment.NewLine;

        this.logger.LogInformation("[{DeviceId}] Flashing {FirmwareFile} with {Executor}", this.dfuData.DeviceData.DeviceId, firmwareFile, executor);
        // The handlers are attached before Start, and reading begins right after it, so early
        // output lines are not lost.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(token);
            // The parameterless wait also drains the redirected output.
            await process.WaitForExitAsync();
        }
        catch (OperationCanceledException)
        {
            // The executor is killed so it does not keep flashing after a cancel. Rethrowing lets
            // ExecuteDfuRequest publish Canceled.
            process.Kill();
            throw;
        }

        // ExitCode is read only after both waits, when the process has exited.
        results.exitCode = process.ExitCode;
        process.Close();
        return results;
    }

    /// <summary>
    /// Each call resets FailedToStartStatus and Progress unless they are passed, while the firmware
    /// version carries over. The returned status lets callers end with "return Publish(...)".
    /// </summary>
    private DfuStatus Publish(DfuStatus status, DownloadStatus downloadStatus, DfuFailedToStartEvents? failedToStart = null,
                              string? version = null, int progress = 0)
    {
        this.dfuData.StatusChange = this.dfuData.StatusChange with
        {
            ScheduleStatus = status,
            DfuFileDownloadStatus = downloadStatus,
            FailedToStartStatus = failedToStart,
            FirmwareVersion = version ?? this.dfuData.StatusChange.FirmwareVersion,
            Progress = progress,
        };
        // Subscribers receive the new copy, not an object that later calls change.
        this.subscription.Publish(this.dfuData.StatusChange);
        return status;
    }
}
