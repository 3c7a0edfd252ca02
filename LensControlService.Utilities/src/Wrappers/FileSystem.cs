/*
 * Forwards every file, directory and path operation of the service's IFileSystem interface to the
 * matching System.IO static call, with no checks, caching or state of its own.
 */
namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// The file system as the service sees it: a pass-through to System.IO.
/// </summary>
public class FileSystem : Interfaces.IFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public bool FileExists(string path) => File.Exists(path);
    public void DeleteFile(string path) => File.Delete(path);
    /// <summary>
    /// The overwrite flag is always true, so an existing file at the destination is replaced
    /// instead of raising an IOException.
    /// </summary>
    public void MoveFile(string source, string destination) => File.Move(source, destination, true);
    /// <summary>
    /// Directory.CreateDirectory does nothing when the directory already exists and creates any
    /// missing parent directories.
    /// </summary>
    public DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken) => File.ReadAllTextAsync(path, cancellationToken);
    public string[] GetFiles(string path, string searchPattern) => Directory.GetFiles(path, searchPattern);
    public void WriteAllText(string path, string text) => File.WriteAllText(path, text);
    public Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken) => File.WriteAllTextAsync(path, text, cancellationToken);
    public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite) => File.Copy(sourceFileName, destinationFileName, overwrite);
    /// <summary>
    /// The length comes from FileInfo, so a missing file throws FileNotFoundException rather than
    /// counting as empty.
    /// </summary>
    public bool IsFileEmpty(string path) => new FileInfo(path).Length == 0;
    public string GetFileName(string path) => Path.GetFileName(path);
    public string[] GetDirectories(string path) => Directory.GetDirectories(path);
    public string Combine(string path1, string path2) => Path.Combine(path1, path2);
    public Stream OpenRead(string path) => File.OpenRead(path);
}
