/*
 * Wraps System.Diagnostics.Process for testability, exposing its start settings, identifiers,
 * window info, exit code and output events.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities.Wrappers.Process
{
    public interface IProcess
    {
        System.Diagnostics.Process SystemProcess { get; }
        ProcessStartInfo StartInfo { get; }
        bool EnableRaisingEvents { get; set; }
        int ExitCode { get; }
        int PID { get; }
        System.IntPtr MainWindowHandle { get; }
        string MainWindowTitle { get; }
        string ProcessName { get; }
        int SessionId { get; }
        /// <summary>
        /// With System.Diagnostics.Process, these events fire only if StartInfo redirects the
        /// stream before Start and the matching Begin call is made after Start.
        /// </summary>
        event DataReceivedEventHandler OutputDataReceived;
        event DataReceivedEventHandler ErrorDataReceived;
        bool Start();
        void BeginOutputReadLine();
        void BeginErrorReadLine();
        /// <summary>
        /// The overload with a token allows the wait to be abandoned without killing the process.
        /// </summary>
        Task WaitForExitAsync();
        Task WaitForExitAsync(CancellationToken cancellationToken);
        void Close();
        void Kill();
    }
}
