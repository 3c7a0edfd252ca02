/*
 * Keeps a configured list of applications, starts the ones that fit the active session's type,
 * stops them, and raises events when a process with a listed file name appears or exits. Two WMI
 * watchers for Win32_Process creation and deletion are built once in the constructor.
 * StartMonitoring wraps them through the factory and starts them, and Stop disposes only the
 * wrappers, so monitoring can be started again. Initialize fills the list that StartApplications
 * and the watcher handlers match against. One lock serializes use of the list across starting,
 * stopping and event handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Validation;
using Microsoft.Extensions.Logging;
using ManagementEventArgs = LensControlService.Interfaces.ManagementEventArgs;

namespace LensControlService.MtrSettings.Monitor;

[SupportedOSPlatform("windows")]
public class AppMonitor : IAppMonitor, IDisposable
{
    private readonly ILogger<AppMonitor> logger;
    private readonly IMtrUserSessionHelper mtrUserSessionHelper;
    private readonly IAppLauncher appLauncher;
    private readonly ISignatureValidation signatureValidation;
    private IManagementEventWatcher? addedProcessWatcher;
    private IManagementEventWatcher? deletedProcessWatcher;
    /// <summary>
    /// ProcessId on an entry is set only when StartApplications gets an id above -1 from the
    /// launcher.
    /// </summary>
    private readonly List<AppDetails> appsToMonitor = [];
    /// <summary>
    /// Guards appsToMonitor and the ProcessId values on its entries.
    /// </summary>
    private readonly object startStopAppsSync = new object();
    /// <summary>
    /// Raw watchers owned by this instance; they live until Dispose, unlike the wrappers that Stop
    /// discards.
    /// </summary>
    private readonly ManagementEventWatcher addedWatcher;
    private readonly ManagementEventWatcher deletedWatcher;
    /// <summary>
    /// Wraps a raw watcher in the interface whose EventArrived delivers the arguments read by the
    /// handlers.
    /// </summary>
    private readonly Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory;

    // To detect redundant calls
    private bool disposedValue;

    public event Action<AppDetails>? EvtAppPreExists;
    public event Action<AppDetails>? EvtAppStarted;
    public event Action<AppDetails>? EvtAppStopped;

    public AppMonitor(ILogger<AppMonitor> logger, IMtrUserSessionHelper mtrUserSessionHelper,
        IAppLauncher appLauncher, ISignatureValidation signatureValidation,
        Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory)
    {
        this.logger = logger;
        this.mtrUserSessionHelper = mtrUserSessionHelper;
        this.appLauncher = appLauncher;
        this.signatureValidation = signatureValidation;
        this.watcherFactory = watcherFactory;
        // The one-second WITHIN interval makes WMI poll for process changes, so an event can lag
        // the actual start or exit by up to about that long.
        addedWatcher =
            new ManagementEventWatcher(
                new WqlEventQuery("__InstanceCreationEvent", TimeSpan.FromSeconds(1),
                    "TargetInstance isa \"Win32_Process\""));
        deletedWatcher =
            new ManagementEventWatcher(
                new WqlEventQuery("__InstanceDeletionEvent", TimeSpan.FromSeconds(1),
                    "TargetInstance isa \"Win32_Process\""));
    }

    /// <summary>
    /// Appends to the list, so repeated calls accumulate entries, duplicates included; null or
    /// empty input is ignored.
    /// </summary>
    public void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection)
    {
        logger.LogInformation("Process monitoring Initialize() method called.");
        if (appDetailsCollection == null || appDetailsCollection.Count == 0)
            return;

        appsToMonitor.AddRange(appDetailsCollection);
    }

    public void StartMonitoring()
    {
        // Returns early while wrappers exist, so a second call without Stop does not attach the
        // handlers twice.
        if (addedProcessWatcher != null || deletedProcessWatcher != null || addedWatcher == null || deletedWatcher == null)
            return;

        logger.LogInformation("StartMonitoring()");
        // Handlers are attached before Start, so no event can arrive before they are in place.
        addedProcessWatcher = watcherFactory(addedWatcher);
        addedProcessWatcher.EventArrived += CheckAddedProcess;

        deletedProcessWatcher = watcherFactory(deletedWatcher);
        deletedProcessWatcher.EventArrived += CheckDeletedProcess;

        addedProcessWatcher.Start();
        deletedProcessWatcher.Start();
    }

    public void Stop()
    {
        logger.LogInformation("Process monitoring Stop() method called.");
        addedProcessWatcher?.Stop();
        addedProcessWatcher?.Dispose();
        // Clearing the fields is what lets a later StartMonitoring pass its guard and build fresh
        // wrappers.
        addedProcessWatcher = null;
        deletedProcessWatcher?.Stop();
        deletedProcessWatcher?.Dispose();
        deletedProcessWatcher = null;

        logger.LogInformation("Stopped the process start and stop watcher.");
    }

    public void StartApplications()
    {
        // Check if the active session is admin or not. Based on this, the behavior to start the app will change
        var adminAccount = mtrUserSessionHelper.IsActiveSessionAdmin(out var sessionId, out var username);
        logger.LogInformation("Current user '{Username}' admin role is {Admin}", username, adminAccount);

        // if the active session is admin, just start the app normally because the lens control serviceis already
        // running as admin. If the active session is non-admin,
        // 5.3-start the app using impersonation (example: Remote center control)
        // 5.4-start the app using elevated process (example: devices app)
        if (adminAccount)
        {
            // All three branches pass the session id that the helper reported, so apps start in
            // the active session.
            StartApplications(ApplicationStartMode.OnAdmin, sessionId);
        }
        else
        {
            // if the active session is non-admin, start the app using impersonation (example: Remote center control)
            if (!string.IsNullOrEmpty(username))
            {
                StartApplications(ApplicationStartMode.OnKiosk, sessionId);
            }
            else
            {
                // start the app using elevated process (example: devices app)
                StartApplications(ApplicationStartMode.System, sessionId);
            }
        }
    }

    private void StartApplications(ApplicationStartMode startMode, int sessionId)
    {
        logger.LogInformation("Starting {Mode} apps", startMode.ToString());
        lock (startStopAppsSync)
        {
            // System apps are started in every case, plus those flagged for the chosen mode.
            // Example: with OnAdmin, an app flagged only OnKiosk is skipped, while one flagged
            // System or OnAdmin starts.
            var applicationsToStart = appsToMonitor.FindAll(x => x.StartMode.HasFlag(ApplicationStartMode.System) || x.StartMode.HasFlag(startMode));
            logger.LogDebug("Starting {AppsToStart} apps on StartApplications", applicationsToStart.Count);
            applicationsToStart.ForEach(n =>
            {
                var fullPath = Path.Combine(n.FileLocation, n.FileName);
                // The executable's Authenticode signature is checked against the configured
                // manufacturer. return only leaves this lambda, so a failing app is skipped and
                // the loop goes on.
                if (!signatureValidation.VerifyAuthenticodeSignature(fullPath, n.Manufacturer))
                {
                    logger.LogDebug("Not starting {FileName} as it failed the Authenticode signature check.", n.FileName);
                    return;
                }
                
                logger.LogDebug("Starting app {FileName}", n.FileName);
                // Passing false sends every launch through AppLauncher's session-id path.
                var pid = appLauncher.Start(n, sessionId, false);
                // A -1 leaves any earlier ProcessId on the entry unchanged.
                if (pid > -1) n.ProcessId = pid;
            });
        }
    }

    public void StopApplication(string fileName)
    {
        lock (startStopAppsSync)
        {
            logger.LogDebug("Stopping {Filename} apps on StopApplication", fileName);
            // Unlike IsMonitoredApp, this match is case-sensitive and ordinal, and only the first
            // entry with the name is stopped.
            var app = appsToMonitor.FirstOrDefault(x => x.FileName.Equals(fileName));
            if (app != null)
            {
                var appProcessId = app.ProcessId;
                // Without a recorded id, the process is looked up by name through WMI; if none is
                // found, the -1 reaches Terminate, which then does nothing.
                if (appProcessId <= 0)
                {
                    appProcessId = appLauncher.GetProcessId(app.FileName);
                }
                appLauncher.Terminate(appProcessId);
            }
        }
    }

    public void StopApplications()
    {
        lock (startStopAppsSync)
        {
            logger.LogDebug("Stopping {AppstomonitorCount} apps on StopApplications", appsToMonitor.Count);
            // Entries never started keep a ProcessId of zero or below, which Terminate ignores.
            appsToMonitor.ForEach(n => { appLauncher.Terminate(n.ProcessId); });
        }
    }

    /// <summary>
    /// Fires for every new process whose name is listed, whether or not this class started it.
    /// Subscribers get a fresh AppDetails built from the event, not the configured entry.
    /// </summary>
    public void CheckAddedProcess(object sender, ManagementEventArgs e)
    {
        var appDetails = IsMonitoredApp(e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance"));
        // If existing process started successfully, monitor application using that process.
        if (appDetails != null)
        {
            EvtAppStarted?.Invoke(appDetails);
        }
    }

    /// <summary>
    /// Same matching as CheckAddedProcess, for exited processes; subscribers get the exited
    /// process's id and session.
    /// </summary>
    public void CheckDeletedProcess(object sender, ManagementEventArgs e)
    {
        var appDetails = IsMonitoredApp(e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance"));
        if (appDetails != null)
        {
            EvtAppStopped?.Invoke(appDetails);
        }
    }

    /// <summary>
    /// Returns null for a missing name or id, or for a name that matches no listed app even when
    /// case is ignored; otherwise returns a new AppDetails built from the event's values.
    /// </summary>
    private AppDetails? IsMonitoredApp(IManagementBaseObject process)
    {
        var procName = process.GetPropertyValue("Name");
        var procLocation = process.GetPropertyValue("ExecutablePath");
        var procId = process.GetPropertyValue("ProcessId");
        // A missing or unparsable session reads as 0.
        int.TryParse(process.GetPropertyValue("SessionId"), out var sessionId);

        lock (startStopAppsSync)
        {
            // The match compares whole file names, ignoring case.
            if (string.IsNullOrEmpty(procName) || string.IsNullOrEmpty(procId) ||
                !appsToMonitor.Any(x => string.Equals(x.FileName, procName, StringComparison.OrdinalIgnoreCase)))
                return null;

            // FileLocation is the directory of ExecutablePath, or null when that path is missing;
            // configured fields such as StartMode are not copied from the listed entry.
            var appDetails = new AppDetails
            {
                FileName = procName,
                FileLocation = Path.GetDirectoryName(procLocation),
                ProcessId = int.Parse(procId),
                SessionId = sessionId
            };

            return appDetails;
        }
    }

    /// <summary>
    /// Disposes the wrappers and raw watchers only on the first call with disposing true; a call
    /// with false only marks the instance disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                addedProcessWatcher?.Dispose();
                deletedProcessWatcher?.Dispose();
                addedWatcher?.Dispose();
                deletedWatcher?.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
