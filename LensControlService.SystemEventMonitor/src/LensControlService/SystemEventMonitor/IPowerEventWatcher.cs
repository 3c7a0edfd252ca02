/*
 * Contracts for platform sleep and resume notifications and the Windows power-mode event behind
 * them.
 */
namespace LensControlService.SystemEventMonitor;

public interface IPowerEventWatcher
{
    event EventHandler SystemSleeping;
    event EventHandler SystemResuming;
}

public interface ISystemEvents
{
    event Microsoft.Win32.PowerModeChangedEventHandler PowerModeChanged;
}
