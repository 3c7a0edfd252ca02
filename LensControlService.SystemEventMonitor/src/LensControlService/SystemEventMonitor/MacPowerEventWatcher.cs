/*
 * Mac watcher whose events start with empty handlers and are never raised here.
 */
namespace LensControlService.SystemEventMonitor;

public class MacPowerEventWatcher : IPowerEventWatcher
{
    public event EventHandler SystemSleeping = (sender, args) => { };
    public event EventHandler SystemResuming = (sender, args) => { };
    
}
