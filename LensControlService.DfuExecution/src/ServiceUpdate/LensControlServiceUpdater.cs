using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.ServiceUpdate;

/// <summary>
/// Updates the service from the newer release of its product: downloads its MSI into the DFU
/// folder and runs it quietly. The service restarts with the new version, which then removes the
/// applied installer (CleanMSIFiles). MSI packages install on Windows only; elsewhere the platform's
/// installer updates the service, and nothing is done here.
/// </summary>
internal sealed class LensControlServiceUpdater(ILogger<LensControlServiceUpdater> logger,
                                                IOptions<ConstantsOptions> constantsOptions,
                                                IFirmwareVersionGetter firmwareVersionGetter,
                                                IClientContextProvider clientContextProvider,
                                                ILensControlServiceVersion version,
                                                IServiceProvider serviceProvider) : ILensControlServiceUpdater
{
    public async Task TryUpdateLensControlServiceAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var newer = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(clientContextProvider.Pid, version.Version);
        if (string.IsNullOrEmpty(newer.Url) || VersionsHelper.Compare(newer.Version, version.Version) <= 0)
        {
            return;
        }

        var directory = constantsOptions.Value.DfuProgramDataPath;
        await serviceProvider.GetRequiredService<IWebFileDownloader>().DownloadAsync(newer.Url, directory, cancellationToken);
        var installer = Path.Combine(directory, Path.GetFileName(new Uri(newer.Url).LocalPath));
        logger.LogInformation("Updating the service from {Version} to {NewVersion}", version.Version, newer.Version);

        var process = serviceProvider.GetRequiredService<IProcess>();
        process.StartInfo.FileName = "msiexec";
        process.StartInfo.Arguments = $"/i \"{installer}\" /qn";
        process.StartInfo.UseShellExecute = false;
        process.Start();
        await process.WaitForExitAsync(cancellationToken);
    }
}
