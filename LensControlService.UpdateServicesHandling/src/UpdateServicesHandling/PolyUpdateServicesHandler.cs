/*
 * Stops and disables Windows services named like Poly…WindowsUpdateService, first by sweeping
 * every installed service, then by reacting to WMI events. Two watchers, one for created services
 * and one for matching services that run or leave the disabled start mode, share one callback that
 * resolves the service by name. Both paths end in one routine that applies its own name filter,
 * and the async method keeps the watchers alive until cancellation.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using System.IO.Enumeration;
using System.Management;

namespace LensControlService.UpdateServicesHandling;

public class PolyUpdateServicesHandler : IPolyUpdateServicesHandler
{
    /// <summary>
    /// WMI polls every 60 seconds for new Win32_Service instances; the LIKE % wildcard plays the
    /// role of * in the name check below.
    /// </summary>
    private const string Query = "SELECT * FROM __InstanceCreationEvent WITHIN 60 " +
                                 "WHERE TargetInstance ISA 'Win32_Service' " +
                                 "AND TargetInstance.Name LIKE 'Poly%WindowsUpdateService'";

    /// <summary>
    /// Fires when a matching service is seen running, or when its start mode changes away from
    /// Disabled, so re-enabled services are caught again.
    /// </summary>
    private const string ModificationQuery = "SELECT * FROM __InstanceModificationEvent WITHIN 60 " +
                                             "WHERE TargetInstance ISA 'Win32_Service' " +
                                             "AND TargetInstance.Name LIKE 'Poly%WindowsUpdateService' " +
                                             "AND (TargetInstance.State = 'Running' OR (TargetInstance.StartMode != 'Disabled' AND PreviousInstance.StartMode = 'Disabled'))";

    private const int ShuttingDownExceptionNativeErrorCode = 1115;
    private readonly ILogger<PolyUpdateServicesHandler> logger;

    public PolyUpdateServicesHandler(ILogger<PolyUpdateServicesHandler> logger)
    {
        this.logger = logger;
    }

    public async Task DetectAndDisablePolyUpdateServicesAsync(CancellationToken cancellationToken)
    {
        using var serviceWatcher = new ManagementEventWatcher();
        using var modificationWatcher = new ManagementEventWatcher();

        try
        {
            // The sweep covers services that exist before the watchers start; names that don't
            // match are filtered out inside the call.
            foreach (ServiceController service in ServiceController.GetServices())
            {
                DisablePolyWindowsUpdateService(service);
            }

            serviceWatcher.Query.QueryString = Query;
            serviceWatcher.EventArrived += HandleServiceEvent;
            serviceWatcher.Start();

            modificationWatcher.Query.QueryString = ModificationQuery;
            modificationWatcher.EventArrived += HandleServiceEvent;
            modificationWatcher.Start();

            logger.LogInformation("Service added event watcher has started");
            // A delay of -1 waits indefinitely, so only cancellation ends it, throwing
            // TaskCanceledException, which returns quietly after the finally block detaches both
            // watchers.
            await Task.Delay(-1, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Poly update services watcher could not start");
        }
        finally
        {
            serviceWatcher.Stop();
            serviceWatcher.EventArrived -= HandleServiceEvent;

            modificationWatcher.Stop();
            modificationWatcher.EventArrived -= HandleServiceEvent;

            logger.LogInformation("Service added event watcher has stopped");
        }
    }

    private void HandleServiceEvent(object p, EventArrivedEventArgs e)
    {
        // This runs from the watcher's callback, not inside
        // DetectAndDisablePolyUpdateServicesAsync, so that method's try/catch does not cover
        // failures here.
        try
        {
            if (e.NewEvent.Properties["TargetInstance"].Value is not ManagementBaseObject targetInstance)
            {
                return;
            }

            string serviceName = targetInstance.Properties["Name"].Value as string;
            if (string.IsNullOrEmpty(serviceName))
            {
                return;
            }

            // Exact, case-sensitive name match; if the service is gone by the time the event
            // arrives, nothing is done.
            ServiceController service = ServiceController.GetServices().Where(s => s.ServiceName == serviceName).FirstOrDefault();
            if (service == null)
            {
                return;
            }

            DisablePolyWindowsUpdateService(service);
        }
        catch (InvalidOperationException exception) when (exception.InnerException is Win32Exception {NativeErrorCode: ShuttingDownExceptionNativeErrorCode})
        {
            logger.LogInformation("System is shutting down, stopping disabling poly services");
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Unexpected error occurred");
        }
    }

    private void DisablePolyWindowsUpdateService(ServiceController service)
    {
        // Case-insensitive match where * spans any text, e.g. polyxwindowsupdateservice passes,
        // but any name containing Ulcc is skipped.
        if (!FileSystemName.MatchesSimpleExpression("Poly*WindowsUpdateService", service.ServiceName, true) ||
            service.ServiceName.Contains("Ulcc", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // The stop is requested before the start mode check, so a running service is stopped
            // even if it is already disabled.
            if (service.Status == ServiceControllerStatus.Running)
            {
                logger.LogInformation("Stopping \"{ServiceServicename}\"", service.ServiceName);
                service.Stop();
            }

            // The WMI object addressed by service name supplies StartMode and the ChangeStartMode
            // method used below; an already disabled service returns early.
            using var managementObject = new ManagementObject($"Win32_Service.Name=\"{service.ServiceName}\"");
            if (managementObject.GetPropertyValue("StartMode").ToString() == "Disabled")
            {
                return;
            }

            logger.LogInformation("Disabling \"{ServiceServicename}\"", service.ServiceName);
            managementObject.InvokeMethod("ChangeStartMode", new object[] { "Disabled" });
        }
        catch (Exception ex)
        {
            logger.LogError("Error while stopping or disabling Poly Services : {ExMessage}", ex.Message);
        }
    }
}
