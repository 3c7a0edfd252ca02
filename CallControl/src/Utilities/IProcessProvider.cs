/*
 * Abstracts listing processes and watching them start and stop. IProcessProvider calls block,
 * while IProcessEventWatcher reports starts and stops by process name for the names given to
 * Start.
 */
using System;
using System.Collections.Generic;

namespace CallControl.Utilities
{
    /// <summary>
    /// Blocking process provider interface.
    /// </summary>
    public interface IProcessProvider
    {
        IEnumerable<string> GetProcessesNames();
        IEnumerable<IProcess> GetProcesses();
        IEnumerable<IProcess> GetProcessesByName(string processName);
    }

    public interface IProcess
    {
        int Id { get; }
        string ProcessName { get; }
    }

    public interface IProcessEventWatcher : IDisposable
    {
        event Action<string> ProcessStarted;
        event Action<string> ProcessStopped;
        void Start(IEnumerable<string> processNames);
        void Stop();
        /// <summary>
        /// Shows whether the watcher is currently running between Start and Stop.
        /// </summary>
        bool IsRunning { get; }
    }
}
