// Stand-in for IEnvironment's process exit, because the app runs in a web host here: exiting stops the host,
// which ends the process with the exit code.
using LensControlService.Utilities.Wrappers;

namespace ValviFen;

public sealed class HostEnvironment(IHostApplicationLifetime lifetime) : IEnvironment
{
    public void Exit(int exitCode)
    {
        Environment.ExitCode = exitCode;
        // Off the caller's thread: a page's event handler calls this, and the host waits for the page on stopping.
        _ = Task.Run(lifetime.StopApplication);
    }
}
