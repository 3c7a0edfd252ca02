/*
 * Stores plain string values in one file per key under the ServiceProgramDataPath directory, with
 * enum values kept as their text form. Each read, save and delete takes a per-path semaphore held
 * by this instance. Each is retried up to ten attempts, with a 500 ms pause after each failed
 * attempt, before the last exception is rethrown. A missing key reads as an empty string. The
 * directory is created once in the constructor, so later writes assume it exists.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace LensControlService.Database;

public class ProgramDataDatabase : IKeyValueDatabase
{
    /// <summary>
    /// Milliseconds waited after each failed attempt in Retry, SaveAsync and ReadAsync.
    /// </summary>
    private const int RetryInterval = 500;

    private readonly string databasePath;
    private readonly ILogger<ProgramDataDatabase> logger;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Counts total attempts, not extra ones. With 10, an operation runs at most ten times and
    /// pauses at most nine times, about 4.5 seconds.
    /// </summary>
    private readonly int retries = 10;
    private readonly ConcurrentDictionary<
        string,
        SemaphoreSlim
    > fileLockSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

    public ProgramDataDatabase(
        ILogger<ProgramDataDatabase> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IFileSystem fileSystem
    )
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        databasePath = constantsOptions.Value.ServiceProgramDataPath;
        if (!fileSystem.DirectoryExists(databasePath))
        {
            fileSystem.CreateDirectory(databasePath);
        }
    }

    private SemaphoreSlim GetOrCreateFileLock(string filePath)
    {
        return fileLockSemaphores.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// The key becomes a file name directly under databasePath. Returns the file's text, or an
    /// empty string when no file exists; the existence check is repeated on each attempt.
    /// </summary>
    public string Read(string key)
    {
        var keyFilePath = Path.Combine(databasePath, key);
        logger.LogDebug("Reading {Key} from {KeyFilePath}", key, keyFilePath);

        // Assigned inside the lambda, so the text from the successful attempt is what gets
        // returned.
        string value = string.Empty;

        Retry(
            retries,
            $"Could not read from {key}, retrying...",
            $"Could not read from {key}, giving up",
            () =>
            {
                if (fileSystem.FileExists(keyFilePath))
                {
                    var fileLock = GetOrCreateFileLock(keyFilePath);
                    fileLock.Wait();
                    try
                    {
                        value = fileSystem.ReadAllText(keyFilePath);
                    }
                    finally
                    {
                        _ = fileLock.Release();
                    }
                }
            }
        );

        return value;
    }

    public void Save(string key, string value)
    {
        logger.LogDebug("Saving into {Key}", key);
        var keyFilePath = Path.Combine(databasePath, key);

        Retry(
            retries,
            $"Could not save into {key}, retrying...",
            $"Could not save into {key}, giving up",
            () =>
            {
                var fileLock = GetOrCreateFileLock(keyFilePath);
                fileLock.Wait();
                try
                {
                    fileSystem.WriteAllText(keyFilePath, value);
                }
                finally
                {
                    _ = fileLock.Release();
                }
            }
        );
    }

    public void Delete(string key)
    {
        logger.LogDebug("Removing {Key}", key);
        var keyFilePath = Path.Combine(databasePath, key);

        Retry(
            retries,
            $"Could not remove {key}, retrying...",
            $"Could not remove {key}, giving up",
            () =>
            {
                var fileLock = GetOrCreateFileLock(keyFilePath);
                fileLock.Wait();
                try
                {
                    fileSystem.DeleteFile(keyFilePath);
                }
                finally
                {
                    _ = fileLock.Release();
                }
            }
        );
    }

    /// <summary>
    /// Reads the stored text and parses it with Enum.Parse, which throws if the text names no
    /// member. A missing or blank value returns default(T), the zero value. Example: Save(key,
    /// SomeEnum.B) stores "B", and Read&lt;SomeEnum&gt;(key) parses it back to B.
    /// </summary>
    public T Read<T>(string key)
        where T : struct, Enum
    {
        var value = Read(key);
        return !string.IsNullOrWhiteSpace(value) ? Enum.Parse<T>(value) : default;
    }

    public void Save<T>(string key, T value)
        where T : struct, Enum
    {
        Save(key, value.ToString());
    }

    /// <summary>
    /// Runs the action until it succeeds. Trace with times 3: the first attempt fails, it warns,
    /// decrements to 2 and waits. The second fails and it decrements to 1. The third fails with
    /// times at 1, so it logs the error and rethrows. The delay blocks the calling thread.
    /// </summary>
    private void Retry(int times, string warningMessage, string errorMessage, Action action)
    {
        while (times > 0)
        {
            try
            {
                action();
                break;
            }
            catch
            {
                logger.LogWarning(warningMessage);

                if (times <= 1)
                {
                    logger.LogError(errorMessage);
                    throw;
                }
            }

            times--;
            Task.Delay(RetryInterval).Wait();
        }
    }

    /// <summary>
    /// Async counterpart of Save. The exception filter lets the first nine failures warn, decrement
    /// and wait. On the tenth failure remainingRetries is 1, so that clause is skipped and the next
    /// one logs and rethrows.
    /// </summary>
    public async Task SaveAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Saving into {Key}", key);

        var remainingRetries = retries;
        while (remainingRetries > 0)
        {
            try
            {
                var filePath = Path.Combine(databasePath, key);
                var fileLock = GetOrCreateFileLock(filePath);

                await fileLock.WaitAsync(cancellationToken);
                try
                {
                    await fileSystem.WriteAllTextAsync(filePath, value, cancellationToken);  // ✅ Fully async!
                    break; // Success, exit retry loop
                }
                finally
                {
                    fileLock.Release();
                }
            }
            catch (Exception) when (remainingRetries > 1)
            {
                logger.LogWarning("Could not save into {Key}, retrying...", key);
                remainingRetries--;
                await Task.Delay(RetryInterval, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not save into {Key}, giving up", key);
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the file's content, or an empty string for a missing key. It uses the same
    /// ten-attempt retry pattern as SaveAsync.
    /// </summary>
    public async Task<string> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Reading {Key} asynchronously", key);

        var remainingRetries = retries;
        while (remainingRetries > 0)
        {
            try
            {
                var filePath = Path.Combine(databasePath, key);

                if (fileSystem.FileExists(filePath))
                {
                    var fileLock = GetOrCreateFileLock(filePath);

                    await fileLock.WaitAsync(cancellationToken);
                    try
                    {
                        return await fileSystem.ReadAllTextAsync(filePath, cancellationToken);  // ✅ Fully async!
                    }
                    finally
                    {
                        fileLock.Release();
                    }
                }

                return string.Empty;
            }
            catch (Exception) when (remainingRetries > 1)
            {
                logger.LogWarning("Could not read {Key}, retrying...", key);
                remainingRetries--;
                await Task.Delay(RetryInterval, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not read {Key}, giving up", key);
                throw;
            }
        }

        return string.Empty;
    }
}
