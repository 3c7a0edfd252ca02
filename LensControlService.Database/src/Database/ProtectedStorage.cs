/*
 * Reads and moves secrets kept as one file per key. GetValue reads a key's file from the protected
 * folder. TransferSecretsAsync copies each file from the legacy folder into that folder and then
 * deletes the source. The constructor fixes both folder paths from the configured data paths.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

/// <summary>
/// Secrets kept one file per key in a folder that only the service's account may read. Secrets
/// left in the older, unprotected folder are moved in by TransferSecretsAsync.
/// </summary>
public class ProtectedStorage : IProtectedStorage
{
    private readonly ILogger<ProtectedStorage> logger;
    private readonly IFileSystem fileSystem;
    private readonly string storagePath;
    private readonly string legacyPath;

    public ProtectedStorage(ILogger<ProtectedStorage> logger, IOptions<ConstantsOptions> constantsOptions, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        storagePath = Path.Combine(constantsOptions.Value.ServiceProgramDataPath, "ProtectedStorage");
        legacyPath = Path.Combine(constantsOptions.Value.ProgramDataPath, "Secrets");
    }

    /// <summary> Empty when the secret is not stored. </summary>
    public string GetValue(string key)
    {
        var path = Path.Combine(storagePath, key);
        // A missing file and an empty file both give an empty string.
        return fileSystem.FileExists(path) ? fileSystem.ReadAllText(path) : string.Empty;
    }

    public async Task TransferSecretsAsync(CancellationToken cancellationToken)
    {
        // With no legacy folder there is nothing to move, and the protected folder is not created.
        if (!fileSystem.DirectoryExists(legacyPath))
        {
            return;
        }

        var storage = fileSystem.CreateDirectory(storagePath);
        if (!OperatingSystem.IsWindows())
        {
            // On Unix this is mode 700, so only the owning account may list, read or write the
            // folder.
            storage.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        }

        foreach (var secretPath in fileSystem.GetFiles(legacyPath, "*"))
        {
            var key = fileSystem.GetFileName(secretPath);
            var secret = await fileSystem.ReadAllTextAsync(secretPath, cancellationToken);
            await fileSystem.WriteAllTextAsync(Path.Combine(storagePath, key), secret, cancellationToken);
            // The source is deleted only after its copy is written. A failure before this leaves
            // it for a later call, which overwrites the copy.
            fileSystem.DeleteFile(secretPath);
            logger.LogInformation("Secret {Key} moved to protected storage", key);
        }
    }
}
