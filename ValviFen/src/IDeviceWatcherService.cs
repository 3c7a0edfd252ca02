/*
 * Declares starting and stopping a watcher for one device, with a settable handler.
 */
using System;

namespace ValviFen
{
    public interface IDeviceWatcherService
    {
        EventHandler DeviceRemovedHandler { get; set; }
        void StartWatcher(string macAddress, string pairingType);
        void StopWatcher();
    }
}
