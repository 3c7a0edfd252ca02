/*
 * Tracks which kinds of softphone are running by mapping process names to a softphone type, and
 * raises a started or stopped event only when a type's state changes. The constructor gathers the
 * process names from the plugin descriptions, subscribes to the process event source, starts it,
 * then scans processes already running. Live events and the startup scan pass through the same
 * handlers, which update a shared set of types under one lock and raise events after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CallControl.Plugins;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.PluginLoader;

public sealed class SoftphoneProcessWatcher : ISoftphoneProcessWatcher, IDisposable
{
    private readonly IProcessProvider processProvider;
    private readonly IProcessEventWatcher processEventWatcher;
    private readonly ILogger<SoftphoneProcessWatcher> logger;
    private readonly IEnumerable<PluginInfo> pluginsInfo;
    private HashSet<SoftphoneProcessType> runningSoftphones = new();
    private readonly object softphonesLock = new();
    /// <summary>
    /// Case-insensitive lookup, so "ZOOM" and "zoom.us" both give Zoom; a name absent here yields
    /// Unknown and is ignored even if a plugin lists it.
    /// </summary>
    private readonly Dictionary<string, SoftphoneProcessType> processNameToType = new(StringComparer.OrdinalIgnoreCase)
    {
        { "OneXAgentUI", SoftphoneProcessType.AvayaOneXAgent },
        { "Zoom", SoftphoneProcessType.Zoom },
        { "zoom.us", SoftphoneProcessType.Zoom },
        { "ms-teams", SoftphoneProcessType.Teams },
        { "msteams", SoftphoneProcessType.Teams },
        { "Teams", SoftphoneProcessType.Teams },
        { "Webex", SoftphoneProcessType.Webex },
        { "CiscoCollabHost", SoftphoneProcessType.Webex },
        { "CiscoJabber", SoftphoneProcessType.Jabber },
        { "Avaya IX Workplace", SoftphoneProcessType.AvayaWorkplace }
    };

    // Event raised when any softphone process is started
    public event Action<SoftphoneProcessType>? SoftphoneProcessStarted;
    /// <summary>
    /// Raised only when a fresh process scan finds no process of the type left.
    /// </summary>
    public event Action<SoftphoneProcessType>? SoftphoneProcessStopped;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is an int so Interlocked.Exchange can flip it
    /// atomically.
    /// </summary>
    private int disposed;

    public SoftphoneProcessWatcher(
        ILoggerFactory loggerFactory,
        IProcessProvider processProvider,
        IProcessEventWatcher processEventWatcher,
        IEnumerable<PluginInfo> pluginsInfo)
    {
        logger = loggerFactory.CreateLogger<SoftphoneProcessWatcher>();
        this.processProvider = processProvider;
        this.processEventWatcher = processEventWatcher;
        this.pluginsInfo = pluginsInfo;

        // Collect all process names to watch
        var processNamesToWatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pluginInfo in pluginsInfo)
        {
            foreach (var processName in pluginInfo.ProcessNames)
            {
                processNamesToWatch.Add(processName);
            }
        }

        // Subscribe to process events
        processEventWatcher.ProcessStarted += OnProcessStartedEvent;
        processEventWatcher.ProcessStopped += OnProcessStoppedEvent;

        // Start watching
        processEventWatcher.Start(processNamesToWatch);

        // Check which processes are already running
        InitializeRunningSoftphones();
    }

    /// <summary>
    /// Runs inside the constructor, before any caller can subscribe, so softphones found here raise
    /// no visible event and show up only through GetRunningSoftphones. The source is already
    /// started, so a process launched during the scan may be reported twice, and the set absorbs
    /// the duplicate.
    /// </summary>
    private void InitializeRunningSoftphones()
    {
        try
        {
            var processNames = processProvider.GetProcessesNames();
            foreach (var processName in processNames)
            {
                OnProcessStartedEvent(processName);
            }
        }
        catch (Exception ex)
        {
            // A failed scan is logged and swallowed, leaving the set empty until live events
            // arrive.
            logger.LogError(ex, "Error initializing running softphones at startup");
        }
    }
    private void OnProcessStartedEvent(string processName)
    {
        var processType = GetSoftphoneProcessType(processName);
        if (processType == SoftphoneProcessType.Unknown)
            return;

        // Only the call that adds the type notifies, so two Teams processes give one event. The
        // event fires after the lock is released, so handlers never run while it is held.
        bool shouldNotify = false;
        lock (softphonesLock)
        {
            if (!runningSoftphones.Contains(processType))
            {
                runningSoftphones.Add(processType);
                shouldNotify = true;
            }
        }

        if (shouldNotify)
        {
            logger.LogInformation("Softphone process started: {ProcessType} ({ProcessName})", processType, processName);
            SoftphoneProcessStarted?.Invoke(processType);
        }
    }

    private void OnProcessStoppedEvent(string processName)
    {
        var processType = GetSoftphoneProcessType(processName);
        if (processType == SoftphoneProcessType.Unknown)
            return;

        bool shouldNotify = false;
        lock (softphonesLock)
        {
            // A stop for a type not in the set is ignored.
            if (runningSoftphones.Contains(processType))
            {
                // Check if any other process of this type is running
                bool stillRunning = IsAnySoftphoneProcessRunning(processType);
                // For example, closing one of two Zoom processes leaves the other running, so Zoom
                // stays in the set and no event fires.
                if (!stillRunning)
                {
                    runningSoftphones.Remove(processType);
                    shouldNotify = true;
                }
            }
        }

        if (shouldNotify)
        {
            logger.LogInformation("Softphone process stopped: {ProcessType} ({ProcessName})", processType, processName);
            SoftphoneProcessStopped?.Invoke(processType);
        }
    }

    /// <summary>
    /// Takes the first plugin description listing any name that maps to the type, then checks
    /// whether any of that plugin's names is among the running processes. No such plugin, or an
    /// exception, gives false, and the caller then marks the type stopped.
    /// </summary>
    private bool IsAnySoftphoneProcessRunning(SoftphoneProcessType processType)
    {
        try
        {
            var runningProcessNames = processProvider.GetProcessesNames();
            var pluginInfo = pluginsInfo.FirstOrDefault(p => p.ProcessNames.Any(name => GetSoftphoneProcessType(name) == processType));
            if (pluginInfo == null)
                return false;

            bool isRunning = pluginInfo.ProcessNames.Any(name => runningProcessNames.Contains(name));
            return isRunning;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking if softphone process is running");
            return false;
        }
    }

    public IEnumerable<SoftphoneProcessType> GetRunningSoftphones()
    {
        lock (softphonesLock)
        {
            // Copies the set under the lock, so callers can enumerate the result while events keep
            // changing the set.
            return runningSoftphones.ToList();
        }
    }

    private SoftphoneProcessType GetSoftphoneProcessType(string softphoneProcessName)
    {
        // Null and empty names become Unknown before reaching the dictionary, whose lookup throws
        // on a null key.
        if (string.IsNullOrEmpty(softphoneProcessName))
            return SoftphoneProcessType.Unknown;

        if (processNameToType.TryGetValue(softphoneProcessName, out var type))
            return type;

        return SoftphoneProcessType.Unknown;
    }

    public void Dispose()
    {
        // Only the first call gets past this line; later or concurrent calls see 1 and return.
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        processEventWatcher!.ProcessStarted -= OnProcessStartedEvent;
        processEventWatcher!.ProcessStopped -= OnProcessStoppedEvent;
        processEventWatcher!.Stop();

        GC.SuppressFinalize(this);
    }
}
