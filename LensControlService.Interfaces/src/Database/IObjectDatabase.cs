/*
 * Declares saving and reading whole objects by file name within a directory, in asynchronous and
 * synchronous forms.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database;

public interface IObjectDatabase
{
    Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory) where T : class;

    /// <summary>
    /// Read requires T to have a parameterless constructor, while Save only requires T to be a
    /// reference type.
    /// </summary>
    Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory) where T : new();

    void Save<T>(T instance, string fileName, string directory) where T : class;

    T Read<T>(string fileName, string directory) where T : new();
}
