/*
 * Stores and loads objects as JSON files in a data directory, one object per file. Each method
 * resolves the target path the same way: a blank directory falls back to the configured
 * ProgramDataPath, and a non-blank file name is passed through fileSystem.GetFileName before being
 * joined to it. Reads and writes of one path take a per-path semaphore held by this instance, so
 * callers sharing a path wait on each other, while serialization and deserialization run outside
 * that lock. A missing file reads as a fresh default instance. A file that fails to deserialize is
 * moved to a .bak copy, and a default instance is returned in its place.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

public class JsonObjectDatabase : IObjectDatabase
{
    /// <summary>
    /// Default directory used whenever a caller passes a blank directory; read once from
    /// ConstantsOptions at construction.
    /// </summary>
    private readonly string programDataPath;
    private readonly ILogger<JsonObjectDatabase> logger;
    private readonly IFileSystem fileSystem;

    // File lock semaphores by file path to prevent concurrent access
    private readonly ConcurrentDictionary<
        string,
        SemaphoreSlim
    > fileLockSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

    public JsonObjectDatabase(
        ILogger<JsonObjectDatabase> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IFileSystem fileSystem
    )
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        programDataPath = constantsOptions.Value.ProgramDataPath;
    }

    /// <summary>
    /// Returns the single semaphore for a path, creating it with a count of one on first use so
    /// only one holder runs at a time. Entries are never removed, so the dictionary grows by one
    /// per distinct path string. Keys are exact strings, so two spellings of the same file get
    /// separate locks. Under a race GetOrAdd may build more than one semaphore, but only one is
    /// stored and returned to every caller.
    /// </summary>
    private SemaphoreSlim GetOrCreateFileLock(string filePath)
    {
        return fileLockSemaphores.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Writes the JSON straight over the target file, with no temp-file step, after creating the
    /// directory if it is missing. Exceptions from serializing or writing reach the caller without
    /// being logged.
    /// </summary>
    public void Save<T>(T instance, string fileName, string directory = "")
        where T : class
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }
        if (!fileSystem.DirectoryExists(directory))
        {
            fileSystem.CreateDirectory(directory);
        }
        // A null or whitespace-only name skips GetFileName and goes to Combine unchanged.
        var cleanFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var filePath = fileSystem.Combine(directory, cleanFileName);
        // Serialized before the lock is taken, so the lock covers only the write.
        var data = JsonSerializer.Serialize(instance);
        var fileLock = GetOrCreateFileLock(filePath);
        fileLock.Wait();
        try
        {
            logger.LogTrace(
                "Saving {Name} to {FilePath}",
                typeof(T).Name,
                filePath
            );
            fileSystem.WriteAllText(filePath, data);
        }
        finally
        {
            // Released in finally so a failed write doesn't leave the path locked for every later
            // caller.
            fileLock.Release();
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, then deletes the old target and
    /// moves the temp file into place, all while holding the path's lock. On any failure it logs,
    /// tries to delete the temp file and rethrows the original exception.
    /// </summary>
    public async Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory = "")
        where T : class
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }
        if (!fileSystem.DirectoryExists(directory))
        {
            fileSystem.CreateDirectory(directory);
        }

        var cleanFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var filePath = fileSystem.Combine(directory, cleanFileName);


        // Create unique temp file to prevent concurrent write conflicts
        var tempFilePath = $"{filePath}.{Guid.NewGuid():N}.tmp";

        // Serialize outside of lock to minimize lock time
        var data = JsonSerializer.Serialize(instance);

        // Lock for the entire operation to prevent race conditions
        var fileLock = GetOrCreateFileLock(filePath);
        await fileLock.WaitAsync();
        try
        {
            logger.LogTrace(
                "Asynchronously saving {TypeName} to {FilePath}",
                typeof(T).Name,
                filePath
            );

            // Write to temp file first, then atomic move
            // This ensures we never have a partially written main file
            await fileSystem.WriteAllTextAsync(tempFilePath, data, cancellationToken).ConfigureAwait(false);

            // Atomic move on same volume
            if (fileSystem.FileExists(filePath))
            {
                // The old file is removed first so that the following move lands on a free path.
                fileSystem.DeleteFile(filePath);
            }
            fileSystem.MoveFile(tempFilePath, filePath);

            logger.LogTrace(
                "Successfully saved {TypeName} to {FilePath}",
                typeof(T).Name,
                filePath
            );
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to save {TypeName} to {FilePath}",
                typeof(T).Name,
                filePath
            );

            // Clean up temp file on error
            if (fileSystem.FileExists(tempFilePath))
            {
                try
                {
                    // A failing cleanup is swallowed so that the exception rethrown below is the
                    // original one, not the cleanup error.
                    fileSystem.DeleteFile(tempFilePath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }

            // Re-throw to let caller handle the error
            throw;
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Returns new T() without locking when the file is absent. Otherwise it reads the text under
    /// the lock and deserializes after releasing it. Any exception from deserializing is logged,
    /// the file is backed up and removed, and a default instance is returned, so callers never see
    /// parse errors. Errors from the read itself still propagate.
    /// </summary>
    public T Read<T>(string fileName, string directory = "")
        where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        var cleanFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        string filePath = fileSystem.Combine(directory, cleanFileName);

        if (!fileSystem.FileExists(filePath))
        {
            return new T();
        }

        string data;
        var fileLock = GetOrCreateFileLock(filePath);
        fileLock.Wait();
        try
        {
            data = fileSystem.ReadAllText(filePath);
        }
        finally
        {
            fileLock.Release();
        }

        logger.LogTrace(
            "Reading {Name} from {FilePath}",
            typeof(T).Name,
            filePath
        );

        T instance;
        try
        {
            // Deserialize yields null for a JSON literal null, and that case also becomes a
            // default instance.
            instance = JsonSerializer.Deserialize<T>(data) ?? new T();
        }
        catch (JsonException ex)
        {
            logger.LogError(
                ex,
                "JSON deserialization error reading {Name} from {FilePath}. File may be corrupted. Backing up and returning empty instance.",
                typeof(T).Name,
                filePath
            );

            // Backup the corrupted file and return empty instance
            BackupCorruptedFile(filePath);
            instance = new T();
        }
        catch (Exception ex)
        {
            // Reached by non-JSON failures from Deserialize, such as a type System.Text.Json
            // cannot handle. These are treated like corruption, so the file is moved aside here
            // too.
            logger.LogError(
                ex,
                "Error reading {Name} from {FilePath}. Backing up and returning empty instance.",
                typeof(T).Name,
                filePath
            );

            // Backup any other read errors too
            BackupCorruptedFile(filePath);
            instance = new T();
        }

        return instance;
    }

    /// <summary>
    /// Follows the same steps as Read, but the file read is awaited and the backup goes through
    /// BackupCorruptedFileAsync. The token is passed to both the read and the backup.
    /// </summary>
    public async Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory = "")
        where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        var cleanFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var filePath = fileSystem.Combine(directory, cleanFileName);

        if (!fileSystem.FileExists(filePath))
        {
            return new T();
        }

        var fileLock = GetOrCreateFileLock(filePath);
        await fileLock.WaitAsync();
        string data;
        try
        {
            data = await fileSystem.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);

            logger.LogTrace(
                "Reading {Name} from {FilePath}",
                typeof(T).Name,
                filePath
            );
        }
        finally
        {
            fileLock.Release();
        }

        T instance;
        try
        {
            instance = JsonSerializer.Deserialize<T>(data) ?? new T();
        }
        catch (JsonException ex)
        {
            logger.LogError(
                ex,
                "JSON deserialization error reading {Name} from {FilePath}. File may be corrupted. Backing up and returning empty instance.",
                typeof(T).Name,
                filePath
            );

            // Backup the corrupted file and return empty instance
            await BackupCorruptedFileAsync(filePath, cancellationToken);
            instance = new T();
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Error reading {Name} from {FilePath}. Backing up and returning empty instance.",
                typeof(T).Name,
                filePath
            );

            // Backup any other read errors too
            await BackupCorruptedFileAsync(filePath, cancellationToken);
            instance = new T();
        }

        return instance;
    }

    /// <summary>
    /// Backs up a corrupted file by copying it to a timestamped .bak file and removing the original
    /// </summary>
    private async Task BackupCorruptedFileAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            if (!fileSystem.FileExists(filePath))
            {
                return;
            }

            // Create backup with timestamp to avoid conflicts
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The backup name is the original path plus ".corrupted.", a local time to the second
            // in yyyyMMdd_HHmmss form, and ".bak". A second failure within the same second
            // produces the same name. Because overwrite is false, that copy then fails and lands
            // in the catch below, and the original file stays in place.
            var backupPath = $"{filePath}.corrupted.{timestamp}.bak";

            logger.LogWarning(
                "Backing up corrupted file from {FilePath} to {BackupPath}",
                filePath,
                backupPath
            );

            // Move the corrupted file to backup location
            await Task.Run(() => fileSystem.CopyFile(filePath, backupPath, overwrite: false), cancellationToken).ConfigureAwait(false);
            // Deleted only after the copy completes, so the bad content is kept in the backup.
            // Once the original is gone, the next read sees a missing file and returns a default
            // instance.
            fileSystem.DeleteFile(filePath);

            logger.LogInformation(
                "Successfully backed up and removed corrupted file. Backup: {BackupPath}",
                backupPath
            );
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so a failed backup never surfaces as an
            // exception. The calling read still returns a default instance.
            logger.LogError(
                ex,
                "Failed to backup corrupted file {FilePath}. File will remain but may cause issues.",
                filePath
            );
        }
    }

    /// <summary>
    /// Synchronous version of BackupCorruptedFileAsync for use in synchronous Read method
    /// </summary>
    private void BackupCorruptedFile(string filePath)
    {
        // Same steps as the async version, with the copy run directly on the calling thread.
        try
        {
            if (!fileSystem.FileExists(filePath))
            {
                return;
            }

            // Create backup with timestamp to avoid conflicts
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = $"{filePath}.corrupted.{timestamp}.bak";

            logger.LogWarning(
                "Backing up corrupted file from {FilePath} to {BackupPath}",
                filePath,
                backupPath
            );

            // Move the corrupted file to backup location
            fileSystem.CopyFile(filePath, backupPath, overwrite: false);
            fileSystem.DeleteFile(filePath);

            logger.LogInformation(
                "Successfully backed up and removed corrupted file. Backup: {BackupPath}",
                backupPath
            );
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Failed to backup corrupted file {FilePath}. File will remain but may cause issues.",
                filePath
            );
        }
    }
}
