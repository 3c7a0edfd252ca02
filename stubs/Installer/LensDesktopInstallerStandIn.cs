// A stand-in for the platform installer of Lens Desktop (an MSI or a macOS package), which can't
// run here: it installs the package files the cloud stand-in serves ({"Product": "Lens Desktop",
// "Version": "x.y.z"}) by recording the installed version and the install modes in the system
// database's store, where the installer writes them for the non-Windows system database.
using System.Text.Json;
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Interfaces.Database;

namespace LensControlService.InstallerStandIn;

public sealed class LensDesktopInstallerStandIn(IKeyValueDatabase database, ILogger<LensDesktopInstallerStandIn> logger) : ILensDesktopInstaller
{
    private const string Product = "Lens Desktop";

    public async Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken cancellationToken)
    {
        Package? package;
        try
        {
            package = JsonSerializer.Deserialize<Package>(await File.ReadAllTextAsync(installable, cancellationToken));
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            logger.LogError(exception, "{Installable} is not an installer package", installable);
            return false;
        }

        if (package?.Product != Product || string.IsNullOrEmpty(package.Version))
        {
            logger.LogError("{Installable} is not a {Product} package", installable, Product);
            return false;
        }

        database.Save("NoDataMode", config.NoDataMode.ToString());
        database.Save("NoUserInfoMode", config.NoUserInfoMode.ToString());
        database.Save("Loginless", config.Loginless.ToString());
        database.Save("ProductVersion", package.Version);
        logger.LogInformation("Installed {Product} {Version}", Product, package.Version);
        return true;
    }

    private sealed record Package(string Product, string Version);
}

public static class LensDesktopInstallerStandInExtensions
{
    public static IServiceCollection UseLensDesktopInstallerStandIn(this IServiceCollection services)
    {
        return services.AddSingleton<ILensDesktopInstaller, LensDesktopInstallerStandIn>();
    }
}
