using System.Diagnostics;
using LensControlService.Interfaces.Version;

namespace LensControlService.Utilities;

/// <summary>
/// The service's version, read from the version resource of the assembly that started the
/// process.
/// </summary>
public class LensControlServiceVersion : ILensControlServiceVersion
{
    public LensControlServiceVersion()
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly()!.Location);

        Version = versionInfo.ProductVersion ?? string.Empty;
        Build = versionInfo.FileVersion ?? string.Empty;
        ProductName = versionInfo.ProductName ?? string.Empty;
        LegalCopyright = versionInfo.LegalCopyright ?? string.Empty;
    }

    public string Version { get; }
    public string Build { get; }
    public string ProductName { get; }
    public string LegalCopyright { get; }
}
