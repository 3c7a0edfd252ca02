using System;

namespace LensControlService.Interfaces.Version;

public interface ILensControlServiceVersion
{
    string Version { get; }
    string Build { get; }
    string ProductName { get; }
    string LegalCopyright { get; }

    /// <summary>
    /// File name of the service executable, kept as a constant on the interface.
    /// </summary>
    public const string ExecutableName = "LensService.exe";
}
