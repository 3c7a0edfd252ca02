/*
 * Exposes an EventArrived event together with Start, Stop and disposal controls.
 */
using System;

namespace LensControlService.Interfaces;

public interface IManagementEventWatcher : IDisposable
{
    event EventHandler<ManagementEventArgs> EventArrived;
    
    void Start();

    void Stop();
}
