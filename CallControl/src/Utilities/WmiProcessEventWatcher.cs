using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Management;

namespace CallControl.Utilities;

/// <summary>
/// WMI-based implementation of process event watching for Windows
/// Uses Windows Management Instrumentation to receive real-time process creation and deletion events
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WmiProcessEventWatcher : IProcessEventWatcher, IDisposable
{
    #region Static Fields

    /// <summary>
    /// WITHIN interval for both WQL queries: WMI checks for new and ended processes this often, so
    /// events can arrive up to about two seconds late.
    /// </summary>
    private static readonly TimeSpan SamplingInterval = TimeSpan.FromSeconds(2);

    #endregion

    #region Events

    public event Action<string>? ProcessStarted;
    public event Action<string>? ProcessStopped;

    #endregion

    #region Properties

    public bool IsRunning { get; private set; }

    #endregion

    #region Fields

    private readonly ILogger<WmiProcessEventWatcher> logger;

    private HashSet<string> watchedProcessNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly object watcherLock = new();

    private ManagementEventWatcher? processStartWatcher;
    private ManagementEventWatcher? processStopWatcher;
    private int disposed;

    #endregion

    #region Constructor

    public WmiProcessEventWatcher(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<WmiProcessEventWatcher>();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Start watching for processes with the specified names
    /// </summary>
    /// <param name="processNames">Collection of process names to watch (without .exe extension)</param>
    public void Start(IEnumerable<string> processNames)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            logger.LogWarning("WMI process watching is only supported on Windows");
            return;
        }

        lock (watcherLock)
        {
            // While running, a new name set changes only the in-memory filter; the WQL query built
            // at start still filters on the old names, so names added here raise no events until
            // Stop and Start.
            if (IsRunning)
            {
                logger.LogDebug("Process watcher is already running, updating watched processes");
                watchedProcessNames = NormalizeProcessNames(processNames);
                return;
            }

            watchedProcessNames = NormalizeProcessNames(processNames);

            try
            {
                StartWmiWatchers();
                // Set only after both watchers start; on failure the partly created watchers are
                // released and IsRunning stays false, so a later Start tries again.
                IsRunning = true;

                logger.LogInformation("WMI process event watcher started for {Count} process names", watchedProcessNames.Count);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to start WMI process event watchers. Process events will not be available");
                CleanupWatchers();
            }
        }
    }

    /// <summary>
    /// Stop watching for process events
    /// </summary>
    public void Stop()
    {
        lock (watcherLock)
        {
            if (!IsRunning)
                return;

            CleanupWatchers();
            IsRunning = false;

            logger.LogInformation("WMI process event watcher stopped");
        }
    }

    #endregion

    #region Private Methods

    private void StartWmiWatchers()
    {
        // Build a WHERE clause that keeps WMI from delivering events for every process system wide
        string filter = BuildProcessFilter();

        // Start watcher for process creation events using WQL polling
        WqlEventQuery startQuery = new(
            "__InstanceCreationEvent",
            SamplingInterval,
            filter);
        processStartWatcher = new ManagementEventWatcher(startQuery);
        processStartWatcher.EventArrived += OnProcessStarted;
        processStartWatcher.Start();

        // Start watcher for process deletion events using WQL polling
        WqlEventQuery stopQuery = new(
            "__InstanceDeletionEvent",
            SamplingInterval,
            filter);
        processStopWatcher = new ManagementEventWatcher(stopQuery);
        processStopWatcher.EventArrived += OnProcessStopped;
        processStopWatcher.Start();

        logger.LogDebug("WMI event watchers started successfully");
    }

    /// <summary>
    /// Builds the WQL condition from watchedProcessNames, which have already lost any ".exe"
    /// suffix, so each name gets ".exe" added back. Example: names "foo" and "Bar.EXE" give
    /// "TargetInstance ISA 'Win32_Process' AND (TargetInstance.Name='foo.exe' OR
    /// TargetInstance.Name='Bar.exe')".
    /// </summary>
    private string BuildProcessFilter()
    {
        // Always restrict to Win32_Process instance events
        string baseFilter = "TargetInstance ISA 'Win32_Process'";

        // Expand names so that both "foo" and "foo.exe" are supported
        HashSet<string> expanded = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in watchedProcessNames)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            string trimmed = name.Trim();
            string candidate = trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + ".exe";

            // The case-insensitive set drops duplicates that differ only in case or suffix.
            _ = expanded.Add(candidate);
        }

        // Build an IN clause so we only watch processes we actually care about
        List<string> nameClauses = new(expanded.Count);
        foreach (string candidate in expanded)
        {
            // Use Name rather than ExecutablePath so we don't need to know the install locations
            string escapedName = EscapeWqlLiteral(candidate);
            nameClauses.Add("TargetInstance.Name='" + escapedName + "'");
        }

        // With no usable names, every process start and stop on the machine is delivered, and the
        // handlers then find no match and drop each event.
        if (nameClauses.Count == 0)
            // Fallback: no valid names, watch all Win32_Process events
            return baseFilter;

        string nameFilter = "(" + string.Join(" OR ", nameClauses) + ")";
        return baseFilter + " AND " + nameFilter;
    }

    /// <summary>
    /// WQL string literals are single-quoted; doubling an embedded quote keeps a name such as "o'x"
    /// from ending the literal early.
    /// </summary>
    private static string EscapeWqlLiteral(string value) => value.Replace("'", "''");

    /// <summary>
    /// Runs on a WMI delivery thread without taking watcherLock; it reads whichever name set is
    /// current when it runs.
    /// </summary>
    private void OnProcessStarted(object sender, EventArrivedEventArgs e)
    {
        try
        {
            string? processName = GetProcessNameFromEvent(e);
            if (string.IsNullOrEmpty(processName))
                return;

            // Filter non-watched processes
            if (watchedProcessNames.Contains(processName))
            {
                logger.LogDebug("Watched process started: {ProcessName}", processName);
                ProcessStarted?.Invoke(processName);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error processing WMI process start event");
        }
    }

    private void OnProcessStopped(object sender, EventArrivedEventArgs e)
    {
        try
        {
            string? processName = GetProcessNameFromEvent(e);
            if (string.IsNullOrEmpty(processName))
                return;

            // Filter non-watched processes
            if (watchedProcessNames.Contains(processName))
            {
                logger.LogDebug("Watched process stopped: {ProcessName}", processName);
                ProcessStopped?.Invoke(processName);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error processing WMI process stop event");
        }
    }

    private static string? GetProcessNameFromEvent(EventArrivedEventArgs e)
    {
        // Extract the TargetInstance from the event args
        if (e.NewEvent["TargetInstance"] is not ManagementBaseObject targetInstance)
            return null;

        // Win32_Process.Name includes the extension, for example "foo.exe"; removing it below
        // gives "foo", matching the normalised watch names.
        string? processName = targetInstance["Name"]?.ToString();
        if (string.IsNullOrEmpty(processName))
            return null;
        
        // Strip .exe extension if present to match extension-free process names consistently
        if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            processName = processName[..^4];

        return processName;
    }

    /// <summary>
    /// Trims each name and strips a trailing ".exe" case-insensitively, so " App.exe " becomes
    /// "App". Blank entries, and a bare ".exe" that would become empty, are skipped.
    /// </summary>
    private static HashSet<string> NormalizeProcessNames(IEnumerable<string> processNames)
    {
        HashSet<string> normalized = new(StringComparer.OrdinalIgnoreCase);

        foreach (string name in processNames)
        {
            if (string.IsNullOrWhiteSpace(name))
                continue;

            string normalizedName = name.Trim();

            // Strip .exe extension to match against extension-free names from OnProcessStarted/OnProcessStopped
            if (normalizedName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                normalizedName = normalizedName[..^4];

            if (!string.IsNullOrEmpty(normalizedName))
                normalized.Add(normalizedName);
        }

        return normalized;
    }

    /// <summary>
    /// Each watcher is released on its own so a failure in one does not stop the other, and its
    /// field is always cleared so the next Start builds fresh watchers.
    /// </summary>
    private void CleanupWatchers()
    {
        if (processStartWatcher != null)
        {
            try
            {
                processStartWatcher.Stop();
                processStartWatcher.EventArrived -= OnProcessStarted;
                processStartWatcher.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error disposing process start watcher");
            }
            processStartWatcher = null;
        }

        if (processStopWatcher != null)
        {
            try
            {
                processStopWatcher.Stop();
                processStopWatcher.EventArrived -= OnProcessStopped;
                processStopWatcher.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error disposing process stop watcher");
            }
            processStopWatcher = null;
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Dispose of resources and stop watching for process events.
    /// </summary>
    public void Dispose()
    {
        // Only the first Dispose call stops the watchers; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;

        Stop();
        GC.SuppressFinalize(this);
    }

    #endregion
}
