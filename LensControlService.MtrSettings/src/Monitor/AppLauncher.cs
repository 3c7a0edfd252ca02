/*
 * Starts, finds and stops Windows processes for configured applications. WMI queries are built
 * through the injected searcher factory, and processes are reached through the injected process
 * wrapper. Start joins the path. For single-instance apps it first calls IsRunningInSession, which
 * reuses a matching process or kills copies in other sessions. Only when no id comes back does
 * Start launch through the session helper. Failures become -1 or false and are logged, except that
 * Terminate lets exceptions other than ArgumentException through. File names are escaped before
 * they go into a WQL literal and are sanitized or HTML-encoded before logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using LensControlService.Utilities.Logging;
using Logger = LensControlService.Utilities.Logging.Logger;

namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// Every WMI query in this class goes through the searcher factory, which turns a WQL string into a
/// searcher.
/// </summary>
public class AppLauncher(
    ILogger<AppLauncher> logger,
    IMtrUserSessionHelper mtrUserSessionHelper,
    IStaticProcess staticProcess,
    Func<string, IManagementObjectSearcher> searcherFactory) : IAppLauncher
{
    /// <summary>
    /// Retrieve PID of the specified process by name.
    /// If fails to get the pid, then return -1.
    /// </summary>
    public int GetProcessId(string fileName)
    {
        logger.LogDebug("GetProcessId requested. FileName={FileName}", Logger.SanitizeForLogs(fileName));
        var processId = -1;

        try
        {
            // The escaped name sits inside single quotes and is compared with the Name column,
            // which holds the executable file name.
            var queryString = "SELECT ProcessId FROM Win32_Process WHERE Name = '" + EscapeWqlString(fileName) + "'";
            using var searcher = searcherFactory(queryString);
            // Only the first row is used, so with several running copies the id is whichever one
            // WMI lists first.
            using var process = searcher.Get().FirstOrDefault();
            if (process != null)
            {
                // An unparsable value leaves id at 0, and that 0 is returned; Terminate treats 0
                // as nothing to kill.
                int.TryParse(process.GetPropertyValue("ProcessId"), out var id);
                processId = id;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to get process id. FileName={FileName}", Logger.SanitizeForLogs(fileName));
        }
        
        logger.LogDebug("GetProcessId returning. FileName={FileName} ProcessId={ProcessId}", Logger.SanitizeForLogs(fileName), processId);
        return processId;
    }

    /// <summary>
    /// Kills the process with this id and releases the handle. An id of zero or below reports
    /// success without doing anything, so callers can pass an unset ProcessId directly.
    /// </summary>
    public bool Terminate(int processId)
    {
        logger.LogInformation("Terminate requested. ProcessId={ProcessId}", processId);
        if (processId <= 0)
            return true;

        var result = true;
        try
        {
            // Only ArgumentException is caught and turned into false; other exceptions from the
            // lookup, Kill or Close reach the caller.
            var process = staticProcess.GetProcessById(processId);
            process.Kill();
            process.Close();
        }
        catch (ArgumentException e)
        {
            logger.LogError(e, "Failed to terminate process. ProcessId={ProcessId}", processId);
            result = false;
        }

        return result;
    }

    /// <summary>
    /// Returns the id of a reused or newly started process, or -1 when nothing was found or
    /// started. sessionId is the target session, and runAsCurrentUser picks which launch path is
    /// used.
    /// </summary>
    public int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false)
    {
        var appId = -1;

        try
        {
            var executablePath = Path.Combine(appDetails.FileLocation, appDetails.FileName);

            // For a SingleInstance app, a copy already in this session, or a System copy in
            // session 0, is reused, and its id skips the launch below.
            if (appDetails.StartMode.HasFlag(ApplicationStartMode.SingleInstance))
            {
                // Ensure that only one instance is running in the active session.
                appId = IsRunningInSession(sessionId, appDetails);
            }

            // -1 here means the app is not single-instance or no reusable copy was found; a scan
            // that fails also returns -1, so a launch is still tried.
            if (appId < 0)
            {
                if (runAsCurrentUser)
                {
                    appId = StartAsCurrentUser(executablePath, appDetails.Arguments, appDetails.FileName);
                }
                else
                {
                    appId = StartAsActiveSession(executablePath, appDetails.Arguments, appDetails.FileName, sessionId);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start application.");
        }

        return appId;
    }

    /// <summary>
    /// Launches through the session helper without passing a session id. The helper's out parameter
    /// supplies the new id, and any exception becomes -1.
    /// </summary>
    private int StartAsCurrentUser(string executablePath, string args, string fileName)
    {
        var newProcessId = -1;

        try
        {
            logger.LogInformation("Starting executable as current user. Path={ExecutablePath} Name={FileName}",
                HttpUtility.HtmlEncode(executablePath),
                HttpUtility.HtmlEncode(fileName));
            mtrUserSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out newProcessId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start as current user. Path={ExecutablePath} Name={FileName}",
                HttpUtility.HtmlEncode(executablePath),
                HttpUtility.HtmlEncode(fileName));
            newProcessId = -1;
        }

        return newProcessId;
    }

    private int StartAsActiveSession(string executablePath, string args, string fileName, int sessionId)
    {
        var newProcessId = -1;

        try
        {
            logger.LogInformation(
                "Starting executable as active session user. Path={ExecutablePath} Name={FileName} SessionId={SessionId}",
                HttpUtility.HtmlEncode(executablePath),
                HttpUtility.HtmlEncode(fileName),
                sessionId);
            // Forwarding sessionId is the only difference from the helper call in
            // StartAsCurrentUser.
            mtrUserSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out newProcessId, sessionId);
        }
        catch (Exception e)
        {
            logger.LogError(e,
                "Failed to start executable as active session user. Path={ExecutablePath} Name={FileName} SessionId={SessionId}",
                HttpUtility.HtmlEncode(executablePath),
                HttpUtility.HtmlEncode(fileName),
                sessionId);
            newProcessId = -1;
        }

        return newProcessId;
    }

    /// <summary>
    /// Scans every process with the app's file name and returns an id to reuse, or -1. Example:
    /// with sessionId 2 and copies in sessions 1 and 2 listed in that order, the session-1 copy is
    /// killed and then the session-2 id is returned, so Start launches nothing.
    /// </summary>
    private int IsRunningInSession(int sessionId, AppDetails appDetails)
    {
        var processId = -1;

        try
        {
            var queryString = "SELECT Name,ProcessId,SessionId,CommandLine FROM Win32_Process WHERE Name = '" + EscapeWqlString(appDetails.FileName) + "'";
            using var searcher = searcherFactory(queryString);
            foreach (var process in searcher.Get())
            {
                int.TryParse(process.GetPropertyValue("ProcessId"), out var pid);
                // A missing or unparsable SessionId reads as 0, which then counts as session 0 in
                // the System check below.
                int.TryParse(process.GetPropertyValue("SessionId"), out var sid);

                if (sid != sessionId)
                {
                    // single instance is running in a different session, kill it.
                    if (sid == 0 && appDetails.StartMode.HasFlag(ApplicationStartMode.System))
                    {
                        logger.LogDebug(
                            "System instance already running. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId}",
                            Logger.SanitizeForLogs(appDetails.FileName), pid, sid);
                        // Stopping at the first reusable copy leaves later rows unvisited, so
                        // copies listed after it are not killed.
                        processId = pid;
                        break;
                    }

                    logger.LogDebug(
                        "Single instance running in different session. Killing. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId}",
                        Logger.SanitizeForLogs(appDetails.FileName), pid, sid);
                    // An exception from the lookup or Kill ends the whole scan in the catch below,
                    // which returns -1.
                    var proc = staticProcess.GetProcessById(pid);
                    proc.Kill();
                }
                else
                {
                    logger.LogDebug(
                        "Single instance already in current session. Name={FileName} ExistingProcessId={ProcessId} SessionId={ExistingSessionId}",
                        Logger.SanitizeForLogs(appDetails.FileName), pid, sid);
                    processId = pid;
                    break;
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to enumerate process. Name={FileName}",
                Logger.SanitizeForLogs(appDetails.FileName));
        }

        return processId;
    }

    /// <summary>
    /// Doubles each backslash first, then puts a backslash before each single quote, so the value
    /// cannot close the quoted WQL literal. Reversing the order would double the backslashes just
    /// added before quotes. Example: a\b'c becomes a\\b\'c.
    /// </summary>
    private static string? EscapeWqlString(string? value) =>
        value?.Replace("\\", "\\\\").Replace("'", "\\'");
}
