/*
 * Declares a string key-value store with synchronous and asynchronous reads and saves, plus a
 * synchronous delete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database;

public interface IKeyValueDatabase
{
    string Read(string key);
    
    /// <summary>
    /// The struct and Enum constraints allow only enum types as T, for both this read and the
    /// matching generic save.
    /// </summary>
    T Read<T>(string key) where T : struct, Enum;

    void Save(string key, string value);
    
    void Save<T>(string key, T value) where T : struct, Enum;

    void Delete(string key);
    
    Task SaveAsync(string key, string value, CancellationToken cancellationToken = default);
    
    Task<string> ReadAsync(string key, CancellationToken cancellationToken = default);
}
