/*
 * Translates Windows power-mode changes from ISystemEvents into SystemSleeping and SystemResuming.
 * Both events start with a logging handler, so each raised event at least logs before later
 * subscribers run. The PowerModeChanged subscription is made in the constructor and removed by
 * Dispose.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LensControlService.SystemEventMonitor;

public class WindowsPowerEventWatcher : IPowerEventWatcher, IDisposable
{
    private readonly ILogger<WindowsPowerEventWatcher> logger;
    private bool disposed;
    private readonly ISystemEvents systemEvents;

    public event EventHandler SystemSleeping;
    public event EventHandler SystemResuming;

    public WindowsPowerEventWatcher(ILogger<WindowsPowerEventWatcher> logger, ISystemEvents systemEvents)
    {
        this.logger = logger;
        this.systemEvents = systemEvents;
        SystemSleeping = (sender, args) => logger.LogInformation("SystemSleeping event received");
        SystemResuming = (sender, args) => logger.LogInformation("SystemResuming event received");
        systemEvents.PowerModeChanged += HandlePowerModeChangedEvent;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Detaches only once and only when disposing; disposed is set either way, so Dispose(true)
        // after Dispose(false) leaves the handler attached.
        if (!disposed && disposing)
        {
            systemEvents.PowerModeChanged -= HandlePowerModeChangedEvent;
        }

        disposed = true;
    }

    private void HandlePowerModeChangedEvent(object sender, PowerModeChangedEventArgs e)
    {
        logger.LogInformation("Power mode changed event received for mode: {Mode}", e.Mode);
        
        // Suspend raises sleeping and Resume raises resuming; any other mode, such as
        // PowerModes.StatusChange, reaches default and is only logged.
        switch (e.Mode)
        {
            case PowerModes.Resume:
                logger.LogInformation("System is resuming from sleep.");
                SystemResuming?.Invoke(this, EventArgs.Empty);
                break;
            case PowerModes.Suspend:
                logger.LogInformation("System is entering sleep.");
                SystemSleeping?.Invoke(this, EventArgs.Empty);
                break;
            default:
                logger.LogInformation("Unhandled power mode: {Mode}", e.Mode);
                break;
        }
    }
}
