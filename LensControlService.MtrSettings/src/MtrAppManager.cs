/*
 * Keeps the camera control plugin app running or stopped to match a stored enabled flag, but only
 * while the HPCC Windows service is absent; when that service exists, the app is not started or
 * stopped here. Initialize builds the app's details from the registered install path, hands them
 * to the app monitor and starts monitoring. Later triggers, such as a session start, a camera
 * control setting change or the monitor reporting the app stopped, each re-check the service and
 * the flag and then start or stop the app through the monitor. RestartHPCC restarts the service
 * itself, apart from this flow.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using LensControlService.Interfaces;
using LensControlService.MtrSettings.Monitor;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

public class MtrAppManager : IMtrAppManager
{
    private const string HPCC_SERVICE_NAME = "IXVEVO.ConsoleControl.Svc";

    private readonly ILogger<MtrAppManager> logger;
    private readonly IAppMonitor appMonitor;
    private readonly IMtrSettingsRepository mtrSettingsRepository;
    /// <summary>
    /// Turns a WMI query string into a searcher; IsHpccInstalled is its only user in this class.
    /// </summary>
    private readonly Func<string, IManagementObjectSearcher> searcherFactory;

    public MtrAppManager(ILogger<MtrAppManager> logger, IAppMonitor appMonitor,
        IMtrSettingsRepository mtrSettingsRepository,
        Func<string, IManagementObjectSearcher> searcherFactory)
    {
        this.logger = logger;
        this.appMonitor = appMonitor;
        this.mtrSettingsRepository = mtrSettingsRepository;
        this.searcherFactory = searcherFactory;

        // Subscribed here and removed in Stop; the stop event is what relaunches the app when it
        // exits while enabled.
        appMonitor.EvtAppStarted += AppMonitor_EvtAppStarted;
        appMonitor.EvtAppStopped += AppMonitor_EvtAppStopped;
    }

    /// <summary>
    /// Asks WMI for a Win32_Service row with the service name; any exception is logged and counts
    /// as not installed, so a failing query lets this class manage the app itself.
    /// </summary>
    private bool IsHpccInstalled()
    {
        logger.LogInformation("IsHpccInstalled()");
        var installed = false;

        try
        {
            var q = $"SELECT * FROM Win32_Service WHERE Name = '{HPCC_SERVICE_NAME}'";
            using var searcher = this.searcherFactory(q);
            var resultCollection = searcher.Get();
            if (resultCollection != null)
            {
                using var service = resultCollection.FirstOrDefault();

                installed = service != null;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "IsHpccInstalled() Exception");
        }

        logger.LogInformation("IsHpccInstalled(): {Installed}", installed);
        return installed;
    }

    private void AppMonitor_EvtAppStopped(AppDetails appDetails)
    {
        logger.LogInformation("App Stopped: {AppdetailsFilename}", appDetails.FileName);

        // Relaunches only when the flag is on and the service is absent; with the flag off nothing
        // happens, so an app stopped by StartStopHpccApp is not started again.
        if (mtrSettingsRepository.GetCameraControlEnabled() && !IsHpccInstalled()) StartStopHpccApp();
    }

    private void AppMonitor_EvtAppStarted(AppDetails appDetails)
    {
        logger.LogInformation("App Started: {AppdetailsFilename}", appDetails.FileName);
    }

    public void Initialize()
    {
        logger.LogInformation("Initialize()");

        // Null when no install path is registered, which leaves the monitor without app details
        // and skips monitoring.
        var appDetails = this.GetHpccAppDetails();
        if (appDetails != null)
        {
            appMonitor.Initialize([appDetails]);
            // Monitoring starts only when the service is absent; otherwise the app details are
            // registered but not watched.
            if (!this.IsHpccInstalled())
            {
                this.appMonitor.StartMonitoring();
                StartStopHpccApp();
            }
        }
    }

    public void SessionStarted()
    {
        logger.LogInformation("SessionStarted()");

        if (!this.IsHpccInstalled())
        {
            StartStopHpccApp();
        }
    }

    public void AppSettingsChanged(string settingName)
    {
        logger.LogInformation("AppSettingsChanged(): {App}", settingName);

        // Only the camera control setting leads to a start or stop; other names are just logged.
        if (settingName == MtrSettingsConstants.SettingCameraControl && !IsHpccInstalled()) StartStopHpccApp();
    }

    public void Stop()
    {
        this.appMonitor.EvtAppStarted -= AppMonitor_EvtAppStarted;
        this.appMonitor.EvtAppStopped -= AppMonitor_EvtAppStopped;

        this.appMonitor.Stop();
    }

    /// <summary>
    /// Reads the flag again on every call, so the stored registry state decides: enabled asks the
    /// monitor to start its applications, disabled stops the plugin executable by name.
    /// </summary>
    private void StartStopHpccApp()
    {
        if (mtrSettingsRepository.GetCameraControlEnabled())
        {
            logger.LogInformation("Setting HPCC Plugin enabled, starting app...");
            this.appMonitor.StartApplications();
        }
        else
        {
            logger.LogInformation("Setting HPCC Plugin disabled, stopping app...");
            this.appMonitor.StopApplication(MtrSettingsConstants.HPCCExecutableName);
        }
    }

    /// <summary>
    /// The repository returns the full executable path, so only its directory is kept as
    /// FileLocation while the file name comes from the constant.
    /// </summary>
    private AppDetails GetHpccAppDetails()
    {
        var appName = mtrSettingsRepository.GetCameraControlInstallPath();
        if (appName != null)
            return new AppDetails
            {
                FileName = MtrSettingsConstants.HPCCExecutableName,
                FileLocation = System.IO.Path.GetDirectoryName(appName),
                Arguments = "-teams",
                Manufacturer = "IXVEVO Inc.",
                StartMode = ApplicationStartMode.OnKiosk | ApplicationStartMode.SingleInstance
            };

        return null;
    }

    public void RestartHPCC()
    {
        logger.LogDebug("Restarting the HPCC Service.");

        try
        {
            // Failure of GetServices lands in the outer catch; failures while stopping or starting
            // land in the inner one.
            var hpccService = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName == HPCC_SERVICE_NAME);
            if (hpccService != null)
            {
                try
                {
                    // Stop the service
                    if (hpccService.Status != ServiceControllerStatus.Stopped)
                    {
                        hpccService.Stop();
                        // Start is issued only after this wait returns; if the service is not
                        // stopped within 10 seconds, WaitForStatus throws and the restart is
                        // abandoned with a logged error.
                        hpccService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }

                    // Start the service
                    hpccService.Start();
                    hpccService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed to restart HPCC service");
                }
            }
            else
            {
                logger.LogError("HPCC service not found");
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to query services");
        }
    }
}
