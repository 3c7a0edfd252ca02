/*
 * Looks up each installed lens component in the system database, asks for a newer stepped firmware
 * version, downloads that installer into the DFU program-data folder and runs it silently.
 * Components are handled one at a time: each lookup, download and installer run is awaited before
 * the next component starts. A component with no recorded version, no offered version, or an
 * offered version that is not newer is skipped. A failed download skips only that component.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution;

internal class SoftwareComponentUpdater : ISoftwareComponentUpdater
{
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ILogger<SoftwareComponentUpdater> logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IServiceProvider serviceProvider;
    private readonly ISystemDatabase systemDatabase;
    private readonly IFileSystem fileSystem;
    private readonly string dfuProgramDataPath;

    public SoftwareComponentUpdater(
        ILoggerFactory loggerFactory,
        IOptions<ConstantsOptions> constantsOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        IWebFileDownloader webFileDownloader,
        IServiceProvider serviceProvider,
        ISystemDatabase systemDatabase,
        IFileSystem fileSystem
        )
    {
        logger = loggerFactory.CreateLogger<SoftwareComponentUpdater>();
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.webFileDownloader = webFileDownloader;
        this.serviceProvider = serviceProvider;
        this.systemDatabase = systemDatabase;
        this.fileSystem = fileSystem;

        // The download folder is read once here and used for both the existence check and the
        // download target.
        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
    }

    public async Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Checking if there is software component to be updated");
        var installedComponents = systemDatabase.GetInstalledLensComponents();
        foreach (var installedComponent in installedComponents)
        {
            if (string.IsNullOrEmpty(installedComponent.Value))
            {
                logger.LogWarning("Installed component {InstalledcomponentKey} has no version", installedComponent.Key);
                continue;
            }
            var latestVersion = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(installedComponent.Key, installedComponent.Value);
            // A non-negative comparison of the installed version against the offered one means the
            // installed version is treated as up to date. The null check also guards the later Url
            // access.
            if (string.IsNullOrEmpty(latestVersion?.Version) || VersionsHelper.Compare(installedComponent.Value, latestVersion.Version) >= 0)
            {
                logger.LogTrace("No need to update: {InstalledcomponentKey}", installedComponent.Key);
                continue;
            }
            // A null path means the download failed, so no installer is run for this component.
            var downloadPath = await DownloadUpdateAsync(latestVersion.Url, cancellationToken);
            if (!string.IsNullOrEmpty(downloadPath))
            {
                logger.LogInformation("Starting process to update: {InstalledcomponentKey}", installedComponent.Key);
                await StartUpdateProcessAsync(downloadPath, "/s /v\"/qn\"");
            }
        }
    }

    private async Task<string?> DownloadUpdateAsync(string url, CancellationToken cancellationToken)
    {
        var filename = Path.GetFileName(url);
        var path = Path.Combine(dfuProgramDataPath, filename);
        
        // An already present file of that name is returned as is, without downloading it again.
        if (fileSystem.FileExists(path))
            return path;
        
        try
        {
            // Only the folder is passed to the downloader, so the returned path depends on it
            // saving the file under the URL's file name.
            await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into a null result
            // rather than propagated.
            logger.LogError(ex, "Failed to download firmware file");
            return null;
        }
        return path;
    }

    private async Task StartUpdateProcessAsync(string path, string arguments)
    {
        // A new process object is resolved from the container for each installer run.
        var process = serviceProvider.GetRequiredService<IProcess>();

        process.StartInfo.FileName = path;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        // Shell execution must be off for the output and error redirection set below.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        // The installer runs with its own folder as the working directory.
        process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
        
        process.EnableRaisingEvents = true;
        process.Start();
        
        // The wait has no cancellation token, so the caller blocks until the installer exits.
        await process.WaitForExitAsync();

        process.Close();

    }
}
