/*
 * ExecuteSoftwareUpdateAsync runs three steps in order: an exact-version lookup, a download
 * bounded in time, and an install. Every failure is thrown, so the caller gets an exception rather
 * than a status. Only the download is bounded by downloadTimeoutMinutes, through a linked source
 * that either the caller's token or the timer can cancel. The lookup and the install observe only
 * the caller's token, or none at all.
 */
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary>
/// Installs a Lens Desktop version: finds its installer in the cloud's releases of the component,
/// downloads it into the DFU folder within the given time, and installs it with the modes of the
/// current installation.
/// </summary>
internal sealed class SoftwareUpdateHandler(ILogger<SoftwareUpdateHandler> logger,
                                            IOptions<ConstantsOptions> constantsOptions,
                                            IFirmwareVersionGetter firmwareVersionGetter,
                                            ISystemDatabase systemDatabase,
                                            ILensDesktopInstaller installer,
                                            IServiceProvider serviceProvider) : ISoftwareUpdateHandler
{
    public async Task ExecuteSoftwareUpdateAsync(string componentId, string targetVersion, int downloadTimeoutMinutes, CancellationToken cancellationToken)
    {
        // The target version is passed as both the version and the target of a direct lookup.
        var release = await firmwareVersionGetter.GetFirmwareInfoByVersion(componentId, targetVersion, targetVersion, isDirectVersionLookup: true);
        // The getter reports a miss with an empty URL, which is turned into an exception here.
        if (string.IsNullOrEmpty(release.Url))
        {
            throw new InvalidOperationException($"No installer of {componentId} {targetVersion} is available");
        }

        var directory = constantsOptions.Value.DfuProgramDataPath;
        using (var download = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // For example, 10 gives the download ten minutes before its token is cancelled, and 0
            // cancels it at once. The using block disposes the linked source as soon as the
            // download ends.
            download.CancelAfter(TimeSpan.FromMinutes(downloadTimeoutMinutes));
            logger.LogInformation("Downloading {ComponentId} {TargetVersion} from {Url}", componentId, targetVersion, release.Url);
            await serviceProvider.GetRequiredService<IWebFileDownloader>().DownloadAsync(release.Url, directory, download.Token);
        }

        // The installer path is the DFU folder plus the last segment of the URL path.
        var installable = Path.Combine(directory, Path.GetFileName(new Uri(release.Url).LocalPath));
        // The modes are read from the system database at update time, so the update reinstalls
        // with the current installation's modes.
        var config = new PostInstallConfig
        {
            NoDataMode = systemDatabase.IsLensDesktopInstalledInNoDataMode(),
            NoUserInfoMode = systemDatabase.IsLensDesktopInstalledInNoUserInfoMode(),
            Loginless = systemDatabase.IsLensDesktopInstalledLoginless(),
        };
        // A false result from the installer is turned into an exception, like the other failures.
        if (!await installer.InstallAsync(installable, config, cancellationToken))
        {
            throw new InvalidOperationException($"Installing {componentId} {targetVersion} failed");
        }

        logger.LogInformation("Installed {ComponentId} {TargetVersion}", componentId, targetVersion);
    }
}
