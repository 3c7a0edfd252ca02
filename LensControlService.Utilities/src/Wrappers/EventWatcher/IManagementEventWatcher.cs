/*
 * Disposable watcher that raises EventArrived with a payload between Start and Stop.
 */
using System;

namespace LensControlService.Utilities.Wrappers.EventWatcher
{
    public interface IManagementEventWatcher : IDisposable
    {
        event EventHandler<ManagementEventArgs> EventArrived;

        void Start();
        void Stop();
    }
}
