using Microsoft.Extensions.Logging;

namespace CallControl.Utilities;

/// <summary>
/// Polling-based implementation of process event watching that works on all platforms
/// Periodically scans running processes and compares against watched process names
/// </summary>
public sealed class PollingProcessEventWatcher : IProcessEventWatcher, IDisposable
{
    #region Events

    public event Action<string>? ProcessStarted;
    public event Action<string>? ProcessStopped;

    #endregion

    #region Constants

    private const int DefaultPollingIntervalMs = 2000; // 2 seconds
    private const int InitialScanDelayMs = 100;

    #endregion

    #region Properties

    public bool IsRunning { get; private set; }

    #endregion

    #region Fields

    private readonly IProcessProvider processProvider;
    private readonly ILogger<PollingProcessEventWatcher> logger;
    private readonly int pollingIntervalMs;

    private HashSet<string> watchedProcessNames = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> runningWatchedProcesses = new(StringComparer.OrdinalIgnoreCase);
    private System.Timers.Timer? pollingTimer;
    private readonly object stateLock = new();
    private int disposed;

    #endregion

    #region Constructor

    public PollingProcessEventWatcher(ILoggerFactory loggerFactory, IProcessProvider processProvider, int pollingIntervalMs = DefaultPollingIntervalMs)
    {
        logger = loggerFactory.CreateLogger<PollingProcessEventWatcher>();
        this.processProvider = processProvider;
        this.pollingIntervalMs = pollingIntervalMs;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Start watching for processes with the specified names
    /// </summary>
    /// <param name="processNames">Collection of process names to watch (without .exe extension)</param>
    public void Start(IEnumerable<string> processNames)
    {
        lock (stateLock)
        {
            if (IsRunning)
            {
                logger.LogDebug("Polling watcher is already running, updating watched processes");
                // Replacing the set while running does not touch runningWatchedProcesses, so names
                // dropped here raise no stop event, and names still running stay counted as
                // running.
                watchedProcessNames = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
                return;
            }

            watchedProcessNames = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
            // Starting from an empty running set means every watched process already running is
            // reported as started on the first scan.
            runningWatchedProcesses.Clear();

            pollingTimer = new System.Timers.Timer(pollingIntervalMs);
            pollingTimer.AutoReset = true;
            // Elapsed runs on a thread-pool thread, so a slow poll can overlap the next tick; the
            // lock in PollProcesses keeps the state updates from interleaving.
            pollingTimer.Elapsed += (s, e) => PollProcesses();
            pollingTimer.Enabled = true;

            IsRunning = true;
            logger.LogInformation("Polling process event watcher started for {Count} process names (interval: {IntervalMs}ms)",
                watchedProcessNames.Count,
                pollingIntervalMs);

            // Do an initial scan after a short delay to allow existing processes to settle
            ScheduleInitialScan();
        }
    }

    /// <summary>
    /// Stop watching for process events
    /// </summary>
    public void Stop()
    {
        lock (stateLock)
        {
            if (!IsRunning)
                return;

            // Stop does not cancel a pending initial scan, and an Elapsed callback already queued
            // may still run once after this.
            pollingTimer?.Stop();
            pollingTimer?.Dispose();
            pollingTimer = null;

            IsRunning = false;
            logger.LogInformation("Polling process event watcher stopped");
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The one-shot timer disposes itself from its own callback; it is never stored, so Stop cannot
    /// reach it.
    /// </summary>
    private void ScheduleInitialScan()
    {
        // Schedule an initial scan after a short delay
        var initialScanTimer = new System.Timers.Timer(InitialScanDelayMs);
        initialScanTimer.AutoReset = false;
        initialScanTimer.Elapsed += (s, e) =>
        {
            PollProcesses();
            initialScanTimer.Dispose();
        };
        initialScanTimer.Enabled = true;
    }

    // Use ProcessProvider to return the existing list of processes
    // then compare those to process names that are currently being watched
    // and callout events as processes are added and removed.
    private void PollProcesses()
    {
        try
        {
            IEnumerable<string> currentProcesses = processProvider.GetProcessesNames();

            List<string>? newlyStartedProcesses = null;
            List<string>? stoppedProcesses = null;

            // Lock only to update state, not during event callbacks
            lock (stateLock)
            {
                foreach (string processName in watchedProcessNames)
                {
                    // Contains on IEnumerable uses the set's own case-insensitive comparer when
                    // the provider returns a HashSet, as ProcessProvider does; another collection
                    // type may compare case-sensitively.
                    bool isRunningNow = currentProcesses.Contains(processName);
                    bool wasRunningBefore = runningWatchedProcesses.Contains(processName);

                    if (isRunningNow && !wasRunningBefore)
                    {
                        // Process just started
                        runningWatchedProcesses.Add(processName);
                        newlyStartedProcesses ??= [];
                        newlyStartedProcesses.Add(processName);
                    }
                    else if (!isRunningNow && wasRunningBefore)
                    {
                        // Process stopped
                        runningWatchedProcesses.Remove(processName);
                        stoppedProcesses ??= [];
                        stoppedProcesses.Add(processName);
                    }
                }
            }

            // Fire events outside the lock to prevent deadlock
            if (newlyStartedProcesses != null)
            {
                foreach (string processName in newlyStartedProcesses)
                {
                    logger.LogDebug("Process started (polling): {ProcessName}", processName);
                    ProcessStarted?.Invoke(processName);
                }
            }

            if (stoppedProcesses != null)
            {
                foreach (string processName in stoppedProcesses)
                {
                    logger.LogDebug("Process stopped (polling): {ProcessName}", processName);
                    ProcessStopped?.Invoke(processName);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error polling for process changes");
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Dispose of resources and stop watching for process events.
    /// </summary>
    public void Dispose()
    {
        // Only the first Dispose call stops the watcher; later calls return at once, even across
        // threads.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;

        Stop();
        GC.SuppressFinalize(this);
    }

    #endregion
}
