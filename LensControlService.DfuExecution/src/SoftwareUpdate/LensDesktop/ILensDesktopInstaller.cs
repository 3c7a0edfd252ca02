using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop
{
    /// <summary>
    /// Contract for installing Lens Desktop.
    /// </summary>
    public interface ILensDesktopInstaller
    {
        /// <summary>
        /// Installs Lens Desktop using the provided installable.
        /// </summary>
        /// <param name="installable">Path to the installable file.</param>
        /// <param name="config">Post-install configuration.</param>
        /// <param name="cancellationToken">Token used to observe cancellation requests.</param>
        /// <returns>True when installation succeeds; otherwise false.</returns>
        Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken cancellationToken);
    }
}
