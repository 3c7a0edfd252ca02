/*
 * In-memory fakes for the Windows-only tests: a registry key, a file system keyed by full path,
 * WMI searches, the app process monitor, the filter driver listener, user-session process
 * launching and the environment. Most of them record what they are asked, or answer from public
 * collections that the tests fill. Calls the tests do not need throw NotSupportedException.
 */
using System.Collections.Concurrent;
using System.Text;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.MtrSettings.Monitor;
using IProcessServices = LensControlService.Utilities.Impersonation.IProcessServices;
using StartProcessAsCurrentUserArgs = LensControlService.Utilities.Impersonation.StartProcessAsCurrentUserArgs;
using Microsoft.Win32;

namespace LensControlService.Windows.Tests;

/// <summary> One registry key, present or not; the tool opens it under any path. </summary>
internal sealed class FakeRegistry : IWindowsRegistryTool, IRegistryKey
{
    /// <summary>
    /// When false, OpenSubKey returns null, as if the key were absent.
    /// </summary>
    public bool Present = true;
    /// <summary>
    /// Once set, every later SetValue throws this exception instead of storing the value.
    /// </summary>
    public Exception? WriteError;
    public readonly ConcurrentDictionary<string, (object Value, RegistryValueKind Kind)> Values = new();

    /// <summary>
    /// The same instance serves as every opened key, whatever the parent key and name.
    /// </summary>
    public IRegistryKey OpenSubKey(RegistryKey key, string keyName) => Present ? this : null!;
    public object GetValue(IRegistryKey key, string keyName) => key.GetValue(keyName);
    public void SetValue(IRegistryKey key, string valueName, object value, RegistryValueKind valueKind) => key.SetValue(valueName, value, valueKind);

    public RegistryKey SystemRegistryKey => null!;
    public IRegistryKey OpenSubKey(string name, bool writable = true) => throw new NotSupportedException();
    /// <summary>
    /// A value that was never set reads as null.
    /// </summary>
    public object GetValue(string keyName) => Values.TryGetValue(keyName, out var value) ? value.Value : null!;
    public void SetValue(string valueName, object value, RegistryValueKind valueKind) => Values[valueName] = WriteError is null ? (value, valueKind) : throw WriteError;
    public IRegistryKey GetSubKey(Func<IRegistryKey, bool> predicate) => throw new NotSupportedException();
    public void Dispose() { }
}

/// <summary> Files by full path with their text; a folder exists when a file is in it. </summary>
internal sealed class FakeFileSystem : IFileSystem
{
    public readonly ConcurrentDictionary<string, string> Files = new();
    public readonly List<string> Deleted = [];

    /// <summary>
    /// Only a file's immediate folder counts, so a folder that holds nothing but subfolders does
    /// not exist here.
    /// </summary>
    public bool DirectoryExists(string path) => Files.Keys.Any(file => Path.GetDirectoryName(file) == path);
    public bool FileExists(string path) => Files.ContainsKey(path);
    /// <summary>
    /// Deletions are kept in call order so tests can assert which files went and in what sequence.
    /// </summary>
    public void DeleteFile(string path) { Deleted.Add(path); Files.TryRemove(path, out _); }
    /// <summary>
    /// Nothing is created; the returned DirectoryInfo only names the path.
    /// </summary>
    public DirectoryInfo CreateDirectory(string path) => new(path);
    /// <summary>
    /// The pattern is treated as a filename prefix once trailing asterisks are removed. An asterisk
    /// anywhere else, and any text after it, is matched literally.
    /// </summary>
    public string[] GetFiles(string path, string searchPattern) =>
        Files.Keys.Where(file => Path.GetDirectoryName(file) == path && Path.GetFileName(file).StartsWith(searchPattern.TrimEnd('*'))).ToArray();
    public Stream OpenRead(string path) => new MemoryStream(Encoding.UTF8.GetBytes(Files[path]));
    public void MoveFile(string source, string destination) => throw new NotSupportedException();
    public string ReadAllText(string path) => throw new NotSupportedException();
    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public void WriteAllText(string path, string text) => throw new NotSupportedException();
    public Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken) => throw new NotSupportedException();
    public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite) => throw new NotSupportedException();
    public bool IsFileEmpty(string path) => throw new NotSupportedException();
    public string GetFileName(string path) => throw new NotSupportedException();
    public string[] GetDirectories(string path) => throw new NotSupportedException();
    public string Combine(string path1, string path2) => throw new NotSupportedException();
}

/// <summary> WMI answers by the query's class: a list of objects, each a property bag. </summary>
internal sealed class FakeWmi
{
    public readonly ConcurrentDictionary<string, List<Dictionary<string, string>>> Objects = new();

    /// <summary>
    /// The first class name found in the query picks the answer. A query that matches none returns
    /// no objects.
    /// </summary>
    public IManagementObjectSearcher Search(string query) =>
        new Searcher(Objects.FirstOrDefault(entry => query.Contains(entry.Key)).Value ?? []);

    private sealed class Searcher(List<Dictionary<string, string>> found) : IManagementObjectSearcher
    {
        public IEnumerable<IManagementObject> Get() => found.Select(properties => new Found(properties));
        public void Dispose() { }
    }

    private sealed class Found(Dictionary<string, string> properties) : IManagementObject
    {
        /// <summary>
        /// A property missing from the bag reads as null.
        /// </summary>
        public string GetPropertyValue(string propertyName) => properties.GetValueOrDefault(propertyName)!;
        public void Dispose() { }
    }
}

/// <summary> Records what the app manager asks of the process monitor. </summary>
internal sealed class FakeAppMonitor : IAppMonitor
{
    public readonly ConcurrentQueue<string> Calls = new();

    /// <summary>
    /// Of the three events, only EvtAppStopped can be raised, through RaiseStopped.
    /// </summary>
    public event Action<AppDetails>? EvtAppPreExists;
    public event Action<AppDetails>? EvtAppStarted;
    public event Action<AppDetails>? EvtAppStopped;

    /// <summary>
    /// Logged as the comma-joined full paths of the apps, so tests can compare the whole call as
    /// one string.
    /// </summary>
    public void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection) =>
        Calls.Enqueue("Initialize " + string.Join(",", appDetailsCollection.Select(app => Path.Combine(app.FileLocation, app.FileName))));
    public void StartMonitoring() => Calls.Enqueue("StartMonitoring");
    public void Stop() => Calls.Enqueue("Stop");
    public void StartApplications() => Calls.Enqueue("StartApplications");
    public void StopApplication(string fileName) => Calls.Enqueue("StopApplication " + fileName);
    public void StopApplications() => Calls.Enqueue("StopApplications");
    public void RaiseStopped(AppDetails app) => EvtAppStopped?.Invoke(app);
}

/// <summary> The pair filter driver's listener: the test raises the driver's notifications. </summary>
internal sealed class FakeListener : IFilterDriverNotificationListener
{
    /// <summary>
    /// Continuations run asynchronously, so a test awaiting Started does not continue on the thread
    /// that is inside the watcher's start call.
    /// </summary>
    public readonly TaskCompletionSource Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource stopped = new();

    public event Action<DetectedBluetoothDevice>? DeviceInitiatedPairing;

    /// <summary>
    /// The returned task stays pending until StopFilterDriverListener is called, and so stands for
    /// the listener's lifetime.
    /// </summary>
    public Task StartFilterDriverListener()
    {
        Started.TrySetResult();
        return stopped.Task;
    }

    public void StopFilterDriverListener(CancellationToken cancellationToken) => stopped.TrySetResult();
    /// <summary>
    /// Invokes the watcher's handlers synchronously on the test's thread.
    /// </summary>
    public void Raise(DetectedBluetoothDevice device) => DeviceInitiatedPairing?.Invoke(device);
    public void Dispose() { }
}

/// <summary> Records the programs started in the user's session. </summary>
internal sealed class FakeProcessServices : IProcessServices
{
    public readonly ConcurrentQueue<string> Started = new();

    public bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args)
    {
        // Stored as the command line and the parameters joined by spaces, the form the tests
        // assert.
        Started.Enqueue(args.ProcessCommandLine + " " + string.Join(" ", args.Parameters));
        return true;
    }
}

internal sealed class FakeEnvironment(string application) : IEnvironmentProvider
{
    public string Application { get; } = application;
    /// <summary>
    /// Lens always returns null.
    /// </summary>
    public string Lens => null!;
}

internal static class Wait
{
    /// <summary>
    /// Checks the condition before each 20 ms pause and throws TimeoutException once the deadline
    /// passes, unlike BusTests.WaitUntil, which returns quietly.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(20))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
        }
    }
}
