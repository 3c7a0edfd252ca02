/*
 * Forwards the static SystemEvents.PowerModeChanged through an instance event, so consumers depend
 * on ISystemEvents.
 */
using Microsoft.Win32;

public class WindowsSystemEventsWrapper : LensControlService.SystemEventMonitor.ISystemEvents
{
    public event PowerModeChangedEventHandler PowerModeChanged;

    public WindowsSystemEventsWrapper()
    {
        SystemEvents.PowerModeChanged += HandlePowerModeChanged;
    }

    private void HandlePowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Passes the original sender and arguments on unchanged; the null check covers having no
        // subscribers.
        PowerModeChanged?.Invoke(sender, e);
    }

    ~WindowsSystemEventsWrapper()
    {
        SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
    }
}
