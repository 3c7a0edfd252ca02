/*
 * Presents one System.Diagnostics.Process through two IProcess interfaces at once: the one in this
 * namespace and the service's Interfaces.IProcess. Every property, event and method forwards to
 * SystemProcess, and the wrapper keeps no state beyond that reference. The parameterless
 * constructor wraps a new process that has not been started, to be set up through StartInfo before
 * Start. The other constructor wraps an existing process, such as those StaticProcessWrapper
 * returns from its lookups.
 */
using System.Diagnostics;

namespace LensControlService.Utilities.Wrappers.Process;

/// <summary>
/// Both IProcess contracts (the clients' and the service's) over a new or a running
/// System.Diagnostics.Process; every member passes through to it.
/// </summary>
public sealed class ProcessWrapper : IProcess, Interfaces.IProcess
{
    public ProcessWrapper() : this(new System.Diagnostics.Process())
    {
    }

    public ProcessWrapper(System.Diagnostics.Process process)
    {
        SystemProcess = process;
    }

    /// <summary>
    /// Exposes the wrapped process itself for any member that is not forwarded.
    /// </summary>
    public System.Diagnostics.Process SystemProcess { get; }
    public ProcessStartInfo StartInfo => SystemProcess.StartInfo;
    public bool EnableRaisingEvents { get => SystemProcess.EnableRaisingEvents; set => SystemProcess.EnableRaisingEvents = value; }
    /// <summary>
    /// This value is only valid after the process has exited; Process throws
    /// InvalidOperationException before then.
    /// </summary>
    public int ExitCode => SystemProcess.ExitCode;
    public int PID => SystemProcess.Id;
    public IntPtr MainWindowHandle => SystemProcess.MainWindowHandle;
    public string MainWindowTitle => SystemProcess.MainWindowTitle;
    public string ProcessName => SystemProcess.ProcessName;
    public int SessionId => SystemProcess.SessionId;

    /// <summary>
    /// Handlers are attached to the wrapped process, so their sender is the Process rather than
    /// this wrapper. Lines arrive only after BeginOutputReadLine, and that needs
    /// StartInfo.RedirectStandardOutput set before Start.
    /// </summary>
    public event DataReceivedEventHandler OutputDataReceived
    {
        add => SystemProcess.OutputDataReceived += value;
        remove => SystemProcess.OutputDataReceived -= value;
    }

    public event DataReceivedEventHandler ErrorDataReceived
    {
        add => SystemProcess.ErrorDataReceived += value;
        remove => SystemProcess.ErrorDataReceived -= value;
    }

    public bool Start() => SystemProcess.Start();
    public void BeginOutputReadLine() => SystemProcess.BeginOutputReadLine();
    public void BeginErrorReadLine() => SystemProcess.BeginErrorReadLine();
    public Task WaitForExitAsync() => SystemProcess.WaitForExitAsync();
    public Task WaitForExitAsync(CancellationToken cancellationToken) => SystemProcess.WaitForExitAsync(cancellationToken);
    public void Close() => SystemProcess.Close();
    public void Kill() => SystemProcess.Kill();
}
