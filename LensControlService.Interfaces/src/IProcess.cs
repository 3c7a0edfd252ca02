/*
 * Wraps a system Process behind an interface so process handling can be replaced, exposing its
 * start info, identifiers, window data, output events, waiting and termination.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

public interface IProcess
{
    Process SystemProcess { get; }
    
    ProcessStartInfo StartInfo { get; }

    /// <summary>
    /// As on Process, this flag controls whether exit notifications are raised.
    /// </summary>
    bool EnableRaisingEvents { get; set; }
    
    int ExitCode { get; }

    int PID { get; }

    IntPtr MainWindowHandle { get; }

    string MainWindowTitle { get; }
    
    string ProcessName { get; }

    int SessionId { get; }

    /// <summary>
    /// As with Process, these events fire only after BeginOutputReadLine or BeginErrorReadLine has
    /// been called on output that was redirected in StartInfo.
    /// </summary>
    event DataReceivedEventHandler OutputDataReceived;

    event DataReceivedEventHandler ErrorDataReceived;

    bool Start();

    void BeginOutputReadLine();

    void BeginErrorReadLine();

    Task WaitForExitAsync();
    
    Task WaitForExitAsync(CancellationToken cancellationToken);
    
    void Close();
    
    void Kill();
}
