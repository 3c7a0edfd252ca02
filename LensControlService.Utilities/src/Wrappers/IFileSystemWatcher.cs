/*
 * Wraps a FileSystemWatcher, exposing its filter settings and its Created, Changed and Error
 * events. The underlying watcher raises events only after EnableRaisingEvents is set to true.
 */
using System.IO;

namespace LensControlService.Utilities.Wrappers
{
    public interface IFileSystemWatcher
    {
        FileSystemWatcher Watcher { get; }
        string Path { get; set; }
        string Filter { get; set; }
        NotifyFilters NotifyFilter { get; set; }
        bool EnableRaisingEvents { get; set; }

        event FileSystemEventHandler Created;
        event FileSystemEventHandler Changed;
        event ErrorEventHandler Error;
    }
}
