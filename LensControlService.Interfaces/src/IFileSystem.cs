using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// File and path operations wrapped so tests can run without the disk; the service's copy of the
/// Utilities.Wrappers contract, with its async reads and writes.
/// </summary>
public interface IFileSystem
{
    bool DirectoryExists(string path);
    bool FileExists(string path);
    void DeleteFile(string path);
    void MoveFile(string source, string destination);
    DirectoryInfo CreateDirectory(string path);
    string ReadAllText(string path);
    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken);
    string[] GetFiles(string path, string searchPattern);
    void WriteAllText(string path, string text);
    Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken);
    void CopyFile(string sourceFileName, string destinationFileName, bool overwrite);
    bool IsFileEmpty(string path);
    string GetFileName(string path);
    string[] GetDirectories(string path);
    string Combine(string path1, string path2);
    /// <summary>
    /// The caller must dispose the returned stream.
    /// </summary>
    Stream OpenRead(string path);
}
